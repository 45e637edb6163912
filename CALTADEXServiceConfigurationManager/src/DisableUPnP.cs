/*
 * Enforces the registry values of a policy that disables UPnP. When every value is in place and
 * Policy.Attributes.UPNPService is set, it also stops the upnphost service if it is running and
 * changes its startup type. ProcessPolicyChange calls SetMonitorObjects to load the persisted
 * status, and only the Applying state does any work; the other states return false.
 * CheckandSetKeyValues can move the in-memory status from PolicyApplied to PolicyFixed, but after
 * SetMonitorObjects no status is persisted in this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using CALTADEX.Service.Logger;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;

namespace CALTADEX.Service.ConfigurationManager
{
    public class DisableUPnP : ITWPolicyRepository
    {
        #region Variables
        private IRegistryUtil _registryUtil;

        private readonly IEvroRiaAction _evroRiaAction;

        private readonly IGlobalOps _globalOps;

        private readonly IOSUtil _iosUtil;

        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        public ITWPolicy Policy { get; set; }

        private string _policyStatusName = string.Empty;

        /// <summary>
        /// Loaded by SetMonitorObjects on every call. Changes made later in the call stay in memory
        /// only.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        /// <summary>
        /// Holds one flag per registry value for the current Applying run and is cleared before the
        /// loop.
        /// </summary>
        private List<bool> _policyUpdated = new List<bool>();
        #endregion Variables

        #region Constructor
        public DisableUPnP(
            IRegistryUtil registryUtil,
            IEvroRiaAction evroRiaAction,
            IGlobalOps globalOps,
            IOSUtil oSUtil
            )
        {
            this._registryUtil = registryUtil;            
            this._evroRiaAction = evroRiaAction;
            this._globalOps = globalOps;
            this._iosUtil = oSUtil;            
        }
        #endregion Constructor

        #region Public Methods
        /// <summary>
        /// The result is true only when every value matched or was written. For example, with three
        /// values where the second fails to write, the list is [true, false, true], the result is
        /// false, and the service is left untouched.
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
                        break;
                    case QueueState.Applying:                        
                        // Cleared because the instance may be reused, and stale flags would skew
                        // the all-succeeded check.
                        this._policyUpdated.Clear();
                        foreach (RegistryValue value in Policy.RegistryValues)
                        {
                            result = CheckandSetKeyValues(value);
                            this._policyUpdated.Add(result);
                            if (!result)
                            {
                                Log.Info($"Check & Set Registry Key Value(s) for: {Policy.PolicyName} failed. Registry Key Info: Hive: {value.HiveName} KeyPath: {value.KeyPath} Name: {value.ValueName} Type: {value.ValueType} Data: {value.ValueData}");
                            }
                        }

                        //if all registry values were applied and the service is marked to be disabled, disable it
                        result = result && !this._policyUpdated.Any(item => !item);
                        // With no registry values the list is empty, so this condition holds and
                        // the service step can still run, while result stays at its initial false.
                        if(!this._policyUpdated.Any(item => !item) && Policy.Attributes.UPNPService)
                        {                            
                            SetServiceState("upnphost", false); 
                        }

                        break;
                    case QueueState.Reset:
                        break;
                    case QueueState.Release:
                        break;
                    case QueueState.Restart:
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Returns result as it stood when the exception occurred, not a forced false.
                return result;
            }
            return result;
        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Builds the messages, derives the status name such as "Policy17_Status" from
        /// TWConfigurationID, and moves a new or released policy to Applying when the state is
        /// Applying.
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
        /// Compares the stored value's string form with the target data and writes and audits only
        /// when they differ. A matching value returns true, and a null read throws in ToString,
        /// which is caught and returned as false.
        /// </summary>
        private bool CheckandSetKeyValues(RegistryValue regValue, bool useDefaultData = false)
        {
            bool retVal = false;
            try
            {                
                object valueData = _registryUtil.GetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName);
                string data = useDefaultData ? regValue.DefaultData : regValue.ValueData;
                if (!(valueData.ToString().Equals(data)))
                {                    
                    retVal = _registryUtil.SetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, regValue.ValueType, data);
                    ReturnResponse($"{Policy.PolicyName} registry information updated. Name:{regValue.ValueName} Old Value:{valueData} New Value:{data}", true);
                    if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyFixed;
                    }
                } else
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                retVal = false;
            }
            
            return retVal;
        }

        /// <summary>
        /// A service is started or stopped only when it is already running. After a successful
        /// stop, or when the service was not running, with startService false, the startup type is
        /// set. If an exception occurs it is logged, and retVal keeps the value it had reached.
        /// </summary>
        private bool SetServiceState(string serviceName, bool startService)
        {
            var retVal = true;
            try
            {
                if (_iosUtil.ServiceIsRunning(serviceName))
                {
                    if (startService)
                    {
                        retVal = _iosUtil.StartService(serviceName);
                    }
                    else
                    {
                        retVal = _iosUtil.StopService(serviceName);
                    }
                }

                if (retVal && !startService)
                {
                    retVal = _iosUtil.SetServiceStartupType(serviceName, 4);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Fills the shared action and queues it only when publishToUnifiedAudit is true, using
        /// Policy for the application and process names.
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
