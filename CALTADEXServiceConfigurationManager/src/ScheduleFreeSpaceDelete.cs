/*
 * Runs a scheduled free-space wipe of the system drive as one agent policy and tracks its progress
 * in a stored status number. ProcessPolicyChange is the entry point: it first calls
 * SetMonitorObjects to build the audit messages and load the status, then branches on
 * Policy.State. In the monitor state it checks the stored last run time against the schedule, runs
 * the wipe through ConfigMgrHelper when the check fails, and moves the status along 1, 2 and 3.
 * Release sets the status to 4, and only reapply events queue an audit action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using System.Dynamic;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using System.IO;
using System.Management;
using System.DirectoryServices;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using System.Globalization;

namespace CALTADEX.Service.ConfigurationManager
{
    public class ScheduleFreeSpaceDelete : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;
        private readonly IOSUtil _osUtil;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;

        public ITWPolicy Policy { get; set; }

        /// <summary>
        /// Filled from Policy.Attributes.SFSDFrequency on every validation, so it always holds the
        /// value from the latest check.
        /// </summary>
        int _Frequency = 0;
        private const string RanTimeFormat = "yyyy-MM-dd HH:mm:ss,fff";
        private static readonly string PrimaryCommand = "start";
        /// <summary>
        /// The system drive is expanded once, when the type is first initialised, and not on each
        /// run.
        /// </summary>
        private static readonly string PrimaryParam = $"cipher /w:{System.Environment.ExpandEnvironmentVariables("%systemdrive%")}";
        private readonly string[] FreeSpaceDeleteCommand = { PrimaryCommand, PrimaryParam };

        string _monitorFixedMessage, _validationPassedMessage, _monitorAppliedMessage, _monitorCouldNotBeAppliedMessage, _monitorReleaseMessage;

        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private string _policyStatusName = string.Empty;

        public ScheduleFreeSpaceDelete(IGlobalOps globalOps, IOSUtil oSUtil, IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _registryUtil = registryUtil;
            _osUtil = oSUtil;
            _evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// Returns true for learning (0), for a successful or already-passing monitor (1) and
        /// always for release (-1). It returns false when the wipe could not be applied or when an
        /// exception escapes a branch. An unknown state leaves the result false.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            var booOpSuccessful = false;
            // Must run before the switch, because the branches read _policyStatus,
            // _policyStatusName and the message fields that it fills.
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff:
                        booOpSuccessful = true; // Learning
                        break;
                    case TW_CM_State.Enable:  //state 1 is monitor
                        if (ValidateMonitorIsActive())
                        {
                            booOpSuccessful = true;
                            // Status 1 means the policy was newly assigned, so a passing check
                            // moves it to 2 and sends no audit.
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                // Because the second argument is false, ReturnResponse queues
                                // nothing here.
                                ReturnResponse(_validationPassedMessage, false);
                            }
                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                booOpSuccessful = true;
                                // Status 3 is set only by ApplyMonitorSettings when it reruns
                                // while already at 2, so the fixed-policy audit goes out once per
                                // drift.
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                                booOpSuccessful = false;
                            }
                        }

                        break;
                    case TW_CM_State.Release: //state -1 is release
                        bool unregister = false;
                        if (ReleaseMonitorSettings(out unregister))
                        {
                            if (unregister)
                            {

                            }
                        }
                        else
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                        }
                        // Release reports success even when ReleaseMonitorSettings fails.
                        booOpSuccessful = true; // monitor released
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                booOpSuccessful = false;
            }
            return booOpSuccessful;
        }

        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // The status key is built from the configuration ID, so each configuration keeps
                // its own stored status.
                _policyStatusName = $"Policy{Policy.TWConfigurationID}_Status";
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                // A policy that has never been applied (0) or was released (4) and is now in
                // monitor state restarts at 1. This makes the next successful check or apply count
                // as the first time.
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
        /// Starts as matched (true) and becomes false only when both the schedule check and the
        /// start-time check pass. If the frequency is not 1, 2 or 3, or an exception is logged, it
        /// returns true and no wipe runs.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool matched = true;
            bool check = false;

            try
            {
                _Frequency = Convert.ToInt32(Policy.Attributes.SFSDFrequency);

                DateTime inTime = Policy.Attributes.SFSDTimeToRun;
                // An empty stored value, or one not in this exact pattern, counts as a wipe that
                // never ran, so the schedule check passes.
                string ranTimeString = _registryUtil.GetBriteRenSetting("Remove/This/Path", "SFSD");
                DateTime ranTime;
                if (!DateTime.TryParseExact(ranTimeString, RanTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out ranTime))
                {
                    ranTime = DateTime.MinValue; //never ran so force run
                }


                DateTime currTime = DateTime.UtcNow;
                // Frequency 1 adds one day, 2 adds six days and 3 adds one calendar month to the
                // last run time. For example, with frequency 1 and a last run of 10:00 yesterday,
                // at 11:00 today 10:00 <= 11:00 makes check true.
                switch (_Frequency)
                {
                    case 1:
                        check = ranTime.AddDays(1) <= DateTime.UtcNow;
                        break;
                    case 2:
                        check = ranTime.AddDays(6) <= DateTime.UtcNow;
                        break;
                    case 3:
                        check = ranTime.AddMonths(1) <= DateTime.UtcNow;
                        break;
                }

                // The second condition needs the configured SFSDTimeToRun to lie in the past.
                if (check && inTime<DateTime.UtcNow)
                {
                    matched = false;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return matched;
        }

        /// <summary>
        /// Sends the expanded system drive as the only argument to the FREE_SPACE_CMD execution
        /// type. On success it stores the run time, and the final result is that of the registry
        /// write.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            bool matched = false;
            try
            {
                // build a command to delete everything free space
                List<string> toSend = new List<string>();
                toSend.Add(System.Environment.ExpandEnvironmentVariables("%systemdrive%").ToString());

                string output = string.Empty;
                string error = string.Empty;

                // The command output is not used; only the error text is logged on failure.
                matched = ConfigMgrHelper.ExecuteDOSCommand(ConfigMgrHelper.ExecutionType.FREE_SPACE_CMD, toSend, out output, out error);

                if (!matched)
                {
                    Log.Error("Error running Free Space delete: " + error);
                }
                else
                {
                    matched = _registryUtil.SetBriteRenSetting("Remove/This/Path", "SFSD", DateTime.UtcNow.ToString(RanTimeFormat, CultureInfo.InvariantCulture));
                }

                // Status moves only after both the command and the registry write succeed. A first
                // apply moves it from 1 to 2, a later apply moves it from 2 to 3, and any other
                // status is written back unchanged.
                if (matched)
                {
                    if (_policyStatus == (int)TW_CM_Status.Applying)// First time we are applying it
                        _policyStatus = (int)TW_CM_Status.PolicyApplied;
                    else if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                    {
                        //We are forcing a minor change from 2 to 3, in order to produce an audit once due to a drift. We always want to see an audit but
                        //we do not want them every minute
                        _policyStatus = (int)TW_CM_Status.PolicyFixed;
                    }
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return matched;
        }


        /// <summary>
        /// releaseSet stays false when the status was already 4, so the caller can tell a fresh
        /// release from a repeated one. Both cases return true.
        /// </summary>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool matched = false;
            releaseSet = false;
            try
            {
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true; //It is already released
                }

                matched = true;
                if (matched)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;
                    releaseSet = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return matched;
        }

        /// <summary>
        /// Queues an audit only when publishToUnifiedAudit is true; calls with false do nothing.
        /// The one injected _evroRiaAction is overwritten on each call, and the message is placed
        /// in its fullpath field.
        /// </summary>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                if (publishToUnifiedAudit)
                {
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    _evroRiaAction.applicationName = Policy.AppName;
                    _evroRiaAction.processName = Policy.ProcessName;
                    _evroRiaAction.fullpath = ReturnMessage;
                    _evroRiaAction.notes = string.Empty;
                    // The cast throws if the injected object is not a EvroRiaAction; the catch
                    // logs it and nothing is queued.
                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }
}
