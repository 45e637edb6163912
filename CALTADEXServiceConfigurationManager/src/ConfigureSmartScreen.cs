/*
 * Enforces a SmartScreen policy through the registry and tracks its progress in a persisted status
 * value. ProcessPolicyChange is the entry point: it first calls SetMonitorObjects to build the
 * policy-named messages and load the status stored under "Policy{TWConfigurationID}_Status", then
 * branches on Policy.State. For an enabled policy it checks the registry with
 * ValidateMonitorIsActive and, only when that check fails, rewrites the values with
 * ApplyMonitorSettings. For a released policy, ReleaseMonitorSettings restores defaults or deletes
 * values. The _policyStatus field is shared by these steps, so each step sees the status the
 * previous one wrote, and Policy must be assigned before ProcessPolicyChange runs.
 */
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using System.Threading;
using Microsoft.Win32;
using System;
using System.Linq;


namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Each instance works on the single policy held in Policy, and the status fields are reloaded
    /// from the store on every ProcessPolicyChange call.
    /// </summary>
    public class ConfigureSmartScreen : ITWPolicyRepository
    {
        public readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;
        private string _monitorFixedMessage = string.Empty;
        private string _validationPassedMessage = string.Empty;
        private string _monitorAppliedMessage = string.Empty;
        private string _monitorCouldNotBeAppliedMessage = string.Empty;
        private string _monitorReleaseMessage = string.Empty;
        /// <summary>
        /// _EnableSmartScreen and _SmartWord hold the strings read from the registry by
        /// ValidateMonitorIsActive and are compared right after its read loop.
        /// </summary>
        private string _EnableSmartScreen;
        private string _SmartWord;
        /// <summary>
        /// The SmartScreenEnabled word expected from the policy attribute, either "RequireAdmin" or
        /// "Prompt".
        /// </summary>
        private string _AttributeValue = string.Empty;
        public CALTADEX.Service.Common.Models.ITWPolicy Policy { get; set; }
        private string _policyStatusName = string.Empty;
        /// <summary>
        /// Local mirror of the persisted status; it starts as NewPolicy and is overwritten from the
        /// store by SetMonitorObjects at the start of each ProcessPolicyChange.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        public ConfigureSmartScreen(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            this._registryUtil = registryUtil;
            this._evroRiaAction = evroRiaAction;
            this._globalOps = globalOps;
        }


        /// <summary>
        /// Returns true for PolicyOff, for an enabled policy that validates or is applied
        /// successfully, and for every Release whatever its outcome; returns false when applying
        /// fails or an exception reaches the catch.
        /// </summary>
        public bool ProcessPolicyChange()
        {

            bool processSucceess = false;
            // Runs outside the try but catches its own exceptions; it may advance a new or
            // released policy to Applying, and the Enable branch below relies on that.
            SetMonitorObjects();
            try

            {
                switch (this.Policy.State)
                {
                    //policy not assigned to the device
                    case TW_CM_State.PolicyOff:
                        processSucceess = true;
                        break;

                    //policy is assigned to the device
                    case TW_CM_State.Enable:
                        if (this.ValidateMonitorIsActive())
                        {
                            processSucceess = true;
                            // Applying here means SetMonitorObjects has just advanced a new or
                            // released policy and the registry already matched, so the status goes
                            // straight to PolicyApplied without an apply. Otherwise the passed
                            // message goes to ReturnResponse without the publish flag, which
                            // queues nothing.
                            if (_policyStatus == (Int32)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                                ReturnResponse(_validationPassedMessage);
                        }
                        else
                        {
                            // ApplyMonitorSettings advances the status itself, turning Applying
                            // into PolicyApplied and PolicyApplied into PolicyFixed. For example,
                            // a policy stored as PolicyApplied whose SmartScreenEnabled value was
                            // changed on the device fails validation, is rewritten, becomes
                            // PolicyFixed, and the fixed message is published to the audit queue.
                            if (this.ApplyMonitorSettings())
                            {
                                processSucceess = true;
                                if (_policyStatus == (Int32)TW_CM_Status.PolicyFixed)
                                    ReturnResponse(_monitorFixedMessage, true);
                            }
                            else
                            {
                                this.ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                processSucceess = false;
                            }
                        }
                        break;

                    //The Device has unlinked from company and is no longer being monitored this is the emergency remove from all devices process or the policy is no longer assigned to the device
                    case TW_CM_State.Release:
                        bool releaseSet = false;
                        // A failed release is reported but still counts as success; the status is
                        // left unchanged, so the next Release call repeats the registry work.
                        if (!this.ReleaseMonitorSettings(out releaseSet))
                            this.ReturnResponse(_monitorCouldNotBeAppliedMessage);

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
                // The messages embed Policy.PolicyName, so a null Policy throws here and this
                // method's catch logs it.
                this._validationPassedMessage = "^^^^The " + this.Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                this._monitorAppliedMessage = "The " + this.Policy.PolicyName + " Policy Configuration was applied to this device.";
                this._monitorCouldNotBeAppliedMessage = "This device is assigned the " + this.Policy.PolicyName + " policy configuration, but it can not be applied.";
                this._monitorReleaseMessage = "The " + this.Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                this._monitorFixedMessage = "The Monitor for the " + this.Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";



                // process and reset the status of the policy
                this._policyStatusName = string.Format("Policy{0}_Status", this.Policy.TWConfigurationID);
                // The status key is per configuration id; for example, TWConfigurationID 42 gives
                // "Policy42_Status".
                this._policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);


                // Only an Enable state restarts the cycle: a NewPolicy or Released status is
                // persisted as Applying and mirrored in the field so the later steps see it.
                if ((this._policyStatus == (int)TW_CM_Status.NewPolicy || this._policyStatus == (int)TW_CM_Status.Released) && this.Policy.State == TW_CM_State.Enable)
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

        private bool ValidateMonitorIsActive()
        {

            bool result = false;

            try
            {
                // With no configured values nothing can be checked, so validation fails and
                // ProcessPolicyChange moves on to ApplyMonitorSettings.
                if (this.Policy.RegistryValues.Count == 0)
                    return false;
                    //read the SmartScreen values from the registry
                    foreach (RegistryValue regValue in this.Policy.RegistryValues)
                {
                    // Value names are matched case-insensitively through ToLower, only these two
                    // names are read, and the result of GetRegistryValue is turned into a string
                    // for comparison.
                    if (regValue.ValueName.ToLower() == "enablesmartscreen")
                    {
                        this._EnableSmartScreen = _registryUtil.GetRegistryValue(regValue.KeyPath, regValue.ValueName).ToString() ;
                    }

                    if (regValue.ValueName.ToLower() == "smartscreenenabled")
                    {
                        this._SmartWord = _registryUtil.GetRegistryValue(regValue.KeyPath, regValue.ValueName).ToString();
                    }
                }
                        //return false if _EnableSmartScreen is not "1"
                        if (this._EnableSmartScreen.Equals("1"))
                {
                    //go to next line
                }
                else
                {
                    // EnableSmartScreen must read exactly "1". If the field was never read it is
                    // null, the Equals call throws, and the catch makes the method return false.
                    return false;
                }

                //return false if attribute ESSRequireAdminApproval not matched to _SmartWord.
                if (this.Policy.Attributes.ESSRequireAdminApproval == "require administrator approval")
                {
                    // The attribute text "require administrator approval" maps to RequireAdmin,
                    // and any other text maps to Prompt.
                    _AttributeValue = "RequireAdmin";
                }
                else
                {
                    _AttributeValue = "Prompt";
                }

                if (this._SmartWord.Equals(_AttributeValue))
                {
                    //go to next line
                }
                else
                {
                    // SmartScreenEnabled must match the expected word exactly and
                    // case-sensitively; for example, a registry value of "Prompt" with the
                    // attribute "require administrator approval" fails and triggers an apply.
                    return false;
                }

                result = true;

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
                bool allSet = true;
                // Uses the same attribute-to-word mapping as ValidateMonitorIsActive, so a
                // successful apply writes exactly what validation later checks.
                _AttributeValue = this.Policy.Attributes.ESSRequireAdminApproval == "require administrator approval" ? "RequireAdmin" : "Prompt";
                // process each registry value
                foreach (RegistryValue regValue in this.Policy.RegistryValues)
                {
                    // EnableSmartScreen is written from the policy's own ValueData, while
                    // SmartScreenEnabled below prefers the attribute-derived word over its
                    // ValueData; entries with other names are ignored.
                    if (regValue.ValueName.ToLower() == "enablesmartscreen")
                    {
                        // Using &= keeps allSet false once any write fails, but the loop still
                        // attempts the remaining writes.
                        allSet &= this._registryUtil.SetRegistryValue(regValue.KeyPath, regValue.ValueName, regValue.ValueType, regValue.ValueData);
                    }


                    if (regValue.ValueName.ToLower() == "smartscreenenabled")
                    {
                        allSet &= this._registryUtil.SetRegistryValue(regValue.KeyPath, regValue.ValueName, regValue.ValueType, (!_AttributeValue.IsNullOrEmpty(true) ? _AttributeValue : regValue.ValueData));
                    }
                }

                result = allSet;


                if (result)
                {
                    // The status changes and is persisted only on full success; a PolicyFixed
                    // status stays PolicyFixed and is written again unchanged.
                    if (this._policyStatus == (int)TW_CM_Status.Applying)
                        this._policyStatus = (int)TW_CM_Status.PolicyApplied;

                    else if (this._policyStatus == (int)TW_CM_Status.PolicyApplied)
                        this._policyStatus = (int)TW_CM_Status.PolicyFixed;

                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }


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
            bool allReleased = true;

            try
            {

                // An already released status means the registry work was done earlier, so the call
                // reports success without touching the registry.
                if (this._policyStatus == (int)TW_CM_Status.Released)
                    return true;




                // process each registry value
                foreach (RegistryValue regValue in this.Policy.RegistryValues)
                {
                    // remove or reset the value to the default
                    if (regValue.DefaultData == "NULL" || regValue.DefaultData.IsNullOrEmpty(true))
                    {
                        // A DefaultData of "NULL" or empty means the value has no default, so it
                        // is deleted; otherwise the default is written back. Unlike the apply,
                        // this covers every entry whatever its name.
                        allReleased &= RemoveRegKeyValue(regValue);
                    }
                    else
                    {
                        allReleased &= this._registryUtil.SetRegistryValue(regValue.KeyPath, regValue.ValueName, regValue.ValueType, regValue.DefaultData);
                    }
                }

                result = allReleased;


                if (result)
                {
                    // Released is persisted only after every value was restored, which lets
                    // SetMonitorObjects move the policy back to Applying when it is enabled again.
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










        private bool RemoveRegKeyValue(RegistryValue regValue)
        {
            bool result = false;
            try
            {

                // Returns the utility's own result; an exception is logged and counted as a failed
                // removal so the release loop keeps going.
                result = _registryUtil.DeleteRegistryTarget(regValue.KeyPath, regValue.ValueName);

            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Only a true publishToUnifiedAudit does anything: it fills the shared action object with
        /// the policy's id and names, puts the message in fullpath, and queues it. Otherwise the
        /// message is dropped.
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
}
