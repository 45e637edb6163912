/*
 * Collects Windows logon, lock, unlock, failed-logon and kernel boot events recorded since the
 * last inspection and sends the filtered records to the configuration manager service, serving as
 * the validation step of a policy that changes no settings. ProcessPolicyChange loads the
 * persisted status through SetMonitorObjects and, for an enabled policy, calls
 * ValidateMonitorIsActive. That method reads the event logs, copies each event into a reused
 * clsEventData, filters it and uploads the remaining records with InsertLogonValues. The registry
 * value LogonMonitorLastInspect under CMBaseKey acts as a cursor and advances only after a
 * successful upload, so a failed upload makes the next call read the same window again. Apply and
 * release only adjust the persisted status.
 */
using System;
using System.Collections.Generic;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using System.Linq;

namespace CALTADEX.Service.ConfigurationManager
{
    public class EnableUserLogonReporting : ITWPolicyRepository
    {

        public CALTADEX.Service.Common.Models.ITWPolicy Policy { get; set; }
        private string _monitorFixedMessage = string.Empty;
        private string _validationPassedMessage = string.Empty;
        private string _monitorAppliedMessage = string.Empty;
        private string _monitorCouldNotBeAppliedMessage = string.Empty;
        private string _monitorReleaseMessage = string.Empty;
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        /// <summary>
        /// Reads events from a named Windows log, filtered by a list of event ids and a start time.
        /// </summary>
        private readonly IEventLogHandler _EventLogHandler;
        /// <summary>
        /// Receives each batch of logon records together with the computer id and auth key.
        /// </summary>
        private readonly IConfigMgrHelper _ConfigMgrService;
        private readonly IEvroRiaAction _evroRiaAction;


        public EnableUserLogonReporting(IGlobalOps globalOps,
            IRegistryUtil registryUtil,
            IEventLogHandler eventLogHandler,
            IConfigMgrHelper configmgrService,
            IEvroRiaAction evroRiaAction
        )
        {
            _globalOps = globalOps;
            _registryUtil = registryUtil;
            _EventLogHandler = eventLogHandler;
            _ConfigMgrService = configmgrService;
            _evroRiaAction = evroRiaAction;
        }



        /// <summary>
        /// Returns true for PolicyOff, for any Release, and for Enable when either the event
        /// collection or the apply succeeds. Because ApplyMonitorSettings always succeeds, an
        /// Enable call reaches false only through an exception escaping to the catch.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool processSucceess = false;
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    //policy not assigned to the device
                    case TW_CM_State.PolicyOff:
                        processSucceess = true;
                        break;

                    //policy is assigned to the device
                    case TW_CM_State.Enable:
                        // The status is captured before validation because ValidateMonitorIsActive
                        // advances Applying to PolicyApplied on its own; without this copy the
                        // applied message would not be published on the first successful run.
                        bool wasApplying = _policyStatus == (Int32)TW_CM_Status.Applying;
                        if (ValidateMonitorIsActive())
                        {
                            processSucceess = true;
                            if (wasApplying)
                            {
                                // The applied message goes to the audit queue on the run that
                                // completes the Applying phase. Writing PolicyApplied here also
                                // covers the early return in validation that leaves the status at
                                // Applying.
                                ReturnResponse(_monitorAppliedMessage, true);
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            } else
                                ReturnResponse(_validationPassedMessage);
                        }
                        else
                        {
                            // A failed collection run still reports success here, and the unsaved
                            // window is read again on the next call.
                            if (ApplyMonitorSettings())
                                processSucceess = true;
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                processSucceess = false;
                            }
                        }
                        break;

