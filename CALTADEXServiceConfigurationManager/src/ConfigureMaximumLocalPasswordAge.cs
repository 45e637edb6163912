using System;
using System.Collections.Generic;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    #region Configure Maximum Local Password Age

    /// <summary>
    /// Encompasses the Configure Maximum Local Password Age Policy Monitor - This installs, uninstalls
    /// </summary>
    public class ConfigureMaximumLocalPasswordAge : ITWPolicyRepository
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
        private string _monitorReleaseMessage; // The policy has been removed from this device

        /// <summary>
        /// declare baseline objects to help with troubleshooting
        /// </summary>

        private readonly int UndoValue = 42;
        private int CurrentValue = 0;
        private int DesiredValue = 0;


        // Policy status variable and name (for reporting)
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        /// <summary>
        /// Constructor to define evroriaaction and globalOps objects
        /// </summary>
        public ConfigureMaximumLocalPasswordAge(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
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
                                if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                                {
                                    ReturnResponse(_monitorAppliedMessage, true);
                                }
                                else if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage, false);
                            }
                        }
                        break;
                    case TW_CM_State.Release: // release
                        bool releaseSet = false;
                        returnValue = ReleaseMonitorSettings(out releaseSet);
                        if (returnValue && releaseSet)
                        {
                            ReturnResponse(_monitorReleaseMessage, true);
                        }
                        break;


                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                returnValue = false;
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
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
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
                // Setup the DesiredValue
                if (DesiredValue == 0)
                {
                    DesiredValue = Policy.Attributes.EMPAMaxPassAge;
                }

                // Read the current value on every validation
                CurrentValue = GetMaxPwAge();

                // Evaluate settings
                if (CurrentValue == DesiredValue)
                {
                    returnValue = true;
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Set the maximum local password age.
        /// </summary>
        /// <returns></returns>
        private bool ApplyMonitorSettings()
        {
            bool returnValue = false;
            try
            {
                try
                {
                    // Setup the DesiredValue
                    if (DesiredValue == 0)
                    {
                        DesiredValue = Policy.Attributes.EMPAMaxPassAge;
                    }

                    // Apply the settings
                    string processError = string.Empty;
                    returnValue = SetMaxPwAge(DesiredValue, out processError);

                    // If the settings were applied
                    if (returnValue)
                    {
                        ReturnResponse(string.Format("Policy {0} configuration set. Maximum local password age updated from {1} to {2} days.", Policy.PolicyName, CurrentValue, DesiredValue), true);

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
                    else
                    {
                        ReturnResponse("Policy " + Policy.PolicyName + " configuration could not be set due to the following exception: " + processError + ".", false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    returnValue = false;
                }

            }
            finally
            {
                // reset this for the next run
                CurrentValue = 0;
            }
            return returnValue;
        }


        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool returnValue = false;
            releaseSet = false;


            try
            {

                // If it was already log released exit
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true;
                }

                string processError = string.Empty;
                if (SetMaxPwAge(UndoValue, out processError))
                {
                    ReturnResponse(string.Format("Policy {0} configuration released. Maximum local password age set to {1} days",Policy.PolicyName,UndoValue), true);
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;
                    releaseSet = true;
                }
                else
                {
                    ReturnResponse("Policy " + Policy.PolicyName + " configuration could not be set due to the following exception: " + processError + ".", false);
                }

                returnValue = true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                returnValue = false;
            }

            return returnValue;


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

        /// <summary>
        /// Return the current MaxPwAge
        /// </summary>
        /// <returns></returns>
        private int GetMaxPwAge()
        {
            int returnValue = 0;
            string LookupTextAnswer = "Maximum password age (days):";

            try
            {

                List<string> parameters = new List<string>();
                string processOutput;
                string processError;

                // get the string
                if (ConfigMgrHelper.ExecuteDOSCommand(14, parameters, out processOutput, out processError))
                {
                    string pwAge = ConfigMgrHelper.GetValueFromLine(processOutput, LookupTextAnswer, true);
                    int.TryParse(pwAge, out returnValue);
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                returnValue = 0;
            }

            return returnValue;
        }


        /// <summary>
        /// Set the Computer's Maximum Password Age Value
        /// </summary>
        /// <param name="DesiredValue"></param>
        /// <returns></returns>
        private bool SetMaxPwAge(int DesiredValue, out string processError)
        {
            bool returnValue = false;

            processError = string.Empty;
            try
            {
                List<string> parameters = new List<string>();
                parameters.Add(DesiredValue.ToString());


                string output = string.Empty;
                string error = string.Empty;


                returnValue = ConfigMgrHelper.ExecuteDOSCommand(16, parameters, out output, out error);
                processError = error;


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                returnValue = false;
            }

            return returnValue;
        }

    }

    #endregion


}
