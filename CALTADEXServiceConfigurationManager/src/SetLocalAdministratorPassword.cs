using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Encompasses the Set Local Administrator Password Monitor - This installs, uninstalls 
    /// </summary>
    public class SetLocalAdministratorPassword : ITWPolicyRepository
    {


        /// <summary>
        /// Declare for interacting with the IGlobalOps interface 
        /// </summary>
        private readonly IGlobalOps _globalOps;

        /// <summary>
        /// Declare for interacting with the IEvroRiaAction interface 
        /// </summary>

        private readonly IEvroRiaAction _evroRiaAction;

        /// <summary>
        /// Declare for interacting with the ITWPolicy 
        /// </summary>
        public ITWPolicy Policy { get; set; }

        // Detect, Validation messages
        private string _monitorFixedMessage; // the policy was applied previously but not longer in compliance - reapplied policy
        private string _validationPassedMessage; // This status means that the monitor is applied and operating normally - the policy is actively in compliance
        private string _monitorAppliedMessage; // The policy is applied and the status is in sync and should now be monitored
        private string _monitorCouldNotBeAppliedMessage; // The policy should be applied but it could not 
        private string _monitorReleaseMessage; // The policy has been removed from this device
        private string _MonitorPassPolicyError; // The policy did not successfully apply - validation has failed

        /// <summary>
        /// declare baseline objects to help with troubleshooting
        /// </summary>
        private string _CurrentName = string.Empty;
        private string _DesiredValue = string.Empty;

        // Policy status variable and name (for reporting)
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        // Policy Failure - Pass to Logs
        private string _MonitorFailureReason = string.Empty;


        /// <summary>
        /// Constructor to define evroriaaction and globalOps objects
        /// </summary>
        public SetLocalAdministratorPassword(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }


        #region IPolicy Methods

        /// <summary>
        /// The ProcessPolicyChange validates that the policy has been successfully applied. If not, it is applied
        /// </summary>
        /// <returns></returns>
        public bool ProcessPolicyChange()
        {
            bool returnValue = false;

            if (_globalOps.isDomainController())
            {
                return true;
            }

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
                                // updated logged status
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied; // for the rest of the loop
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage, false);
                            }


                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                returnValue = true;
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                            else
                            {
                                // The policy could not be applied - return the reason when posted
                                if (_MonitorFailureReason.IsNullOrEmpty()) { _MonitorFailureReason = _monitorCouldNotBeAppliedMessage; }
                                ReturnResponse(_MonitorFailureReason, false);
                            }
                        }
                        break;
                    case TW_CM_State.Release: // release

                        bool releaseSet = false;
                        if (!ReleaseMonitorSettings(out releaseSet))
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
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

        #endregion


        #region Set and Verify

        private void SetMonitorObjects()
        {
            try
            {


                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _MonitorPassPolicyError = "The " + Policy.PolicyName + " Policy/Configuration has failed validation.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // get policy logged state: 0 = new, 1 = Applying, 2 = Validated, 3 = corrected to validated, 4 = released 
                _policyStatusName = String.Format("Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TW_CM_State.Enable)
                {
                    // Although policy was previously logged as released, new assignment has been made, update logged status with new status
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
        /// Validate that the setting is currently in place
        /// </summary>
        /// <returns></returns>
        private bool ValidateMonitorIsActive()
        {
            bool returnValue = false;

            try
            {
                if (_CurrentName.IsNullOrEmpty()) { _CurrentName = ConfigMgrHelper.GetBuiltInAccountName("Admin"); }
                if (_CurrentName.IsNullOrEmpty()) { return false; }
                if (Policy.Attributes.SLAPAdminPass.IsNullOrEmpty())
                {
                    Log.Error("The policy failed to receive an assigned password.  **Unrecoverable Error**", false); return false;
                }

                    _DesiredValue = Policy.Attributes.SLAPAdminPass;

                // Check to make sure that the account already exists and is enabled.
                if (!ConfigMgrHelper.UserIsEnabled(_CurrentName))
                {
                    if (!Policy.Attributes.SLAPEnableAdminAcct)
                    {
                        ReturnResponse("The Set Local Administrator Password Policy requires the Administrator account is enabled.  **Critical Failure**", true);
                        Log.Error("The Set Local Administrator Password Policy requires the Administrator account is enabled.  **Critical Failure**", false);
                        return false;
                    }
                    else
                    {
                        // The policy requires that it be enabled and it is not enabled - let's do this now.
                        int enableStatus = ConfigMgrHelper.UpdateUserAccount(_CurrentName, true);

                        if (enableStatus == 0)
                        {
                            ReturnResponse("The Set Local Administrator Password : Admin Account is disabled and enabling the account failed. The Policy could not be set.  **Critical Failure**", true);
                            return false;
                        }
                        else if (enableStatus == 2)
                        {
                            ReturnResponse("The Set Local Administrator Password : Account can not be enabled - The password does not meet the password policy requirements. The Policy could not be set.  **Critical Failure**", true);
                            return false;
                        }
                    }
                }

                // Evaluate settings
                returnValue = ConfigMgrHelper.PassMatch(_CurrentName, _DesiredValue);


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Set the settings described by the policy settings.
        /// </summary>
        /// <returns></returns>
        private bool ApplyMonitorSettings()
        {
            bool returnValue = false;

            try
            {
                if (Policy.Attributes == null) return false;

                if (_CurrentName.IsNullOrEmpty()) { _CurrentName = ConfigMgrHelper.GetBuiltInAccountName("Admin"); }

                // Check to make sure that the account already exists and is enabled.
                bool userIsEnabled = ConfigMgrHelper.UserIsEnabled(_CurrentName);

                // Validate that the account is enabled.   Check config settings to see if this should be done or not
                if (Policy.Attributes.SLAPEnableAdminAcct)
                {
                    if (userIsEnabled == false)
                    {
                        ConfigMgrHelper.UpdateUserAccount(_CurrentName, true);
                    }

                    userIsEnabled = ConfigMgrHelper.UserIsEnabled(_CurrentName);
                }

                if (userIsEnabled == false)
                {
                    return false;
                }

                if (Policy.Attributes.SLAPAdminPass.IsNullOrEmpty())
                {
                    return false;
                }

                returnValue = ConfigMgrHelper.PassChange(_CurrentName, _DesiredValue);

                if (returnValue)
                {
                    // Update the policy status - show that the policy has been updated in this method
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

                _CurrentName = string.Empty;

            }
            catch (Exception ex)
            {
                if (ex.HResult == -2146232828)  // Exception when setting the password because it does not meet the requirements, reported as the reason the policy failed
                {
                    _MonitorFailureReason = _MonitorPassPolicyError;  // Return this for the reason the policy will throw an error
                }
                else
                {
                    Log.Exception(ex);
                }
                
            }


            return returnValue;
        }

        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            releaseSet = false;

            try
            {
                // If it was already log released exit
                if (_policyStatus == (int)TW_CM_Status.Released) {
                    return true;
                }

                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                _policyStatus = (int)TW_CM_Status.Released;
                releaseSet = true;

                _CurrentName = string.Empty;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return releaseSet;


        }



        #endregion



        /// <summary>
        /// Return the Message to the console/Unified Audit
        /// </summary>
        /// <param name="ReturnMessage"></param>
        /// <param name="publishToUnifiedAudit"></param>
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
