using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    public class AlertExcessiveFailedLogonEvents : ITWPolicyRepository
    {
        #region Variables

        private readonly IEvroRiaAction _evroRiaAction;
        private readonly IGlobalOps _globalOps;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;
        private string _monitorFixedMessage;

        /// <summary>
        /// An ITWPolicy object representing the policy configuration being performed
        /// </summary>
        public ITWPolicy Policy { get; set; }

        private string _policyStatusName = String.Empty;
        private int _policyStatus = (int)PolicyStatusStateEnum.PolicyReleased;

        #endregion


        /// <summary>
        /// Basic constructor for the object
        /// </summary>
        /// <param name="evroRiaAction"></param>
        public AlertExcessiveFailedLogonEvents(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        /// <summary>
        /// A check to determine what is needed for the monitor and then set that cycle.  Monitors run on timelines.
        /// </summary>
        /// <returns></returns>
        public bool ProcessPolicyChange()
        {
            bool bRet = false;
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    // Validate task is running properly
                    case (int)PolicyStateEnum.ValidationCheck:
                        bRet = true;
                        break;
                    //This is an active policy.  Check if it's already active
                    case (int)PolicyStateEnum.PolicySetting:
                        if (ValidateMonitorIsActive())
                        {
                            bRet = true;
                            if (_policyStatus == (int)PolicyStatusStateEnum.PolicySet)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)PolicyStatusStateEnum.PolicyMonitorSetValidated);
                                _policyStatus = (int)PolicyStatusStateEnum.PolicyMonitorSetValidated;
                            }
                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                bRet = true;
                            }
                            else
                            {
                                bRet = false;
                            }
                        }
                        break;
                    //This policy has been pulled and needs to be removed
                    case (int)PolicyStateEnum.PolicyRelease:
                        if (ReleaseMonitorSettings())
                        {
                            bRet = true;
                        }
                        else
                        {
                            bRet = false;
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Sets various local variables and messages the class will use for the duration of class calls.  This needs to be done at the start of each pass to get the proper enabled values.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device. ";

                _policyStatusName = $"Policy{Policy.TWConfigurationID}_Status";
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                // This is a new policy.  Inform the Service that there is one so we don't require a restart until a policy set.
                if ((_policyStatus == (int)PolicyStatusStateEnum.PolicyReleased || _policyStatus == (int)PolicyStatusStateEnum.ComputerReleaseOnlyValidated) &&
                    Policy.State == (int)PolicyStateEnum.PolicySetting)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)PolicyStatusStateEnum.PolicyPartialSet);
                    _policyStatus = (int)PolicyStatusStateEnum.PolicyPartialSet;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Currently we assume if ApplyMonitorSettings was able to Apply them, this is active.
        /// </summary>
        /// <returns></returns>
        private bool ValidateMonitorIsActive()
        {
            bool bRet = false;
            try
            {
                bRet = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Apply the relevant settings.  We do this on the first pass (for policies loaded after service start up), and when firing a backup check as well as hard on start up.
        /// </summary>
        /// <returns></returns>
        private bool ApplyMonitorSettings()
        {
            bool bRet = false;

            try
            {
                bRet = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Remove any reg keys, services, etc that were created to implement this monitor.
        /// </summary>
        /// <returns></returns>
        private bool ReleaseMonitorSettings()
        {
            bool bRet = false;
            try
            {
                bRet = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Send a policy monitor log to the queue to go up to the Console.  This information may or may not be the same as information being logged by the LogAction on the client.  RS might log a straight lockout,
        /// the monitor version here will send an HC alert, and Unified Audit entry.
        /// </summary>
        /// <param name="ReturnMessage">The message to send to the server</param>
        /// <param name="publishToUnifiedAudit">Should this be logged to UA?</param>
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
