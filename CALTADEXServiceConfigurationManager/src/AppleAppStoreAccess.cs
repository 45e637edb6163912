/*
 * Enforces a policy for one fixed host name through the IGlobalOps host operations and tracks
 * progress in a stored per-configuration status value. ProcessPolicyChange is the entry point. It
 * first calls SetMonitorObjects to build the message strings and load the status, then branches on
 * Policy.State to validate, apply or release. Each of those steps calls IGlobalOps and updates
 * both the stored status and the _policyStatus field, which later steps in the same call read.
 * Policy must be assigned before ProcessPolicyChange runs, and exceptions are logged rather than
 * thrown.
 */
using System;

using CALTADEX.Service.Common.Models;
using System.Collections.Generic;

using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    public class AppleAppStoreAccess : ITWPolicyRepository
    {
        #region "Objects"
        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;

        /// <summary>
        /// The one host name this class checks, adds and removes; both ModifyHosts calls send it as
        /// a one-item list.
        /// </summary>
        private readonly string _TargetUrl = "itunes.apple.com";

        private string _policyStatusName = string.Empty;
        /// <summary>
        /// Holds a copy of the stored status so later steps can branch on it without reading it
        /// again. SetMonitorObjects overwrites the NewPolicy default with the stored value on every
        /// ProcessPolicyChange call, and each successful SetPolicyStatusValue write is mirrored
        /// here.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        /// <summary>
        /// Every method reads this policy's name, IDs and State. If it is null, SetMonitorObjects
        /// logs the error and the switch in ProcessPolicyChange throws, which is caught and returns
        /// false.
        /// </summary>
        public ITWPolicy Policy { get; set; }
        #endregion

        public AppleAppStoreAccess(IGlobalOps globalOps, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _evroRiaAction = evroRiaAction;
        }

        #region "Public Methods"
        /// <summary>
        /// Returns true when the policy is off, when the host check passes, when the settings are
        /// applied, and for Release whatever the outcome. It returns false when applying fails,
        /// when an exception is caught, or when State matches none of the cases.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool retvalue = false;

            // Must run before the switch because it loads _policyStatus and may move it to
            // Applying, which the Enable branch tests.
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff: //Disabled
                        retvalue = true;
                        break;

                    case TW_CM_State.Enable: //Enabled
                        if (ValidateMonitorIsActive())
                        {
                            retvalue = true;
                            // A newly enabled policy whose check already passes is only marked
                            // PolicyApplied, and no message is built.
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                            else
                            {
                                // Without the audit flag ReturnResponse sends nothing, so this
                                // call has no visible effect.
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                retvalue = true;
                                // Only a re-application is published. ApplyMonitorSettings
                                // promotes PolicyApplied to PolicyFixed, so a first application
                                // that starts at Applying ends as PolicyApplied and publishes
                                // nothing here.
                                if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                retvalue = false;
                            }
                        }
                        break;

                    case TW_CM_State.Release: //Release
                        bool releaseSet = false;
                        if (ReleaseMonitorSettings(out releaseSet))
                        {
                            if (releaseSet)
                            {
                                //Release Settings Applied for first time.
                            }
                        }
                        else
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }

                        // Set after either outcome, so a failed release still makes
                        // ProcessPolicyChange return true.
                        retvalue = true;
                        break;
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                retvalue = false;
            }

            return retvalue;
        }


        /// <summary>
        /// Builds the messages from Policy.PolicyName and derives the status key from the
        /// configuration ID; for example, ID 42 gives "Policy42_Status". An exception is logged and
        /// leaves the remaining fields as they were.
        /// </summary>
        void SetMonitorObjects()
        {
            try
            {
                //Set Monitor Messaging Objects
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName + " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";
                //Set Policy Status
                _policyStatusName = string.Format("Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);
                // A new or previously released policy that is now enabled is moved to Applying and
                // stored. This lets the Enable branch and ApplyMonitorSettings tell a first
                // application apart from a repair.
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

        bool ValidateMonitorIsActive()
        {

            bool retvalue = false;
            try
            {
                // The boolean from CheckHosts for the target host becomes the result directly. An
                // exception leaves it false, so the caller goes on to apply.
                retvalue = _globalOps.CheckHosts(_TargetUrl);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return retvalue;
        }

        bool ApplyMonitorSettings()
        {
            bool retvalue = false;
            try
            {
                var Sites = new List<string>();
                Sites.Add(_TargetUrl);
                // The true flag selects the apply path. Code 0 is the only success; codes 1, 2, 3
                // and any other value all give false.
                int returnCode = _globalOps.ModifyHosts(Sites, true);
                switch (returnCode)
                {
                    case 0:
                        retvalue = true;
                        break;
                    case 1:
                        retvalue = false;
                        break;
                    case 2:
                        retvalue = false;
                        break;
                    case 3:
                        retvalue = false;
                        break;
                    default:
                        retvalue = false;
                        break;

                }

                // The status is only stored when the call succeeded. Applying becomes
                // PolicyApplied and PolicyApplied becomes PolicyFixed; any other status, such as
                // PolicyFixed, is written back unchanged.
                if (retvalue)
                {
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
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return retvalue;
        }

        /// <summary>
        /// releaseSet is true only when this call actually ran the removal. A policy already marked
        /// Released returns true with releaseSet false. On failure or exception the method returns
        /// false and the status stays as it was.
        /// </summary>
        bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool retvalue = false;
            releaseSet = false;

            try
            {
                // Returning early means repeated Release calls do not call ModifyHosts again once
                // the release has been stored.
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    //release settings already applied to this device.
                    return true;
                }

                var Sites = new List<string>();
                Sites.Add(_TargetUrl);
                // The false flag selects the removal path, with the same mapping where only 0
                // counts as success.
                int returnCode = _globalOps.ModifyHosts(Sites, false);
                switch (returnCode)
                {
                    case 0:
                        retvalue = true;
                        break;
                    case 1:
                        retvalue = false;
                        break;
                    case 2:
                        retvalue = false;
                        break;
                    case 3:
                        retvalue = false;
                        break;
                    default:
                        retvalue = false;
                        break;

                }

                if (retvalue)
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

            return retvalue;
        }



        /// <summary>
        /// Publishes only when publishToUnifiedAudit is true. It copies the policy ID, policy name,
        /// app name and process name into the injected _evroRiaAction, puts the message in fullpath
        /// and queues it. The cast requires the concrete EvroRiaAction type; any other
        /// implementation throws InvalidCastException, which is logged.
        /// </summary>
        void ReturnResponse(string ReturnMessage, bool publishToUnifiedAudit = false)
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

                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        #endregion
    }
}
