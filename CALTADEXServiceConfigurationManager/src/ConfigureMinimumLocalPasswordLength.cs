/*
 * Enforces a minimum local password length on machines that are not domain controllers, according
 * to the state of the assigned Policy. ProcessPolicyChange first calls SetMonitorObjects to build
 * the message texts and load this configuration's stored status, then dispatches on Policy.State
 * to validate, apply or release. Validation reads the current length by running helper command 14
 * and parsing its output. Applying and releasing both run helper command 15 with a length
 * argument: the desired length when applying, UndoValue when releasing. The stored status and the
 * _policyStatus field are updated together, and only ReturnResponse calls with the audit flag set
 * queue an action.
 */
using System;
using System.Collections.Generic;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{


    /// <summary>
    /// Policy must be set before ProcessPolicyChange is called, because every step reads it. The
    /// instance keeps cached lengths and status between calls.
    /// </summary>
    public class ConfigureMinimumLocalPasswordLength : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;


        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        /// <summary>
        /// Length argument sent to command 15 on release in place of DesiredValue.
        /// </summary>
        private readonly int UndoValue = 6;
        /// <summary>
        /// Zero means not read yet. Once a value is non-zero it is cached for the life of the
        /// instance, so later validations reuse it without rerunning the command.
        /// </summary>
        private int CurrentValue = 0;
        private int DesiredValue = 0;

        public ITWPolicy Policy { get; set; }

        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy; //(0)None, (1)Validate, (2)Validated, (3)Fixed, (4)Released

        public ConfigureMinimumLocalPasswordLength(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            this._evroRiaAction = evroRiaAction;
            this._globalOps = globalOps;
        }

        /// <summary>
        /// Returns true when the policy is monitored in a correct or corrected state. Domain
        /// controllers get true at once, without any settings or status being touched. An exception
        /// inside the switch is logged and yields false.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool policyMonitored = false;
            if (_globalOps.isDomainController())
            {
                return true;
            }
            // Must run before the switch, because it sets _policyStatusName and _policyStatus,
            // which the validate and release paths read and write.
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    case (int)PolicyMonitorState.Enabled:
                        {
                            policyMonitored = true;
                            break;
                        }

                    case (int)PolicyMonitorState.Validate:
                        {

                            if (ValidateMonitorIsActive())
                            {
                                policyMonitored = true;
                                if (_policyStatus == (int)TW_CM_Status.Applying) //Switch to validated since it was already in proper state
                                {

                                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                    _policyStatus = (int)TW_CM_Status.PolicyApplied;
                                }
                                else
                                {
                                    ReturnResponse(_validationPassedMessage, false);
                                }
                            }
                            else
                            {
                                // Validation failed, so the desired length is written.
                                // ApplyMonitorSettings advances the status, and a PolicyFixed
                                // result is the only case this branch sends to the audit queue.
                                if (ApplyMonitorSettings())
                                {
                                    policyMonitored = true;
                                    if (_policyStatus == (int)TW_CM_Status.PolicyFixed)//Policy status was marked as fixed becase validate failed
                                    {
                                        ReturnResponse(_monitorFixedMessage, true);
                                    }
                                }
                                else
                                {
                                    ReturnResponse(_validationPassedMessage, false);
                                }
                            }


                            break;
                        }
                    // This branch never sets policyMonitored, so a release always returns false
                    // from this method; only a failed release calls ReturnResponse.
                    case (int)PolicyMonitorState.Release:
                        {
                            bool set = false;
                            if (!ReleaseMonitorSettings(out set))
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                            }

                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                policyMonitored = false;
            }
            return policyMonitored;
        }


        /// <summary>
        /// Builds the messages from Policy.PolicyName and loads the stored status under a key such
        /// as Policy12_Status for TWConfigurationID 12. A new or released policy whose state is
        /// Enable is moved to Applying in storage and in the field, which later lets a passing
        /// validation or a successful apply mark it PolicyApplied. Exceptions are logged and
        /// swallowed, and the fields keep their earlier values.
        /// </summary>
        void SetMonitorObjects()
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

                if ((_policyStatus == (int)TW_CM_Status.NewPolicy || _policyStatus == (int)TW_CM_Status.Released) && Policy.State == TW_CM_State.Enable)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Applying);
                    _policyStatus = (int)TW_CM_Status.Applying;
                }
            }
            catch (Exception ex) { Log.Exception(ex); }

        }

        /// <summary>
        /// Compares the cached CurrentValue with DesiredValue. The desired length is taken from
        /// Policy.Attributes.EMLPMinPassLen the first time it is needed.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool valid = false;
            try
            {
                if (DesiredValue == 0)
                {
                    DesiredValue = Policy.Attributes.EMLPMinPassLen;
                }
                if (CurrentValue == 0)
                {
                    List<string> args = new List<string>();
                    string pattern = "Minimum password length:";
                    string output = string.Empty, StandardError = string.Empty;

                    // Output is parsed only when the command reports success and returns text.
                    // Otherwise CurrentValue stays 0 and the command runs again on the next call.
                    // Example: if GetValueFromLine yields "8" and the policy asks for 8, valid is
                    // true. A non-numeric result makes Convert.ToInt32 throw, which is logged and
                    // returns false.
                    if (ConfigMgrHelper.ExecuteDOSCommand(14, args, out output, out StandardError) && output.Length > 0)
                    {
                        CurrentValue = Convert.ToInt32(ConfigMgrHelper.GetValueFromLine(output, pattern, true));
                    }



                }

                valid = CurrentValue == DesiredValue;
            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Writes DesiredValue through command 15. On success it advances the status: Applying
        /// becomes PolicyApplied, PolicyApplied becomes PolicyFixed, and any other value is kept;
        /// the result is then stored. CurrentValue is not updated here, so a later validation in
        /// the same instance still compares against the earlier reading.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            bool policyApplied = false;
            try
            {
                if (DesiredValue == 0)
                {
                    DesiredValue = Policy.Attributes.EMLPMinPassLen;
                }
                List<string> args = new List<string>();
                args.Add(DesiredValue.ToString());
                string output = string.Empty, StandardError = string.Empty;
                policyApplied = ConfigMgrHelper.ExecuteDOSCommand(15, args, out output, out StandardError);

                if (policyApplied)
                {
                    if (_policyStatus == (int)TW_CM_Status.Applying)// Policy status was in validate mode, so no changes were actually applied
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyApplied;
                    }
                    else if (_policyStatus == (int)TW_CM_Status.PolicyApplied)//Policy validation failed, so policy validated status was not reported and changes were applied
                    {
                        _policyStatus = (int)TW_CM_Status.PolicyFixed;
                    }
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                policyApplied = false;
            }
            return policyApplied;
        }

        /// <summary>
        /// Releases by sending UndoValue through command 15. releaseSet is true only when the
        /// command actually ran and succeeded. A status that is already Released returns true with
        /// releaseSet false, so a caller can tell a no-op from a real release.
        /// </summary>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool policyReleased = false;
            releaseSet = false;
            try
            {
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true;
                }

                List<string> args = new List<string>();
                args.Add(UndoValue.ToString());
                string output = string.Empty, StandardError = string.Empty;
                policyReleased = ConfigMgrHelper.ExecuteDOSCommand(15, args, out output, out StandardError);


                if (policyReleased)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;
                    releaseSet = true;
                }


            }
            catch (Exception ex)
            {

                Log.Exception(ex);
                policyReleased = false;
            }
            return policyReleased;
        }

        /// <summary>
        /// Queues an audit action only when publishToUnifiedAudit is true; with false the call does
        /// nothing. The shared _evroRiaAction instance is overwritten with the policy identity, and
        /// the message goes in fullpath, before it is cast and queued.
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
            catch (Exception ex) { Log.Exception(ex); }
        }
    }
}
