/*
 * Runs the actions of matched ops policies on this machine, then reports the matches to a remote
 * API. ThreatOpsActionProcessing drops matches whose policy id is already in the ThreatOps cache
 * and switches on each remaining action's type. Depending on the type, it toggles a stored policy,
 * calls the isolation or lockdown API, makes an outbound HTTP call, or edits the action's data
 * fields in place; several types do nothing here. The edited matches are then posted by
 * SendThreatOpsAction, and expired cache entries are pruned. ReplaceVariables fills %Token%
 * placeholders from an OpsItem, AddAlertAction builds a default Alert action and CreateCanaryFile
 * writes a file. Every method catches and logs its own exceptions instead of throwing, and the two
 * that return values still return one after a failure.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Actions run in list order within each match. Changes made here, namely the rewritten
        /// email body and the policy-name field that ProcessActionPolicyItems appends, live in the
        /// same action objects that SendThreatOpsAction later serializes. This method only reads
        /// and prunes the duplicate cache.
        /// </summary>
        public static void ThreatOpsActionProcessing(List<OpsPolicyMatch> matchedPolicies, OpsItem opsItem)
        {
            // One catch covers the whole run. An exception escaping any step stops the remaining
            // actions and matches, skips the send and skips the cache cleanup.
            try
            {
                // check for duplicates in ThreatOps cache
                // ignore hits on the policies if the hits are already in the ThreatOps cache
                List<OpsPolicyMatch> policiesToProcess = (Cache.ThreatOpsMatchedPoliciesCache.Any())
                    ? matchedPolicies.Where(x => !Cache.ThreatOpsMatchedPoliciesCache.ContainsKey(x.PolicyId ?? Guid.Empty)).ToList()
                    : matchedPolicies;

                // A match with a null PolicyId is looked up under Guid.Empty, so it is skipped
                // whenever that key is cached. In both branches the loop works on the caller's
                // match objects, so the caller sees every edit made below.
                foreach (OpsPolicyMatch match in policiesToProcess)
                {
                    foreach (OpsPolicyAction action in match.Actions)
                    {
                        // An action id with no matching case falls through the switch and is
                        // ignored.
                        switch ((OpsActionType)action.OpsActionId)
                        {
                            // The six enable/disable cases differ only in the policy type and the
                            // isEnabled flag. That flag defaults to true, so only the disable
                            // cases pass false.
                            case OpsActionType.EnableApplicationPolicy:

                                ProcessActionPolicyItems(action, OpsPolicyType.Application);
                                break;

                            case OpsActionType.DisableApplicationPolicy:

                                ProcessActionPolicyItems(action, OpsPolicyType.Application, false);
                                break;

                            case OpsActionType.EnableStoragePolicy:

                                ProcessActionPolicyItems(action, OpsPolicyType.Storage);
                                break;

                            case OpsActionType.DisableStoragePolicy:

                                ProcessActionPolicyItems(action, OpsPolicyType.Storage, false);
                                break;

                            case OpsActionType.EnableNetworkControlPolicy:

                                ProcessActionPolicyItems(action, OpsPolicyType.Network);
                                break;

                            case OpsActionType.DisableNetworkControlPolicy:

                                ProcessActionPolicyItems(action, OpsPolicyType.Network, false);
                                break;

                            case OpsActionType.IsolateMachine:

                                // Takes nothing from the action or match, so every processed match
                                // carrying this action repeats the same call.
                                EvroRiaApi.IsolateComputer();
                                break;

                            case OpsActionType.LockdownMachine:

                                EvroRiaApi.LockdownComputer();
                                break;

                            case OpsActionType.CallRestAPIClient:

                                // Passing the action type tells ProcessAPICall which set of
                                // data-field ids to read for the URL, method, headers, content
                                // type and body.
                                ProcessAPICall(action, OpsActionType.CallRestAPIClient, opsItem);
                                break;

                            case OpsActionType.CallWebhookClient:

                                ProcessAPICall(action, OpsActionType.CallWebhookClient, opsItem);
                                break;

                            case OpsActionType.SendEmail:

                                // replace new line chars in body with html break tag
                                OpsPolicyActionDataField data = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.Body);
                                // Only the first Body field is converted. With no Body field the
                                // action is left as it is. Example: "a\nb" becomes "a<br />b", and
                                // "\r\n" becomes "\r<br />".
                                if (data != null)
                                {
                                    // The value is changed in place so that the converted body is
                                    // what gets serialized with the match.
                                    data.Value = data.Value.Replace("\n", "<br />");
                                }

                                break;

                            // No client-side work is done for this type; the action is only sent
                            // on with the match.
                            case OpsActionType.CreateTicket:

                                break;

                            case OpsActionType.CallWebhook:

                                // processed on the API
                                break;

                            case OpsActionType.CallRestAPI:
                                // processed on the API

                                break;

                            case OpsActionType.SendTeamsAlert:
                                // processed on the API
                                break;

                            case OpsActionType.SendLineMessage:
                                // processed on the API
                                break;
                            case OpsActionType.IncreaseThreatLevel:
                                // processed on the API
                                break;
                        }
                    }
                }

                // send match data to TL API for Ops alerting and other processing
                // only send the policies that do not already have a Matched policy in the cache
                if (policiesToProcess.Any())
                {
                    // This runs after every action so the posted data includes the in-place edits.
                    // Nothing is sent when all matches were filtered out or none were given.
                    SendThreatOpsAction(policiesToProcess);
                }

                // cleanup ThreatOps duplicate cache
                foreach (KeyValuePair<Guid, DateTime> item in Cache.ThreatOpsMatchedPoliciesCache)
                {
                    // Example: with a last hit at 10:00:00 and PolicyRefreshIntervalSeconds of
                    // 300, the entry is removed by any run at or after 10:05:00 UTC. The stored
                    // time is compared with DateTime.UtcNow, so it has to be a UTC time.
                    DateTime policyLastHitDate = item.Value;

                    // if current date time is greater than last hit date time + policy refresh interval
                    // then remove from cache
                    if (policyLastHitDate.AddSeconds(Cache.ComputerSettings.PolicyRefreshIntervalSeconds) <= DateTime.UtcNow)
                    {
                        Cache.ThreatOpsMatchedPoliciesCache.TryRemove(item.Key, out policyLastHitDate);
                    }
                }
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Posts the matches as JSON to the ServiceOps PolicyMatches endpoint for this computer.
        /// The response body is only logged, and only in debug mode. Failures are logged and
        /// nothing is returned, so the caller cannot tell whether the post succeeded.
        /// </summary>
        public static void SendThreatOpsAction(List<OpsPolicyMatch> exeObjActions)
        {
            string url = "";

            try
            {
                // The computer id is appended to the query string as it stands, without URL
                // encoding.
                url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + @"/api/ServiceOps/PolicyMatches?computerid=" + Reg.ComputerId;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                // ContentLength is taken from the UTF-8 byte count rather than the character
                // count, because they differ once the JSON holds non-ASCII text.
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(exeObjActions));

                // The timeout is in milliseconds, so the call waits up to 60 seconds.
                request.Timeout = 60000;
                request.Method = "POST";
                request.ContentType = "application/json";
                //add auth key for service to API auth
                request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                // Forwards the API base URL that ApiHelper holds as a request header.
                request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                // HttpWebRequest needs ContentLength set before GetRequestStream is called, so
                // this step must stay ahead of writing the body.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                if (TLService.Debug)
                {
                    Log.InfoNoCache("Sending to API: " + url);
                }
                // A non-success HTTP status makes GetResponse throw a WebException, which the
                // catch below logs.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // The body is read whether or not debug logging is on.
                    string r = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    if (TLService.Debug)
                    {
                        Log.InfoNoCache(string.Format("Response Status: {0} Response String From API: {1}", response.StatusCode, r));
                    }
                }
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Replaces %Name% tokens in newValue with values from opsItem. Text fields that can carry
        /// user or path data pass through ToSafeJsonString with isJson; the rest are inserted as
        /// they stand, even when isJson is true.
        /// </summary>
        public static string ReplaceVariables(string newValue, OpsItem opsItem, bool isJson)
        {
            try
            {
                // Null or empty input is returned at once, before opsItem is read.
                if (string.IsNullOrEmpty(newValue))
                {
                    return newValue;
                }

                // The result is assigned only after the whole chain finishes, so an exception
                // anywhere in it leaves the original text to be returned. string.Replace with a
                // null replacement removes the token: if DestinationDomain is null, "to
                // %DestinationDomain%" becomes "to ". EncryptionStatus maps 1 to Encrypted, 0 to
                // Not Encrypted and any other value to Unknown. NetworkDirection maps Inbound to
                // InBound, Outbound to OutBound and anything else to UnKnown. %RegistryKeyChange%
                // inserts FullPath without the JSON-safe conversion used for %FullPath%.
                newValue = newValue.Replace("%ActionType%", ActionType.FindByID(opsItem.ActionType).Value)
                    .Replace("%ApplicationId%", opsItem.Application.ToSafeString())
                    .Replace("%ApplicationName%", opsItem.ApplicationName.ToSafeJsonString(isJson))
                    .Replace("%CmdLineParameters%", opsItem.CMDLineParameters.ToSafeJsonString(isJson))
                    .Replace("%CurrentThreatLevel%", opsItem.CurrentThreatLevel.ToString())
                    .Replace("%DestinationDomain%", opsItem.DestinationDomain)
                    .Replace("%DestinationIPAddress%", opsItem.DestinationIPAddress)
                    .Replace("%DestinationPort%", opsItem.DestinationPort.ToString())
                    .Replace("%DeviceType%", opsItem.DeviceType)
                    .Replace("%ElevationStatus%", PolicyElevationStatus.GetName(opsItem))
                    .Replace("%EncryptionStatus%", opsItem.EncryptionStatus == 1 ? "Encrypted" : opsItem.EncryptionStatus == 0 ? "Not Encrypted" : "Unknown")
                    .Replace("%EventLogLevel%", opsItem.Level)
                    .Replace("%EventLogName%", opsItem.LogName)
                    .Replace("%EventLogMessage%", opsItem.Message)
                    .Replace("%EventLogOpcode%", opsItem.OpcodeDisplayName)
                    .Replace("%EventLogTaskCategory%", opsItem.TaskCategory)
                    .Replace("%EventLogDescription%", opsItem.EventLogDescription)
                    .Replace("%EventLogSourceId%", opsItem.EventLogID.ToString())
                    .Replace("%FileSize%", opsItem.FileSize.ToString())
                    .Replace("%FullPath%", opsItem.FullPath.ToSafeJsonString(isJson))
                    .Replace("%DiskSerialNumber%", opsItem.DiskSerialNumber)
                    .Replace("%Hostname%", opsItem.Hostname)
                    .Replace("%MaintenanceModeId%", opsItem.MaintenanceModeId.ToSafeString())
                    .Replace("%KillRunningProcess%", opsItem.KillRunningProcess ? "Yes" : "No")
                    .Replace("%MonitorOnly%", opsItem.MonitorOnly ? "Yes" : "No")
                    .Replace("%NetworkDirection%", opsItem.NetworkDirection == (int)NetworkDirection.Inbound ? "InBound" : opsItem.NetworkDirection == (int)NetworkDirection.Outbound ? "OutBound" : "UnKnown")
                    .Replace("%Notes%", opsItem.Notes.ToSafeJsonString(isJson))
                    .Replace("%Occurrences%", opsItem.Occurrences.ToString())
                    .Replace("%PolicyAction%", PolicyAction.GetName(opsItem.PolicyAction))
                    .Replace("%PolicyId%", opsItem.ApplicationPolicy.ToString())
                    .Replace("%PolicyName%", opsItem.PolicyName.ToSafeJsonString(isJson))
                    .Replace("%ProcessID%", opsItem.ProcessID.ToString())
                    .Replace("%ProcessPath%", opsItem.ProcessPath.ToSafeJsonString(isJson))
                    .Replace("%RemotePresence%", opsItem.RemotePresence ? "Yes" : "No")
                    .Replace("%Ringfenced%", opsItem.Ringfenced ? "Yes" : "No")
                    .Replace("%SHA256%", opsItem.SHA256)
                    .Replace("%SourceIPAddress%", opsItem.SourceIPAddress.ToSafeJsonString(isJson))
                    .Replace("%TLHash%", opsItem.EvroRiaHash)
                    .Replace("%Username%", opsItem.Username.ToSafeJsonString(isJson))
                    .Replace("%DeviceSerialNumber%", opsItem.DeviceSerialNumber)
                    .Replace("%RegistryKeyChange%", opsItem.FullPath);

                // lists - certs, created by
                if (newValue.Contains("%Certificates%"))
                {
                    // The list tokens below are built only when the text contains them, unlike the
                    // fixed tokens above, which are replaced unconditionally.
                    StringBuilder certs = new StringBuilder();

                    var certsList = opsItem.Certificates;
                    // A null or empty certificate list yields "None".
                    if (certsList != null && certsList.Count > 0)
                    {
                        // Certificates with a null subject are skipped. If every subject is null
                        // the result is an empty string, not "None".
                        foreach (EvroRiaCert cert in certsList.Where(x => x.subject != null))
                        {
                            certs.Append(cert.subject + ", ");
                        }
                    }
                    else
                    {
                        certs.Append("None");
                    }

                    // Example: subjects A and B build "A, B, ", which trims to "A, B". TrimEnd
                    // removes all trailing spaces and commas, including any that end the last
                    // subject itself.
                    newValue = newValue.Replace("%Certificates%", certs.ToString().TrimEnd(' ', ','));
                }

                if (newValue.Contains("%CreatedByProcess%"))
                {
                    string createdByProcess = string.Empty;

                    var createdByProcessList = opsItem.CreatedByProcess;
                    // A null or empty list yields "None"; otherwise the items are joined with ",
                    // ".
                    if (createdByProcessList != null && createdByProcessList.Count > 0)
                    {
                        createdByProcess = string.Join(", ", createdByProcessList);
                    }
                    else
                    {
                        createdByProcess = "None";
                    }

                    newValue = newValue.Replace("%CreatedByProcess%", createdByProcess);
                }

                // keywords
                if (newValue.Contains("%EventLogKeywords%"))
                {
                    string keywords = string.Empty;
                    // Keywords follow the same rule: joined with ", " when present, "None" when
                    // null or empty.
                    if (opsItem.Keywords != null && opsItem.Keywords.Count > 0)
                    {
                        keywords = string.Join(", ", opsItem.Keywords);
                    }
                    else
                    {
                        keywords = "None";
                    }
                    newValue = newValue.Replace("%EventLogKeywords%", keywords);
                }
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }

            // After an exception in the list section this returns the text with the fixed tokens
            // already replaced.
            return newValue;
        }

        /// <summary>
        /// Records that a referenced policy should be enabled or disabled, then appends that
        /// policy's name to the action so it can be shown in the Ops alert.
        /// </summary>
        public static void ProcessActionPolicyItems(OpsPolicyAction action, OpsPolicyType opsPolicyType, bool isEnabled = true)
        {
            try
            {
                // Takes the value of the first data field whatever its field id, so the policy id
                // has to come first in the action's field list.
                Guid policyID = action.OpsPolicyActionDataFields.Select(x => x.Value).FirstOrDefault().ToSafeGuid();
                // The write happens before the cache reload so that the reload picks up the new
                // state.
                OpsDB.InsertOrIgnoreOpsActionPolicy(policyID, (int)opsPolicyType, isEnabled);

                // reload new data into cache
                LoadOpsActionPoliciesFromDB();

                // send back to Ops Alerts to populate matched rule policies with names
                OpsPolicyActionDataField policyName = new OpsPolicyActionDataField() { OpsActionDataFieldId = (int)OpsActionDataFieldType.OtherPolicy };
                // The name lookup switches on the action's own id, not on opsPolicyType. An action
                // id not listed here leaves Value null, so no field is added.
                switch ((OpsActionType)action.OpsActionId)
                {
                    case OpsActionType.EnableApplicationPolicy:
                    case OpsActionType.DisableApplicationPolicy:

                        // Cached policy ids are converted with ToSafeGuid before they are compared
                        // with the id read from the action.
                        ApplicationPolicy application = Cache.ApplicationPolicies.FirstOrDefault(x => x.PolicyId.ToSafeGuid() == policyID);
                        policyName.Value = application != null ? application.PolicyName : string.Empty;
                        break;

                    case OpsActionType.EnableStoragePolicy:
                    case OpsActionType.DisableStoragePolicy:

                        StoragePolicy storage = Cache.StoragePolicies.FirstOrDefault(x => x.PolicyId.ToSafeGuid() == policyID);
                        policyName.Value = storage != null ? storage.PolicyName : string.Empty;
                        break;

                    case OpsActionType.EnableNetworkControlPolicy:
                    case OpsActionType.DisableNetworkControlPolicy:

                        NetworkAccessPolicy network = Cache.NetworkAccessPolicies.FirstOrDefault(x => x.PolicyId.ToSafeGuid() == policyID);
                        // Network policies expose their display name as Name rather than
                        // PolicyName.
                        policyName.Value = network != null ? network.Name : string.Empty;
                        break;
                }

                // policy name found and set in OpsPolicyActionDataField object
                if (!string.IsNullOrEmpty(policyName.Value))
                {
                    // add new data field to present back to the user with the policy name to be displayed in Ops Alert window
                    action.OpsPolicyActionDataFields.Add(policyName);
                }
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Builds an Alert action with four data fields: action type, network direction, message
        /// and information. The text of these fields switches to bypass wording while
        /// DisableOpsAlerts maintenance mode is active.
        /// </summary>
        public static OpsPolicyAction AddAlertAction(OpsPolicy opsPolicy)
        {
            // The action is created before the try, so a value is returned even on failure. If an
            // exception occurs, the data fields keep whatever OpsPolicyAction gives them by
            // default.
            OpsPolicyAction alertAction = new OpsPolicyAction() { OpsActionId = (int)OpsActionType.Alert };

            try
            {
                List<OpsPolicyActionDataField> opsPolicyActionDataFields = new List<OpsPolicyActionDataField>();

                //enter defaults
                OpsPolicyActionDataField opsActionTypeField = new OpsPolicyActionDataField();
                opsActionTypeField.OpsActionDataFieldId = (int)OpsActionDataFieldType.ActionType;
                // Maintenance mode is queried separately for this field and for the message and
                // information fields below.
                opsActionTypeField.Value = ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.DisableOpsAlerts) ? string.Format("{0}", ActionType.DisableOpsAlerts) : string.Format("{0}", ActionType.Alert);
                opsPolicyActionDataFields.Add(opsActionTypeField);

                // Network Direction is '0' because it is 'Unknown' - we cannot use the default '1' because it is 'Inbound',
                // and we cannot use the 'NetworkAccessUnknown' Network Direction either because it is '2' instead of '0'.
                // This means the only way to have an 'Unknown' Network Direction is by passing it this way.
                OpsPolicyActionDataField opsNetworkDirectionField = new OpsPolicyActionDataField();
                opsNetworkDirectionField.OpsActionDataFieldId = (int)OpsActionDataFieldType.NetworkDirection;
                opsNetworkDirectionField.Value = "0";
                opsPolicyActionDataFields.Add(opsNetworkDirectionField);

                OpsPolicyActionDataField opsMessageField = new OpsPolicyActionDataField();
                opsMessageField.OpsActionDataFieldId = (int)OpsActionDataFieldType.Message;
                // Example: a policy named USB gives "Policy: USB Alert".
                opsMessageField.Value = ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.DisableOpsAlerts) ? "Policy Bypassed by Disable Ops Alerts Maintenance Mode" : "Policy: " + opsPolicy.PolicyName + " Alert";
                opsPolicyActionDataFields.Add(opsMessageField);

                OpsPolicyActionDataField opsInformationField = new OpsPolicyActionDataField();
                opsInformationField.OpsActionDataFieldId = (int)OpsActionDataFieldType.Information;
                // Outside maintenance mode this records the host name and the current user from
                // the cache.
                opsInformationField.Value = ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.DisableOpsAlerts) ? "Policy Bypassed by Disable Ops Alerts Maintenance Mode. Information Alert was created." : "Computer: " + SysInfo.HostName + " User: " + Cache.CurrentUserName;
                opsPolicyActionDataFields.Add(opsInformationField);

                // The list is attached only after all four fields are built, so an exception
                // partway leaves none of them on the action.
                alertAction.OpsPolicyActionDataFields = opsPolicyActionDataFields;
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }

            // The action is returned but not added to opsPolicy; placing it is left to the caller.
            return alertAction;
        }

        /// <summary>
        /// Sends one HTTP request described by the action's data fields and only prints the
        /// response to the console. The opsItem argument is not used for any substitution here.
        /// </summary>
        public static void ProcessAPICall(OpsPolicyAction action, OpsActionType policyType, OpsItem opsItem)
        {
            // These start empty, but a missing data field later sets the matching variable to
            // null.
            string RESTAPIURL = string.Empty;
            string RESTAPIMETHOD = string.Empty;
            string RESTAPIHEADERS = string.Empty;
            string RESTAPICONTENTTYPE = string.Empty;
            string RESTAPIBODY = string.Empty;

            try
            {
                // call left policy api url
                if (policyType == OpsActionType.CallRestAPIClient)
                {
                    // When a field is absent, ?. short-circuits the whole expression to null. A
                    // null URL then makes WebRequest.Create throw, and the catch logs it.
                    RESTAPIURL = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.APIURL)?.Value.ToSafeString();
                    RESTAPIMETHOD = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.RESTMethod)?.Value.ToSafeString();
                    RESTAPIHEADERS = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.RESTHeaders)?.Value.ToSafeString();
                    RESTAPICONTENTTYPE = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.RESTPostContentType)?.Value.ToSafeString();
                    RESTAPIBODY = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.RESTBody)?.Value.ToSafeString();
                }
                // call left policy webhook url
                else
                {
                    // Webhook actions store the same five settings under their own field ids.
                    RESTAPIURL = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.WebhookURL)?.Value.ToSafeString();
                    RESTAPIMETHOD = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.WebhookMethod)?.Value.ToSafeString();
                    RESTAPIHEADERS = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.WebhookHeaders)?.Value.ToSafeString();
                    RESTAPICONTENTTYPE = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.WebhookContentType)?.Value.ToSafeString();
                    RESTAPIBODY = action.OpsPolicyActionDataFields.FirstOrDefault(x => x.OpsActionDataFieldId == (int)OpsActionDataFieldType.WebhookBody)?.Value.ToSafeString();
                }

                // setup REST/Webhook (POST, GET, etc...)
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RESTAPIURL);
                // The timeout is 10 seconds, shorter than the 60 used for the service API post.
                request.Timeout = 10000;
                // The method string is used exactly as stored, and an invalid value throws here.
                request.Method = RESTAPIMETHOD;
                ServiceConsole.WriteLine("Method:" + request.Method);
                request.ContentType = RESTAPICONTENTTYPE;
                ServiceConsole.WriteLine("ContentType:" + request.ContentType);

                // set headers
                string[] sourceList = RESTAPIHEADERS.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // Headers are one per line, with CRLF or LF separators. Blank lines are kept by
                // the split but fail the colon test below.
                foreach (string pair in sourceList)
                {
                    // Lines without a colon are ignored.
                    if (pair.Contains(':'))
                    {
                        // split the header by the first colon instead of splitting 2 headers by "digit:colon:digit" (i.e. RESTful App Service headers)
                        var header = pair.Split(new[] { ':' }, 2);

                        // Example: "X-Key: a:b" gives the name "X-Key" and the value "a:b".
                        // HttpWebRequest rejects restricted headers such as Content-Type in
                        // Headers.Add, so such a line throws and the request is never sent.
                        request.Headers.Add(header[0].Trim(), header[1].Trim());
                    }
                }

                // set body
                ServiceConsole.WriteLine("Body:" + RESTAPIBODY);
                // The comparison ignores case, so "get" also sends no body.
                if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    // A null body becomes empty, which sends ContentLength 0 for methods other
                    // than GET.
                    byte[] data = Encoding.UTF8.GetBytes(RESTAPIBODY ?? string.Empty);
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                // write out the response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // The response is written to the service console and not returned; an error
                    // status throws from GetResponse and reaches the catch.
                    string r = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    ServiceConsole.WriteLine("^^^^^^^^^^ Response String From API: " + r + " ^^^^^^^^^^");
                }
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Writes configured content to a file, creating the directory if needed, and never changes
        /// a file that already exists.
        /// </summary>
        public static void CreateCanaryFile(string filepath)
        {
            try
            {
                // The content is fetched before the path checks; its value comes from
                // GetEasterEggFromConfig with the argument 2.
                string pngString = GetEasterEggFromConfig(2);

                // A path that ends in a separator has no file name, so the fixed default name is
                // appended.
                if (string.IsNullOrEmpty(Path.GetFileName(filepath)))
                {
                    filepath += "\\tlbirds.txt";
                }

                string directoryName = Path.GetDirectoryName(filepath);
                // CreateDirectory creates every missing level of the path.
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                // only write out if the file does not exist
                if (!File.Exists(filepath))
                {
                    // Because of the existence check, repeated calls leave an existing file and
                    // its content untouched.
                    File.WriteAllText(filepath, pngString);
                }
            }
            catch (Exception ex)
            {
                // log the error with the service logger
                Log.Exception(ex);
            }
        }
    }
}
