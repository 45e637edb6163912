/*
 * Enforces a policy that restricts local administrative tools for each active user. For every user
 * whose SID resolves, it compares the policy's registry values in that user's hive against the
 * policy's attributes, and also checks three PowerShell app-block entries, then rewrites whatever
 * differs. ProcessPolicyChange is the entry point. It first calls SetMonitorObjects, which builds
 * the audit messages and loads the persisted status stored under Policy{TWConfigurationID}_Status,
 * and then dispatches on Policy.State to validate, apply or release. The status moves through
 * Applying, PolicyApplied, PolicyFixed and Released, and each step reads it to decide what to
 * report or skip. Policy must be set before ProcessPolicyChange is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// One instance keeps state between calls, including the cached admin name and SID and the
    /// in-memory status, so repeated cycles on the same instance reuse it.
    /// </summary>
    public class RestrictLocalAdministratorTools : ITWPolicyRepository
    {
        #region  Class Variable/Value Declarations

        /// <summary>
        /// Group checked with CheckUserInGroup; its members are handled separately only when
        /// RLATExemptAdminAcct is true.
        /// </summary>
        private const string AdministratorsGroupName = "Administrators";

        /// <summary>
        /// _globalOps persists the status value, _registryUtil reads and writes per-user hive
        /// values by SID, and _evroRiaAction is a single shared audit record reused for every
        /// published message.
        /// </summary>
        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;

        /// <summary>
        /// _adminName and _adminSID persist across calls; when the exemption is on, they hold the
        /// last active Administrators member found, and ApplyMonitorSettings compares each user's
        /// SID with _adminSID to choose the PowerShell branch.
        /// </summary>
        private string _adminName;
        private string _adminSID;
        private string _monitorFixedMessage;
        /// <summary>
        /// Holds the persisted status key built in SetMonitorObjects; _policyStatus mirrors the
        /// stored value in memory and stays NewPolicy until SetMonitorObjects reads it.
        /// </summary>
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private string _validationPassedMessage;

        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        /// <summary>
        /// Every step dereferences this, starting with SetMonitorObjects, so it must be assigned
        /// before ProcessPolicyChange runs.
        /// </summary>
        public ITWPolicy Policy { get; set; }

        // Powershell Blocking Guids
        private readonly string PowerShellBlockGuid1 = "{2f28b180-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// Like the entry above, these are always used as a set of three: checked with
        /// AppIsBlocked, added to or removed from the app block on apply, and removed on release.
        /// </summary>
        private readonly string PowerShellBlockGuid2 = "{2f28b181-3541-4d49-9c31-005efd500a0d}";
        private readonly string PowerShellBlockGuid3 = "{2f28b182-3541-4d49-9c31-005efd500a0d}";

        // Block Exception Guids/SIDS
        private readonly string[] ExceptionGuid1 = new string[] { "00000000-3541-4d49-9c31-005efd500a0d", "00000001-3541-4d49-9c31-005efd500a0d", "00000002-3541-4d49-9c31-005efd500a0d", "00000003-3541-4d49-9c31-005efd500a0d", "00000004-3541-4d49-9c31-005efd500a0d", "00000005-3541-4d49-9c31-005efd500a0d", "00000006-3541-4d49-9c31-005efd500a0d", "00000007-3541-4d49-9c31-005efd500a0d" };

        #endregion

        /// <summary>
        /// Dependencies are injected here, while Policy is assigned separately through its
        /// property.
        /// </summary>
        public RestrictLocalAdministratorTools(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction,
            IGlobalOps globalOps)
        {
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        // Process the Monitor state, based on if the configuration is assigned, a release notice, or validation only during the service run 
        public bool ProcessPolicyChange()
        {
            // PolicyOff and Release return true, Enable returns the result of validation or apply,
            // and any other state or any exception returns false.
            var success = false;

            ///Setup/Get Monitor Related Objects
            SetMonitorObjects();

            try
            {
                // Only these three states are handled; any other state leaves success false.
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff: // Policy not applied to Dvice - do nothing
                        success = true;
                        break;
                    case TW_CM_State.Enable: // Policy applied to Device
                    {
                        // When validation passes nothing is written. A first pass, already moved
                        // to Applying by SetMonitorObjects, is promoted to PolicyApplied;
                        // otherwise ReturnResponse is called without publishToUnifiedAudit, and in
                        // that case it sends nothing.
                        if (ValidateMonitorIsActive())
                        {
                            success = true;
                            // check for fixed max
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            // Apply Monitor Settings
                            if (ApplyMonitorSettings())
                            {
                                success = true;
                                // On success ApplyMonitorSettings turns PolicyApplied into
                                // PolicyFixed and leaves PolicyFixed as it is, so this publishes
                                // only when the policy had already been applied before and a value
                                // was found changed; a first application is not published here.
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                            else
                            {
                                // The failure message is published together with the notes
                                // ApplyMonitorSettings collected during this attempt.
                                ReturnResponse(_monitorCouldNotBeAppliedMessage, true);
                                success = false;
                            }
                        }
                        break;
                    }
                    case TW_CM_State.Release: // Policy released from Device
                    {
                        var releaseSet = false;
                        // Returns true without doing any work when the status is already Released;
                        // releaseSet is true only when this call performed the release itself.
                        if (ReleaseMonitorSettings(out releaseSet))
                        {
                            if (releaseSet)
                            {
                            }

                        }
                        else
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }

                        // Release always reports success to the caller. When removal fails, the
                        // status stays unchanged, so the next call attempts the release again.
                        success = true;

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Runs at the start of every ProcessPolicyChange. It rebuilds the messages from the
        /// current policy name and reloads the stored status. Exceptions are logged and swallowed,
        /// which leaves the earlier field values in place.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                // Returns to Unified Audit
                _validationPassedMessage = "^^^^The " + Policy.PolicyName +
                                           " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName +
                                                   " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName +
                                         " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName +
                                       " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // Example: TWConfigurationID 42 gives the key Policy42_Status, and both the reads
                // and the writes through _globalOps use this key.
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);

                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                // A new or previously released policy that is now enabled is marked Applying
                // before any work, which lets the Enable branch tell a first application apart
                // from later cycles.
                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TW_CM_State.Enable)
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

        // Validate Monitor Active Methods

        private bool ValidateMonitorIsActive()
        {
            // Collects one boolean per check and returns true only when all of them are true; an
            // exception returns false, which makes the caller attempt an apply.
            var monitorIsActive = false;
            var activeSID = string.Empty;
            var validationStatus = new List<bool>();

            try
            {
                ///Determine/Get Admin user if set to exempt Admin group users
                if (Policy.Attributes.RLATExemptAdminAcct)
                {
                    // Looked up once and cached in the field, so later calls skip the lookup while
                    // it stays non-empty; the loop below may overwrite it with an active
                    // Administrators member.
                    if (_adminName.IsNullOrEmpty())
                    {
                        _adminName = ConfigMgrHelper.GetBuiltInAccountName("Admin");
                    }

                }

                // Users whose SID cannot be resolved are skipped and add no entries to the check
                // list.
                var activeUsers = ConfigMgrHelper.ListActiveUsers();

                foreach (var acctUser in activeUsers)
                {
                    // Determine/Get SIDs
                    activeSID = SIDHelper.GetSidFromUsername(acctUser);
                    if (activeSID.IsNullOrEmpty()) continue;

                    //If user in string Administrators, and exempt admin group policy true - store SID.
                    if (ConfigMgrHelper.CheckUserInGroup(acctUser, AdministratorsGroupName) &&
                        Policy.Attributes.RLATExemptAdminAcct)
                    {
                        // Exempted Administrators members add nothing to validation, because their
                        // registry values are never read.
                        _adminSID = activeSID;
                        _adminName = acctUser;
                    }
                    else
                    {
                        // Validate(Get/compare) registry values
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            regValue.CurrentValueData =
                                (string)_registryUtil.GetUserRegistryValue(activeSID, regValue.KeyPath, regValue.ValueName);

                            // Handle Restrictable Values that don't exists
                            regValue.CurrentValueData = regValue.CurrentValueData.IsNullOrEmpty() ? "0" : regValue.CurrentValueData;

                            // convert restrict setting to registry value setting for compare 
                            switch (regValue.ValueName)
                            {
                                // The desired data is recomputed from the policy's boolean
                                // attributes, with true becoming "1" and false "0"; names not
                                // listed keep the DesiredValueData the policy already held.
                                // ApplyMonitorSettings writes DesiredValueData as set here, and in
                                // the Enable path it runs after this method.
                                case "DisableTaskMgr":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATTaskManager).ToString();
                                    break;
                                case "NoControlPanel":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATCtrlPanel).ToString();
                                    break;
                                case "DisableRegistryTools":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATRegistryEditor).ToString();
                                    break;
                                case "NoRun":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATRun).ToString();
                                    break;
                                case "DisableCMD":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATCmdPrompt).ToString();
                                    break;
                                case "RestrictToPermittedSnapins":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATManConsole).ToString();
                                    break;
                                case "HideRunAsVerb":
                                    regValue.DesiredValueData = Convert.ToInt32(Policy.Attributes.RLATRunAsAdmin).ToString();
                                    break;
                            }

                            // This comparison is ordinal and case-sensitive, while
                            // ApplyMonitorSettings compares ignoring case.
                            validationStatus.Add(regValue.CurrentValueData.Equals(regValue.DesiredValueData));

                        }
                    }
                }

                // Validate Powershell user restriction settings in Power Blocker
                var saferFlagsSet = ConfigMgrHelper.IsAppBlockForSaferFlagsSet();
                // The PowerShell checks run once per call, not once per user. Both flags must be
                // set, and each of the three block states must equal RLATPwrshellPrompt.
                var bypassSaferFlagsSet = ConfigMgrHelper.IsAppBlockKeyValueSet();
                var powershellRestrict1 = ConfigMgrHelper.AppIsBlocked(PowerShellBlockGuid1);
                var powershellRestrict2 = ConfigMgrHelper.AppIsBlocked(PowerShellBlockGuid2);
                var powershellRestrict3 = ConfigMgrHelper.AppIsBlocked(PowerShellBlockGuid3);

                validationStatus.Add(powershellRestrict1.Equals(Policy.Attributes.RLATPwrshellPrompt));
                validationStatus.Add(powershellRestrict2.Equals(Policy.Attributes.RLATPwrshellPrompt));
                validationStatus.Add(powershellRestrict3.Equals(Policy.Attributes.RLATPwrshellPrompt));
                validationStatus.Add(saferFlagsSet);
                validationStatus.Add(bypassSaferFlagsSet);

                // These five entries are added on every run that reaches this point, so the list
                // is never empty here.
                monitorIsActive = validationStatus.All(r => r);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return monitorIsActive;
        }

        /// <summary>
        /// Writes the policy for each active user and records one boolean per write or block call.
        /// It returns true only if every recorded operation succeeded, and on success it advances
        /// the persisted status. It also builds the audit notes in _evroRiaAction.notes as it goes.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            var monitorApply = false;
            var activeSID = string.Empty;
            var applyStatus = new List<bool>();
            var settingName = string.Empty;

            // The notes are reset at the start of each apply, so the published text lists only the
            // changes made in this attempt.
            _evroRiaAction.notes = "Administrator Tools -";

            try
            {

                ///Determine/Get Admin user if set to exempt Admin group users
                if (Policy.Attributes.RLATExemptAdminAcct)
                {
                    if (_adminName.IsNullOrEmpty())
                    {
                        _adminName = ConfigMgrHelper.GetBuiltInAccountName("Admin");
                    }

                }

                // SIDs are resolved again here, so a user whose SID lookup fails is neither
                // checked nor changed.
                var activeUsers = CALTADEX.Service.Utilities.ConfigMgrHelper.ListActiveUsers();

                foreach (var acctUser in activeUsers)
                {
                    // Determine/Get SIDs
                    activeSID = CALTADEX.Service.Utilities.SIDHelper.GetSidFromUsername(acctUser);
                    if (activeSID.IsNullOrEmpty()) continue;

                    //If user in string Administrators, and exempt admin group policy true - store SID and action accordingly.
                    if (CALTADEX.Service.Utilities.ConfigMgrHelper.CheckUserInGroup(acctUser, AdministratorsGroupName) &&
                        Policy.Attributes.RLATExemptAdminAcct)
                    {
                        // Exempt Administrators members get the policy values deleted from their
                        // hive instead of set.
                        _adminSID = activeSID;
                        _adminName = acctUser;

                        // just delete reg values
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            // Each delete adds a status entry, so a single failed delete fails the
                            // whole apply.
                            applyStatus.Add(_registryUtil.DeleteUserRegistryTarget(activeSID, regValue.KeyPath, regValue.ValueName));
                        }
                    }
                    else
                    {
                        foreach (var regValue in Policy.RegistryValues)
                        {
                            regValue.CurrentValueData =
                                (string)_registryUtil.GetUserRegistryValue(activeSID, regValue.KeyPath, regValue.ValueName);
                            regValue.CurrentValueData = regValue.CurrentValueData.IsNullOrEmpty() ? "0" : regValue.CurrentValueData;

                            // if regvalue is not desired/fixed value for administrator tools setting not same as configurations set to apply, not restricted and enabled for administrator tools.
                            if (!string.Equals(regValue.CurrentValueData, regValue.DesiredValueData,
                                        StringComparison.OrdinalIgnoreCase))
                            {
                                // Only values that differ, ignoring case, are written and noted;
                                // values that already match add no status entry.
                                applyStatus.Add(_registryUtil.SetUserRegistryValue(activeSID, regValue.KeyPath, regValue.ValueName,
                                    regValue.ValueType, regValue.DesiredValueData));

                                // For notes in Unified Audit add descriptions.
                                switch (regValue.ValueName)
                                {
                                    // settingName keeps its last assignment across iterations, so
                                    // a value name that is not matched here is labelled with the
                                    // previous setting's name, or with an empty string on the
                                    // first one.
                                    case "DisableTaskMgr":
                                        settingName = "Task Manager";
                                        break;
                                    case "NoControlPanel":
                                        settingName = "Control Panel";
                                        break;
                                    case "DisableRegistryTools":
                                        settingName = "Registry Editor";
                                        break;
                                    case "NoRun":
                                        settingName = "Run";

                                        break;
                                    case "DisableCMD":
                                        settingName = "Command Prompt";
                                        break;
                                    case "RestrictToPermittedSnapins":
                                        settingName = "Management Console";
                                        break;
                                    case "HideRunAsVerb":
                                        settingName = "Run as Admin";
                                        break;
                                }

                                // Example: DisableTaskMgr with desired data "1" appends " Task
                                // Manager:  Restricted,", where the doubled space comes from the
                                // literal's leading space; ReturnResponse later trims the final
                                // comma.
                                _evroRiaAction.notes = _evroRiaAction.notes + " " + settingName + ": " +
                                                            (regValue.DesiredValueData == "1"
                                                                ? " Restricted"
                                                                : " Allowed") + ",";
                            }
                        }

                        #region Powershell and CMD Restrictions

                        // Powershell/CMD restrictions.= Using Power Blocker
                        if (activeSID == _adminSID)
                        {
                            // Runs when this user's SID equals the stored _adminSID and calls
                            // AddToAppBlock with true and that SID; all other users take the
                            // policy-driven branch below, which calls it with false and null.
                            applyStatus.Add(ConfigMgrHelper.AddToAppBlock(PowerShellBlockGuid1, true, activeSID));
                            applyStatus.Add(ConfigMgrHelper.AddToAppBlock(PowerShellBlockGuid2, true, activeSID));
                            applyStatus.Add(ConfigMgrHelper.AddToAppBlock(PowerShellBlockGuid3, true, activeSID));
                        }
                        else
                        {
                            // When RLATPwrshellPrompt is true, the code-identifier key values are
                            // set with false and the three entries are added to the block; when it
                            // is false, they are set with true and the entries are removed. Each
                            // choice appends its own note, and the step repeats for every
                            // non-exempt user.
                            if (Policy.Attributes.RLATPwrshellPrompt)
                            {
                                ConfigMgrHelper.SetAppIBlockCodeIdentifiersKeyValues(false);

                                applyStatus.Add(ConfigMgrHelper.AddToAppBlock(PowerShellBlockGuid1, false, null));
                                applyStatus.Add(ConfigMgrHelper.AddToAppBlock(PowerShellBlockGuid2, false, null));
                                applyStatus.Add(ConfigMgrHelper.AddToAppBlock(PowerShellBlockGuid3, false, null));
                                _evroRiaAction.notes += " Powershell: Restricted,";
                            }
                            else
                            {
                                ConfigMgrHelper.SetAppIBlockCodeIdentifiersKeyValues(true);

                                applyStatus.Add(ConfigMgrHelper.RemoveFromBlockAppExclusions(PowerShellBlockGuid1, false));
                                applyStatus.Add(ConfigMgrHelper.RemoveFromBlockAppExclusions(PowerShellBlockGuid2, false));
                                applyStatus.Add(ConfigMgrHelper.RemoveFromBlockAppExclusions(PowerShellBlockGuid3, false));
                                _evroRiaAction.notes += " Powershell: Allowed,";
                            }
                        }

                        #endregion
                    }
                }

                // Example: two users who each need two value writes plus three PowerShell calls
                // give ten entries, and one false among them fails the apply and leaves the status
                // unchanged. With no active users the list is empty and All returns true.
                monitorApply = applyStatus.All(r => r);

                if (monitorApply)
                {
                    // Applying becomes PolicyApplied, PolicyApplied becomes PolicyFixed, and any
                    // other status is written back unchanged.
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
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return monitorApply;
        }

        //Release Monitor - method to remove Monitor settings / Monitor release
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            // Deletes every policy value from each active user's hive and removes the three
            // PowerShell block exclusions once per user; it returns true only if every removal
            // reported success.
            var monitorRelease = false;
            var activeSID = string.Empty;
            var releaseStatus = new List<bool>();
            releaseSet = false;

            try
            {
                // releaseSet stays false on this early return, which lets the caller tell a no-op
                // apart from a fresh release.
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    // Already released - avoids releasing again at every cycle
                    return true;
                }

                var activeUsers = CALTADEX.Service.Utilities.ConfigMgrHelper.ListActiveUsers();

                foreach (var acctUser in activeUsers)
                {
                    // Determine/Get SIDs
                    activeSID = CALTADEX.Service.Utilities.SIDHelper.GetSidFromUsername(acctUser);
                    if (activeSID.IsNullOrEmpty()) continue;

                    foreach (var regValue in Policy.RegistryValues)
                    {
                        releaseStatus.Add(_registryUtil.DeleteUserRegistryTarget(activeSID, regValue.KeyPath,
                            regValue.ValueName));
                    }

                    // Attempt to Remove Powershell Restrictions from Powerblocker(Applevelcontrol)
                    releaseStatus.Add(ConfigMgrHelper.RemoveFromBlockAppExclusions(PowerShellBlockGuid1, false));
                    // These calls take no SID, yet they run again for each active user, and each
                    // result is recorded.
                    releaseStatus.Add(ConfigMgrHelper.RemoveFromBlockAppExclusions(PowerShellBlockGuid2, false));
                    releaseStatus.Add(ConfigMgrHelper.RemoveFromBlockAppExclusions(PowerShellBlockGuid3, false));
                }

                // With no active users nothing is removed, but All over the empty list is true, so
                // the policy is marked Released.
                monitorRelease = releaseStatus.All(r => r);

                if (monitorRelease)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;

                    releaseSet = true;
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return monitorRelease;
        }

        /// <summary>
        /// Queues an audit action only when publishToUnifiedAudit is true; otherwise it does
        /// nothing. It fills the shared _evroRiaAction, whose notes ApplyMonitorSettings built, and
        /// casts it to EvroRiaAction; if the injected object is another type, the cast throws and
        /// the exception is logged.
        /// </summary>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {

                // Only one message per TW Policy ID per State is sent to Unified Audit
                if (publishToUnifiedAudit)
                {
                    {
                        _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                        _evroRiaAction.policyName = Policy.PolicyName;
                        _evroRiaAction.applicationName = "Configuration Manager";
                        _evroRiaAction.processName = "ProcessConfiguationManagerPolicies";
                        _evroRiaAction.fullpath = ReturnMessage;
                        // A null value is replaced with an empty string so that the EndsWith check
                        // below can run.
                        if (_evroRiaAction.notes.IsNullOrEmpty())
                        {
                            _evroRiaAction.notes = string.Empty;
                        }

                        // Example: "Administrator Tools - Run:  Allowed," loses its trailing comma
                        // before it is queued.
                        _evroRiaAction.notes = _evroRiaAction.notes.EndsWith(",")
                            ? _evroRiaAction.notes.Substring(0, _evroRiaAction.notes.Length - 1)
                            : _evroRiaAction.notes;

                        TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    }
}
