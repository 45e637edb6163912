/*
 * Enforces the optical-drive write policy by comparing machine registry values with the policy and
 * writing any that differ; on release it restores defaults or deletes values. ProcessPolicyChange
 * calls SetMonitorObjects to load the persisted status under Policy{TWConfigurationID}_Status and
 * then branches on Policy.State. Enable sends each entry through CheckandSetKeyValues with its
 * ValueData, while Release uses DefaultData or RemoveRegKeyValue. CheckandSetKeyValues advances
 * _policyStatus, persists it after each successful entry, and queues audit records through
 * ReturnResponse when it reports a fix.
 */
using System;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    public class DisableWritetoOpticalDevices : ITWPolicyRepository
    {
        #region PROPERTIES

        #region INTERFACE DEPENDENCIES

        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;
        private readonly IGlobalOps _globalOps;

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

        public DisableWritetoOpticalDevices(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        #endregion CONSTRUCTOR

        #region ITWPOLICY REPOSITORY METHODS

        /// <summary>
        /// Returns true for PolicyOff and for an already released policy; otherwise it returns true
        /// only when every registry entry succeeded. Exceptions are logged and give false. With no
        /// entries, the Enable branch returns false because result is never set to true.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff:     //process no change 
                        result = true;
                        break;

                    case TW_CM_State.Enable:     //apply policy
                        bool applied = true;
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            result = false;
                            // The Deny_Read entry takes its data from the CWRODDenyRead attribute,
                            // passed through Convert.ToInt32 and stored as text on the entry
                            // itself before the check.
                            if (regValue.ValueName == "Deny_Read")
                            {
                                regValue.ValueData = Convert.ToInt32(Policy.Attributes.CWRODDenyRead).ToString();
                            }
                            // &= does not short-circuit, so every later entry is still checked and
                            // written after a failure, while applied stays false.
                            applied &= CheckandSetKeyValues(regValue);
                            result = applied;
                        }
                        break;

                    case TW_CM_State.Release:    //release
                        if (_policyStatus == (int)TW_CM_Status.Released)
                        {
                            return true;
                        }
                        bool released = true;
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            result = false;
                            // Entries with no default (empty, or the literal text NULL) are
                            // removed instead of restored. ValueName is cleared on the entry
                            // before RemoveRegKeyValue passes KeyPath and ValueName to the delete.
                            if (regValue.DefaultData == "NULL" ||  regValue.DefaultData.IsNullOrEmpty())
                            {
                                regValue.ValueName = string.Empty;
                                result = RemoveRegKeyValue(regValue);
                            }
                            else
                            {
                                // Restores the default through the same check-and-set path. That
                                // path can also step _policyStatus and publish a fix message
                                // before Released is written below.
                                result = CheckandSetKeyValues(regValue, true);

                                if (!result)
                                {
                                    Log.Error($"Check & Set Registry Key Value(s) for: {Policy.PolicyName} failed. Registry Key Info: Hive: {regValue.HiveName} KeyPath: {regValue.KeyPath} Name: {regValue.ValueName} Type: {regValue.ValueType} Data: {regValue.ValueData}");
                                }
                            }
                            released &= result;
                            result = released;
                        }

                        // Released is persisted only when every entry succeeded, so a partial
                        // release is processed again on the next Release call.
                        if (released)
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
        /// Builds the message text, derives the status key (configuration ID 12 gives
        /// Policy12_Status) and reads the persisted status. A new or released policy that is being
        /// enabled is written as Applying. Exceptions are logged and swallowed, leaving the earlier
        /// values in place.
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
        /// Compares the current machine value, as text, with ValueData (or DefaultData when
        /// useDefaultData is set) and writes only on a mismatch; a match counts as success. After a
        /// success the status steps forward: Applying becomes PolicyApplied silently, PolicyApplied
        /// becomes PolicyFixed with an audit message, and PolicyFixed reports only when this entry
        /// actually changed. For example, a pass that starts at PolicyApplied with two matching
        /// entries reports once, on the first. The status is persisted after each success, so a
        /// later failure leaves the last good state stored.
        /// </summary>
        private bool CheckandSetKeyValues(RegistryValue regValue, bool useDefaultData = false)
        {
            bool result;
            try
            {
                var currentValue = _registryUtil.GetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, false);
                var expectedValue = useDefaultData ? regValue.DefaultData : regValue.ValueData;
                if (!currentValue.ToString().Equals(expectedValue))
                {
                    result = _registryUtil.SetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, regValue.ValueType, expectedValue);
                }
                else
                {
                    result = true;
                }

                if (result)
                {
                    if(_policyStatus == (int)TW_CM_Status.Applying)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyApplied;
                    }
                    else if(_policyStatus == (int)TW_CM_Status.PolicyApplied)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyFixed;
                        ReturnResponse($"{Policy.PolicyName} Policy set/fixed. ValueName: {regValue.ValueName} Old Value: {currentValue} New Value: {expectedValue}", true);
                    }
                    else if(_policyStatus == (int)TW_CM_Status.PolicyFixed && !currentValue.ToString().Equals(expectedValue))
                    {
                        ReturnResponse($"{Policy.PolicyName} Policy set/fixed. ValueName: {regValue.ValueName} Old Value: {currentValue} New Value: {expectedValue}", true);
                    }

                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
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
        /// Deletes by KeyPath and ValueName only; the entry's HiveName is not passed. Any exception
        /// counts as failure.
        /// </summary>
        private bool RemoveRegKeyValue(RegistryValue regValue)
        {
            bool result;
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
        /// Queues an audit record built from the policy identity, with the message in fullpath and
        /// notes cleared. Nothing is queued unless publishToUnifiedAudit is true, and errors are
        /// logged.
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
