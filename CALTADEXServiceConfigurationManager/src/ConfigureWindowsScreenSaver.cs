/*
 * Enforces a screen-saver timeout policy in the registry hive of each active user, and deletes
 * those values when the policy is released. ProcessPolicyChange first calls SetMonitorObjects,
 * which builds the audit message text and loads the persisted status stored under the key
 * Policy{TWConfigurationID}_Status. It then branches on Policy.State. On Enable, each registry
 * entry goes through CheckandSetUserKeyValues, which writes any per-user value that differs from
 * the policy; on Release, ReleaseMonitorSettings deletes the entries user by user. _policyStatus
 * moves through Applying, PolicyFixed, PolicyApplied and Released and is persisted via _globalOps,
 * while ReturnResponse queues audit records for applied, fixed and changed values.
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
    /// <summary>
    /// The status and the active-user cache live on the instance. Policy must be set before
    /// ProcessPolicyChange runs, because every method reads it without a null check.
    /// </summary>
    public class ConfigureWindowsScreenSaver : ITWPolicyRepository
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
        /// <summary>
        /// SetMonitorObjects overwrites this from the persisted store at the start of every
        /// ProcessPolicyChange, so the initializer only matters if that read throws.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        /// <summary>
        /// Filled lazily on the first apply or release and then reused for the life of the
        /// instance. If the lookup returns no users, it is queried again on the next call.
        /// </summary>
        private List<string> _ActiveUserList = new List<string>();

        #endregion MONITOR OBJECT PROPERTIES

        #endregion PROPERTIES

        #region CONSTRUCTOR

        public ConfigureWindowsScreenSaver(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        #endregion CONSTRUCTOR

        #region ITWPOLICY REPOSITORY METHODS

        /// <summary>
        /// Returns true when the state is PolicyOff, when the policy is already Released, or when
        /// every registry entry was checked or released without failure. Any exception is logged
        /// and gives false.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            List<bool> results = new List<bool>();
            // Runs outside the try block but catches its own exceptions. A failed status read
            // therefore leaves _policyStatus at its previous value and processing continues.
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff:     //process no change 
                        result = true;
                        break;

                    case TW_CM_State.Enable:     //apply policy
                        // Every entry is processed even after a failure, so one bad value does not
                        // stop the others from being enforced. Each outcome is collected in
                        // results.
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            result = false;
                            result = CheckandSetUserKeyValues(regValue);
                            results.Add(result);

                            if (!result)
                            {
                                Log.Error($"Check & Set Registry Key Value(s) for: {Policy.PolicyName} failed. Registry Key Info: Hive: {regValue.HiveName} KeyPath: {regValue.KeyPath} Name: {regValue.ValueName} Type: {regValue.ValueType} Data: {regValue.ValueData}");
                            }
                        }
                        // With no registry entries the list is empty, and the apply counts as
                        // successful.
                        result = !results.Any(item => item == false);

                        if (result)
                        {
                            // Only two cases publish an audit message: the first successful pass
                            // after enabling (Applying), or a pass that corrected a drifted value
                            // (PolicyFixed). Both settle at PolicyApplied, so a steady-state pass
                            // stays quiet.
                            if(_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                ReturnResponse($"{_monitorAppliedMessage} Idle/Wait Time: {Policy.Attributes.EPPSSIdleTime} min(s).", true);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else if(_policyStatus == (int)TW_CM_Status.PolicyFixed)
                            {
                                ReturnResponse($"{_monitorFixedMessage} Idle/Wait Time: {Policy.Attributes.EPPSSIdleTime} min(s).", true);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }

                            // Persisted after every successful pass, even when nothing changed, so
                            // the stored status mirrors _policyStatus.
                            _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);                      
                        }
                        break;

                    case TW_CM_State.Release:    //release
                        bool releaseSet = false;
                        // Once a release has completed, repeated Release states return here
                        // without deleting anything again.
                        if (_policyStatus == (int)TW_CM_Status.Released)
                        {
                            return true;
                        }

                        foreach (var regValue in Policy.RegistryValues)
                        {
                            result = true;
                            releaseSet = false;
                            result = ReleaseMonitorSettings(regValue, out releaseSet);
                            results.Add(result);
                        }
                        // result holds the last entry's outcome and results holds all of them;
                        // both must be true to mark the policy Released. With no entries, result
                        // stays false.
                        result = result && !results.Any(item => item == false);

                        if(result)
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
        /// Prepares per-call state: the message text, the status key (configuration ID 7 gives
        /// Policy7_Status) and the current persisted status. If the policy is new or was released
        /// and is now enabled, the status is written as Applying. ProcessPolicyChange then reports
        /// the next successful pass as applied rather than fixed.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = $"^^^^The {Policy.PolicyName} Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = $"The {Policy.PolicyName} Policy Configuration was applied to device: {SysInfo.HostName}.";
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
        /// Applies one registry entry to the hive of each active user whose SID can be resolved.
        /// The return value only reflects whether an exception occurred; individual set outcomes
        /// decide only whether the timeout audit message is sent. A mismatch found while the status
        /// is PolicyApplied moves it to PolicyFixed, so ProcessPolicyChange reports a fix.
        /// </summary>
        private bool CheckandSetUserKeyValues(IRegistryValue regValue)
        {
            bool result = false;
            try
            {
                // The policy attribute is in minutes and the registry value in seconds, so an idle
                // time of 10 gives 600.
                int expectedValueData = Policy.Attributes.EPPSSIdleTime * 60;

                //get active useraccounts to build hive path for
                if (_ActiveUserList.Count == 0)
                {
                    _ActiveUserList = ConfigMgrHelper.ListActiveUsers();
                }

                foreach (var userAccount in _ActiveUserList)
                {
                    string userAccountSID = SIDHelper.GetSidFromUsername(userAccount);
                    // Accounts whose SID cannot be resolved are skipped without affecting the
                    // result.
                    if (userAccountSID.IsNullOrEmpty()) { continue; }

                    //is there an existing registry value there
                    var currentValue = _registryUtil.GetUserRegistryValue(userAccountSID, regValue.KeyPath, regValue.ValueName);
                    // Value names are compared case-insensitively by upper-casing. The timeout is
                    // the one value whose data comes from the policy attribute rather than from
                    // ValueData.
                    if (regValue.ValueName.ToUpper() == "SCREENSAVETIMEOUT")
                    {
                        // Both sides are compared as text, so the stored value matches as long as
                        // its text form equals the expected seconds, for example "600".
                        if (!currentValue.ToString().Equals(expectedValueData.ToString()))
                        {
                            if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                            {
                                _policyStatus = (int)TW_CM_Status.PolicyFixed;
                            }
                            if (_registryUtil.SetUserRegistryValue(userAccountSID, regValue.KeyPath, regValue.ValueName, regValue.ValueType, expectedValueData))
                            {
                                // The old wait uses integer division, so a stored 90 seconds is
                                // reported as 1 minute.
                                ReturnResponse($"{Policy.PolicyName} Policy set/fixed. New Wait: {expectedValueData/60} minutes, Old Wait: {Convert.ToInt32(currentValue)/60} minutes.", true);
                            }
                        }
                    }
                    else if (regValue.ValueName.ToUpper() == "SCREENSAVERISSECURE" && expectedValueData == 0)
                    {
                        // Reached only when the idle time is 0, which forces the secure flag to 0
                        // without changing the status. With any other idle time, this entry falls
                        // to the generic branch below.
                        if (!currentValue.ToString().Equals("0"))
                        {
                            _registryUtil.SetUserRegistryValue(userAccountSID, regValue.KeyPath, regValue.ValueName, regValue.ValueType, 0);
                        }
                    }
                    else
                    {
                        // Every other entry, including the secure flag when the idle time is
                        // nonzero, is enforced from its ValueData. A drift found while the status
                        // is PolicyApplied moves it to PolicyFixed.
                        if (!currentValue.ToString().Equals(regValue.ValueData))
                        {
                            if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                            {
                                _policyStatus = (int)TW_CM_Status.PolicyFixed;
                            }

                            //user registry settings are troublesome - no error notification from _registryUtil.SetRegistryValue();
                            _registryUtil.SetUserRegistryValue(userAccountSID, regValue.KeyPath, regValue.ValueName, regValue.ValueType, regValue.ValueData);
                        }
                    }
                }
                result = true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Deletes one registry value from each active user's hive. result ends true only if at
        /// least one user was processed and no deletion failed; with no resolvable users it stays
        /// false. On success it writes -1 to the status key, which ProcessPolicyChange overwrites
        /// with Released once every entry succeeds, and releaseSet reports that write.
        /// </summary>
        private bool ReleaseMonitorSettings(RegistryValue regValue, out bool releaseSet)
        {
            bool result = false;
            releaseSet = false;
            try
            {
                //get active useraccounts to build hive path for
                if (_ActiveUserList.Count == 0)
                {
                    _ActiveUserList = ConfigMgrHelper.ListActiveUsers();
                }

                bool deleteFailed = false;
                foreach (var userAccount in _ActiveUserList)
                {
                    string userAccountSID = SIDHelper.GetSidFromUsername(userAccount);
                    if (userAccountSID.IsNullOrEmpty()) { continue; }

                    result = _registryUtil.DeleteUserRegistryTarget(userAccountSID, regValue.KeyPath, regValue.ValueName);
                    // Accumulates failures so that an early failure is not hidden by a later
                    // success stored in result.
                    deleteFailed |= !result;
                }
                result = result && !deleteFailed;

                if (result)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, -1);
                    releaseSet = true;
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
        /// Fills the shared action object with the policy identity, puts the message in fullpath,
        /// and queues it; the fields are overwritten on each call. Nothing is queued unless
        /// publishToUnifiedAudit is true, and errors are logged rather than thrown.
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
