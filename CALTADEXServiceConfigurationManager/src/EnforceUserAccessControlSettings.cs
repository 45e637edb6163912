/*
 * Keeps a device's user account control registry values at the policy's chosen notify setting, and
 * writes each value's DefaultData back on release. ProcessPolicyChange is the entry point:
 * SetMonitorObjects first rebuilds the message texts and reloads the shared status from global
 * memory, then Policy.State picks a branch. In the active state ValidateMonitorIsActive reads
 * every registry value and stamps current and desired data onto the policy's RegistryValue items.
 * ApplyMonitorSettings then writes only the items whose stamped data differ, so it depends on a
 * validation earlier in the same call. Status moves from pending to completed to applied, and each
 * step is saved under a per-configuration key.
 */
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Every method dereferences Policy, so the caller has to assign it before calling
    /// ProcessPolicyChange. Policy is a settable property and is not filled by the constructor.
    /// </summary>
    public class EnforceUserAccessControlSettings : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;
        /// <summary>
        /// These message fields are rebuilt from the policy name by SetMonitorObjects at the start
        /// of every ProcessPolicyChange call, so a renamed policy shows up in the next message.
        /// </summary>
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
        /// Only stores the injected helpers. Policy is assigned separately, and no registry access
        /// happens until ProcessPolicyChange runs.
        /// </summary>
        public EnforceUserAccessControlSettings(
            IRegistryUtil registryUtil,
            IEvroRiaAction evroRiaAction,
            IGlobalOps globalOps)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        /// <summary>
        /// Main processing engine for the monitor.  State is handled in a switch case.
        /// </summary>
        /// <returns>returns true if no errors processed.</returns>
        public bool ProcessPolicyChange()
        {
            // Starts false, so a state that matches no case, handled by the empty default branch,
            // makes the call return false.
            bool statusHandled = false;
            // Called before the try block, but it catches and logs its own errors. If it fails,
            // the switch below runs with whatever messages and status the fields already hold.
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    // Disabled policies are neither read nor written, and the call still counts as
                    // handled.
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
                            // The stamped values already match the desired ones, so the device is
                            // left untouched on this path.
                            statusHandled = true;
                            /*  validatin has been completed pending configuration
                             * */
                            if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationPending)
                            {
                                // The cycle started at pending and the settings were already in
                                // place, so the status skips straight to completed, both in global
                                // memory and in the field.
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TWMonitorPolicyStatusValue.ApplicationCompleted);
                                _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationCompleted;
                            }
                            else
                            {

                                // Called without the audit flag, and ReturnResponse queues nothing
                                // in that case. Steady-state passes therefore add no unified audit
                                // action.
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            //Retore/enforce settings
                            if (ApplyMonitorSettings())
                            {
                                // ApplyMonitorSettings compares the current and desired data that
                                // ValidateMonitorIsActive just stamped on each item, so this
                                // branch relies on the validation above having run first.
                                statusHandled = true;
                            }
                            else
                            {
                                // Reached when any registry write failed, or when an exception was
                                // caught inside ApplyMonitorSettings.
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
                        }
                        // Set on both paths, so a failed release still returns true. Its status is
                        // not changed to released, so the next call with this state attempts every
                        // write again.
                        statusHandled = true;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while reading Policy or calling the helpers inside the
                // switch lands here, and the call reports failure.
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
            // Stays false if anything throws, so an error reads as non-compliant and makes
            // ProcessPolicyChange try to apply the settings.
            bool active = false;
            // -1 stands for "not chosen by the switch". With a notify setting outside 1 to 4, all
            // three desired values become "-1".
            int requiredValueUAC_ConsentPromptBehaviorAdmin = -1;
            int requiredValueUAC_PromptOnSecureDesktop = -1;
            int requiredValueUAC_LUA = -1;
            List<bool> boolChecks = new List<bool>();
            try
            {
                //set the desired values.
                int desiredUACSetting = Convert.ToInt32(Policy.Attributes.UACNotifySetting);
                // Maps notify setting 1 to 4 onto three registry values. For example, setting 3
                // gives ConsentPromptBehaviorAdmin 5, PromptOnSecureDesktop 0 and EnableLUA 1.
                switch (desiredUACSetting)
                {
                    case 1:

                        requiredValueUAC_ConsentPromptBehaviorAdmin = 2;
                        requiredValueUAC_PromptOnSecureDesktop = 1;
                        requiredValueUAC_LUA = 1; //1 - EnableLUA
                        break;
                    case 2:
                        requiredValueUAC_ConsentPromptBehaviorAdmin = 5;
                        requiredValueUAC_PromptOnSecureDesktop = 1;
                        requiredValueUAC_LUA = 1; //1 - EnableLUA
                        break;
                    case 3:  //3 - Notify when apps try to install software or make changes (do not dim my desktop)
                        requiredValueUAC_ConsentPromptBehaviorAdmin = 5;
                        requiredValueUAC_PromptOnSecureDesktop = 0; //0 - PromptOnSecureDesktop
                        requiredValueUAC_LUA = 1; //1 - EnableLUA
                        break;
                    case 4: // 4 - Notifications off(not recommended)
                        requiredValueUAC_ConsentPromptBehaviorAdmin = 0; //0 - ConsentPromptBehaviorAdmin
                        requiredValueUAC_PromptOnSecureDesktop = 0; //0 - PromptOnSecureDesktop
                        requiredValueUAC_LUA = 0; //0 - EnableLUA
                        break;
                    default:

                        break;
                }

                // Every configured registry value is read and checked, not only the three names
                // handled in the switch below.
                foreach (RegistryValue item in Policy.RegistryValues)
                {
                    item.CurrentValueData = _registryUtil.GetRegistryValue(item.KeyPath, item.ValueName, false).ToString();
                    // A missing or empty value is compared as "0". An absent EnableLUA therefore
                    // matches a desired 0 but fails against a desired 1.
                    item.CurrentValueData = item.CurrentValueData.IsNullOrEmpty(true) ? "0" : item.CurrentValueData;

                    // Items with any other name keep the DesiredValueData the policy already
                    // carries and are compared against that.
                    switch (item.ValueName)
                    {
                        case "ConsentPromptBehaviorAdmin":
                            item.DesiredValueData = requiredValueUAC_ConsentPromptBehaviorAdmin.ToString();
                            break;
                        case "PromptOnSecureDesktop":
                            item.DesiredValueData = requiredValueUAC_PromptOnSecureDesktop.ToString();
                            break;
                        case "EnableLUA":
                            item.DesiredValueData = requiredValueUAC_LUA.ToString();
                            break;
                    }

                    // An exact, case-sensitive string comparison, so "1" and "01" count as
                    // different.
                    boolChecks.Add(item.CurrentValueData.Equals(item.DesiredValueData));
                }




                // True only when every item matched. An empty RegistryValues list adds no false
                // entries and therefore reads as active.
                active = boolChecks.Any(item => item == false) ? false : true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return active;
        }

        /// <summary>
        /// Applies the desired value to the registry value if non-compliant.
        /// </summary>
        /// <returns>Returns true if no errors, and all registry values are enforced on the client.</returns>
        bool ApplyMonitorSettings()
        {
            bool applyMonitorSettings = false;
            List<bool> boolChecks = new List<bool>();

            try
            {
                foreach (RegistryValue item in Policy.RegistryValues)
                {
                    // Uses the data stamped by ValidateMonitorIsActive. Matching items are skipped
                    // and add nothing to boolChecks.
                    if (!item.CurrentValueData.Equals(item.DesiredValueData))
                    {
                        bool valueSet = _registryUtil.SetRegistryValue(item.KeyPath, item.ValueName, item.ValueType, item.DesiredValueData, null);
                        boolChecks.Add(valueSet);
                        if (valueSet)
                        {
                            // Each successful write is queued to the unified audit with its old
                            // and new data, for example "ValueName: EnableLUA Old Value: 0 New
                            // Value: 1".
                            ReturnResponse($"{Policy.PolicyName} Policy set/fixed. ValueName: {item.ValueName} Old Value: {item.CurrentValueData} New Value: {item.DesiredValueData}", true);
                        }
                    }
                }

                // True when no write failed, which includes the case where nothing needed writing.
                applyMonitorSettings = boolChecks.Any(item => item == false) ? false : true;
                if (applyMonitorSettings)
                {
                    // Pending becomes completed on the first successful apply, and completed
                    // becomes applied on a later repair. Applied matches neither branch, so it
                    // stays applied.
                    if (
                        _policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationPending
                        )
                    {
                        _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationCompleted;
                    }
                    else if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationCompleted)
                    {
                        _policyStatus = (int)TWMonitorPolicyStatusValue.ApplicationApplied;
                    }
                    // Saved to global memory even when neither branch changed the status.
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception ex)
            {
                // An exception after some writes leaves those changes on the device, while the
                // method still returns false.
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
            try
            {
                // Already released: returns success without touching the registry. Repeated
                // release requests therefore write nothing.
                if (_policyStatus == (int)TWMonitorPolicyStatusValue.ApplicationReleased)
                {
                    return true;
                }

                foreach (RegistryValue item in Policy.RegistryValues)
                {
                    // Every item is written back to its DefaultData, whether or not this policy
                    // ever changed it.
                    boolChecks.Add(_registryUtil.SetRegistryValue(item.KeyPath, item.ValueName, item.ValueType, item.DefaultData, null));
                }


                // The status moves to released only when every write succeeded. Otherwise it stays
                // where it was, and the next release request writes all values again.
                releaseMonitor = boolChecks.Any(item => item == false) ? false : true;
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
                // Only calls with the audit flag reach the action queue. Without the flag, the
                // message is neither queued nor logged.
                if (publishToUnifiedAudit)
                {
                    // Fills the injected action object in place before queuing it. The cast
                    // requires the injected instance to be an EvroRiaAction; otherwise it throws
                    // and the error is logged below.
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    _evroRiaAction.applicationName = "Configuration Manager";
                    _evroRiaAction.processName = "ProcessConfiguationManagerPolicies";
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


    }
}
