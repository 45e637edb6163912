/*
 * Enforces the USB storage write policy on machine registry values. On Enable, each entry is
 * compared with its ValueData and any difference is written; the Deny_Read entry first takes its
 * data from the CWUSDDenyRead attribute. On Release, entries are restored to DefaultData, or
 * deleted when no default exists. ProcessPolicyChange first calls SetMonitorObjects to load the
 * persisted status under Policy{TWConfigurationID}_Status and collects each entry's outcome in a
 * list, so every entry is processed before success is decided. Each value actually written is
 * reported through ReturnResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    public class DisableWritetoUSBStorageDevices : ITWPolicyRepository
    {
        #region PROPERTIES

        #region INTERFACE DEPENDENCIES

        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;

        #endregion INTERFACE DEPENDENCIES

        #region ITWPOLICY REPOSITORY PROPERTIES

        public ITWPolicy Policy { get; set; }

        #endregion ITWPOLICY REPOSITORY PROPERTIES

        #region MONITOR OBJECT PROPERTIES

        private string _monitorFixedMessage;

        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        #endregion MONITOR OBJECT PROPERTIES

        #endregion PROPERTIES

        #region CONSTRUCTOR

        public DisableWritetoUSBStorageDevices(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        #endregion CONSTRUCTOR

        #region ITWPOLICY REPOSITORY METHODS

        /// <summary>
        /// Returns true for PolicyOff and for an already released policy; otherwise it returns true
        /// when no entry failed, and an empty entry list counts as success. Exceptions are logged
        /// and give false. The Enable branch leaves the persisted status as SetMonitorObjects wrote
        /// it.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            List<bool> results = new List<bool>();
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff:     //process no change 
                        result = true;
                        break;

                    case TW_CM_State.Enable:     //apply policy
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            result = false;
                            // Convert.ToInt32 turns CWUSDDenyRead into integer text. The entry
                            // itself is updated before the check, so the write uses this data.
                            if (regValue.ValueName == "Deny_Read")
                            {
                                regValue.ValueData = Convert.ToInt32(Policy.Attributes.CWUSDDenyRead).ToString();
                            }
                            result = CheckandSetKeyValues(regValue);
                            results.Add(result);
                        }
                        result = !results.Any(item => item == false);
                        break;

                    case TW_CM_State.Release:    //release
                        // Repeated Release calls return here at once after the first complete
                        // release.
                        if (_policyStatus == (int)TW_CM_Status.Released)
                        {
                            return true;
                        }

                        foreach (var regValue in Policy.RegistryValues)
                        {
                            result = false;
                            // No default (empty, or the literal text NULL) means the value is
                            // removed. ValueName is cleared on the entry before the delete call.
                            if (regValue.DefaultData == "NULL" || regValue.DefaultData.IsNullOrEmpty())
                            {
                                regValue.ValueName = string.Empty;
                                result = RemoveRegKeyValue(regValue);
                            }
                            else
                            {
                                result = CheckandSetKeyValues(regValue, true);
                            }
                            results.Add(result);
                        }
                        // Same test as the Enable branch: true only when no entry failed. Released
                        // is therefore stored only after a complete release, and a partial one is
                        // processed again on the next call.
                        result = results.Count(item => item == false) == 0;

                        if (result)
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                            _policyStatus = (int)TW_CM_Status.Released;
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                result = false;
            }
            return result;
        }

        #endregion ITWPOLICY REPOSITORY METHODS

        #region PRIVATE METHODS
        /// <summary>
        /// Builds the message text, derives the status key, and reads the persisted status. When a
        /// new or released policy is being enabled, it stores Applying. Errors are logged and
        /// swallowed.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = $"^^^^The {Policy.PolicyName} Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = $"The {Policy.PolicyName} Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = $"This device is assigned the {Policy.PolicyName} policy configuration, but it can not be applied.";
                _monitorReleaseMessage = $"The {Policy.PolicyName} Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = $"The Monitor for the {Policy.PolicyName} Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                _policyStatusName = $"Policy{Policy.TWConfigurationID}_Status";

                //Get the current status of the policy
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                //If this is the first time or has just been toggled, set settings to 1 in preparation of adding/deleting.
                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TW_CM_State.Enable)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Applying);
                    _policyStatus = (int)TW_CM_Status.Applying;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Writes ValueData (or DefaultData when useDefaultData is set) only when the current
        /// value's text differs. Each successful write publishes an audit message naming the old
        /// and new data. A match returns true with no write, and a failed write returns false
        /// without a message. For example, a current 0 against an expected "1" is written and
        /// reported, while a current 1 is left alone.
        /// </summary>
        private bool CheckandSetKeyValues(RegistryValue regValue, bool useDefaultData = false)
        {
            bool result = false;
            try
            {
                var currentValue = _registryUtil.GetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, false);
                if (!currentValue.ToString().Equals(useDefaultData ? regValue.DefaultData : regValue.ValueData))
                {
                    result = _registryUtil.SetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, regValue.ValueType, useDefaultData ? regValue.DefaultData : regValue.ValueData);
                    if(result)
                    {
                        ReturnResponse($"Policy {Policy.PolicyName} configuration registry value set. ValueName: {regValue.ValueName} Old Value: {currentValue} New Value: {(useDefaultData ? regValue.DefaultData : regValue.ValueData)}.", true);
                    }
                }
                else
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Deletes by KeyPath and ValueName without the entry's HiveName; any exception counts as
        /// failure.
        /// </summary>
        private bool RemoveRegKeyValue(RegistryValue regValue)
        {
            bool result = false;
            try
            {
                result = _registryUtil.DeleteRegistryTarget(regValue.KeyPath, regValue.ValueName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                result = false;
            }
            return result;
        }

        private bool ReleaseMonitorSettings()
        {
            bool result = false;
            try
            {
                result = true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return result;
        }

        /// <summary>
        /// Queues an audit record with the policy identity, the message in fullpath and notes
        /// cleared, but only when publishToUnifiedAudit is true. Exceptions are logged.
        /// </summary>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                //Write to Unified Audit
                if (publishToUnifiedAudit)
                {
                    //policy has been enforced and requires a policyid
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    _evroRiaAction.applicationName = Policy.AppName;
                    _evroRiaAction.processName = Policy.ProcessName;
                    _evroRiaAction.fullpath = ReturnMessage;
                    _evroRiaAction.notes = string.Empty;
                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        #endregion PRIVATE METHODS
    }
}
