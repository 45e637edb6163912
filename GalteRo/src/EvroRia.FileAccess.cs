using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        public static string GetOpsCacheKey(OpsItem opsItem, Guid opspolicyid)
        {
            bool needsCached = false;
            List<object> opsItemKey = new List<object>();
            opsItemKey.Add(opspolicyid);
            opsItemKey.Add(opsItem.ActionType);
            ActionType actionType = ActionType.FindByID(opsItem.ActionType);

            if (ActionType.IsOpsCacheableAction(actionType.Value))
            {
                opsItemKey.Add(string.IsNullOrEmpty(opsItem.FullPathWithCmdLine) ? opsItem.FullPath : opsItem.FullPathWithCmdLine);
            }
            else if (actionType == ActionType.Network)
            {
                if(opsItem.NetworkDirection == (int)NetworkDirection.Inbound)
                {
                    opsItemKey.Add(opsItem.SourceIPAddress);
                    opsItemKey.Add("Inbound");
                }
                else if (opsItem.NetworkDirection == (int)NetworkDirection.Outbound)
                {
                    opsItemKey.Add(opsItem.DestinationIPAddress);
                    opsItemKey.Add("Outbound");
                }
            }
            else if (actionType == ActionType.OSEventLog)
            {
                opsItemKey.Add(opsItem.EventLogID);
                needsCached = true;
            }

            var result = Crypto.GenerateSha256(Newtonsoft.Json.JsonConvert.SerializeObject(opsItemKey));

            if (needsCached)
            {
                if(!Cache.OpsConditionCheckinCache.ContainsKey(result))
                    Cache.OpsConditionCheckinCache.Add(result, DateTime.UtcNow);
            }

            return result;
        }

        public static void OnChangedFiles(EvroRiaApi.OnFileChangedData data)
        {
            if (!TLService.HasApplicationAudit && !TLService.HasDefaultDeny && !TLService.HasRingFencing)
                return;

            try
            {
                foreach(var change  in data.changes)
                {
                    var item = new OnChangeItem();

                    item.FullPath = CleanPath(change.FilePath).ToLower();
                    item.ProcessPath = CleanPath(change.ProcessName.ToLower());
                    item.Username = change.UserName.ToUpper();
                    item.Hash = ConvertByteArrayToString(change.TLDigest);
                    item.Sha256 = ConvertByteArrayToString(change.SHA256Digest);
                    item.Sha1 = ConvertByteArrayToString(change.SHA1Digest);
                    item.Md5 = ConvertByteArrayToString(change.MD5Digest);
                    item.Hash = GenerateUniqueSignature(item.Hash, item.FullPath, item.ProcessPath);

                    item.TLCerts = GetEvroRiaCerts(change.Certificates, Tribool.kUnknown);

                    Cache.InstallQueue.Enqueue(item);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Answers the driver's file operation: an execute is decided by the application policies (IsPermitAccess); a denial runs
        /// in monitor mode under the override or a maintenance mode. A denied one is queued for upload; unless monitored, it is
        /// kept for the tray's denied files and reported to the user's tray. Returns whether it is blocked.
        /// </summary>
        public static bool OnFileOperation(EvroRiaApi.OnFileOperationData data)
        {
            if (!data.Operation.HasFlag(OperationType.Execute))
                return OnStorageOperation(data);

            var ta = new EvroRiaAction();
            ta.datetime = DateTime.UtcNow;
            ta.fullpath = CleanPath(data.FilePath).ToLower();
            ta.processName = CleanPath(data.ProcessName).ToLower();
            ta.username = data.UserName;
            ta.size = data.FileSize;
            ta.hash = GenerateUniqueSignature(ConvertByteArrayToString(data.TLDigest), ta.fullpath, ta.processName).ToUpper();
            ta.sha256 = ConvertByteArrayToString(data.SHA256Digest);
            ta.sha1 = ConvertByteArrayToString(data.SHA1Digest);
            ta.md5 = ConvertByteArrayToString(data.MD5Digest);
            ta.certs = GetEvroRiaCerts(data.Certificates ?? new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(), Tribool.kUnknown);
            ta.remotePresence = data.RemotePresence;
            ta.actionType = ActionType.Execute.Value;
            ta.ParentProcess = new ExecutableObject { FullPath = ta.processName, Path = ta.processName, Hash = ConvertByteArrayToString(data.ProcessTLDigest).ToUpper(),
                Sha256 = ConvertByteArrayToString(data.ProcessSHA256Digest), Username = data.UserName,
                Certificates = GetEvroRiaCerts(data.ProcessCertificates ?? new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(), Tribool.kUnknown) };

            ta = IsPermitAccess(ta, true);
            if (ta.actionid == (int)ActionID.Deny && !ta.monitorOnly)
            {
                if (EvroRiaOverride)
                {
                    ta.monitorOnly = true;
                    ta.notes = "Override";
                }
                else
                    ta = GetMaintenanceMode(ta);
            }
            if (Cache.GetRealtimeActions)
                Cache.RealtimeActionQueue.Enqueue(ta);
            if (ta.actionid != (int)ActionID.Deny)
                return false;

            ActionHelper.AddToActionQueue(ta);
            if (ta.monitorOnly)
                return false;
            Cache.DeniedItems[ta.hash + ta.username] = ta;
            Task.Factory.StartNew(() => CreateTrayReport(ta));
            return true;
        }

        private static void UpdateDriverRingfencedProcessesAsync()
        {
            Task.Factory.StartNew(() => UpdateDriverRingfencedProcesses());
        }

        private static void UpdateDriverRingfencedProcesses()
        {
            lock (_locker)
            {
                evroRia.SetMonitoredProcesses(EvroRiaApi.MonitoringType.Network, _networkProcesses);
                evroRia.SetMonitoredProcesses(EvroRiaApi.MonitoringType.Registry, _registryProcesses);
            }
        }

        public static ApplicationPolicy GetRingfencePolicy(ExecutableObject parentProcess)
        {
            if (parentProcess == null)
                return null;

            ApplicationPolicy matchedPolicy = null;            
            CachedProcessPolicies.TryGetValue(parentProcess.FullPath + parentProcess.Hash + parentProcess.Username, out matchedPolicy);

            if (matchedPolicy != null)
                return matchedPolicy;

            List<string> groups = GetGroupsForUsername(parentProcess.Username);
            List<string> matchedApplications = GetApplicationsForParentProcessCache(parentProcess);

            Cache.ApplicationPolicies.ForEach((p) =>
            {
                if(p.RFPath.ToLower() != parentProcess.Path && p.RFHash != parentProcess.Hash)
                {
                    return;
                }

                else
                {
                    if (!string.IsNullOrEmpty(p.RFUsers))
                    {
                        if (!IsUserMatch(parentProcess.Username, groups, p.RFUsers))
                        {
                            return;
                        }
                    }

                    if (matchedApplications.Contains(p.ApplicationId.ToLower()))
                    {
                        matchedPolicy = p;
                    }
                }
            });

            return matchedPolicy;
        }

        public static EvroRiaAction IsPermitAccess(EvroRiaAction action, bool isExecute)
        {
            var groups = EvroRia.GetGroupsForUsername(action.username);
            ApplicationPolicy ringfencePolicy = null;
            ApplicationPolicy matchPolicy = null;

            bool isRingfenced = TLService.HasRingFencing;
            if(isRingfenced)
            {
                if (isExecute)
                {
                    ringfencePolicy = GetRingfencePolicy(action.ParentProcess);
                    action.notes = String.Empty;
                }
            }            

            string appId = null;

            if (ringfencePolicy != null && string.IsNullOrEmpty(ringfencePolicy.PolicyId))
            {
                ringfencePolicy = null;
            }               

            if (ringfencePolicy != null)
            {
                appId = ringfencePolicy.ApplicationId;

                action.ParentProcess.ApplicationId = appId;
                action.ParentProcess.PolicyId = ringfencePolicy.PolicyId;
            }

            try
            {
                List<string> matchedApplications = EvroRia.GetApplicationsCache(action, appId);
                List<string> assosiatedAppIds = new List<string>();
                action.logAction = true;

                if (ringfencePolicy != null)
                {
                    foreach (var asaApp in ringfencePolicy.advRFPolicy.RFAssociatedApplicationPolicy)
                    {                        
                        assosiatedAppIds.Add(asaApp.ApplicationId.ToLower());
                    }

                    if (!ringfencePolicy.advRFPolicy.RestrictApplicationSpawning)
                    {
                        foreach (string asaApp in assosiatedAppIds)
                        {
                            if (matchedApplications.Contains(asaApp.ToLower()))
                            {
                                action.actionid = (int)ActionID.Permit;
                                action.policyid = ringfencePolicy.PolicyId;
                                action.policyName = ringfencePolicy.PolicyName;
                                action.applicationId = ringfencePolicy.ApplicationId;

                                if (ringfencePolicy.MonitorOnly == MonitorOnlyMode.Monitor)
                                {
                                    action.monitorOnly = true;
                                    action.notes = "Monitoring Policy";
                                }
                                else if (EvroRia.EvroRiaOverride)
                                {
                                    action.monitorOnly = true;
                                    action.notes = "Override";
                                }
                                else if (ringfencePolicy.MonitorOnly == MonitorOnlyMode.Inherit)
                                {
                                    action = GetMaintenanceMode(action);
                                }

                                return action;
                            }
                        }
                    }
                }

                Cache.ApplicationPolicies.ForEach((p) =>
                {
                    //application policies can't be blacklisted even by an override or monitor, as they get to access or are actuall pass through

                    if (matchedApplications.Contains(p.ApplicationId.ToLower()))
                    {
                        #region  Elevation
                        if (ActionType.Elevate == action.ActionType)
                        {
                            if (p.Elevate)
                            {
                                if(string.IsNullOrEmpty(p.PolicyId))
                                {
                                    p.PolicyId = Guid.NewGuid().ToString();
                                }

                                matchPolicy = p;
                                action.actionid = (int)ActionID.Permit;
                                action.policyid = p.PolicyId;
                                action.policyName = p.PolicyName;
                                action.applicationId = p.ApplicationId;
                            }
                            return;
                        }
                        #endregion

                        #region Default Deny/Application Audit
                        if (PolicyConstants.MIMIKATZ == action.filename.ToLower() || action.filename.ToLower().StartsWith("mimikatz"))
                        {
                            action.actionid = (int)ActionID.Deny;
                            return;
                        }

                        if (action.isInstaller && p.AllowInstallers)
                        {
                            matchPolicy = p;
                            action.actionid = (int)ActionID.Permit;
                            action.policyid = p.PolicyId;
                            action.policyName = p.PolicyName;
                            action.applicationId = p.ApplicationId;
                            return;
                        }
                        else if (action.filename.ToLower() == PolicyConstants.WHOAMI && !p.HasWhoAmI)
                        {
                            return;
                        }
                        

                        if (!IsUserMatch(action.username, groups, p.RFUsers))
                        {
                            return;
                        }

                        if (!IsDeviceTypeMatch(action.deviceInterface, p))
                        {
                            return;
                        }

                        if (!IsDeviceSerialNumberMatch(action, p))
                        {
                            return;
                        }

                        // Matched app and the user context can execute the application.
                        matchPolicy = p;
                        action.actionid = (int)ActionID.Permit;
                        action.policyid = p.PolicyId;
                        action.policyName = p.PolicyName;
                        action.applicationId = p.ApplicationId;
                        #endregion
                    }
                });

                if(ringfencePolicy != null)
                {
                    if (action.actionid != (int)ActionID.Deny && ringfencePolicy.advRFPolicy.RestrictApplicationSpawning)
                    {
                        if(ringfencePolicy.MonitorOnly == MonitorOnlyMode.Monitor)
                        {
                            action.monitorOnly = true;
                        }
                        else if(ringfencePolicy.MonitorOnly == MonitorOnlyMode.Inherit)
                        {
                            action = GetMaintenanceMode(action);
                        }

                        action.actionid = (int)ActionID.Permit;
                        action.policyid = ringfencePolicy.PolicyId;
                        action.policyName = ringfencePolicy.PolicyName;
                        action.applicationId = ringfencePolicy.ApplicationId;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }
            

            if (action.actionid == (int)ActionID.Unknown)
            {
                action.actionid = (int)ActionID.Deny;                
            }

            if(matchPolicy != null)
            {
                bool needsStaged = false;

                if (matchPolicy.advRFPolicy.RestrictRegistryAccess)
                {
                    if(action.fullpath.EndsWith(".exe") && !_registryProcesses.Contains(action.fullpath))
                    {
                        _registryProcesses.Add(action.fullpath);
                        needsStaged = true;
                    }                        
                }
                if (matchPolicy.advRFPolicy.RestrictNetworkAccess)
                {
                    if (action.fullpath.EndsWith(".exe") && !_networkProcesses.Contains(action.fullpath))
                    {
                        _networkProcesses.Add(action.fullpath);
                        needsStaged = true;
                    }
                       
                }

                if(needsStaged)
                {
                    UpdateDriverRingfencedProcessesAsync();
                }

                if(action.actionid == (int)ActionID.Deny)
                {
                    if (matchPolicy != null && matchPolicy.ElevationStatus > (int)ElevationStatus.Unchecked )
                    {
                        action.elevationStatus = matchPolicy.ElevationStatus;
                    }
                }
            }
            
            return action;
        }

        private static bool IsUserMatch(string username, List<string> groups, string users)
        {
            bool matched = false;

            if (!string.IsNullOrEmpty(users))
            {
                users = users.ToUpper();
                username = username.ToUpper();
                string usersid = "";
                List<string> azureADGroups = new List<string>();

                if (users.Contains("AZGROUP:"))
                {
                    usersid = SIDHelper.GetSidFromUsername(username);
                }


                foreach (var user in users.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (user.Contains("AZGROUP:"))
                    {
                        var sha = user.Substring(user.IndexOf(':') + 1).ToLower();

                        if (!string.IsNullOrEmpty(usersid) && !string.IsNullOrEmpty(sha))
                        {
                            azureADGroups.Add(Crypto.GenerateSha256(usersid + sha));
                        }
                    }
                    else if (user.Trim() == username || (user.Trim().StartsWith("*") && username.EndsWith(user.Trim().Trim('*'))) || (user.Trim().EndsWith("*") && username.StartsWith(user.Trim().Trim('*'))) || groups.Any(g => g.Equals(user.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    matched = IsAzureADGroupSHAMatch(azureADGroups);
                }

                return matched;
            }
            return true; // No user filter
        }

        /// <summary>
        /// Check if serial number matches application policy
        /// </summary>
        private static bool IsDeviceSerialNumberMatch(EvroRiaAction action, ApplicationPolicy p)
        {
            return string.IsNullOrEmpty(p.DeviceSerialNumbers) || p.DeviceSerialNumbers.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Equals(action.serialNumber, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if serial number matches storage device policy
        /// </summary>
        private static bool IsDeviceSerialNumberMatch(EvroRiaAction action, StoragePolicy p)
        {
            string mname = "";
            string sn = "";

            try
            {
                if(action.serialNumber.Contains(":"))
                {
                    mname = action.serialNumber.Substring(0, action.serialNumber.IndexOf(":") );
                    sn = action.serialNumber.Substring(action.serialNumber.IndexOf(":") + 1, action.serialNumber.Length - action.serialNumber.IndexOf(":") -1 );
                }                
            }
            catch { }

            if (string.IsNullOrEmpty(p.SerialNumber))
                return true;
            if (p.SerialNumber.Equals(action.serialNumber, StringComparison.OrdinalIgnoreCase))
                return true;
            if (mname.Equals(p.SerialNumber, StringComparison.OrdinalIgnoreCase))
                return true;
            if (sn.Equals(p.SerialNumber, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Check if device type matches application policy
        /// </summary>
        private static bool IsDeviceTypeMatch(string deviceType, ApplicationPolicy p)
        {
            return string.IsNullOrEmpty(p.DeviceType) || p.DeviceType.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Equals(deviceType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Answers the driver's elevation consent: the application policies decide it (IsPermitAccess, where a policy with Elevate
        /// permits it). A permitted one is elevated, any other gets the default; the action is queued for upload and reported to the
        /// user's tray, as a permit (information) or, not permitted, with no action (a request).
        /// </summary>
        public static EvroRiaApi.ElevationAction OnElevationConsent(EvroRiaApi.OnElevationConsentData data)
        {
            var ta = new EvroRiaAction();
            ta.datetime = DateTime.UtcNow;
            ta.fullpath = CleanPath(data.ProcessPath).ToLower();
            ta.processName = CleanPath(data.RequestorProcessPath).ToLower();
            ta.username = data.UserName;
            ta.size = data.FileSize;
            ta.hash = GenerateUniqueSignature(ConvertByteArrayToString(data.TLDigest), ta.fullpath, ta.processName).ToUpper();
            ta.sha256 = ConvertByteArrayToString(data.SHA256Digest);
            ta.sha1 = ConvertByteArrayToString(data.SHA1Digest);
            ta.md5 = ConvertByteArrayToString(data.MD5Digest);
            ta.certs = GetEvroRiaCerts(data.Certificates ?? new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(), Tribool.kUnknown);
            ta.actionType = ActionType.Elevate.Value;

            ta = IsPermitAccess(ta, false);
            bool permitted = ta.actionid == (int)ActionID.Permit;
            if (ta.logAction)
                ActionHelper.AddToActionQueue(ta);
            var report = ta.Copy();
            if (!permitted)
                report.actionid = (int)ActionID.Unknown;
            Task.Factory.StartNew(() => CreateTrayReport(report));
            return permitted ? EvroRiaApi.ElevationAction.Allow : EvroRiaApi.ElevationAction.Default;
        }
    }
}
