/*
 * Polls the Windows System and Security event logs for log-clear events and raises a health-center
 * alert and an audit action for each one. ProcessPolicyChange drives everything. SetMonitorObjects
 * runs first to build the messages and to read or advance the stored policy status, and then the
 * policy state picks the path. In the monitor path the scan covers only the window since the
 * previous poll, whose time is kept in the registry under CMBaseKey. _twEventLogInfo is shared
 * with ReturnResponse, which reads its timestamp, so it has to hold the event being reported
 * before a publishing call.
 */
#region

using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;
using System;

#endregion

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Policy has to be set before ProcessPolicyChange is called, because both SetMonitorObjects
    /// and the state switch read it.
    /// </summary>
    public class MonitorEventLogClearing : ITWPolicyRepository
    {
        readonly IGlobalOps _globalOps;
        readonly IEvroRiaAction _evroRiaAction;
        readonly IConfigMgrHelper _configMgrHelper;
        readonly IHealthCenterAlert _healthCenterAlert;
        private readonly IRegistryUtil _registryUtil;

        string _monitorFixedMessage;
        string _validationPassedMessage;
        string _monitorAppliedMessage;
        string _monitorCouldNotBeAppliedMessage;
        string _monitorReleaseMessage;
        /// <summary>
        /// Holds the global status key for this configuration, built in SetMonitorObjects, for
        /// example "Policy42_Status" for TWConfigurationID 42.
        /// </summary>
        string _policyStatusName = string.Empty;

        /// <summary>
        /// The event currently being reported. ReturnResponse reads its TWTimeStamp when
        /// publishing, so it must not be null on that path.
        /// </summary>
        TWEventLogInfo _twEventLogInfo;
        public ITWPolicy Policy { get; set; }


        /// <summary>
        /// This is only a starting value. SetMonitorObjects overwrites it with the stored status on
        /// every ProcessPolicyChange call.
        /// </summary>
        int _policyStatus = (int)TW_CM_Status.NewPolicy;


        public MonitorEventLogClearing(IEvroRiaAction evroRiaAction, IGlobalOps globalOps, IHealthCenterAlert healthCenterAlert,
            IRegistryUtil registryUtil, IConfigMgrHelper configMgrHelper)
        {
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
            _healthCenterAlert = healthCenterAlert;
            _registryUtil = registryUtil;
            _configMgrHelper = configMgrHelper;
        }



        /// <summary>
        /// Returns true for the Assigned and Release states. The Monitor state, any unmatched state
        /// and any caught exception all leave the result false.
        /// </summary>
        public bool ProcessPolicyChange()
        {

            bool releaseResult = false;


            // Runs outside the try block because it catches and logs its own exceptions, so a
            // failure there still lets the switch run with whatever fields were already set.
            SetMonitorObjects();
            try
            {

                switch (Policy.State)
                {

                    case (int)EvroRiaPolicyState.Assigned:

                        releaseResult = true;
                        break;
                    case (int)EvroRiaPolicyState.Monitor:

                        _twEventLogInfo = new TWEventLogInfo();
                        // The registry keeps the end of the previous poll, so consecutive scans
                        // cover adjacent windows.
                        DateTime startQueryDateTime = GetLastPollRuntime("EventlogClearLastInspect");
                        // When this flag is true, System-log clears are kept only for the System
                        // and Application channels. Security-log clears are reported either way.
                        bool applyFilter = Policy.Attributes.MELCMonitorAppSysSec;

                        List<TWEventLogInfo> logClearsFound = ScanEventLogForLogClear(startQueryDateTime, applyFilter);

                        if (logClearsFound.Count > 0)
                        {
                            foreach (var eventInfo in logClearsFound)
                            {

                                // One alert object is reused for every event, and its fields are
                                // overwritten before each insert so that each message carries only
                                // the current event.
                                _healthCenterAlert.Severity = Policy.Attributes.MELCSeverity;
                                _healthCenterAlert.Summary = Policy.Attributes.MELCSummary;
                                _healthCenterAlert.Detail = "Computer: " + eventInfo.TWDomain + " Username: " + eventInfo.TWUserName + " Channel/Log Message: " + eventInfo.TWChannel;

                                _configMgrHelper.InsertHealthCenterAlertMessage(
                                    _globalOps.ComputerID,
                                    _globalOps.ComputerAuthKey,
                                    ConfigMgrHelper.TargetURL,
                                    ConfigMgrHelper.apiURL,
                                    _healthCenterAlert);


                                // Assigned before ReturnResponse so the queued audit action takes
                                // this event's creation time rather than the time it was sent.
                                _twEventLogInfo = eventInfo;
                                ReturnResponse("Event Log Clearing Info: " + _healthCenterAlert.Detail, true);

                            }
                        }

                        // Recorded even when the scan failed, because ScanEventLogForLogClear
                        // catches its own exceptions and returns whatever it collected.
                        SetLastPollRuntime("EventlogClearLastInspect");

                        // The first successful pass after SetMonitorObjects moves the status from
                        // Monitoring to Applied. For example, a policy taken from NotSet goes to
                        // Monitoring and then to Applied within the same call.
                        if (_policyStatus == (int)EvroRiaMonitorStatus.ps_PolicyStatus_Monitoring)
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)EvroRiaMonitorStatus.ps_PolicyStatus_Applied);
                            _policyStatus = (int)EvroRiaMonitorStatus.ps_PolicyStatus_Applied;
                        }
                        else
                        {
                            // The publish flag is false, so ReturnResponse neither reads
                            // _twEventLogInfo nor queues an action here.
                            ReturnResponse(_validationPassedMessage, false);
                        }


                        break;
                    case (int)EvroRiaPolicyState.Release:
                        // The out flag is discarded, and the result is true whether or not the
                        // status had already been set to ReleaseMonitor.
                        if (!ReleaseMonitorSettings(out bool _reserveFileWasCreated))
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                        }

                        releaseResult = true;

                        break;


                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                releaseResult = false;
            }


            return releaseResult;
        }

        /// <summary>
        /// Rebuilds the message texts from the policy name and loads the stored status. A status of
        /// NotSet or ReleaseMonitor combined with a Monitor policy state is promoted to Monitoring,
        /// both in storage and in the field, so a re-monitored policy starts the
        /// Monitoring-to-Applied sequence again.
        /// </summary>
        void SetMonitorObjects()
        {

            try
            {

                _validationPassedMessage = @"^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = @"The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = @"This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = @"The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";

                //Used if the monitor detects that the configuration is not matched.
                _monitorFixedMessage = @"The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                _policyStatusName = $"Policy{Policy.TWConfigurationID}_Status";
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);


                if ((_policyStatus == (int)EvroRiaMonitorStatus.ps_PolicyStatus_NotSet
                     || _policyStatus == (int)EvroRiaMonitorStatus.ps_PolicyStatus_ReleaseMonitor)
                    && Policy.State == (int)EvroRiaPolicyState.Monitor)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)EvroRiaMonitorStatus.ps_PolicyStatus_Monitoring);
                    _policyStatus = (int)EvroRiaMonitorStatus.ps_PolicyStatus_Monitoring;
                }




            }
            catch (Exception ex)
            {
                Log.Exception(ex);


            }

        }

        bool ValidateMonitorIsActive()
        {
            bool monitorCriteriaFailed = false;

            try
            {
                monitorCriteriaFailed = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return monitorCriteriaFailed;
        }

        /// <summary>
        /// Writes Monitoring to the stored status and returns true. It returns false only if that
        /// write throws, and unlike ReleaseMonitorSettings it leaves _policyStatus unchanged.
        /// </summary>
        bool ApplyMonitorSettings()
        {
            bool configurationSuccess = false;

            try
            {


                configurationSuccess = true;


                if (configurationSuccess)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)EvroRiaMonitorStatus.ps_PolicyStatus_Monitoring);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }

            return configurationSuccess;
        }

        /// <summary>
        /// Returns true early when the status is already ReleaseMonitor, and in that case
        /// releaseSet stays false. Otherwise it stores ReleaseMonitor, mirrors it in the field and
        /// sets releaseSet. It returns false only when the status write throws.
        /// </summary>
        bool ReleaseMonitorSettings(out bool releaseSet)
        {

            bool configurationSuccess = false;
            releaseSet = false;


            try
            {

                if (_policyStatus == (int)EvroRiaMonitorStatus.ps_PolicyStatus_ReleaseMonitor)
                {
                    //already set for escalated release, so return true;
                    return true;
                }

                configurationSuccess = true;


                if (configurationSuccess)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)EvroRiaMonitorStatus.ps_PolicyStatus_ReleaseMonitor);
                    _policyStatus = (int)EvroRiaMonitorStatus.ps_PolicyStatus_ReleaseMonitor;
                    releaseSet = true;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }

            return configurationSuccess;
        }

        /// <summary>
        /// Does nothing unless publishToUnifiedAudit is true. The injected action object is shared,
        /// so each call overwrites all of its fields before queuing it.
        /// </summary>
        void ReturnResponse(string returnMessage, bool publishToUnifiedAudit = false)
        {

            try
            {
                if (publishToUnifiedAudit)
                {
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    _evroRiaAction.applicationName = Policy.AppName;
                    _evroRiaAction.processName = Policy.ProcessName;
                    // Falls back to the current UTC time when the timestamp string is empty or
                    // converts to DateTime.MinValue.
                    DateTime timestampDT = _twEventLogInfo.TWTimeStamp.ToSafeDateTime();
                    _evroRiaAction.datetime =
                        !_twEventLogInfo.TWTimeStamp.IsNullOrEmpty() && timestampDT != DateTime.MinValue ? timestampDT : DateTime.UtcNow;


                    _evroRiaAction.fullpath = returnMessage;


                    _evroRiaAction.notes = string.Empty;



                    // The cast requires the injected instance to be a concrete EvroRiaAction. Any
                    // other implementation throws InvalidCastException, which the catch below only
                    // logs.
                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }
        }


        /// <summary>
        /// Queries event 104 in the System log and event 1102 in the Security log, both from the
        /// Microsoft-Windows-Eventlog provider and created after the start time. The System results
        /// are read fully before the Security results. An exception stops the scan, and the events
        /// collected so far are still returned.
        /// </summary>
        List<TWEventLogInfo> ScanEventLogForLogClear(DateTime startQueryDateTime, bool applyFilter)
        {
            List<TWEventLogInfo> logClearsFound = new List<TWEventLogInfo>();
            EventLogReader logReaderSystemLog = null;
            EventLogReader logReaderSecurityLog = null;

            try
            {
                string currentComputerName = Environment.ExpandEnvironmentVariables("%computername%");
                // Event XPath compares SystemTime as UTC, so the local start time is converted and
                // written in round-trip "o" form. The strict ">" comparison excludes an event
                // stamped at exactly the previous poll time.
                var startQueryDateTimeString = startQueryDateTime.ToUniversalTime().ToString("o");
                var querySystemLog = "*[System[(EventID=104)]] and *[System[Provider[@Name='Microsoft-Windows-Eventlog']]] and *[System[TimeCreated[@SystemTime>'" + startQueryDateTimeString + "']]]";
                var querySecurityLog = "*[System[(EventID=1102)]] and *[System[Provider[@Name='Microsoft-Windows-Eventlog']]] and *[System[TimeCreated[@SystemTime>'" + startQueryDateTimeString + "']]]";

                EventLogQuery eventsQuerySystemLog = new EventLogQuery("System", PathType.LogName, querySystemLog);
                EventLogQuery eventsQuerySecurityLog = new EventLogQuery("Security", PathType.LogName, querySecurityLog);
                logReaderSystemLog = new EventLogReader(eventsQuerySystemLog);
                logReaderSecurityLog = new EventLogReader(eventsQuerySecurityLog);

                //System Channel log
                while (logReaderSystemLog != null)
                {
                    EventRecord eventInstance = logReaderSystemLog.ReadEvent();
                    if (eventInstance == null)
                        break;

                    // The selector order fixes the indexes used below: 0 is the creation time, 1
                    // the user, 2 the domain and 3 the cleared channel.
                    string[] propertySelectorQuery = { "Event/System/TimeCreated/@SystemTime", "Event/UserData/LogFileCleared/SubjectUserName", "Event/UserData/LogFileCleared/SubjectDomainName", "Event/UserData/LogFileCleared/Channel" };
                    EventLogPropertySelector propertySelector = new EventLogPropertySelector(propertySelectorQuery);
                    IList<object> properties = ((EventLogRecord)eventInstance).GetPropertyValues(propertySelector);

                    // ReplaceHexadecimalSymbols returns null if the regex fails. The IsNullOrEmpty
                    // checks below turn both null and empty values into "-unknown-".
                    string eventLogTimeCreated = ReplaceHexadecimalSymbols(properties[0].ToString());
                    string eventSubjectUserName = ReplaceHexadecimalSymbols(properties[1].ToString());
                    string eventSubjectDomainName = ReplaceHexadecimalSymbols(properties[2].ToString());
                    string eventChannelCleared = ReplaceHexadecimalSymbols(properties[3].ToString());

                    // The formatted description, not the channel name, is stored in TWChannel. The
                    // channel name is used only by the filter.
                    string eventDescription = ReplaceHexadecimalSymbols(eventInstance.FormatDescription());


                    if (eventLogTimeCreated.IsNullOrEmpty())
                        eventLogTimeCreated = "-unknown-";
                    if (eventSubjectUserName.IsNullOrEmpty())
                        eventSubjectUserName = "-unknown-";
                    if (eventSubjectDomainName.IsNullOrEmpty())
                        eventSubjectDomainName = "-unknown-";
                    if (eventChannelCleared.IsNullOrEmpty())
                        eventChannelCleared = "-unknown-";
                    if (eventDescription.IsNullOrEmpty())
                        eventDescription = "-unknown-";



                    if (applyFilter)
                    {
                        // The comparison ignores case through ToLower. A channel that came back as
                        // "-unknown-" is dropped whenever the filter is on.
                        if (eventChannelCleared.ToLower() == "system" || eventChannelCleared.ToLower() == "application")
                        {
                            logClearsFound.Add(new TWEventLogInfo { TWUserName = eventSubjectUserName, TWDomain = eventSubjectDomainName, TWChannel = eventDescription, TWTimeStamp = eventLogTimeCreated });
                        }
                    }
                    else
                        logClearsFound.Add(new TWEventLogInfo { TWUserName = eventSubjectUserName, TWDomain = eventSubjectDomainName, TWChannel = eventDescription, TWTimeStamp = eventLogTimeCreated});
                    // Each record is disposed as soon as it has been read, so only one handle is
                    // held at a time.
                    eventInstance.Dispose();
                }


                //Security Channel log
                while (logReaderSecurityLog != null)
                {
                    EventRecord eventInstance = logReaderSecurityLog.ReadEvent();
                    if (eventInstance == null)
                        break;



                    // The Security event is read without a channel path. Its TWChannel is the
                    // fixed sentence below, because this query only ever returns Security-log
                    // clears.
                    string[] propertySelectorQuery = { "Event/System/TimeCreated/@SystemTime", "Event/UserData/LogFileCleared/SubjectUserName", "Event/UserData/LogFileCleared/SubjectDomainName" };
                    EventLogPropertySelector propertySelector = new EventLogPropertySelector(propertySelectorQuery);
                    IList<object> properties = ((EventLogRecord)eventInstance).GetPropertyValues(propertySelector);


                    string eventLogTimeCreated = ReplaceHexadecimalSymbols(properties[0].ToString());
                    string eventSubjectUserName = ReplaceHexadecimalSymbols(properties[1].ToString());
                    string eventSubjectDomainName = ReplaceHexadecimalSymbols(properties[2].ToString());


                    if (eventLogTimeCreated.IsNullOrEmpty())
                        eventLogTimeCreated = "-unknown-";
                    // These checks compare only with string.Empty, so a null left by a failed
                    // regex passes through unchanged, whereas the System loop would replace it
                    // with "-unknown-".
                    if (eventSubjectUserName == string.Empty)
                        eventSubjectUserName = "-unknown-";
                    if (eventSubjectDomainName == string.Empty)
                        eventSubjectDomainName = "-unknown-";



                    logClearsFound.Add(new TWEventLogInfo { TWUserName = eventSubjectUserName, TWDomain = eventSubjectDomainName, TWChannel = "The Security Audit Log was cleared.", TWTimeStamp = eventLogTimeCreated});
                    eventInstance.Dispose();

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }
            finally
            {
                // Both readers are disposed even when a query or a read throws, and the null
                // checks cover a failure before they were created.
                logReaderSystemLog?.Dispose();
                logReaderSecurityLog?.Dispose();
            }

            return logClearsFound;
        }



        /// <summary>
        /// Strips the control characters 0x00 to 0x08, 0x0B, 0x0C and 0x0E to 0x1F, plus the
        /// ampersand 0x26, while keeping tab, line feed and carriage return. For example, "A&amp;B"
        /// becomes "AB". A null input returns null, and a regex failure is logged and also returns
        /// null.
        /// </summary>
        private string ReplaceHexadecimalSymbols(string txt)
        {
            if (txt == null) return null;
            string r = null;
            try
            {
                string regexPattern = @"[\x00-\x08\x0B\x0C\x0E-\x1F\x26]";
                r = Regex.Replace(txt, regexPattern, "", RegexOptions.Compiled).ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

            }

            return r;
        }

        /// <summary>
        /// Defaults to the current local time minus CMMonitorInterval minutes, so an interval of 15
        /// starts the scan 15 minutes back. That default is used when the stored value is empty or
        /// when reading it throws, for example when a null value fails on ToString.
        /// </summary>
        DateTime GetLastPollRuntime(string valueName)
        {

            var _defaultStartQueryOnException = DateTime.Now.AddMinutes(-Reg.CMMonitorInterval);

            DateTime returnDT = _defaultStartQueryOnException;
            try
            {
                var _lastRuntimeObj = _registryUtil.GetRegistryValue(_globalOps.CMBaseKey, valueName);
                returnDT = (_lastRuntimeObj.ToString().IsNullOrEmpty()
                    ? DateTime.Now.AddMinutes(-Reg.CMMonitorInterval)
                    : _lastRuntimeObj).ToSafeDateTime();

            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                return returnDT;


            }
            return returnDT;

        }

        /// <summary>
        /// Stores the local current time as a REG_SZ string, which GetLastPollRuntime later turns
        /// back into a DateTime through ToSafeDateTime.
        /// </summary>
        void SetLastPollRuntime(string valueName)
        {
            _registryUtil.SetRegistryValue(_globalOps.CMBaseKey, valueName, KeyValues.RegDataTypes.REG_SZ, DateTime.Now);
        }
    }

    /// <summary>
    /// Carries one detected clear. TWChannel holds the event description or the fixed Security text
    /// rather than a channel name, and TWTimeStamp is the raw time string or "-unknown-".
    /// </summary>
    public class TWEventLogInfo
    {
        public string TWUserName { get; set; }
        public string TWDomain { get; set; }
        public string TWChannel { get; set; }
        public string TWTimeStamp { get; set; }
    }
}
