using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Keeps the built-in administrator account under the name the policy gives (RLAAAdminName), enabled when RLAAEanbleAdminAcct is set.
    /// </summary>
    public class RenameLocalAdminAccount : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;

        private readonly IEvroRiaAction _evroRiaAction;

        public ITWPolicy Policy { get; set; }

        // Detect, Validation messages
        private string _monitorFixedMessage; // the policy was applied previously but not longer in compliance - reapplied policy
        private string _validationPassedMessage; // the policy is actively in compliance
        private string _monitorCouldNotBeAppliedMessage; // The policy should be applied but it could not

        private string _CurrentName = string.Empty;
        private string _DesiredValue = string.Empty;

        // Policy status variable and name (for reporting)
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        public RenameLocalAdminAccount(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        /// <summary>
        /// The ProcessPolicyChange validates that the policy has been successfully applied. If not, it is applied
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool returnValue = false;

            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff: // Deploy
                        returnValue = true;
                        break;
                    case TW_CM_State.Enable: // install / Detect / validate
                        if (ValidateMonitorIsActive())
                        {
                            returnValue = true;
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage, false);
                            }
                        }
                        else if (ApplyMonitorSettings())
                        {
                            returnValue = true;
                            if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                            {
                                ReturnResponse(_monitorFixedMessage, true);
                            }
                        }
                        else
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                        }
                        break;
                    case TW_CM_State.Release: // release
                        if (_policyStatus != (int)TW_CM_Status.Released)
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                            _policyStatus = (int)TW_CM_Status.Released;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return returnValue;
        }

        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // get policy logged state: 0 = new, 1 = Applying, 2 = Validated, 3 = corrected to validated, 4 = released
                _policyStatusName = String.Format("Policy{0}_Status", Policy.TWConfigurationID);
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
        /// Validate that the administrator account has the name (and, when asked, is enabled)
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            _CurrentName = ConfigMgrHelper.GetBuiltInAccountName("Admin");
            _DesiredValue = Policy.Attributes.RLAAAdminName;
            if (_CurrentName.IsNullOrEmpty()) { return false; }
            if (_DesiredValue.IsNullOrEmpty())
            {
                Log.Error("The policy failed to receive an assigned account name.  **Unrecoverable Error**", false); return false;
            }

            return string.Equals(_CurrentName, _DesiredValue, StringComparison.OrdinalIgnoreCase)
                && (!Policy.Attributes.RLAAEanbleAdminAcct || ConfigMgrHelper.UserIsEnabled(_CurrentName));
        }

        /// <summary>
        /// Rename the administrator account and enable it when the policy asks.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            bool returnValue = false;

            try
            {
                if (_CurrentName.IsNullOrEmpty() || _DesiredValue.IsNullOrEmpty()) { return false; }

                returnValue = string.Equals(_CurrentName, _DesiredValue, StringComparison.OrdinalIgnoreCase) || ConfigMgrHelper.RenameUserAccount(_CurrentName, _DesiredValue);

                if (returnValue && Policy.Attributes.RLAAEanbleAdminAcct && !ConfigMgrHelper.UserIsEnabled(_DesiredValue))
                {
                    returnValue = ConfigMgrHelper.UpdateUserAccount(_DesiredValue, true) == 1;
                }

                if (returnValue)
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
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Return the Message to the console/Unified Audit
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
