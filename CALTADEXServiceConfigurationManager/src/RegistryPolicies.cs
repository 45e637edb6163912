/*
 * Enforces registry-value policies. In Warning state it writes each RegistryValue's ValueData: per
 * active user for HKEY_USERS entries, per network interface for configuration 42, and directly
 * otherwise. In Monitoring state it writes DefaultData back, or deletes the value when there is no
 * default. ProcessPolicyChange loads the status through SetMonitorObjects, clears _policyUpdated,
 * and then calls the CheckandSet and Remove helpers. Each helper adds one bool per value or user
 * it examines and may move _policyStatus from PolicyApplied to PolicyFixed. After the loop, that
 * list decides whether the status becomes PolicyApplied or Released. Each write or value change is
 * audited through ReturnResponse. Configuration 44 is skipped when a dhcpserver service exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Policy must be assigned before ProcessPolicyChange, since every path reads it.
    /// </summary>
    public class RegistryPolicies : ITWPolicyRepository
    {
        private IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;
        private readonly IGlobalOps _globalOps;
        private readonly IOSUtil _IOSUtil;
        /// <summary>
        /// A HiveName equal to this string routes a value to the per-user helpers. Other hives go
        /// to the direct helpers.
        /// </summary>
        private const string USERS = "HKEY_USERS";
        private const string CLASSROOT = "HKEY_CLASSES_ROOT";
        private const string CURRENTUSER = "HKEY_CURRENT_USER";
        private const string LOCALMACHINE = "HKEY_LOCAL_MACHINE";
        private const string CURRENTCONFIG = "HKEY_CURRENT_CONFIG";

        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        /// <summary>
        /// One entry per examined value or user. True means a write or delete succeeded. False
        /// means the value already matched, or the write or delete failed.
        /// </summary>
        private List<bool> _policyUpdated = new List<bool>();

        /// <summary>
        /// Policy 44 interferes with the server role, will not apply to clients with DHCP Service
        /// </summary>
        public RegistryPolicies(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps, IOSUtil oSUtil)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
            _IOSUtil = oSUtil;
        }

        public ITWPolicy Policy { get; set; }

        /// <summary>
        /// Returns true without changes for blocked configuration 44 and for a policy with no
        /// values. Success returns false. In Warning state the result is that of the last value
        /// processed, because each iteration overwrites it.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            if (Policy.TWConfigurationID == 44)
            {
                if (_IOSUtil.ServiceExists("dhcpserver"))
                {
                    Log.Info("Policy " + Policy.PolicyName + " has been blocked from running on this device due to DHCP service discovered.");
                    return true;
                }
            }
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    case TWPolicyState.Success:
                        break;
                    case TWPolicyState.Warning:
                        // Cleared so the counts below reflect only this pass.
                        _policyUpdated.Clear(); //Track Updates done on the policy
                        if (Policy.RegistryValues.Count == 0)
                        {
                            Log.Error("Policy/Config: " + Policy.PolicyName + " is marked as a Registry Policy and did not have any registry values. Validate that this is the correct PolicyType");
                            return true;
                        }
                        foreach (RegistryValue regvalue in Policy.RegistryValues)
                        {
                            result = false;
                            if (regvalue.HiveName == USERS)
                            {
                                result = CheckandSetUserKeyValues(regvalue);
                            }
                            else
                            {
                                result = CheckandSetKeyValues(regvalue);
                            }
                            if (!result)
                            {
                                Log.Error("Check & Set Registry Key Value(s) for: " + Policy.PolicyName + " failed. Registry Key Info: Hive: " + regvalue.HiveName + " KeyPath: " + regvalue.KeyPath + " Name: " + regvalue.ValueName + " Type: " + regvalue.ValueType + " Data: " + regvalue.ValueData);

                            }
                        }
                        // At least one value changed. Status codes 1 or 4 move to PolicyApplied.
                        // PolicyFixed, which a helper sets when it rewrites a value after the
                        // policy was applied, is audited and then reset to PolicyApplied so the
                        // next drift is reported again.
                        if (_policyUpdated.Count(item => item == true) > 0)
                        {
                            if (_policyStatus.IsIn(new[] { 1, 4 }))
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                            {
                                ReturnResponse(_monitorFixedMessage, true);
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                        }
                        // Covers a first pass where every value already matched: Applying still
                        // becomes PolicyApplied even though nothing was written.
                        if (_policyStatus == (int)TW_CM_Status.Applying)
                        {
                            //Maybe there wasn't an update, but the status hasn't been updated
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                            _policyStatus = (int)TW_CM_Status.PolicyApplied;
                        }
                        break;
                    case TWPolicyState.Monitoring:
                        // A Released policy has nothing left to undo.
                        if (_policyStatus == (int)TW_CM_Status.Released)
                        {
                            return true;
                        }
                        _policyUpdated.Clear();
                        foreach (RegistryValue regValue in Policy.RegistryValues)
                        {
                            result = false;
                            // A DefaultData of the literal "NULL" or empty means the value had no
                            // default, so it is deleted. Otherwise the default is written back.
                            if (regValue.DefaultData == "NULL" || regValue.DefaultData.IsNullOrEmpty(true))
                            {
                                if (regValue.HiveName == USERS)
                                {
                                    result = RemoveUserRegKeyValue(regValue);
                                }
                                else
                                {
                                    result = RemoveRegKeyValue(regValue);
                                }
                            }
                            else
                            {
                                if (regValue.HiveName == USERS)
                                {
                                    result = CheckandSetUserKeyValues(regValue, useDefaultData: true);
                                }
                                else
                                {
                                    result = CheckandSetKeyValues(regValue,useDefaultData: true);
                                }
                                if (!result)
                                {
                                    Log.Error("Check & Set Registry Key Value(s) for: " + Policy.PolicyName + " failed. Registry Key Info: Hive: " + regValue.HiveName + " KeyPath: " + regValue.KeyPath + " Name: " + regValue.ValueName + " Type: " + regValue.ValueType + " Data: " + regValue.ValueData);
                                }
                            }
                        }

                        // Example: two values, one deleted successfully (true) and one already at
                        // its default (false), gives result true and the status becomes Released.
                        // If nothing changed, the method returns false and the status stays as it
                        // was.
                        result = (_policyUpdated.Count(item => item == true)>0); //Some Policies may have mixed results, meaning both true/false doesn't mean fail, any false is fail, If updated is true - review policy
                        if (result && _policyStatus != (int)TW_CM_Status.Released)
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                            _policyStatus = (int)TW_CM_Status.Released;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Unlike the helpers, an exception here makes the whole call return false.
                Log.Exception(ex);
                return false;
            }

            return result;
        }

        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // Configuration 42 gives "Policy42_Status".
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
                // Only a Warning-state policy with status NewPolicy or Released restarts as
                // Applying.
                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TWPolicyState.Warning)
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
        /// Resolves each active user's SID, skips users whose SID is empty, and compares that
        /// user's current value, as text, with the target data. It returns the outcome for the last
        /// user handled, and false when there are no users.
        /// </summary>
        private bool CheckandSetUserKeyValues(IRegistryValue regValue, bool useDefaultData = false)
        {
            bool result = false;
            try
            {
                List<string> userNameList = ConfigMgrHelper.ListActiveUsers();

                foreach (string singleUserName in userNameList)
                {
                    string userSid = SIDHelper.GetSidFromUsername(singleUserName);
                    if (userSid.IsNullOrEmpty(true)) { continue; }
                    object regUserValueResult = _registryUtil.GetUserRegistryValue(userSid, regValue.KeyPath, regValue.ValueName);
                    string policyData = useDefaultData ? regValue.DefaultData : regValue.ValueData;

                    // The comparison is ordinal string equality on ToString, so a DWORD 1 matches
                    // the target "1" and no write happens.
                    if (!regUserValueResult.ToString().Equals(policyData))
                    {
                        // The write result is recorded in _policyUpdated even when false. The
                        // audit message carries the old and new values.
                        result = _registryUtil.SetUserRegistryValue(userSid, regValue.KeyPath, regValue.ValueName, regValue.ValueType, policyData);
                        ReturnResponse(string.Format("{0} registry information updated. Name:{1} Old Value:{2} New Value:{3}", Policy.PolicyName, regValue.ValueName, regUserValueResult, policyData), true);
                        if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                        {
                            _policyStatus = (int)TW_CM_Status.PolicyFixed;
                        }
                        _policyUpdated.Add(result);
                    }
                    else
                    {
                        _policyUpdated.Add(false);
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// For configuration 42, the value is applied under every network interface's subkey.
        /// Otherwise the single HiveName/KeyPath value is compared and written when it differs.
        /// </summary>
        private bool CheckandSetKeyValues(RegistryValue regValue, bool useDefaultData=false)
        {
            bool result = false;
            try
            {
                var currentRegValue = _registryUtil.GetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, false)  ;
                var policyResultValue = useDefaultData ? regValue.DefaultData : regValue.ValueData;
                if (Policy.TWConfigurationID == 42) //Disable IGMP needs to run through each NIC's KeyPath Value
                {
                    NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface ni in networkInterfaces)
                    {
                        // The interface Id is appended directly after "Tcpip_", so KeyPath must
                        // already end with its separator. Interfaces without that key are skipped.
                        string newKeyPath = regValue.KeyPath + "Tcpip_" + ni.Id;
                        if(_registryUtil.GetRegistryKey(newKeyPath, true) == null) { continue; }
                        var disableIGMPValue = _registryUtil.GetRegistryValue(regValue.HiveName, newKeyPath, regValue.ValueName, false);
                        if (!disableIGMPValue.ToString().Equals(policyResultValue))
                        {
                            result = _registryUtil.SetRegistryValue(regValue.HiveName, newKeyPath, regValue.ValueName, regValue.ValueType, policyResultValue);
                            ReturnResponse(string.Format("{0} registry information updated. KeyPath:{1} Name:{2} Old Value:{3} New Value:{4}", Policy.PolicyName, newKeyPath, regValue.ValueName, disableIGMPValue, policyResultValue), true);
                            _policyUpdated.Add(result);
                        }
                        else
                        {
                            _policyUpdated.Add(false);
                        }
                    }
                    // This checks the whole list, including entries added earlier in this pass for
                    // other values, not just this interface loop.
                    if (_policyUpdated.Any(item => item == true)) //Some policies may only need some settings updated
                    {
                        if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                        {
                            _policyStatus = (int)TW_CM_Status.PolicyFixed;
                        }
                    }
                    // Reported as success even when an interface write returned false.
                    result = true; //OverRide since different NIC interfaces which don't have the value
                }
                else
                {
                    // currentRegValue was read before the branch and is used only here.
                    if (!currentRegValue.ToString().Equals(policyResultValue))
                    {
                        result = _registryUtil.SetRegistryValue(regValue.HiveName, regValue.KeyPath, regValue.ValueName, regValue.ValueType, policyResultValue);
                        ReturnResponse(string.Format("{0} registry information updated. Name:{1} Old Value:{2} New Value:{3}", Policy.PolicyName, regValue.ValueName, currentRegValue, policyResultValue), true);
                        if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                        {
                            _policyStatus = (int)TW_CM_Status.PolicyFixed;
                        }
                        _policyUpdated.Add(result);
                    }
                    else
                    {
                        _policyUpdated.Add(false);
                        result = true;
                        
                    }
                }
                
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Only KeyPath and ValueName are passed to the delete. Its result is recorded, so a
        /// successful delete counts as a change when Monitoring decides on release.
        /// </summary>
        private bool RemoveRegKeyValue(RegistryValue regValue)
        {
            var result = false;
            try
            {
                result = _registryUtil.DeleteRegistryTarget(regValue.KeyPath, regValue.ValueName);
                _policyUpdated.Add(result);
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Deletes the value for each active user with a resolvable SID and records each outcome.
        /// The result is that of the last user, and false when there are none.
        /// </summary>
        private bool RemoveUserRegKeyValue(RegistryValue regValue)
        {
            var result = false;
            try
            {
                List<string> userNameList = ConfigMgrHelper.ListActiveUsers();
                foreach (string singleUserName in userNameList)
                {
                    string userSid = SIDHelper.GetSidFromUsername(singleUserName);
                    if (userSid.IsNullOrEmpty(true)) { continue; }
                    result = _registryUtil.DeleteUserRegistryTarget(userSid, regValue.KeyPath, regValue.ValueName);
                    _policyUpdated.Add(result);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Queues an audit entry only when publishToUnifiedAudit is true, with the message in
        /// fullpath. A failed cast or queue call is only logged.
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