                    //The Device has unlinked from company and is no longer being monitored this is the emergency remove from all devices process or the policy is no longer assigned to the device
                    case TW_CM_State.Release:
                        bool releaseSet = false;
                        // A failed release is reported but still counts as success.
                        if (!ReleaseMonitorSettings(out releaseSet))
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);

                        processSucceess = true;

                        break;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                processSucceess = false;
            }
            return processSucceess;

        }

        private void SetMonitorObjects()
        {

            try
            {
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                // Unlike the other messages, the applied message names the host taken from
                // SysInfo.HostName.
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration is active and monitoring device: " + SysInfo.HostName;
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";



                // process and reset the status of the policy
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);
                // The status key follows the "Policy{id}_Status" pattern, and an Enable state
                // promotes NewPolicy or Released to Applying below.
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);


                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TW_CM_State.Enable)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Applying);
                    _policyStatus = (int)TW_CM_Status.Applying;
                }



            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns true after collecting the events since the cursor and uploading those that pass
        /// the filters. Any exception, including a failure to parse the stored cursor, returns
        /// false and leaves the cursor unchanged.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool result = false;

            try
            {
                // The cursor is stored as text in the current culture's DateTime format and parsed
                // back with Convert.ToDateTime, so writing and reading must use the same culture.
                string regValue = _registryUtil.GetBriteRenSetting(_globalOps.CMBaseKey, "LogonMonitorLastInspect");
                DateTime? dateLastInspected = null;


                // 1. if the registry key is null or empty, create the reg key and read windows logon events 
                if (regValue.IsNullOrEmpty(true))
                {
                    // On the first run the cursor is set to now, so only events from this moment
                    // on are collected and earlier history is not uploaded.
                    _registryUtil.SetRegistryValue(_globalOps.CMBaseKey, "LogonMonitorLastInspect", "REG_SZ", DateTime.Now.ToString());
                    regValue = DateTime.Now.ToString();
                    dateLastInspected = Convert.ToDateTime(regValue);
                }
                else
                    dateLastInspected = Convert.ToDateTime(regValue);


                // The stamp is taken before the logs are read and saved as the next cursor, so an
                // event logged during the read falls into the next window instead of being missed.
                string inspectStamp = DateTime.Now.ToString();
                List<int> evtIds = new List<int>();
                // These are the Security log ids for the five user logon events; the kernel boot
                // id is read separately from the System log below.
                evtIds.Add((int)EventSourceID.UserLogonSuccess1);
                evtIds.Add((int)EventSourceID.UserLogonSuccess2);
                evtIds.Add((int)EventSourceID.UserLogonFail);
                evtIds.Add((int)EventSourceID.UserLogonLock);
                evtIds.Add((int)EventSourceID.UserLogonUnLock);
                //get events using Security and the evt data
                List<CALTADEX.Service.Common.Models.Event> logonEvents = _EventLogHandler.ReadLogEvents("Security", evtIds, dateLastInspected);
                //get events using System and the system event data
                List<int> evtIds2 = new List<int>();
                evtIds2.Add((int)EventSourceID.KernalBootTime);
                List<CALTADEX.Service.Common.Models.Event> logonEvents1 = _EventLogHandler.ReadLogEvents("System", evtIds2, dateLastInspected);


                // Both lists are merged so that boot and logon events pass through one loop.
                logonEvents.AddRange(logonEvents1);






                // 2. Write all new/unreported booting events to the database via an array
                if (logonEvents == null || logonEvents.Count == 0)
                {
                    // With nothing new, the cursor still advances and the run counts as success.
                    // It returns before the status update at the end, so the status stays as it
                    // was.
                    _registryUtil.SetRegistryValue(_globalOps.CMBaseKey, "LogonMonitorLastInspect", "REG_SZ", inspectStamp);
                    result = true;
                    return result;
                }

                List<LogonValuesModel> logonVals = new List<LogonValuesModel>();


                // One instance is reused for every event; the looked-up fields, the time and the
                // id are reassigned at the top of each iteration.
                clsEventData newEvent = new clsEventData();

                foreach (Event item in logonEvents)
                {

                    // Each value is looked up by its EventData name, and a missing name gives null
                    // through FirstOrDefault.
                    newEvent.UserSID = item.EventData.Where(t => t.Name == "TargetUserSid").Select(s => s.Value).FirstOrDefault();
                    newEvent.UserName = item.EventData.Where(t => t.Name == "TargetUserName").Select(s => s.Value).FirstOrDefault();
                    newEvent.Domain = item.EventData.Where(t => t.Name == "TargetDomainName").Select(s => s.Value).FirstOrDefault();
                    newEvent.LogonID = item.EventData.Where(t => t.Name == "TargetLogonId").Select(s => s.Value).FirstOrDefault();
                    newEvent.LogonType = item.EventData.Where(t => t.Name == "LogonType").Select(s => s.Value).FirstOrDefault();
                    newEvent.LogonProcess = item.EventData.Where(t => t.Name == "LogonProcessName").Select(s => s.Value).FirstOrDefault();
                    newEvent.IpAddress = item.EventData.Where(t => t.Name == "IpAddress").Select(s => s.Value).FirstOrDefault();
                    newEvent.ElevatedToken = item.EventData.Where(t => t.Name == "ElevatedToken").Select(s => s.Value).FirstOrDefault();
                    newEvent.SystemDateTime = item.System.TimeCreated.SystemTime;
                    newEvent.SubStatus = item.EventData.Where(t => t.Name == "SubStatus").Select(s => s.Value).FirstOrDefault();
                    newEvent.EventID = (int)item.System.EventID;

                    // Maps event ids to reported type codes: UserLogonSuccess1 is 1,
                    // UserLogonSuccess2 is 2, UserLogonUnLock is 3, UserLogonLock is 4,
                    // UserLogonFail is 5 and KernalBootTime is 6.
                    switch ((EventSourceID)newEvent.EventID)
                    {
                        case EventSourceID.UserLogonSuccess1:
                            newEvent.EventType = 1;
                            break;

                        case EventSourceID.UserLogonFail:
                            newEvent.EventType = 5;
                            break;

                        case EventSourceID.UserLogonSuccess2:
                            newEvent.EventType = 2;
                            break;

                        case EventSourceID.UserLogonLock:
                            newEvent.EventType = 4;
                            break;

                        case EventSourceID.UserLogonUnLock:
                            newEvent.EventType = 3;
                            break;

                        case EventSourceID.KernalBootTime:
                            newEvent.EventType = 6;
                            break;

                        default:
                            break;
                    }

                    DateTime utc = newEvent.SystemDateTime;
                    TimeZoneInfo tzi = TimeZoneInfo.Local;
                    // For logon events, the event time is converted from UTC to the machine's
                    // local time.
                    DateTime JokerTime = TimeZoneInfo.ConvertTimeFromUtc(utc, tzi);



                    // Boot events keep the unconverted SystemDateTime and are added here, before
                    // and independent of the filters below.
                    if (newEvent.EventID == (int)EventSourceID.KernalBootTime)
                    {
                        JokerTime = newEvent.SystemDateTime;
                        LogonValuesModel newItem = new LogonValuesModel() { ComputerID = _globalOps.ComputerID.ToSafeGuid(), LogonID = newEvent.LogonID, SID = newEvent.UserSID, Domain = newEvent.Domain, UserName = newEvent.UserName, EventTypeID = newEvent.EventType, EventDate = JokerTime, IPAddress = newEvent.IpAddress, AdditionalInfo = string.Empty };
                        logonVals.Add(newItem);
                    }

                    // Events with no mapped type are skipped.
                    if (newEvent.EventType == 0)
                        continue;



                    // Logons made by this process, matched by its app domain friendly name, or by
                    // consent.exe are skipped.
                    if (newEvent.LogonProcess != null)
                        if (newEvent.LogonProcess.Equals(AppDomain.CurrentDomain.FriendlyName) || newEvent.LogonProcess.ToLower().Equals("consent.exe"))
                            continue;



                    // An event with no user SID is skipped, except a failed logon, which is kept
                    // even without an account SID.
                    if (newEvent.UserSID.IsNullOrEmpty(true) && newEvent.EventID != (int)EventSourceID.UserLogonFail)
                        continue;


                    bool isAdmin = false;
                    // Only for UserLogonSuccess1, UserLogonUnLock and the literal id listed with
                    // them is the SID checked for the built-in administrator pattern: longer than
                    // six characters, with _globalOps.Left and Right compared against "S-1-5-" and
                    // "-500".
                    if (newEvent.EventID.IsIn(new int[] { (int)EventSourceID.UserLogonSuccess1, (int)EventSourceID.UserLogonUnLock, 4803 }))
                        isAdmin = (newEvent.UserSID.Length > 6 && _globalOps.Left(newEvent.UserSID, 6) == "S-1-5-" && _globalOps.Right(newEvent.UserSID, 4) == "-500") ? true : false;

                    // For accounts that are not admin, events whose ElevatedToken is "%%1842" are
                    // skipped.
                    if (!isAdmin)
                        if (newEvent.ElevatedToken == "%%1842")
                            continue;

                    // A non-empty logon process must contain USER32, compared case-insensitively;
                    // an empty one passes this filter.
                    if (!string.IsNullOrEmpty(newEvent.LogonProcess))
                        if (!newEvent.LogonProcess.ToUpper().Contains("USER32"))
                            continue;

                    // The SYSTEM account is skipped, compared case-insensitively.
                    if (!string.IsNullOrEmpty(newEvent.UserName))
                        if (newEvent.UserName.ToUpper() == "SYSTEM")
                            continue;

                    // Local and network service names, names starting with UMFD- or DWM-, and
                    // names ending in "$" are skipped.
                    if (newEvent.UserName.IsIn("LOCALSERVICE", "LOCAL SERVICE", "NETWORKSERVICE", "NETWORK SERVICE") || newEvent.UserName.ToUpper().StartsWith("UMFD-") || newEvent.UserName.ToUpper().StartsWith("DWM-") || newEvent.UserName.EndsWith("$"))
                        continue;

                    // Domains containing "@" or equal to NT VIRTUAL MACHINE, with or without
                    // spaces, are skipped.
                    if (!string.IsNullOrEmpty(newEvent.Domain))
                        if (newEvent.Domain.Contains("@") || newEvent.Domain.IsIn("NTVIRTUALMACHINE", "NT VIRTUAL MACHINE"))
                            continue;

                    // Each remaining event becomes one record, stamped with the computer id as a
                    // Guid and the local time computed above.
                    LogonValuesModel newItem1 = new LogonValuesModel() { ComputerID = _globalOps.ComputerID.ToSafeGuid(), LogonID = newEvent.LogonID, SID = newEvent.UserSID, Domain = newEvent.Domain, UserName = newEvent.UserName, EventTypeID = newEvent.EventType, EventDate = JokerTime, IPAddress = newEvent.IpAddress, AdditionalInfo = string.Empty };
                    logonVals.Add(newItem1);

                }

                // If filtering leaves no records, the upload is skipped but the cursor still
                // advances.
                if (logonVals.Count > 0)
                {
                    bool passVal;
                    passVal = _ConfigMgrService.InsertLogonValues(_globalOps.ComputerID, _globalOps.ComputerAuthKey, logonVals);
                    if (!passVal)
                    {
                        result = false;
                        // The throw sends control to the catch, which logs it and returns false
                        // before the cursor is saved, so the same window is read again next time.
                        throw new ApplicationException("The SaveLoginValues Method returned false. See Logfile for exception detail.");
                    }
                }



                // The cursor advances only after a successful upload or when there was nothing to
                // upload.
                _registryUtil.SetRegistryValue(_globalOps.CMBaseKey, "LogonMonitorLastInspect", "REG_SZ", inspectStamp);
                result = true;

                // The status advances as it does on an apply: Applying becomes PolicyApplied,
                // PolicyApplied becomes PolicyFixed, and the result is persisted.
                if (result)
                {
                    if (_policyStatus == (Int32)TW_CM_Status.Applying)
                        _policyStatus = (Int32)TW_CM_Status.PolicyApplied;
                    else if (_policyStatus == (Int32)TW_CM_Status.PolicyApplied)
                        _policyStatus = (Int32)TW_CM_Status.PolicyFixed;

                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return result;
        }

        private bool ApplyMonitorSettings()
        {
            bool result = false;

            try
            {

                // There are no settings to write for this policy, so applying always succeeds.
                result = true;


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return result;
        }

        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool result = false;
            releaseSet = false;

            try
            {

                // Release changes no settings; it only marks the status Released once, and later
                // releases return at this check.
                if (_policyStatus == (Int32)TW_CM_Status.Released)
                    return true;


                result = true;

                if (result)
                {
                    // Persisting Released lets SetMonitorObjects return the policy to Applying
                    // when it is enabled again, and the applied message is then published again.
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;
                    releaseSet = true;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return result;
        }




        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                if (publishToUnifiedAudit)
                {
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    // Fixed application and process names are used here instead of values from the
                    // policy.
                    _evroRiaAction.applicationName = "Configuration Manager";
                    _evroRiaAction.processName = "ProcessConfiguationManagerPolicies";
                    _evroRiaAction.fullpath = ReturnMessage;
                    _evroRiaAction.notes = string.Empty;
                    // The cast needs the injected action to be the concrete EvroRiaAction; any
                    // other implementation throws and is logged by the catch.
                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }


    /// <summary>
    /// Scratch record that holds one event's fields while ValidateMonitorIsActive filters it; its
    /// values are copied into a LogonValuesModel before the next event overwrites them.
    /// </summary>
    public class clsEventData
    {
        public string UserSID { get; set; }

        public string UserName { get; set; }

        public string Domain { get; set; }

        public string LogonID { get; set; }

        public string LogonType { get; set; }

        public string LogonProcess { get; set; }

        public string IpAddress { get; set; }

        public string ElevatedToken { get; set; }

        public int EventID { get; set; }

        /// <summary>
        /// The reported type code is chosen from EventID, from 1 to 6, and 0 means the event is
        /// skipped.
        /// </summary>
        public int EventType { get; set; }

        /// <summary>
        /// The event's creation time as read from the log, treated as UTC for logon events.
        /// </summary>
        public DateTime SystemDateTime { get; set; }

        public string SubStatus { get; set; }

        public string AdditionalInfo { get; set; }

    }

}
