/*
 * Enforces a telemetry-off configuration: the AllowTelemetry value under the DataCollection
 * policies key set to 0, plus removal of the diagtrack and dmwappushservice services. Release
 * deletes the value and reinstalls both services. ProcessPolicyChange calls SetMonitorObjects to
 * load the persisted status, and on Applying it calls ValidateMonitorIsActive first, applying
 * settings only when that check fails. Release goes through ReleaseMonitorSettings. Status
 * transitions are kept both in _policyStatus and through IGlobalOps, with Applying, PolicyApplied,
 * PolicyFixed and Released as the values this class writes.
 */
using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    public class DisableKeylogger: ITWPolicyRepository
    {
        #region Variables
        
        private readonly IGlobalOps _globalOps;
        private readonly IServiceUtil _serviceUtil;
        private IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;

        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        public ITWPolicy Policy { get; set; }

        //GloabOp Status Variables
        private string _policyStatusName = string.Empty;
        /// <summary>
        /// Reloaded from IGlobalOps by SetMonitorObjects at the start of every ProcessPolicyChange
        /// call.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        /// <summary>
        /// Always read from HKEY_LOCAL_MACHINE in ValidateMonitorIsActive; the write and delete
        /// calls pass only the path and value name.
        /// </summary>
        private readonly string _RegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection";
        private readonly string _RegTarget = "AllowTelemetry";
        private readonly int _RegDesiredValue = 0;
        #endregion Variables

        #region Constructor
        public DisableKeylogger(
            IRegistryUtil registryUtil,
            IServiceUtil serviceUtil,
            IEvroRiaAction evroRiaAction,
            IGlobalOps globalOps
            )
        {
            this._registryUtil = registryUtil;
            this._serviceUtil = serviceUtil;
            this._evroRiaAction = evroRiaAction;            
            this._globalOps = globalOps;
        }
        #endregion Constructor

        #region Public Methods
        /// <summary>
        /// Returns true for Skip, for a compliant or successfully applied Applying state, and for
        /// every Release; returns false when applying fails or an exception escapes. Reset and
        /// Restart return false without doing anything.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {                    
                    case QueueState.Skip:
                        result = true;
                        break;
                    case QueueState.Applying:
                        if (ValidateMonitorIsActive())
                        {
                            result = true;

                            // A first application that finds the device already compliant only
                            // needs its status completed. On later runs the status is left alone,
                            // and the validation message goes to ReturnResponse without the
                            // publish flag.
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                this.ReturnResponse(_validationPassedMessage);
                                
                            }
                        } else
                        {
                            // ApplyMonitorSettings may have moved PolicyApplied to PolicyFixed,
                            // meaning the settings had drifted and were restored; that case is
                            // audited. The status then stays PolicyFixed, because later compliant
                            // runs only change an Applying status.
                            if(ApplyMonitorSettings())
                            {
                                result = true;
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed) {
                                    this.ReturnResponse(_monitorFixedMessage, true);
                                }
                            } else
                            {
                                this.ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                result = false;
                            }
                        }
                        break;
                    case QueueState.Reset:
                        break;
                    case QueueState.Release:
                        bool releaseSet = false;
                        // A failed release is reported, but the call still returns true, and the
                        // status is left unchanged so the release is attempted again on the next
                        // run.
                        if(!ReleaseMonitorSettings(out releaseSet))
                        {
                            
                            this.ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        result = true;
                        break;
                    case QueueState.Restart:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return result;

        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Same setup as the other policy classes: it builds the messages, derives the status name
        /// from TWConfigurationID, loads the status, and moves a new or released policy to Applying
        /// when the state is Applying.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = $"^^^^The {this.Policy.PolicyName} Policy/Configuration has been validated, monitor operating correctly.^^^^";                
                _monitorAppliedMessage = $"The {this.Policy.PolicyName} Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = $"This device is assigned the {this.Policy.PolicyName} policy configuration, but it can not be applied.";
                _monitorReleaseMessage = $"The {this.Policy.PolicyName} Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = $"The Monitor for the {this.Policy.PolicyName} Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";
                _policyStatusName = $"Policy{Policy.TWConfigurationID}_Status";
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == QueueState.Applying)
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
        /// Compliant means the value equals 0 and neither service exists; the checks stop at the
        /// first difference. A null or non-int value makes the unboxing cast throw, which is caught
        /// and reported as not compliant, so ApplyMonitorSettings runs.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool retVal = false;
            try
            {
                int allowTelemetryCurrent = (int)_registryUtil.GetRegistryValue("HKEY_LOCAL_MACHINE", _RegPath, _RegTarget);

                if (allowTelemetryCurrent != _RegDesiredValue)
                {
                    return false;
                }

                if (_serviceUtil.ServiceExists("diagtrack"))
                {
                    return false;
                }

                if (_serviceUtil.ServiceExists("dmwappushservice"))
                {
                    return false;
                }

                retVal = true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return retVal;
        }

        /// <summary>
        /// The return values of the registry write and the two uninstall calls are not inspected,
        /// so only an exception produces false. Applying moves to PolicyApplied, PolicyApplied
        /// moves to PolicyFixed, and any other status is persisted unchanged.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            bool retVal = false;

            try
            {
                _registryUtil.SetRegistryValue(_RegPath, _RegTarget, "REG_DWORD", _RegDesiredValue);
                WinApi.Uninstall("diagtrack");
                WinApi.Uninstall("dmwappushservice");

                retVal = true;
                if (retVal)
                {
                    if (_policyStatus == (int)TW_CM_Status.Applying)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyApplied;
                    } else if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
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
            return retVal;
        }

        /// <summary>
        /// An already released policy returns true immediately. Released is persisted only when the
        /// delete and both reinstalls all report success; a partial success leaves the status as it
        /// was. releaseSet is true exactly when Released was written here.
        /// </summary>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool retVal = false;
            releaseSet = false;
            try
            {
                if(_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true;
                }
                var regValOperationStatus = _registryUtil.DeleteRegistryTarget(_RegPath, _RegTarget);
                var diagTrackOperationStatus = _serviceUtil.InstallDiagtrack();
                var dmwappOperationStatus = _serviceUtil.InstallDmwappushservice();

                if (regValOperationStatus && diagTrackOperationStatus && dmwappOperationStatus)
                {
                    retVal = true;
                }

                if (retVal)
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
            return retVal;
        }

        /// <summary>
        /// Queues an action only when publishToUnifiedAudit is true, taking the application and
        /// process names from Policy. Calls without the flag have no effect.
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
        #endregion Private Methods
    }
}
