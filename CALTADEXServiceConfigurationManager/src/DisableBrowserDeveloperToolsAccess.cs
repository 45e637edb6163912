/*
 * Applies and releases a set of registry values that control browser developer tools, and records
 * the policy's progress in a status value persisted through IGlobalOps. ProcessPolicyChange first
 * calls SetMonitorObjects, which builds the audit message texts and loads the stored status into
 * _policyStatus, then branches on Policy.State. On Applying, each value is compared with its
 * target data and rewritten only when it differs. On Release, each value is either deleted or
 * written back to its default data. The helpers append their outcomes to the shared _policyUpdated
 * list, which the switch inspects to decide whether to persist PolicyApplied or Released; changed
 * values are reported to the action queue through ReturnResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALTADEX.Service.Logger;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    public class DisableBrowserDeveloperToolsAccess : ITWPolicyRepository
    {
        #region Variables
        /// <summary>
        /// Performs every registry read, write and delete, both for fixed hives and for per-user
        /// hives addressed by SID.
        /// </summary>
        private IRegistryUtil _registryUtil;

        /// <summary>
        /// A single action object that ReturnResponse refills on each call before queuing it.
        /// </summary>
        private readonly IEvroRiaAction _evroRiaAction;

        /// <summary>
        /// Stores and loads the persisted policy status under the name held in _policyStatusName.
        /// </summary>
        private readonly IGlobalOps _globalOps;

        private readonly IOSUtil _IOSUtil;        
       
        /// <summary>
        /// Hive names compared with RegistryValue.HiveName; a value whose hive equals USERS is
        /// applied to each active user's hive rather than to a single hive.
        /// </summary>
        private const string USERS = "HKEY_USERS";
        private const string CLASSROOT = "HKEY_CLASSES_ROOT";
        private const string CURRENTUSER = "HKEY_CURRENT_USER";
        private const string LOCALMACHINE = "HKEY_LOCAL_MACHINE";
        private const string CURRENTCONFIG = "HKEY_CURRENT_CONFIG";

        /// <summary>
        /// Written into audit actions as the application and process names.
        /// </summary>
        private const string AppName = "Configuration Manager";
        private const string ProcessName = "ProcessConfiguationManagerPolicies";

        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        public ITWPolicy Policy { get; set; }

        private string _policyStatusName = string.Empty;
        /// <summary>
        /// In-memory copy of the persisted status; SetMonitorObjects reloads it at the start of
        /// every ProcessPolicyChange call, so it never carries over between calls.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        /// <summary>
        /// Outcome flags for the current run, cleared at the start of Applying and Release; the
        /// switch only asks whether any entry is true, so the number and order of entries do not
        /// matter.
        /// </summary>
        private List<bool> _policyUpdated = new List<bool>();

        #endregion Variables

        #region Constructor
        /// <summary>
        /// All four dependencies are stored as given; Policy must be set before ProcessPolicyChange
        /// is called, because SetMonitorObjects and the switch both read it.
        /// </summary>
        public DisableBrowserDeveloperToolsAccess(
            IRegistryUtil registryUtil,
            IEvroRiaAction evroRiaAction,
            IGlobalOps globalOps,
            IOSUtil oSUtil
            )
        {
            this._registryUtil = registryUtil;            
            this._evroRiaAction = evroRiaAction;
            this._globalOps = globalOps;
            this._IOSUtil = oSUtil;            
        }
        #endregion Constructor

        #region Public Methods
        /// <summary>
        /// Returns false when an exception escapes the switch, true for an Applying policy with no
        /// registry values or a Release of an already released policy, and otherwise the result of
        /// the last value processed or, for Release, whether anything changed.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            // Must run before the switch: it sets _policyStatusName and _policyStatus, and on a
            // first or repeated application it moves the status to Applying, which the check after
            // the loop relies on.
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {                    
                    case QueueState.Skip:
                        break;
                    case QueueState.Applying:
                        _policyUpdated.Clear();
                        // An empty value list is logged and reported as success, and the persisted
                        // status is left as SetMonitorObjects set it.
                        if(Policy.RegistryValues.Count == 0)
                        {
                            Log.Error($"Policy/Config: {Policy.PolicyName} is marked as a Registry Policy and did not have any registry values. Validate that this is the correct PolicyType");
                            return true;
                        }
                        foreach (RegistryValue value in Policy.RegistryValues)
                        {
                            // Reset for each value so that a value matching neither the USERS hive
                            // nor a browser path stays false and gets logged below.
                            result = false;                            
                            if(value.HiveName == USERS)
                            {
                                result = CheckandSetUserKeyValues(value);
                            } else
                            {
                                // The path is tested for CHROME before EDGE, so a path containing
                                // both uses the Chrome attribute. The attribute is negated into
                                // useDefaultData: with DWBDTAChrome true the ValueData is
                                // enforced, and with it false the DefaultData is written instead.
                                if(value.KeyPath.ToUpper().Contains("CHROME"))
                                {
                                    result = CheckandSetKeyValues(value, !Policy.Attributes.DWBDTAChrome);
                                } else if (value.KeyPath.ToUpper().Contains("EDGE"))
                                {
                                    result = CheckandSetKeyValues(value, !Policy.Attributes.DWBDTAEdge);
                                }
                            }
                            if (!result)
                            {
                                Log.Error($"Check & Set Registry Key Value(s) for: {Policy.PolicyName} failed. Registry Key Info: Hive: {value.HiveName} KeyPath: {value.KeyPath} Name: {value.ValueName} Type: {value.ValueType} Data: {value.ValueData}");
                            }
                        }

                        // An entry is true only when a write actually happened, because
                        // CheckandSetKeyValues adds nothing when a value already matches and
                        // CheckandSetUserKeyValues adds false in that case.
                        if(_policyUpdated.Count(item => item == true) > 0)//if something was changed by TLService
                        {
                            if(_policyStatus.IsIn(1,4))
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            } else if(_policyStatus == (int)TW_CM_Status.PolicyFixed)
                            {
                                ReturnResponse(_monitorFixedMessage, true);
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }                            
                        }

                        // Covers a first application in which every value already matched: nothing
                        // was written, but the status set by SetMonitorObjects is still Applying
                        // and has to be completed.
                        if(_policyStatus == (int)TW_CM_Status.Applying)
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                            _policyStatus = (int)TW_CM_Status.PolicyApplied;
                        }
                        break;
                    case QueueState.Reset:
                        break;
                    case QueueState.Release:
                        // A released policy is not processed again, which keeps repeated Release
                        // runs from deleting or resetting values once more.
                        if (_policyStatus == (int)TW_CM_Status.Released)
                        {
                            return true;
                        }

                        _policyUpdated.Clear();

                        foreach (RegistryValue value in Policy.RegistryValues)
                        {
                            result = false;
                            // A default of the literal text "NULL" or an empty default means the
                            // value is removed; any other default is written back in place of the
                            // enforced data.
                            if (value.DefaultData == "NULL" || value.DefaultData.IsNullOrEmpty())
                            {
                                if (value.HiveName == USERS)
                                {
                                    result = this.RemoveUserRegKeyValue(value);
                                } else
                                {
                                    result = this.RemoveRegKeyValue(value);
                                }
                            } else
                            {
                                if (value.HiveName == USERS)
                                {
                                    result = CheckandSetUserKeyValues(value, true);
                                } else
                                {
                                    result = CheckandSetKeyValues(value, true);
                                }
                                if (!result)
                                {
                                    Log.Error($"Check & Set Registry Key Value(s) for: {Policy.PolicyName} failed. Registry Key Info: Hive: {value.HiveName} KeyPath: {value.KeyPath} Name: {value.ValueName} Type: {value.ValueType} Data: {value.ValueData}");
                                }
                            }                            

                            // The removal helpers have already appended their own outcomes, so a
                            // value can contribute more than one entry; only whether any entry is
                            // true is used below.
                            _policyUpdated.Add(result);
                        }

                        result = _policyUpdated.Count(item => item == true) > 0;

                        // If nothing succeeded, the status is not moved to Released, so the next
                        // Release run repeats the whole loop.
                        if (result && !(_policyStatus == (int)TW_CM_Status.Released))
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                            _policyStatus = (int)TW_CM_Status.Released;
                        }
                        break;                    
                }
            }
            catch (Exception ex)
            {
                // Status values already persisted during this call stay as written; only the
                // return value reports the failure.
                Log.Exception(ex);
                return false;
            }

            return result;

        }
        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Rebuilds the messages and status for the current Policy. For a TWConfigurationID of 17
        /// the status name is "Policy17_Status". If an exception occurs it is logged, and the
        /// fields keep whatever values they had reached.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = $"^^^^The {this.Policy.PolicyName} Policy/Configuration has been validated, monitor operating correctly.^^^^";                
                _monitorAppliedMessage = $"The {this.Policy.PolicyName} Policy Configuration was applied to device: {CALTADEX.Service.Utilities.SysInfo.HostName}";
                _monitorCouldNotBeAppliedMessage = $"This device is assigned the {this.Policy.PolicyName} policy configuration, but it can not be applied.";
                _monitorReleaseMessage = $"The {this.Policy.PolicyName} Policy Configuration has been removed from device: {CALTADEX.Service.Utilities.SysInfo.HostName}.";
                _monitorFixedMessage = $"The Monitor for the {this.Policy.PolicyName} Policy Configuration detected a change, the policy was reapplied/fixed for device: {CALTADEX.Service.Utilities.SysInfo.HostName}. ";
                _policyStatusName = $"Policy{Policy.TWConfigurationID}_Status";
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                // Only an Applying state moves a new or released policy to Applying; for the other
                // states the status is kept as loaded.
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
        /// Applies one value to every active user's hive, skipping users whose SID comes back
        /// empty. The stored value is compared as a string, ordinal and case-sensitive, so a DWORD
        /// 1 matches ValueData "1". The result is that of the last user processed: with users A
        /// (write fails) and B (already matching) it returns true, and with no active users it
        /// returns false.
        /// </summary>
        private bool CheckandSetUserKeyValues(IRegistryValue regValue, bool useDefaultData = false)
        {
            bool retVal = false;
            try
            {
                List<string> users = ConfigMgrHelper.ListActiveUsers();
                foreach (string user in users)
                {
                    string sid = SIDHelper.GetSidFromUsername(user);
                    if(sid.IsNullOrEmpty())
                    {
                        continue;
                    }
                    object valueData = _registryUtil.GetUserRegistryValue(sid, regValue.KeyPath, regValue.ValueName);
                    string data = useDefaultData ? regValue.DefaultData : regValue.ValueData;
                    // A null read makes ToString throw; the catch then returns false for the whole
                    // value.
                    if (!(valueData.ToString().Equals(data)))
                    {

                        retVal = _registryUtil.SetUserRegistryValue(sid, regValue.KeyPath, regValue.ValueName, regValue.ValueType, data);
                        ReturnResponse($"{Policy.PolicyName} registry information updated. Name:{regValue.ValueName} Old Value:{valueData} New Value:{data}", true);
                        // Drift on a policy that was already applied is marked PolicyFixed, which
                        // ProcessPolicyChange later audits and resolves back to PolicyApplied.
                        if(_policyStatus == (int)TW_CM_Status.PolicyApplied)
                        {
                            _policyStatus = (int)TW_CM_Status.PolicyFixed;
                        }                        
                        this._policyUpdated.Add(retVal);
                        continue;
                    }
                    // A user whose value already matches counts as success but adds a false flag,
                    // so it does not count as a change.
                    this._policyUpdated.Add(false);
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
        /// Single-hive version of the check-and-set. It appends the write result only when a write
        /// is attempted, and it returns true without appending anything when the stored value
        /// already equals the target data.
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
                    ReturnResponse($"{Policy.PolicyName} registry information updated. KeyPath: {regValue.KeyPath} Name: {regValue.ValueName} Old Value: {valueData} New Value: {data}", true);
                    this._policyUpdated.Add(retVal);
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
        /// Deletes one value. Only KeyPath and ValueName are passed, not HiveName, and the delete
        /// result is both appended to _policyUpdated and returned.
        /// </summary>
        private bool RemoveRegKeyValue(RegistryValue regValue)
        {
            bool retVal = false;
            try
            {                
                retVal = _registryUtil.DeleteRegistryTarget(regValue.KeyPath, regValue.ValueName);
                this._policyUpdated.Add(retVal);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                retVal = false;
            }
            
            return retVal;
        }

        /// <summary>
        /// Deletes the value from each active user's hive, skipping users with empty SIDs. It
        /// returns the last user's result, or false when there are no active users.
        /// </summary>
        private bool RemoveUserRegKeyValue(RegistryValue regValue)
        {
            bool retVal = false;
            try
            {
                List<string> users = ConfigMgrHelper.ListActiveUsers();
                foreach (string user in users)
                {
                    string sid = SIDHelper.GetSidFromUsername(user);
                    if(sid.IsNullOrEmpty())
                    {
                        continue;
                    }
                    retVal = _registryUtil.DeleteUserRegistryTarget(sid, regValue.KeyPath, regValue.ValueName);
                    this._policyUpdated.Add(retVal);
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
        /// Does nothing unless publishToUnifiedAudit is true. It fills the shared action with the
        /// policy identity, the current user name from Cache, a UTC timestamp and the message, then
        /// queues it. The cast to EvroRiaAction throws for any other IEvroRiaAction implementation,
        /// and that exception is caught and logged.
        /// </summary>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                if (publishToUnifiedAudit)
                {
                    _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                    _evroRiaAction.policyName = Policy.PolicyName;
                    _evroRiaAction.applicationName = AppName;
                    _evroRiaAction.processName = ProcessName;
                    _evroRiaAction.username = Cache.CurrentUserName;
                    _evroRiaAction.datetime = System.DateTime.UtcNow;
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
