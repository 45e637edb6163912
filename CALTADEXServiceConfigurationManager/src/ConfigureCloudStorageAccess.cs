/*
 * Enforces a policy over a set of host names. Each host is held as a property of
 * Policy.AttributeData, and its wanted state is the same-named bool property on Policy.Attributes.
 * ProcessPolicyChange calls SetMonitorObjects to load the status and messages, then on Enable runs
 * ValidateMonitorIsActive. That method compares each host's CheckHosts result with its wanted
 * state and fills _AddToHost, _RemoveFromHost and two readable name lists. ApplyMonitorSettings
 * sends those lists to ModifyHosts in the same call, and ReturnResponse builds audit notes from
 * them. Release removes every listed host and stores the Released status, which the _policyStatus
 * field mirrors.
 */
using System;
using System.Collections.Generic;

using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    public class ConfigureCloudStorageAccess : ITWPolicyRepository
    {
        #region "Objects"
        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;

        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        private string _monitorFixedMessage;
        private string _blockedSites;
        /// <summary>
        /// The counterpart for hosts queued for removal, reported in the notes as granted.
        /// </summary>
        private string _allowedSites;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;

        /// <summary>
        /// The host values that must be sent with true and with false. ValidateMonitorIsActive
        /// fills them, ApplyMonitorSettings and ReturnResponse read them, and
        /// ReleaseMonitorSettings replaces _RemoveFromHost with its own list.
        /// </summary>
        private List<string> _AddToHost;
        private List<string> _RemoveFromHost;

        public ITWPolicy Policy { get; set; }
        #endregion

        public ConfigureCloudStorageAccess(IGlobalOps globalOps, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _evroRiaAction = evroRiaAction;
        }

        #region "Public Methods"
        /// <summary>
        /// Returns true when the policy is off, when every host already matches, when the changes
        /// are applied, and for Release whatever the outcome. It returns false when applying fails,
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
                            // A newly enabled policy whose hosts already match is only marked
                            // PolicyApplied, with no message published.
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
                            // Uses the lists filled by the ValidateMonitorIsActive call just
                            // above, so the two calls must stay in this order.
                            if (ApplyMonitorSettings())
                            {
                                // The message depends on the status ApplyMonitorSettings left.
                                // Applying becomes PolicyApplied and gets the applied message.
                                // PolicyApplied becomes PolicyFixed and gets the fixed message, as
                                // does a status already at PolicyFixed.
                                retvalue = true;
                                //_policyStatus == (int)TW_CM_Status.PolicyApplied New Configuration being applied for the first Time.
                                //_policyStatus == (int)TW_CM_Status.PolicyFixed Policy Adjustment being applied.    
                                ReturnResponse(_policyStatus == (int)TW_CM_Status.PolicyApplied ? _monitorAppliedMessage : _monitorFixedMessage, true);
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
        /// configuration ID; for example, ID 3 gives "Policy3_Status". An exception is logged and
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
                // stored, so ApplyMonitorSettings can tell a first application apart from a
                // repair.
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

                // The two lists are recreated on every validation, so ApplyMonitorSettings only
                // sees hosts found mismatched in this call.
                _AddToHost = new List<string>();
                _RemoveFromHost = new List<string>();
                // Walks every public property of AttributeData by reflection and skips null
                // values. The value's string form is the host, and the same-named property on
                // Attributes is cast to bool as its wanted state. A missing or non-bool property
                // throws, which is caught and leaves the result false.
                foreach (var p in Policy.AttributeData.GetType().GetProperties())
                {
                    var value = p.GetValue(Policy.AttributeData);
                    if (value != null)
                    {
                        bool hostVal = _globalOps.CheckHosts(value.ToString());
                        bool policyHostVal = (bool)Policy.Attributes.GetType().GetProperty(p.Name).GetValue(Policy.Attributes);

                        // Only mismatches are collected. A host whose CheckHosts result is false
                        // but is wanted true goes to the add list. A host whose result is true but
                        // is wanted false goes to the remove list.
                        if (hostVal != policyHostVal)
                        {
                            if (policyHostVal)
                            {                                
                                _AddToHost.Add(value.ToString());
                                _blockedSites += string.Format("{0}{1}", string.IsNullOrEmpty(_blockedSites) ? "" : ", ", value.ToString().StartsWith("www.") ? value.ToString().Substring(4, value.ToString().Length - 4) : value);
                            }
                            else
                            {
                                _RemoveFromHost.Add(value.ToString());
                                _allowedSites += string.Format("{0}{1}", string.IsNullOrEmpty(_allowedSites) ? "" : ", ", value.ToString().StartsWith("www.") ? value.ToString().Substring(4, value.ToString().Length - 4) : value);
                            }
                        }
                    }
                }
                // True only when no host was mismatched. An exception leaves it false, so the
                // caller moves on to ApplyMonitorSettings.
                retvalue = (_AddToHost.Count == 0 && _RemoveFromHost.Count == 0);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return retvalue;
        }

        /// <summary>
        /// Sends each list only when it has entries, and an empty list counts as success. Both
        /// sides must succeed; for example, a successful add with a remove that returns 1 gives
        /// false, and no status is written.
        /// </summary>
        bool ApplyMonitorSettings()
        {
            bool retvalue = false;
            bool addvalue = false, removevalue = false;
            int returnCode;
            try
            {
                if (_AddToHost.Count > 0)
                {
                    // Only code 0 counts as success; 1, 2, 3 and any other value all fail. The
                    // same mapping is used for the remove call below.
                    returnCode = _globalOps.ModifyHosts(_AddToHost, true);
                    switch (returnCode)
                    {
                        case 0:
                            addvalue = true;
                            break;
                        case 1:
                            addvalue = false;
                            break;
                        case 2:
                            addvalue = false;
                            break;
                        case 3:
                            addvalue = false;
                            break;
                        default:
                            addvalue = false;
                            break;

                    }
                }
                else
                {
                    addvalue = true;
                }

                if (_RemoveFromHost.Count > 0)
                {
                    returnCode = _globalOps.ModifyHosts(_RemoveFromHost, false);
                    switch (returnCode)
                    {
                        case 0:
                            removevalue = true;
                            break;
                        case 1:
                            removevalue = false;
                            break;
                        case 2:
                            removevalue = false;
                            break;
                        case 3:
                            removevalue = false;
                            break;
                        default:
                            removevalue = false;
                            break;

                    }
                }
                else
                {
                    removevalue = true;
                }

                retvalue = (addvalue && removevalue);

                // The status is stored only when both sides succeeded. Applying becomes
                // PolicyApplied, PolicyApplied becomes PolicyFixed, and any other status is
                // written back unchanged.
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
        /// Builds a fresh _RemoveFromHost from every non-null host value, whatever its wanted
        /// state, and removes them all in one ModifyHosts call with false. releaseSet is true only
        /// when that call succeeded during this run.
        /// </summary>
        bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool retvalue = false;
            bool returnvalue = false;
            _RemoveFromHost = new List<string>();
            releaseSet = false;

            try
            {
                // A stored Released status returns true at once with releaseSet false, so repeated
                // Release calls do not call ModifyHosts again.
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    //release settings already applied to this device.
                    return true;
                }

                foreach (var p in Policy.AttributeData.GetType().GetProperties())
                {
                    var value = p.GetValue(Policy.AttributeData);
                    if (value != null)
                    {
                        _RemoveFromHost.Add(value.ToString());
                    }
                }
                int returnCode = _globalOps.ModifyHosts(_RemoveFromHost, false);
                switch (returnCode)
                {
                    case 0:
                        returnvalue = true;
                        break;
                    case 1:
                        returnvalue = false;
                        break;
                    case 2:
                        returnvalue = false;
                        break;
                    case 3:
                        returnvalue = false;
                        break;
                    default:
                        returnvalue = false;
                        break;

                }
                retvalue = returnvalue;
                // Only success stores Released. Failure or an exception returns false and leaves
                // the status as it was.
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
        /// Publishes only when publishToUnifiedAudit is true. It copies the policy ID, names and
        /// message into the injected _evroRiaAction and queues it. The cast requires the concrete
        /// EvroRiaAction type; any other implementation throws InvalidCastException, which is
        /// logged.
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

                    // notes is assigned only when a list has entries. The revoked sentence comes
                    // first.
                    if (_AddToHost != null && _AddToHost.Count > 0)
                    {
                        _evroRiaAction.notes = "The following URL's: " + _blockedSites.Trim() + " have been revoked.";
                    }
                    if (_RemoveFromHost != null && _RemoveFromHost.Count > 0)
                    {
                        // When both lists had entries, the granted sentence is appended after a
                        // space, giving for example "The following URL's: a.com have been revoked.
                        // The following URL's: b.com have been granted."
                        _evroRiaAction.notes = (_AddToHost != null && _AddToHost.Count > 0 ? _evroRiaAction.notes + " " : string.Empty) + "The following URL's: " + _allowedSites.Trim() + " have been granted.";
                    }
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
