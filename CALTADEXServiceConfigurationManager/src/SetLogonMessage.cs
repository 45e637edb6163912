/*
 * Keeps the logon caption and text registry values equal to the policy's ELMMessageTitle and
 * ELMMessageText, and restores or deletes them when the policy is released. ProcessPolicyChange
 * first runs SetMonitorObjects, which builds the messages and loads the persisted status under
 * Policy{TWConfigurationID}_Status, and then dispatches on Policy.State. In the Enable state,
 * checking and correcting happen in one step: ValidateAndSetMonitor rewrites any value that
 * differs, publishes each change and advances the status. Release writes each value's DefaultData,
 * or deletes the value when it has none, and then marks the status Released.
 */
using System;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Status and last-read values persist between calls on the same instance, and Policy must be
    /// assigned before ProcessPolicyChange runs.
    /// </summary>
    public class SetLogonMessage : ITWPolicyRepository
    {
        #region  Class Variable/Value Declarations

        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;

        private string _monitorFixedMessage;
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private string _validationPassedMessage;

        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        /// <summary>
        /// Last caption and text read from the registry; they supply the old-value part of the
        /// audit message.
        /// </summary>
        private string _LogonTitle;
        private string _LogonMessage;

        public ITWPolicy Policy { get; set; }

        #endregion

        public SetLogonMessage(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction,
            IGlobalOps globalOps)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        // Process the Monitor state, based on if the configuration is assigned, a release notice, or validation only during the service run 
        public bool ProcessPolicyChange()
        {
            // Enable returns the result of ValidateAndSetMonitor or of the apply step, PolicyOff
            // and Release return true, and any other state or any exception returns false.
            var success = false;

            ///Setup/Get Monitor Related Objects
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff: // Policy not applied to Dvice - do nothing
                        success = true;
                        break;
                    case TW_CM_State.Enable: // Policy applied to Device
                    {
                        // ValidateAndSetMonitor both checks and fixes values, so it returns true
                        // even after rewriting them. The apply branch is reached only when it
                        // returns false, which happens on an exception or when the policy has no
                        // registry values.
                        if (ValidateAndSetMonitor())
                        {
                            success = true;
                            // check for fixed max
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            // Apply Monitor Settings
                            if (ApplyMonitorSettings())
                            {
                                success = true;
                            }
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                success = false;
                            }
                        }
                        break;
                    }
                    case TW_CM_State.Release: // Policy released from Device
                    {
                        var releaseSet = false;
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

                        // Release always reports success. A failed release leaves the status
                        // unchanged, so the next call repeats the attempt.
                        success = true;

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                success = false;
            }
            return success;
        }

        private void SetMonitorObjects()
        {
            try
            {
                // Returns to Unified Audit
                _validationPassedMessage = "^^^^The " + Policy.PolicyName +
                                           " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName +
                                                   " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName +
                                         " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName +
                                       " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";
                // Example: TWConfigurationID 7 gives Policy7_Status, so each configuration ID has
                // its own stored status.
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);

                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                // A new or released policy that is enabled is marked Applying before validation,
                // which lets ValidateAndSetMonitor promote it to PolicyApplied.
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

        // Validate Monitor Active Methods
        private bool ValidateAndSetMonitor()
        {
            // Returns false when there are no registry values or when an exception occurs.
            // Otherwise it returns true after handling any mismatch, whether or not the rewrites
            // succeeded.
            var monitorIsActive = false;

            try
            {
                if (Policy.RegistryValues.Count == 0) return false;

                foreach (var regvalue in Policy.RegistryValues)
                {
                    // Names are matched case-insensitively through ToLower. Each value is read,
                    // compared ordinally with the policy attribute, and rewritten only when it
                    // differs.
                    if (regvalue.ValueName.ToLower() == "legalnoticecaption")
                    {
                        _LogonTitle = _registryUtil.GetRegistryValue(regvalue.KeyPath, regvalue.ValueName, false).ToString();

                        if (!_LogonTitle.Equals(Policy.Attributes.ELMMessageTitle))
                        {
                            var updateRegistryStatus = _registryUtil.SetRegistryValue(regvalue.KeyPath, regvalue.ValueName, regvalue.ValueType, Policy.Attributes.ELMMessageTitle, null);
                            if (updateRegistryStatus)
                            {
                                // Each successful rewrite is published at once with the old and
                                // new values, and an empty old value is shown as "Not Set".
                                // Example: changing an empty title to "Notice" publishes "... New
                                // Title: Notice, Old Title: Not Set".
                                ReturnResponse(Policy.PolicyName + " Policy set/fixed. New Title: " + Policy.Attributes.ELMMessageTitle + ", Old Title: " + (_LogonTitle.IsNullOrEmpty() ? "Not Set" : _LogonTitle), true);
                            }
                        }
                    }
                    if (regvalue.ValueName.ToLower() == "legalnoticetext")
                    {
                        _LogonMessage = _registryUtil.GetRegistryValue(regvalue.KeyPath, regvalue.ValueName, false).ToString();

                        if (!_LogonMessage.Equals(Policy.Attributes.ELMMessageText))
                        {
                            var updateRegistryStatus = _registryUtil.SetRegistryValue(regvalue.KeyPath, regvalue.ValueName, regvalue.ValueType, Policy.Attributes.ELMMessageText, null);
                            if (updateRegistryStatus)
                            {
                                ReturnResponse(Policy.PolicyName + " Policy set/fixed. New Text: " + Policy.Attributes.ELMMessageText + ", Old Text: " + (_LogonMessage.IsNullOrEmpty() ? "Not Set" : _LogonMessage), true);
                            }
                        }
                    }
                }

                monitorIsActive = true;

                // The status advances on every successful run, not only after a rewrite: Applying
                // becomes PolicyApplied, PolicyApplied becomes PolicyFixed, and the value is
                // written back each time.
                if (monitorIsActive)
                {
                    if (_policyStatus == (int)TW_CM_Status.Applying)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyApplied;
                    }
                    else if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyFixed;
                    }
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return monitorIsActive;
        }

        private bool ApplyMonitorSettings()
        {
            var monitorApply = true;

            try
            {
                // No Apply Required - Other monitor will correct value(s)
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return monitorApply;
        }

        //Release Monitor - method to remove Monitor settings / Monitor release
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            // Sets each value back to its DefaultData, or deletes it when DefaultData is empty or
            // the literal "NULL". A failure is remembered, but the loop continues so the remaining
            // values are still restored.
            var monitorRelease = false;
            releaseSet = false;
            var releaseFailed = false;

            try
            {
                // When the policy is already released, this returns true with releaseSet false and
                // touches nothing.
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true;
                }

                foreach (var regValue in Policy.RegistryValues)
                {
                    if (regValue.DefaultData == "NULL" || regValue.DefaultData.IsNullOrEmpty())
                    {
                        var removeStatus = RemoveRegKeyValue(regValue);
                        if (!removeStatus) releaseFailed = true;
                    }
                    else
                    {
                        var updateRegistryStatus = _registryUtil.SetRegistryValue(regValue.KeyPath, regValue.ValueName, regValue.ValueType, regValue.DefaultData, null);
                        if (!updateRegistryStatus) releaseFailed = true;
                    }
                }

                // With no registry values nothing can fail, so the policy is marked Released.
                monitorRelease = !releaseFailed;

                if (monitorRelease)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;

                    releaseSet = true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return monitorRelease;
        }

        /// <summary>
        /// An exception during the delete counts as a failed removal instead of aborting the
        /// release loop.
        /// </summary>
        private bool RemoveRegKeyValue(RegistryValue regValue)
        {
            var removeStatus = false;
            try
            {
                removeStatus = _registryUtil.DeleteRegistryTarget(regValue.KeyPath, regValue.ValueName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                removeStatus = false;
            }

            return removeStatus;
        }

        /// <summary>
        /// Publishes only when publishToUnifiedAudit is true. The application and process names
        /// come from the policy, and the notes are always cleared. The cast to EvroRiaAction throws
        /// if the injected object is another type, and that exception is logged.
        /// </summary>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                // Only one message per TW Policy ID per State is sent to Unified Audit
                if (publishToUnifiedAudit)
                {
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
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }
}
