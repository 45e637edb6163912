/*
 * Enforces a policy that blocks programs from starting under user AppData locations by adding
 * app-block entries for a fixed set of identifiers through ConfigMgrHelper, and removes those
 * entries when the policy is released. ProcessPolicyChange drives the work. It first calls
 * SetMonitorObjects to build the status messages and load the stored status, then acts on
 * Policy.State: it validates, applies and re-validates, or releases. The stored status is read and
 * written through IGlobalOps under a per-configuration name, and every step shares it. It moves
 * NewPolicy or Released → Applying → PolicyApplied → PolicyFixed, and reaching PolicyFixed is what
 * causes a repair to be published as an audit action.
 */
using System;
using System.Linq;
using CALTADEX.Service.ConfigurationManager;
using CALTADEX.Service.Common.Models;
using System.DirectoryServices;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Policy must be assigned before ProcessPolicyChange runs, because every method reads it along
    /// with the per-run state that SetMonitorObjects prepares.
    /// </summary>
    public class DisableExeRunFromAppData : ITWPolicyRepository
    {

        /// <summary>
        /// Reads and writes the stored policy status values, keyed by _policyStatusName.
        /// </summary>
        private readonly IGlobalOps _globalOps;

        /// <summary>
        /// A single action instance is reused for every audit publish, and ReturnResponse
        /// overwrites its fields on each call.
        /// </summary>
        private readonly IEvroRiaAction _evroRiaAction;

        /// <summary>
        /// Gets or sets the policy.
        /// </summary>
        public ITWPolicy Policy { get; set; }

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuid = "{af28c100-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidOne = "{af28c101-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidTwo = "{af28c102-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidThree = "{af28c103-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidFour = "{af28c104-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidFive = "{af28c105-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidSix = "{af28c106-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidSeven = "{af28c107-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidEight = "{af28c108-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidNine = "{af28c109-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The master unique identifier
        /// </summary>
        private readonly string MasterGuidTen = "{af28c110-3541-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuid = "{af28c100-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidOne = "{af28c101-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidTwo = "{af28c102-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidThree = "{af28c103-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidFour = "{af28c104-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidFive = "{af28c105-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidSix = "{af28c106-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidSeven = "{af28c107-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidEight = "{af28c108-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidNine = "{af28c109-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The local unique identifier
        /// </summary>
        private readonly string LocalGuidTen = "{af28c110-3540-4d49-9c31-005efd500a0d}";

        /// <summary>
        /// The message fields below are rebuilt from Policy.PolicyName on each SetMonitorObjects
        /// call, so they are only meaningful after it has run.
        /// </summary>
        private string _validationPassedMessage;

        private string _monitorFixedMessage;

        private string _monitorAppliedMessage;

        private string _monitorCouldNotBeAppliedMessage;

        private string _monitorReleaseMessage;

        /// <summary>
        /// Key of the stored status, formatted as Policy{TWConfigurationID}_Status; for example,
        /// TWConfigurationID 42 gives Policy42_Status.
        /// </summary>
        private string _policyStatusName = string.Empty;

        /// <summary>
        /// In-memory copy of the stored TW_CM_Status value. SetMonitorObjects replaces the
        /// NewPolicy default with the stored value, and each later change in this class is also
        /// written back through SetPolicyStatusValue.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;


        /// <summary>
        /// Initializes a new instance of the <see cref="DisableExeRunFromAppData"/> class.
        /// </summary>
        /// <param name="evroRiaAction">The evroria action.</param>
        /// <param name="globalOps">The global ops.</param>
        public DisableExeRunFromAppData(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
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
            // SetMonitorObjects runs before the try block but catches its own exceptions. If it
            // fails, the messages and status keep their earlier values and the switch still runs.
            SetMonitorObjects();

            try
            {
                // Any State other than PolicyOff, Enable or Release matches no case, so the method
                // returns false.
                switch (Policy.State)
                {
                    // The policy is forced off, so nothing is checked or changed and the call
                    // counts as successful.
                    case TW_CM_State.PolicyOff: // Not Enforced/Forced Off
                        returnResult = true;
                        break;

                    case TW_CM_State.Enable: // Policy is Forced ON, perform validation checks:
                        // The block is already in place. If this run has just moved the status to
                        // Applying (a new or previously released policy), the existing block is
                        // accepted as the applied state without being written again.
                        if(ValidateMonitorIsActive())
                        {
                            returnResult = true;
                            if(_policyStatus == (int)TW_CM_Status.Applying /*Active Policy was changed to Forced On - so therefor valid since its already setup*/)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                // ReturnResponse is called here without publishToUnifiedAudit, so
                                // nothing is queued; only the fixed path below publishes.
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else // Validation failed, monitor is not active, so we apply the monitor response
                        {
                            // The result of ApplyMonitorSettings is ignored here, and success is
                            // decided by the second ValidateMonitorIsActive call. When apply
                            // succeeds it has already advanced the status before this re-check:
                            // Applying becomes PolicyApplied, and PolicyApplied becomes
                            // PolicyFixed.
                            ApplyMonitorSettings(); // Apply correction
                            if(ValidateMonitorIsActive()) // Validate again:
                            {
                                returnResult = true;
                                // Trace for a new policy: SetMonitorObjects moves NewPolicy to
                                // Applying, and apply moves it to PolicyApplied, so nothing is
                                // published. On a later run where the block has gone, apply moves
                                // PolicyApplied to PolicyFixed and the repair is published. Apply
                                // leaves PolicyFixed unchanged, so each later repair publishes as
                                // well.
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed /*Triggers Issue - so Apply was run SECONDTIME since snapshot - aka Fixed*/)
                                {
                                    ReturnResponse(_monitorFixedMessage, true); // Return response to server
                                }
                            }
                            else
                            {
                                // Apply ran, but the block is still not detected, so returnResult
                                // stays false.
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                            }
                        }
                        break;

                    case TW_CM_State.Release: // Release previously applied policies
                        bool releaseSet = false;
                        // releaseSet is not read afterwards. A failed removal is passed to
                        // ReturnResponse without the publish flag, which queues nothing.
                        if (ReleaseMonitorSettings(out releaseSet) == false)
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
						// In this case returnResult is set to true whether or not the removal
						// succeeded.
						returnResult = true;
						break;
                }
            }

            catch (Exception ex)
            {
                // Any exception that escapes the switch is logged, and the call reports false.
                Log.Exception(ex);
                returnResult = false;
            }

            return returnResult;
        }

        /// <summary>
        /// Builds the per-policy messages and loads the stored status. A stored NewPolicy or
        /// Released combined with State Enable is promoted to Applying and saved. For example, a
        /// stored Released with State Enable becomes Applying, while a stored PolicyApplied is kept
        /// as it is.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                // Status Messages
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";


                //// Status Object
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TW_CM_State.Enable)
                {
                    // Saving Applying here lets the later steps tell a first enforcement from a
                    // repeated one.
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Applying);
                    _policyStatus = (int)TW_CM_Status.Applying;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the caller continues with whatever values
                // were set before the failure.
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Validates the monitor is active.
        /// </summary>
        /// <returns></returns>
        public bool ValidateMonitorIsActive()
        {
            // Returns true as soon as any identifier in the chain being checked is reported
            // blocked, and later identifiers are not queried. On an exception, the value reached
            // so far is returned.
            bool validateMonitor = false;

            try
            {
                // If ConfigMgrHelper reports that the app-block key value is not set, validation
                // fails at once and no identifier is checked.
                if (ConfigMgrHelper.IsAppBlockKeyValueSet() == false)
                {
                    return false;
                }

                // DREUserFileBlock selects the short chain: MasterGuid, then LocalGuid only when
                // DRELocalAppData is also set. Otherwise the chain MasterGuidOne through
                // MasterGuidTen is used, followed by LocalGuidOne through LocalGuidTen when
                // DRELocalAppData is set. ApplyMonitorSettings walks the same chains in the same
                // order, so the two methods must be changed together.
                if (Policy.Attributes.DREUserFileBlock == true)
                {
                    // User Files uses exceptions:
                    validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuid);
                    if (Policy.Attributes.DRELocalAppData == true)
                    {
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuid);
                        }
                    }
                }
                else
                {
                    // Apply from Root up:
                    validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidOne);
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidTwo);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidThree);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidFour);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidFive);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidSix);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidSeven);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidEight);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidNine);
                    }
                    if (validateMonitor == false)
                    {
                        validateMonitor = ConfigMgrHelper.AppIsBlocked(MasterGuidTen);
                    }
                    // Local identifiers are checked only when DRELocalAppData is set. For example,
                    // with it false and none of the ten master identifiers blocked, the result is
                    // false after ten queries.
                    if (Policy.Attributes.DRELocalAppData == true)
                    {
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidOne);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidTwo);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidThree);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidFour);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidFive);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidSix);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidSeven);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidEight);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidNine);
                        }
                        if (validateMonitor == false)
                        {
                            validateMonitor = ConfigMgrHelper.AppIsBlocked(LocalGuidTen);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return validateMonitor;
        }

        /// <summary>
        /// Applies the monitor settings.
        /// </summary>
        public bool ApplyMonitorSettings()
        {
            // Call this only after SetMonitorObjects, because the status update at the end writes
            // under _policyStatusName, which that method sets.
            bool applyResult = false;

            try
            {
                // The app-block code identifier key values are written on every apply, before any
                // entry is added.
                ConfigMgrHelper.SetAppIBlockCodeIdentifiersKeyValues();

                // Walks the same chain as ValidateMonitorIsActive and stops calling AddToAppBlock
                // after the first call that reports success. For example, if MasterGuidOne returns
                // false and MasterGuidTwo returns true, MasterGuidThree onward are never
                // attempted.
                if (Policy.Attributes.DREUserFileBlock == true)
                {
                    // User Files:
                    applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuid);
                    if(Policy.Attributes.DRELocalAppData == true)
                    {
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuid);
                        }
                    }
                }
                else
                {
                    // Apply from Root up:
                    applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidOne);
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidTwo);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidThree);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidFour);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidFive);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidSix);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidSeven);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidEight);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidNine);
                    }
                    if (applyResult == false)
                    {
                        applyResult = ConfigMgrHelper.AddToAppBlock(MasterGuidTen);
                    }
                    if (Policy.Attributes.DRELocalAppData == true)
                    {
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidOne);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidTwo);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidThree);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidFour);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidFive);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidSix);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidSeven);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidEight);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidNine);
                        }
                        if (applyResult == false)
                        {
                            applyResult = ConfigMgrHelper.AddToAppBlock(LocalGuidTen);
                        }
                    }
                }

                // The status changes only on success: Applying becomes PolicyApplied on the first
                // apply, and PolicyApplied becomes PolicyFixed when the block had to be added
                // again. Any other value, such as PolicyFixed, is written back unchanged.
                if (applyResult == true)
                {
                    if(_policyStatus == (int)TW_CM_Status.Applying)
                    {
                       _policyStatus = (int)TW_CM_Status.PolicyApplied; // First time running apply
                    }
                    else if(_policyStatus == (int)TW_CM_Status.PolicyApplied)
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
            // releaseSet stays false when the policy was already released or when any removal
            // fails.
            releaseSet = false;

            try
            {
                // An already Released policy has nothing to undo, so success is reported without
                // touching the block list.
                if (_policyStatus == (int)TW_CM_Status.Released /*off policy, already released*/)
                {
                    return true;
                }
                // All 22 identifiers from both chains are passed to RemoveFromBlockAppExclusions,
                // whichever branch applied them. The array initializer evaluates every element, so
                // all calls run even after one returns false, and result is true only when none
                // returned false.
                bool[] getResults = { ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuid),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidOne),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidTwo),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidThree),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidFour),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidFive) ,
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidSix),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidSeven),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidEight),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidNine),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(MasterGuidTen),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuid),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidOne),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidTwo),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidThree),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidFour),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidFive) ,
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidSix),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidSeven),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidEight),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidNine),
                    ConfigMgrHelper.RemoveFromBlockAppExclusions(LocalGuidTen) };

                // Check if there are any false results
                result = (getResults.Count(item => item == false) == 0) ? true : false;

                if (_policyStatus == (int)TW_CM_Status.Released /*off policy, already released*/)
                {
                    return true;
                }
            }

            catch (Exception ex)
            {
                // If an exception interrupts the removals, result stays false and the stored
                // status is not changed.
                Log.Exception(ex);
            }

            // On success, Released is saved and copied to the local field. A later
            // SetMonitorObjects with State Enable will then promote Released to Applying.
            if (result == true)
            {
                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                _policyStatus = (int)TW_CM_Status.Released;
                releaseSet = true;
            }
            return result;

        }

        /// <summary>
        /// Only a call with publishToUnifiedAudit set to true does anything. It fills the shared
        /// action with the policy id as a string, the policy name, the application and process
        /// names, and the message in fullpath, clears notes, and queues the action. The interface
        /// instance is cast to EvroRiaAction; if it is a different implementation, the cast throws
        /// and the error is only logged.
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
