/*
 * Enforces a policy tied to the single host name play.google.com, using the stored
 * per-configuration status value to track progress. ProcessPolicyChange is the entry point. It
 * first calls SetMonitorObjects, which builds the message texts and loads the status. It then
 * branches on Policy.State: Learning needs no action, Monitoring checks the host with CheckHosts
 * and reapplies it through ModifyHosts(true) if the check fails, and Deleted removes it through
 * ModifyHosts(false). The status moves from Undefined or Release to New, then Set, then Fixed, and
 * _policyStatus is kept equal to the value stored through IGlobalOps. If Policy is null, the
 * resulting exception is logged and ProcessPolicyChange returns false.
 */
using System;
using System.Collections.Generic;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common.Models;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Policy;
using Microsoft.Win32;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// State kept between calls lives only in _policyStatus and the message fields, and
    /// SetMonitorObjects rebuilds all of them at the start of every ProcessPolicyChange call.
    /// </summary>
    public class GooglePlayAccess : ITWPolicyRepository
    {
        #region Initializing Public variables

        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;

        #endregion

        #region Initializing Private variables

        /// <summary>
        /// The one host name given to both CheckHosts and ModifyHosts, so applying and releasing
        /// always act on this single entry.
        /// </summary>
        private readonly string _TargetUrl = "play.google.com";
        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        /// <summary>
        /// Key of the stored status, built as Policy{TWConfigurationID}_Status; for example,
        /// configuration ID 42 gives Policy42_Status.
        /// </summary>
        private string _policyStatusName = string.Empty;
        /// <summary>
        /// Only a starting value; SetMonitorObjects replaces it with the stored status before any
        /// branch reads it.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private string _monitorReleaseMessage;

        public ITWPolicy Policy { get; set; }
        #endregion

        public GooglePlayAccess(IGlobalOps globalOps, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// Returns true when the policy already holds or needs no action, and false when applying
        /// fails, the state is unrecognised or an exception escapes. Example for a Monitoring
        /// policy stored as Undefined: SetMonitorObjects stores New. If the check then passes, the
        /// status becomes Set with no message. If the check fails and the apply succeeds,
        /// ApplyMonitorSettings moves New to Set, again with no message. A later run that finds the
        /// entry gone moves Set to Fixed and publishes _monitorFixedMessage.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool result = false;
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    case (int)SharedEnums.ApplicationControlStates.Learning:
                        //Learning in Block All means no monitoring needed, so just return true
                        result = true;
                        break;
                    case (int)SharedEnums.ApplicationControlStates.Monitoring:
                        if (ValidateMonitorIsActive())
                        {
                            result = true;
                            //Need to check to see if this monitor was just set because it was set
                            //outside of the evroria process.
                            if (_policyStatus == (int)SharedEnums.PolicyStatus.New)
                            {
                                // A passing check while the status is still New means the entry
                                // was already there when monitoring began, so it is recorded as
                                // Set without calling ModifyHosts.
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)SharedEnums.PolicyStatus.Set);
                                _policyStatus = (int)SharedEnums.PolicyStatus.Set;
                            }
                            else
                            {
                                // The publish flag is left false here, so ReturnResponse queues
                                // nothing.
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                result = true;
                                // Only a Set to Fixed transition publishes; the first successful
                                // apply, New to Set, sends no message.
                                if (_policyStatus == (int)SharedEnums.PolicyStatus.Fixed)
                                {
                                    ReturnResponse(_monitorFixedMessage, true);
                                }
                            }
                            else
                            {
                                // Also unpublished, because the publish flag keeps its default of
                                // false.
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                result = false;
                            }
                        }
                        break;
                    case (int)SharedEnums.ApplicationControlStates.Deleted:
                        bool releaseSet = false;
                        if (!ReleaseMonitorSettings(out releaseSet))
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        // Deletion counts as handled even when the release failed; the failure
                        // only reaches the unpublished message call above.
                        result = true;
                        break;
                    default:
                        break;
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
        /// Must run before the state switch, because it loads _policyStatus and builds every
        /// message from Policy.PolicyName. Exceptions are logged and swallowed, so a failure leaves
        /// the previous status and messages in place.
        /// </summary>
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
                //Make sure policy status is New.
                if ((_policyStatus == (int)SharedEnums.PolicyStatus.Undefined || _policyStatus == (int)SharedEnums.PolicyStatus.Release) 
                    && Policy.State == (int)SharedEnums.ApplicationControlStates.Monitoring)
                {
                    // An Undefined or previously Released status on a policy now being monitored
                    // restarts the cycle at New. The value is written to storage first and then
                    // mirrored in memory.
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)SharedEnums.PolicyStatus.New);
                    _policyStatus = (int)SharedEnums.PolicyStatus.New;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns whatever CheckHosts reports for the target; an exception is logged and yields
        /// false, which sends the caller down the apply path.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool result = false;

            try
            {

                result = _globalOps.CheckHosts(_TargetUrl);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }


        private bool ApplyMonitorSettings()
        {
            bool result = false;

            try
            {
                List<string> targetUrls = new List<string>();
                targetUrls.Add(_TargetUrl);
                // Only a return of 0 counts as success; codes 1, 2, 3 and any other value all give
                // false.
                int importResult = _globalOps.ModifyHosts(targetUrls, true);

                switch (importResult)
                {
                    case 0:
                        result = true; //Success
                        break;
                    case 1:
                        result = false;
                        break;
                    case 2:
                        result = false;
                        break;
                    case 3:
                        result = false;
                        break;
                    default:
                        result = false;
                        break;
                }

                // On success the status advances one step: New becomes Set, Set becomes Fixed, and
                // Fixed stays Fixed.
                if (result)
                {
                    //Increment the policy status by 1, this way we can track new ones and
                    //see if they were set inside or outside of the evroria process
                    if (_policyStatus == (int)SharedEnums.PolicyStatus.New)
                    {
                        _policyStatus = (int)SharedEnums.PolicyStatus.Set;
                    }
                    else if (_policyStatus == (int)SharedEnums.PolicyStatus.Set)
                    {
                        _policyStatus = (int)SharedEnums.PolicyStatus.Fixed;
                    }
                    // Written even when the value did not change, such as Fixed staying Fixed.
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }

        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool result = false;
            releaseSet = false;
            try
            {
                // A policy already at Release returns true without calling ModifyHosts again, so
                // repeated Deleted runs do no further work.
                if (_policyStatus == (int)SharedEnums.PolicyStatus.Release)
                {
                    return true;
                }
                List<string> targetUrls = new List<string>();
                targetUrls.Add(_TargetUrl);
                int modifyResult = _globalOps.ModifyHosts(targetUrls, false);

                switch (modifyResult)
                {
                    case 0:
                        result = true; //Success
                        break;
                    case 1:
                        result = false;
                        break;
                    case 2:
                        result = false;
                        break;
                    case 3:
                        result = false;
                        break;
                    default:
                        result = false;
                        break;
                }

                result = modifyResult == 0;
                // Only a return of 0 stores Release and sets releaseSet; any other code, or an
                // exception, returns false with the status unchanged.
                if (result)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)SharedEnums.PolicyStatus.Release);
                    _policyStatus = (int)SharedEnums.PolicyStatus.Release;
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
        /// Queues an audit action only when publishToUnifiedAudit is true. It fills the injected
        /// action with the policy ID, name, app and process, puts the message in fullpath, clears
        /// notes and hands the action to TLConfigurationManager.AddToActionQueue. The cast requires
        /// the injected object to be an EvroRiaAction; a failed cast is caught and logged. With the
        /// flag false, the method does nothing.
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
