/*
 * Keeps a built-in account disabled as a policy. It resolves the account named by AccountType
 * ("Guest" unless a subclass overrides it) through ConfigMgrHelper and changes it with
 * UpdateUserAccount. ProcessPolicyChange loads the messages and stored status through
 * SetMonitorObjects, then, depending on Policy.State, checks whether the account is enabled,
 * updates it, or releases the policy. The status moves NewPolicy or Released → Applying →
 * PolicyApplied → PolicyFixed and is saved through IGlobalOps under
 * Policy{TWConfigurationID}_Status, and an audit action is published when a repair reaches
 * PolicyFixed. The resolved account name is cached between calls and cleared on release.
 */
using System;
using System.Linq;
using CALTADEX.Service.ConfigurationManager;
using CALTADEX.Service.Common.Models;
using System.DirectoryServices;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using System.Security;
namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Policy must be assigned before ProcessPolicyChange runs, because every step reads it.
    /// </summary>
    public class DisableGuestAccount : ITWPolicyRepository
    {
        private readonly IEvroRiaAction _evroRiaAction;

        private readonly IGlobalOps _globalOps;

        private string _validationPassedMessage;

        private string _monitorAppliedMessage;

        private string _monitorCouldNotBeAppliedMessage;

        private string _monitorReleaseMessage;

        private string _monitorFixedMessage;

        /// <summary>
        /// Gets or sets the policy.
        /// </summary>
        public ITWPolicy Policy { get; set; }

        /// <summary>
        /// The built-in account the policy keeps disabled (ConfigMgrHelper.GetBuiltInAccountName).
        /// </summary>
        protected virtual string AccountType => "Guest";

        // Ref Variables:
        private string _CurrentName = string.Empty;

        private string _FailureCause = string.Empty;

        private string _policyStatusName = string.Empty;

        /// <summary>
        /// Holds the stored status once SetMonitorObjects has run, and each change made here is
        /// saved through SetPolicyStatusValue.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;


        /// <summary>
        /// Initializes a new instance of the <see cref="DisableGuestAccount"/> class.
        /// </summary>
        /// <param name="evroRiaAction">The evroria action.</param>
        /// <param name="globalOps">The global ops.</param>
        public DisableGuestAccount(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        /// <summary>
        /// Processes the policy change.
        /// </summary>
        /// <returns></returns>
        public bool ProcessPolicyChange()
        {
            bool returnResult = false;

            try
            {
                // SetMonitorObjects runs inside the try block here. If Policy is null, its own
                // catch logs the error, the switch then throws, and the call returns false.
                SetMonitorObjects();
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff: // Not Enforced/Forced Off
                        returnResult = true;
                        break;

                    case TW_CM_State.Enable: // Policy is Forced ON, perform validation checks:
                        if (ValidateMonitorIsActive())
                        {
                            returnResult = true;
                            if (_policyStatus == (int)TW_CM_Status.Applying /*Active Policy was changed to Forced On - so therefor valid since its already setup*/)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else // Validation failed, monitor is not active, so we apply the monitor response
                        {
                            // Success here is the result of ApplyMonitorSettings itself, with no
                            // second validation, and that call has already advanced the status.
                            // Only a change from PolicyApplied to PolicyFixed publishes the fixed
                            // message.
                            if (ApplyMonitorSettings() == true)
                            {
                                returnResult = true;
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed /*Triggers Issue - so Apply was run SECONDTIME since snapshot - aka Fixed*/)
                                {
                                    ReturnResponse(_monitorFixedMessage, true); // Return response to server
                                }
                            }
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                            }
                        }
                        break;

                    case TW_CM_State.Release: // Release previously applied policies
                        bool releaseSet = false;
                        // returnResult is true only when the release succeeded or the policy was
                        // already Released.
                        if (ReleaseMonitorSettings(out releaseSet) == false)
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        else
                        {
                            returnResult = true;
                        }
                        break;
                }
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return returnResult;
        }

        /// <summary>
        /// Builds the messages from Policy.PolicyName and loads the stored status. A stored
        /// NewPolicy or Released with State Enable is promoted to Applying and saved, so that apply
        /// can tell a first run from a repair.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                // Status Messages
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to device: " + CALTADEX.Service.Utilities.SysInfo.HostName + ".";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";

                // Status Object
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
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

        private void SetPolicyStatus(int policyStatus)
        {
            try
            {
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Validates the monitor is active.
        /// </summary>
        /// <returns></returns>
        private bool ValidateMonitorIsActive()
        {
            // Starts true and becomes false only when the account name cannot be resolved or
            // ConfigMgrHelper reports the account as enabled. There is no try block here, so
            // lookup errors reach ProcessPolicyChange, which logs them and returns false.
            bool validateMonitor = true;

            // Get the Disabled Name:
            if (_CurrentName.IsNullOrEmpty())
            {
                // The name is resolved once and cached, and later validate and apply calls reuse
                // it until ReleaseMonitorSettings clears it.
                _CurrentName = ConfigMgrHelper.GetBuiltInAccountName(AccountType);
            }

            if (_CurrentName.IsNullOrEmpty())
            {
                // An unresolved name counts as not validated, which sends ProcessPolicyChange to
                // ApplyMonitorSettings. That call also returns false for an empty name, so the
                // could-not-be-applied path is taken.
                return false;
            }

            if (ConfigMgrHelper.UserIsEnabled(_CurrentName) == true)
            {
                validateMonitor = false;
            }

            return validateMonitor;
        }

        /// <summary>
        /// Applies the monitor settings.
        /// </summary>
        /// <returns></returns>
        private bool ApplyMonitorSettings()
        {
            bool applyResult = false;

            try
            {
                // Get the Disabled Name:
                if (_CurrentName.IsNullOrEmpty())
                {
                    _CurrentName = ConfigMgrHelper.GetBuiltInAccountName(AccountType);
                }
                if (_CurrentName.IsNullOrEmpty())
                {
                    return false;
                }

                // Only a return value of 1 from UpdateUserAccount counts as success, and any other
                // value leaves the status unchanged.
                applyResult = (ConfigMgrHelper.UpdateUserAccount(_CurrentName, false) == 1) ? true : false;

                // For example, a stored Applying becomes PolicyApplied. If the account is later
                // found enabled again, the next successful apply turns PolicyApplied into
                // PolicyFixed, which ProcessPolicyChange publishes.
                if (applyResult == true)
                {
                    if (_policyStatus == (int)TW_CM_Status.Applying)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyApplied; // First time running apply
                    }
                    else if (_policyStatus == (int)TW_CM_Status.PolicyApplied)
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyFixed; // Second time running, meaning it stopped working after being set
                    }
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return applyResult;
        }

        /// <summary>
        /// Releases the monitor settings.
        /// </summary>
        /// <returns></returns>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool result = false;
            releaseSet = false;

            try
            {
                // An already Released policy has nothing to undo, so success is reported at once
                // without a lookup.
                if (_policyStatus == (int)TW_CM_Status.Released /*off policy, already released*/)
                {
                    return true;
                }

                // Get the Disabled Name:
                if (_CurrentName.IsNullOrEmpty())
                {
                    _CurrentName = ConfigMgrHelper.GetBuiltInAccountName(AccountType);
                }

                result = (ConfigMgrHelper.UpdateUserAccount(_CurrentName, false) == 1) ? true : false;
                // On success, Released is saved and copied locally, and releaseSet tells the
                // caller that this call performed the release.
                if (result == true)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;
                    releaseSet = true;
                }
                // Clearing the cached name makes the next validate or apply look the account up
                // again. This line is skipped if an exception is thrown earlier in the block.
                _CurrentName = string.Empty;
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return result;
        }

        /// <summary>
        /// Only a call with publishToUnifiedAudit set to true fills the shared action with the
        /// policy details and message and queues it. Calls without the flag, such as those for the
        /// validation-passed and could-not-be-applied messages, queue nothing. A failed cast to
        /// EvroRiaAction or a failed queue call is only logged.
        /// </summary>
        private void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
        {
            try
            {
                if (publishToUnifiedAudit == true)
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
