/*
 * Manages the local built-in administrator account password on workstations. It checks that the
 * encrypted password, length, lifetime and last-set date agree with the policy, the registry and
 * the account's real password. When they don't, it asks the configuration service for a new
 * encrypted password, records its settings in the registry and changes the account password.
 * ProcessPolicyChange is the entry point and always calls SetMonitorObjects first, which loads the
 * per-policy status value that the validate, apply and release steps read and advance: NewPolicy
 * or Released to Applying, then PolicyApplied, then PolicyFixed, and Released on removal. Cached
 * fields keep their values across calls on one instance, so registry reads happen only while a
 * cached value is still empty, zero or unset. Validation sets _AdminAccountDisabledOnly, which
 * lets the apply step just re-enable the account instead of fetching a new password.
 */
using System;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Policy must be assigned before ProcessPolicyChange runs, because every step past the
    /// domain-controller check dereferences it.
    /// </summary>
    public class BriteRenAdministratorPasswordSystem : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;
        private readonly IConfigMgrHelper _ConfigMgrService;
        private readonly IDecryptUtil _DecryptUtil;
        private readonly IRegistryUtil _registryUtil;
        private readonly IEvroRiaAction _evroRiaAction;

        /// <summary>
        /// Audit message texts, rebuilt from Policy.PolicyName on every SetMonitorObjects call.
        /// </summary>
        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;
        /// <summary>
        /// Name of the stored status value, built as "Policy{TWConfigurationID}_Status"
        /// (configuration 7 gives "Policy7_Status"), and the status last read from or written to
        /// it.
        /// </summary>
        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;

        public ITWPolicy Policy { get; set; }

        //Attributes
        private string _AdminUserName = string.Empty;
        /// <summary>
        /// Encrypted password as delivered by the service; it is only decrypted, with SiteKeyI,
        /// when it is compared with or applied to the account.
        /// </summary>
        private string _TWAPSPassword = string.Empty;
        /// <summary>
        /// Zero means not yet loaded from the registry. After each validation it holds the policy
        /// value, not the registry value.
        /// </summary>
        private int _RegPassLife = 0;
        private int _RegPassLength = 0;
        /// <summary>
        /// Null means not yet loaded; it is seeded with today when the registry has no value.
        /// </summary>
        private DateTime? _TWAPSLastSetDate = null;
        /// <summary>
        /// True when validation found everything correct except that the required admin account is
        /// disabled. Apply then only enables the account.
        /// </summary>
        private bool _AdminAccountDisabledOnly = false;

        public BriteRenAdministratorPasswordSystem(IGlobalOps globalOps, IConfigMgrHelper configmgrService, IDecryptUtil decryptUtil, IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _ConfigMgrService = configmgrService;
            _DecryptUtil = decryptUtil;
            _registryUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// Domain controllers return true with no status or account change. Success returns true.
        /// For Warning, the return value reflects only whether validation passed: when validation
        /// fails, result stays false even if ApplyTWAPSPasswordSettings succeeds.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            var result = false;
            //TWAPS Logic will not work on DC's This is 100% on a workstation
            if (_globalOps.isDomainController())
            {
                return true; // Allow the policy to be processed
            }
            // Must run before the switch, since the branches depend on _policyStatus and
            // _policyStatusName loaded here.
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    case TWPolicyState.Success:
                        result = true;
                        break;
                    case TWPolicyState.Warning:
                        if (ValidateTWAPSPasswordSystem())
                        {
                            result = true;
                            // Applying means this is the first pass after assignment, and the
                            // account already complies, so the status goes straight to
                            // PolicyApplied. Later passes call ReturnResponse without the audit
                            // flag, which queues nothing.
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
                            if (ApplyTWAPSPasswordSettings())
                            {
                                // Only a pass that moved the status from PolicyApplied to
                                // PolicyFixed, i.e. a later drift that was corrected, is published
                                // to the audit queue.
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                        }
                        break;
                    case TWPolicyState.Monitoring:
                        bool releaseSet = false;
                        // Monitoring removes the policy. Release resets the stored status and
                        // clears the cached admin name.
                        if (!ReleaseMonitorSettings(out releaseSet))
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method returns whatever result held at that
                // point.
                Log.Exception(ex);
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

                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
                // Only a Warning-state policy whose stored status is NewPolicy or Released is
                // restarted as Applying. If the status read throws, _policyStatus keeps its
                // previous value.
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
        /// Every mismatch sets error, and any error returns false before decryption, which sends
        /// ProcessPolicyChange to the apply step. It returns true only when the decrypted password
        /// matches the account and, if the policy requires it, the account is enabled.
        /// </summary>
        private bool ValidateTWAPSPasswordSystem()
        {
            var result = false;
            var error = false;
            // Reset on each call so a flag left from an earlier pass cannot make Apply skip a
            // needed password refresh.
            _AdminAccountDisabledOnly = false;
            try
            {
                if (_AdminUserName.IsNullOrEmpty(true))
                {
                    // Resolved once and cached. An unresolvable name fails validation at once.
                    _AdminUserName = ConfigMgrHelper.GetBuiltInAccountName("Admin");
                }
                if (_AdminUserName.IsNullOrEmpty(true))
                {
                    return false;
                }
                if (_TWAPSPassword.IsNullOrEmpty(true))
                {
                    _TWAPSPassword = Policy.ComputerConfiguration.TWAPSPassword;
                    // A missing password or the literal "NotSet" counts as an error and forces a
                    // new password request.
                    error = ((_TWAPSPassword.IsNullOrEmpty(true)) || (_TWAPSPassword == "NotSet"));
                }
                if (_RegPassLength == 0)
                {
                    // Read from the registry only while the cache is zero, i.e. on the first pass
                    // of this instance.
                    object regLength = _registryUtil.GetRegistryValue("SOFTWARE\\EvroRia\\ConfigurationManager", "TWAPSPasswordLength", false);
                    if (regLength.ToString().IsNullOrEmpty(true))
                    {
                        error = true;
                    }
                    else
                    {
                        _RegPassLength = Convert.ToInt32(regLength);
                    }
                }
                // Example: registry 14, policy 16 gives an error on this pass. The cache is then
                // overwritten with 16, so the next pass compares 16 with 16, unless the policy
                // changes again.
                if (!_RegPassLength.Equals(Policy.Attributes.TWAPSPassLen))
                {
                    error = true;
                }
                _RegPassLength = Policy.Attributes.TWAPSPassLen;
                if (_RegPassLife == 0)
                {
                    // Same load-once pattern as the length, applied to the lifetime in days.
                    object regLifeDays = _registryUtil.GetRegistryValue("SOFTWARE\\EvroRia\\ConfigurationManager", "TWAPSPasswordLife", false);
                    if (regLifeDays.ToString().IsNullOrEmpty(true))
                    {
                        error = true;
                    }
                    else
                    {
                        _RegPassLife = Convert.ToInt32(regLifeDays);
                    }
                }
                // A mismatch between the loaded or cached lifetime and the policy lifetime is an
                // error. The next line then replaces the cache with the policy value.
                if (!_RegPassLife.Equals(Policy.Attributes.TWAPSPassLife))
                {
                    error = true;
                }
                _RegPassLife = Policy.Attributes.TWAPSPassLife;
                if (!_TWAPSLastSetDate.HasValue)
                {
                    object regLastSet = _registryUtil.GetRegistryValue("SOFTWARE\\EvroRia\\ConfigurationManager", "TWAPSLastSetDate", false);
                    if (regLastSet.ToString().IsNullOrEmpty(true))
                    {
                        error = true;
                        // Seeding today keeps the age check below from comparing against null. The
                        // error already set still forces a new password.
                        _TWAPSLastSetDate = DateTime.Today;
                    }
                    else
                    {
                        _TWAPSLastSetDate = Convert.ToDateTime(regLastSet);
                    }
                }
                // Expiry test: with life 30, a last-set date 30 or more days before today is
                // expired and 29 days is not. With life 0 the threshold is today itself, so any
                // date set today or earlier counts as expired on every pass.
                if (DateTime.Today.AddDays((Policy.Attributes.TWAPSPassLife * -1)) >= _TWAPSLastSetDate)
                {
                    error = true;
                }
                if (error){ return false;}

                // The decrypted text is compared with the account's actual password. An empty
                // decryption result cannot be verified and fails.
                var twasPassDecryptResult = _DecryptUtil.DecryptString(_TWAPSPassword, Policy.ComputerConfiguration.SiteKeyI);
                if (!twasPassDecryptResult.IsNullOrEmpty(true))
                {
                    result = ConfigMgrHelper.PassMatch(_AdminUserName, twasPassDecryptResult);
                }
                else
                {
                    return false;
                }
                if (Policy.Attributes.TWAPSEnableAdminAcct)
                {
                    if (!ConfigMgrHelper.UserIsEnabled(_AdminUserName))
                    {
                        // The early return above guarantees error is false here, so this records
                        // whether the password itself matched.
                        _AdminAccountDisabledOnly = result && !error;
                        return false;
                    }
                }
                result = result && !error;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }

        /// <summary>
        /// Ensures the account is enabled when required, requests a fresh encrypted password,
        /// stores it and its settings, and changes the account password if it differs. On success
        /// it advances the status and writes it back.
        /// </summary>
        private bool ApplyTWAPSPasswordSettings()
        {
            //  Check if the user is active, if enabled for twap
            //Check if we need a new password if it was requested
            //If needed - request new password, save to registry as encrypted string
            //Check if local password matches new password, update if not, validate
            //if Enabled for TWAP - if disabled, Enable
            var result = false;

            try
            {
                if (_AdminUserName.IsNullOrEmpty(true))
                {
                    _AdminUserName = ConfigMgrHelper.GetBuiltInAccountName("Admin");
                }
                if (_AdminUserName.IsNullOrEmpty(true))
                {
                    return false;
                }
                // The policy attribute says whether the account must be enabled. The account's
                // current state is read separately.
                var isAdminEnabled = Policy.Attributes.TWAPSEnableAdminAcct;
                var isCurrentlyEnabled = ConfigMgrHelper.UserIsEnabled(_AdminUserName);
                if (isAdminEnabled)
                {
                    if (!isCurrentlyEnabled)
                    {
                        ConfigMgrHelper.UpdateUserAccount(_AdminUserName, true);
                    }
                    //Check if it is enabled after updating
                    isCurrentlyEnabled = ConfigMgrHelper.UserIsEnabled(_AdminUserName);
                    // Re-read after the update because the update's outcome is not otherwise
                    // checked. The password is left untouched if the account still cannot be
                    // enabled.
                    if (!isCurrentlyEnabled) //Don't update password if can't be enabled
                    {
                        ReturnResponse("The Twaps Policy requires the Administrator account is enabled.  ****Critical Failure****.", true);
                        return false;
                    }
                    // Validation already confirmed the password, so enabling was the only change
                    // needed. The status is left as is.
                    if (_AdminAccountDisabledOnly)
                    {
                        return true;
                    }
                }
                // The preceding validation leaves _RegPassLength at the policy length, so the
                // request uses that length.
                var twapsResult = _ConfigMgrService.RequestTWAPSPassword(Policy.ComputerConfiguration.ComputerID.ToString(),Policy.ComputerConfiguration.ComputerAuthKey, _RegPassLength);
                if (twapsResult != null && !twapsResult.TWAPSPassword.IsNullOrEmpty(true))
                {
                    // The new encrypted value replaces the cache and the policy's computer record.
                    // The cached length, life and date are refreshed from the policy and written
                    // to the registry as strings, which validation later reads back with
                    // Convert.ToInt32 and Convert.ToDateTime.
                    _TWAPSPassword = twapsResult.TWAPSPassword;
                    //Log this on the Computer Object so we can use it later if needed
                    Policy.ComputerConfiguration.TWAPSPassword = _TWAPSPassword;

                    //Save to Registry as backup in case goes offline before we decrypt password
                    _RegPassLength = Policy.Attributes.TWAPSPassLen;
                    //Update Password Length in Registry (track changes)
                    var setPassLengthResult =_registryUtil.SetRegistryValue("SOFTWARE\\EvroRia\\ConfigurationManager", "TWAPSPasswordLength", "REG_SZ", _RegPassLength.ToString(), null); //PassLen commes from Policy Attribute

                    // The lifetime is refreshed from the policy and written to the registry as a
                    // string, so the next validation finds it equal to the policy value.
                    _RegPassLife = Policy.Attributes.TWAPSPassLife;
                    //Update Password life in Registry (track changes)
                    var setPassLifeResult =_registryUtil.SetRegistryValue("SOFTWARE\\EvroRia\\ConfigurationManager", "TWAPSPasswordLife", "REG_SZ", _RegPassLife.ToString(), null); //PassLife needs to be tracked
                    //Save Last Update Date to Registry
                    _TWAPSLastSetDate = DateTime.Today;
                    // The date is written with the current culture's format, which
                    // Convert.ToDateTime in validation parses with the same culture.
                    var setLastPassResult =_registryUtil.SetRegistryValue("SOFTWARE\\EvroRia\\ConfigurationManager", "TWAPSLastSetDate", "REG_SZ", _TWAPSLastSetDate.ToString(), null);

                    //Network Connection was Successful, password was retrieved and update date successful

                    //Update TWPolicyVersion to -1 to refresh informaiton 
                    var gototwpolicyversion = _registryUtil.GetRegistryValue("SOFTWARE\\EvroRia\\", "TWPolicyVersion", false); 
                    // When TWPolicyVersion is present, it is lowered by one, e.g. 12 becomes 11,
                    // and written back as REG_DWORD.
                    if (!gototwpolicyversion.ToString().IsNullOrEmpty(true))
                    {
                        var tlupdateOnPolicyPass = Convert.ToInt32(gototwpolicyversion) - 1;
                        _registryUtil.SetRegistryValue("SOFTWARE\\EvroRia\\", "TWPolicyVersion", "REG_DWORD", tlupdateOnPolicyPass, null);
                    }
                }
                else
                {
                    // A null response or an empty password stops here, with no registry or account
                    // change.
                    return false;
                }
                //Update PW on Device
                var adminUserPassDecryptResult = _DecryptUtil.DecryptString(_TWAPSPassword, Policy.ComputerConfiguration.SiteKeyI);
                if (!adminUserPassDecryptResult.IsNullOrEmpty())
                {
                    if (!ConfigMgrHelper.PassMatch(_AdminUserName, adminUserPassDecryptResult))
                    {
                        if (!ConfigMgrHelper.PassChange(_AdminUserName, adminUserPassDecryptResult))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                result = true;
                if (result)
                {
                    // Applying becomes PolicyApplied and PolicyApplied becomes PolicyFixed. Any
                    // other status is written back unchanged.
                    if (_policyStatus == (int)TW_CM_Status.Applying)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyApplied;
                    }
                    else if(_policyStatus == (int)TW_CM_Status.PolicyApplied)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyFixed;
                    }
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }

        /// <summary>
        /// An already Released status returns true with no writes. Otherwise the status is written
        /// as -1 and then Released, and the cached admin name is cleared so the next validation
        /// resolves it again. releaseSet reports that a write happened.
        /// </summary>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool result = false;
            releaseSet = false;
            try
            {
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true;
                }
                _globalOps.SetPolicyStatusValue(_policyStatusName, -1);
                releaseSet = true;
                result = true; // Allow other policies to be applied
                _AdminUserName = string.Empty;
                if (result)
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
            return result;
        }

        /// <summary>
        /// Does nothing unless publishToUnifiedAudit is true. The message is carried in the
        /// fullpath field. The cast needs the injected object to be an EvroRiaAction, and any
        /// failure is only logged.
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
