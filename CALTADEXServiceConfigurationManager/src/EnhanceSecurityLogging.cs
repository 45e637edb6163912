/*
 * Keeps sixteen audit subcategories, identified by GUID, at required audit settings, and writes a
 * fixed setting to each of them when the policy is released. ProcessPolicyChange rebuilds the
 * messages and reloads the global-memory status, then branches on Policy.State. In the active
 * state, ValidateMonitorIsActive polls all settings with a single command, parses each
 * subcategory's line, and records every mismatch in two parallel list fields. ApplyMonitorSettings
 * sets only the subcategories recorded there, so it must follow a validation in the same call.
 * Status goes from pending to completed; a later repair goes from completed to applied, is
 * reported to the unified audit, and is reset to completed.
 */
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// The subcategories and their required settings are fixed in the code. From Policy, only the
    /// name, the IDs, the state and the audit application and process names are read, and Policy
    /// must be assigned before ProcessPolicyChange is called.
    /// </summary>
    public class EnhanceSecurityLogging : ITWPolicyRepository
    {
        private readonly IOSUtil _osUtil;
        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;
        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        public ITWPolicy Policy { get; set; }

        /// <summary>
        /// string name of policy status, using globalconfig memory lookup.
        /// </summary>
        string _policyStatusName = string.Empty;
        /// <summary>
        /// global memory status of policy
        /// </summary>
        int _policyStatus = (int)TW_CM_Status.NewPolicy;

        /// <summary>
        /// Items that failed polling process
        /// </summary>
        List<string> _FailedCategoryList = new List<string>();
        /// <summary>
        /// Guid for items that failed polling process
        /// </summary>
        List<string> _FailedCategoryGuid = new List<string>();


        /// <summary>
        /// Only stores the injected helpers. No command runs until ProcessPolicyChange is called.
        /// </summary>
        public EnhanceSecurityLogging(
            IOSUtil oSUtil,
            IGlobalOps globalOps,
            IEvroRiaAction evroRiaAction)
        {
            _osUtil = oSUtil;
            _globalOps = globalOps;
            _evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// Main processing engine for the monitor.  State is handled in a switch case.
        /// </summary>
        /// <returns>returns true if no errors processed.</returns>
        public bool ProcessPolicyChange()
        {
            // Starts false, so a state that matches no case makes the call return false.
            bool statusHandled = false;

            // Runs before the try block but catches and logs its own errors. The switch then uses
            // whatever messages and status the fields already hold.
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    // Disabled policies run no command, and the call still counts as handled.
                    case (int)TWPolicyStateEnum.Disabled:  // inactive
                        statusHandled = true;
                        break;
                    case (int)TWPolicyStateEnum.Learning: // active


                        /*
                         * Validate/Discovery-First Check monitor settings and see if automatic disable is needed.
                         * This step will validate our known changes are actives
                         * Then exit if valid, so no changes are made to device.
                         * */
                        if (ValidateMonitorIsActive())
                        {
                            // All sixteen subcategories already match, so no set command runs on
                            // this path.
                            statusHandled = true;
                            if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationPending)
                            {
                                // The cycle started at pending and the settings were already in
                                // place, so the status goes straight to completed.
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TWMonitorPolicyStatusValue.ApplicationCompleted);
                                _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationCompleted;
                            }
                            else
                            {
                                /*  validatin has been completed pending configuration
                                 * */

                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            //Retore/enforce settings
                            if (ApplyMonitorSettings())
                            {
                                // ApplyMonitorSettings has already saved the new status by this
                                // point. The check below sees what it left in the field.
                                statusHandled = true;

                                // ApplyMonitorSettings moves completed to applied when it repairs
                                // a device that had already completed. That repair is reported
                                // with the fixed message, and the status drops back to completed
                                // so that the next drift is reported too.
                                if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationApplied)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                    _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationCompleted;
                                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                                }
                            }
                            else
                            {
                                // Reached when a set command failed, when an exception was caught,
                                // or when the mismatch lists were empty because the poll itself
                                // failed.
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                statusHandled = false;
                            }
                        }
                        break;
                    case (int)TWPolicyStateEnum.RequestingRelease:

                        bool releaseSet = false;
                        if (ReleaseMonitorSettings(out releaseSet))
                        {
                            if (releaseSet)
                            {
                            }
                        }
                        else
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                            // A failed release returns false here and leaves the switch early.
                            // This differs from the success path below, which marks the call as
                            // handled.
                            statusHandled = false;
                            break;
                        }
                        statusHandled = true;
                        break;
                    default:

                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading Policy or from the helpers inside the switch land here,
                // and the call reports failure.
                Log.Exception(ex);
                statusHandled = false;
            }
            return statusHandled;
        }

        /// <summary>
        /// Set common used variables
        /// </summary>
        void SetMonitorObjects()
        {
            /*Setup repeated used message string*/
            try
            {
                _validationPassedMessage = $"^^^^The {Policy.PolicyName} Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = $"The {Policy.PolicyName} Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = $"This device is assigned the {Policy.PolicyName} policy configuration, but it can not be applied.";
                _monitorReleaseMessage = $"The {Policy.PolicyName} Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = $"The Monitor for the {Policy.PolicyName} Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // The key is built per configuration. For example, TWConfigurationID 7 gives
                // "Policy7_Status".
                _policyStatusName = String.Format("Policy{0}_Status", Policy.TWConfigurationID);
                // Re-read on every call, so the field follows global memory instead of keeping a
                // value from an earlier call.
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
                //Learning is default when service is restarted.
                if ((_policyStatus == (int)TWMonitorPolicyStatusValue.Unknown || _policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationReleased)
                    && Policy.State == (int)TWPolicyStateEnum.Learning)
                {
                    // An unknown or released status seen in the active state restarts the cycle at
                    // pending. The next successful validation or apply then moves it to completed.
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TWMonitorPolicyStatusValue.ApplicationPending);
                    _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationPending;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Check to see if Monitor is enabled
        /// </summary>
        bool ValidateMonitorIsActive()
        {
            // Stays false on any error or failed poll. ProcessPolicyChange then calls
            // ApplyMonitorSettings, which finds the lists empty and returns false.
            bool active = false;

            try
            {
                // Cleared first so the lists describe only this poll, because ApplyMonitorSettings
                // reads them straight after.
                this._FailedCategoryList.Clear();
                this._FailedCategoryGuid.Clear();

                // The poll-all command set is given no parameters, so an empty list is passed.
                List<string> prms = new List<string>();

                string Output = string.Empty;
                string Error = string.Empty;

                // A single command returns the settings of every subcategory, and each check below
                // searches that same Output text.
                if (ConfigMgrHelper.ExecuteDOSCommand((int)ConfigMgrHelper.CommandSets.AuditCommands_Poll_All, prms, out Output, out Error) == false)
                {
                    Log.Error($"Error: Enhanced Security Logging Discovery Process failed. Output: {Output}");
                    return false;
                }
                // Any text on the error stream counts as a failure, even when the command itself
                // reported success.
                if (!Error.IsNullOrEmpty(true))
                {
                    Log.Error($"Error: Enhanced Security Logging Audit Discovery Processerror detected. Error: {Error}");
                    return false;
                }

                // Each failing check adds a display name and a GUID at the same index of the two
                // lists. Only the GUID list drives ApplyMonitorSettings; the name list is kept
                // alongside it.
                if (IsAuditPoll("{0CCE9211-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Security System Extension");
                    this._FailedCategoryGuid.Add("{0CCE9211-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9212-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("System Integrity");
                    this._FailedCategoryGuid.Add("{0CCE9212-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9213-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("IPsec Driver");
                    this._FailedCategoryGuid.Add("{0CCE9213-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9210-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Security State Change");
                    this._FailedCategoryGuid.Add("{0CCE9210-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE921D-69AE-11D9-BED3-505054503030}", "Success", Output) == false)
                {
                    this._FailedCategoryList.Add("File System");
                    this._FailedCategoryGuid.Add("{0CCE921D-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE921E-69AE-11D9-BED3-505054503030}", "Success", Output) == false)
                {
                    this._FailedCategoryList.Add("Registry");
                    this._FailedCategoryGuid.Add("{0CCE921E-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9228-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Sensitive Privilege Use");
                    this._FailedCategoryGuid.Add("{0CCE9228-69AE-11D9-BED3-505054503030}");
                }
                // The match must be exact, so a Process Creation subcategory set to "Success and
                // Failure" fails this check. It is then set to "Success" by ApplyMonitorSettings.
                if (IsAuditPoll("{0CCE922B-69AE-11D9-BED3-505054503030}", "Success", Output) == false)
                {
                    this._FailedCategoryList.Add("Process Creation");
                    this._FailedCategoryGuid.Add("{0CCE922B-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE922F-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Audit Policy Change");
                    this._FailedCategoryGuid.Add("{0CCE922F-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9230-69AE-11D9-BED3-505054503030}", "Success", Output) == false)
                {
                    this._FailedCategoryList.Add("Authentication Policy Change");
                    this._FailedCategoryGuid.Add("{0CCE9230-69AE-11D9-BED3-505054503030}");
                }

                if (IsAuditPoll("{0CCE9235-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("User Account Management");
                    this._FailedCategoryGuid.Add("{0CCE9235-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9236-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Computer Account Management");
                    this._FailedCategoryGuid.Add("{0CCE9236-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9237-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Security Group Management");
                    this._FailedCategoryGuid.Add("{0CCE9237-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE923A-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Other Account Management Events");
                    this._FailedCategoryGuid.Add("{0CCE923A-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE923F-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("Credential Validation");
                    this._FailedCategoryGuid.Add("{0CCE923F-69AE-11D9-BED3-505054503030}");
                }
                if (IsAuditPoll("{0CCE9232-69AE-11D9-BED3-505054503030}", "Success and Failure", Output) == false)
                {
                    this._FailedCategoryList.Add("MPSSVC rule-level Policy Change");
                    this._FailedCategoryGuid.Add("{0CCE9232-69AE-11D9-BED3-505054503030}");
                }

                // Active only when no subcategory was recorded as failing.
                active = this._FailedCategoryList.Count == 0 ? true : false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return active;
        }

        /// <summary>
        /// Applies the desired audit setting to each category that is non-compliant.
        /// </summary>
        /// <returns>Returns true if no errors, and all audit settings are enforced on the client.</returns>
        bool ApplyMonitorSettings()
        {
            bool applyMonitorSettings = false;
            List<bool> boolChecks = new List<bool>();
            bool bResult = false;
            try
            {
                // This method is reached only after validation returned false. Empty lists
                // therefore mean the poll failed or threw before any mismatch was recorded, and
                // false makes the caller report could-not-be-applied.
                if (this._FailedCategoryGuid.Count == 0)
                {
                    return false;
                }

                // Only subcategories that failed this call's checks are sent a set command.
                foreach (string item in this._FailedCategoryGuid)
                {
                    bResult = false;
                    // Process Creation and Authentication Policy Change are set to "Success".
                    // Every other GUID in the list is set to "Success and Failure".
                    switch (item)
                    {
                        case "{0CCE922B-69AE-11D9-BED3-505054503030}":  // Process Creation
                            // bResult is inverted here: true records a failed command. The check
                            // after the loop therefore looks for any true entry.
                            bResult = SetAuditPoll(item, "Success") == true ? false : true;
                            break;
                        case "{0CCE9230-69AE-11D9-BED3-505054503030}":   //Authentication Policy Change"
                            bResult = SetAuditPoll(item, "Success") == true ? false : true;
                            break;
                        default:
                            bResult = SetAuditPoll(item, "Success and Failure") == true ? false : true;
                            break;
                    }
                    boolChecks.Add(bResult);
                }


                // True when no command failed.
                applyMonitorSettings = boolChecks.Any(a => a.Equals(true)) ? false : true;

                if (applyMonitorSettings)
                {
                    // Pending becomes completed on the first successful apply, and completed
                    // becomes applied on a repair. Applied matches neither branch and is saved
                    // unchanged.
                    if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationPending)
                    {
                        _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationCompleted;
                    }
                    else if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationCompleted)
                    {
                        _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationApplied;
                    }

                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the subcategories already set changed, while
                // the method still returns false.
                Log.Exception(ex);
            }
            return applyMonitorSettings;
        }

        /// <summary>
        /// Release/revert policy's change made to the clientOut parameter will be true if changes were made else false.  Can be used for unified audit to notify monitor is no longer active on the client.  Note:  If monitor is not active and ReleaseMonitorSettings is called no changes and no logging will occur.
        /// </summary>
        /// <returns>Returns true of no errors processed and all reverse/release changes were made true, false if not.</returns>
        bool ReleaseMonitorSettings(out bool releaseSet)
        {
            //increase value 1..2..3 to validate completed values .. When value = 4 no processing will occur.
            bool releaseMonitor = false;
            // Cleared first so that the early return and the exception path both report that no
            // release happened.
            releaseSet = false;
            List<bool> boolChecks = new List<bool>();
            bool bResult = false;
            try
            {
                // Already released: returns success without running any command, so repeated
                // release requests change nothing.
                if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationReleased)
                {
                    return true;
                }

                bResult = false;
                // Each subcategory is set to a fixed value rather than to what it held before the
                // policy. Most become "None" or "Success", and System Integrity stays at "Success
                // and Failure". As in ApplyMonitorSettings, a true bResult marks a failed command.
                bResult = SetAuditPoll("{0CCE9211-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);
                bResult = SetAuditPoll("{0CCE9212-69AE-11D9-BED3-505054503030}", "Success and Failure") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9213-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);


                bResult = SetAuditPoll("{0CCE9210-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE921D-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);
                bResult = SetAuditPoll("{0CCE921E-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9228-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE922B-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE922F-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9230-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9235-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9236-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9237-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE923A-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE923F-69AE-11D9-BED3-505054503030}", "Success") == true ? false : true;
                boolChecks.Add(bResult);

                bResult = SetAuditPoll("{0CCE9232-69AE-11D9-BED3-505054503030}", "None") == true ? false : true;
                boolChecks.Add(bResult);


                // The status moves to released only when all sixteen commands succeeded. Otherwise
                // it stays where it was, and the next release request runs every command again.
                releaseMonitor = boolChecks.Any(a => a.Equals(true)) ? false : true;
                if (releaseMonitor)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TWMonitorPolicyStatusValue.ApplicationReleased);
                    _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationReleased;
                    releaseSet = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return releaseMonitor;
        }

        /// <summary>
        /// Return information to ConfigMgr review and unified audit.
        /// </summary>
        /// <param name="ReturnMessage">message to return.</param>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                // Only flagged calls are queued. The application and process names are copied from
                // Policy before the shared action object is cast and added to the queue.
                if (publishToUnifiedAudit)
                {
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    _evroRiaAction.applicationName = Policy.AppName;
                    _evroRiaAction.processName = Policy.ProcessName;
                    _evroRiaAction.fullpath = ReturnMessage;
                    _evroRiaAction.notes = string.Empty;
                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        #region LOCAL METHODS USED TO RUN AUDITPOL commands

        /// <summary>
        /// Returns true when the subcategory's line in the poll output carries exactly the wanted
        /// setting. For example, the raw line "x,{G},Success," arrives from GetLineFromOutput as "x
        /// {G} Success", and the text after the brace trims to "Success".
        /// </summary>
        private bool IsAuditPoll(string strSubCat, string desiredAudit, string CurrentAuditSets)
        {
            bool found = false;
            try
            {
                string line = GetLineFromOutput(CurrentAuditSets, strSubCat);
                if (!string.IsNullOrEmpty(line))
                {
                    string setVal = string.Empty;
                    // The setting is taken from the text after the first closing brace, so the
                    // GUID has to come before it on the line. A missing line or a missing brace
                    // leaves found false.
                    int psize = line.IndexOf("}");
                    if (psize > 1 && line.Length > psize)
                    {
                        setVal = line.Substring(psize + 1, line.Length - (psize + 1)).Trim();
                        string setValFix = setVal.Replace(",", "");

                        // The comparison ignores case but is otherwise exact. Trailing extra
                        // fields, or "Success" when "Success and Failure" is wanted, make the
                        // check fail.
                        if (string.Equals(desiredAudit.ToLower(), setValFix.ToLower()) == true)
                        {
                            found = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return found;
        }
        /// <summary>
        /// Returns the command helper's success flag. The setting string picks one of four command
        /// sets, and every caller in this class passes "Success", "Success and Failure" or "None".
        /// </summary>
        private bool SetAuditPoll(string subCatagory, string desiredAudit)
        {
            bool success = false;
            List<string> prms = new List<string>();
            string output = string.Empty;
            string error = string.Empty;
            int set = 0;
            try
            {
                switch (desiredAudit)
                {
                    case "Success":
                        set = (int)ConfigMgrHelper.CommandSets.AuditCommands_Set_Success;
                        break;
                    case "Failure":
                        set = (int)ConfigMgrHelper.CommandSets.AuditCommands_Set_Failure;
                        break;
                    case "Success and Failure":
                        set = (int)ConfigMgrHelper.CommandSets.AuditCommands_Set_All;
                        break;
                    case "None":
                        set = (int)ConfigMgrHelper.CommandSets.AuditCommands_Set_None;
                        break;
                }
                // The subcategory GUID is the only parameter passed to the command.
                prms.Add(subCatagory);
                success = ConfigMgrHelper.ExecuteDOSCommand(set, prms, out output, out error);
                if (success == false)
                {
                    // A failed command is logged together with its error text. The caller sees
                    // only the false result.
                    Log.Error($"Auditpol change error modifying " + subCatagory + "  Cause: " + error + ":");
                }
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return success;
        }

        /// <summary>
        /// Returns the first line of the audit output that contains the given text, cleaned up.
        /// </summary>
        private string GetLineFromOutput(string auditText, string sIndex)
        {
            string returnString = string.Empty;
            try
            {
                // Splits on newline only. Carriage returns are stripped from the chosen line
                // afterwards.
                string[] strFiles = auditText.Split('\n');
                // Contains is an ordinal, case-sensitive match, so a GUID must appear in the
                // output with the same letter case used by the callers.
                string[] sCodec = Array.FindAll(strFiles, (s => s.Contains(sIndex)));
                // Only the first matching line is used. Its commas become spaces and its ends are
                // trimmed, and when nothing matches an empty string is returned.
                returnString = !(sCodec == null || sCodec.Length == 0) ? sCodec[0].ToSafeString().Replace("\r", "").Replace(",", " ").Trim() : string.Empty;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return returnString;
        }
        #endregion
    }
}
