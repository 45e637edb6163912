/*
 * Blocks and unblocks sites through the hosts file according to the assigned Policy, and reports
 * the changes to an audit queue. ProcessPolicyChange calls SetMonitorObjects to build the messages
 * and load the stored status, then dispatches on Policy.State. Validation compares each non-null
 * property of Policy.AttributeData with the hosts file and fills _AddToHost, _RemoveFromHost and
 * the comma-separated site texts. ApplyMonitorSettings uses those lists, so it depends on
 * validation having run first in the same call. Release builds its own removal list from the
 * attribute values, and ReturnResponse reads the lists and site texts to write the audit notes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Policy must be set before ProcessPolicyChange is called. The site lists and site strings are
    /// kept in fields so that the apply and response steps can read what validation found.
    /// </summary>
    public class SocialMediaAccess : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;
        private string _blockedSites;
        private string _allowedSites;



        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;
        /// <summary>
        /// Sites to add to and remove from the hosts file. These stay null until the first
        /// validation or release creates them.
        /// </summary>
        private List<string> _AddToHost;
        private List<string> _RemoveFromHost;

        public ITWPolicy Policy { get; set; }

        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy; //(0)None, (1)Validate, (2)Validated, (3)Fixed, (4)Released

        public SocialMediaAccess(IGlobalOps globalOps, IEvroRiaAction evroRiaAction)
        {
            this._globalOps = globalOps;
            this._evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// Unlike the password policy, this runs on domain controllers too. It returns true for
        /// Enabled, for a passing or repaired validation, and for every release outcome. It returns
        /// false for a failed apply, an unknown state or an exception.
        /// </summary>
        public bool ProcessPolicyChange()
        {
            bool policyMonitored = false;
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
                                // Validation found differences, so the hosts file is changed, and
                                // the audit message depends on the status ApplyMonitorSettings
                                // leaves behind. Example: a stored status of Applying becomes
                                // PolicyApplied and queues the applied text. A later drift with
                                // status PolicyApplied becomes PolicyFixed and queues the fixed
                                // text.
                                if (ApplyMonitorSettings())
                                {
                                    policyMonitored = true;

                                    ReturnResponse(_policyStatus == (int)TW_CM_Status.PolicyApplied ? _monitorAppliedMessage : _monitorFixedMessage, true);

                                }
                                else
                                {
                                    ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                                    policyMonitored = false;
                                }
                            }


                            break;
                        }
                    case (int)PolicyMonitorState.Release:
                        {
                            // set is true only when the hosts file was actually changed, so an
                            // already released policy returns true without queuing an audit
                            // message.
                            bool set = false;
                            if (ReleaseMonitorSettings(out set))
                            {
                                if (set)
                                {
                                    ReturnResponse(_monitorReleaseMessage, true);
                                }
                            }
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage, false);
                            }
                            policyMonitored = true;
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
        /// Builds the messages and loads the stored status under a key such as Policy12_Status for
        /// TWConfigurationID 12. A new or released policy whose state is Enable is moved to
        /// Applying both in storage and in the field. Exceptions are logged and the fields keep
        /// their earlier values.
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
        /// Walks every public property of Policy.AttributeData by reflection. Each non-null value
        /// is treated as a site text, and the property with the same name on Policy.Attributes must
        /// hold a bool saying whether that site should be blocked. CheckHosts gives the current
        /// state, and a mismatch puts the site into _AddToHost when it should be blocked or into
        /// _RemoveFromHost when it should not.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool valid = false;
            try
            {
                // Reset on every call so that lists and texts from an earlier pass never carry
                // over.
                _AddToHost = new List<string>();
                _RemoveFromHost = new List<string>();
                _blockedSites = string.Empty;
                _allowedSites = string.Empty;
                foreach (PropertyInfo prop in Policy.AttributeData.GetType().GetProperties())
                {
                    object value = prop.GetValue(Policy.AttributeData);
                    if (value != null)
                    {
                        bool curValue = _globalOps.CheckHosts(value.ToString());
                        // A missing property on Attributes, or one that does not hold a bool,
                        // throws here. The catch below then makes validation return false with
                        // partly filled lists.
                        bool desiredValue = (bool)Policy.Attributes.GetType().GetProperty(prop.Name).GetValue(Policy.Attributes);
                        if (!(curValue == desiredValue))
                        {
                            if (desiredValue)
                            {
                                _AddToHost.Add(value.ToString());
                                value = value.ToString() + ", ";
                                _blockedSites += $"{(value.ToString().StartsWith("www.") ? value.ToString().Substring(4, value.ToString().Length - 4) : value)}";
                            }
                            else
                            {
                                _RemoveFromHost.Add(value.ToString());
                                value = value.ToString() + ", ";
                                _allowedSites += $"{(value.ToString().StartsWith("www.") ? value.ToString().Substring(4, value.ToString().Length - 4) : value)}";

                            }
                        }
                    }

                }
                // Drops the final separator, so "a.com, b.com, " becomes "a.com, b.com".
                _allowedSites = _allowedSites.EndsWith(", ") ? _allowedSites.Substring(0, _allowedSites.Length - 2) : _allowedSites;
                _blockedSites = _blockedSites.EndsWith(", ") ? _blockedSites.Substring(0, _blockedSites.Length - 2) : _blockedSites;
                // Valid only when nothing needs adding or removing.
                valid = (_AddToHost.Count == 0 && _RemoveFromHost.Count == 0) ? true : false;
            }
            catch (Exception ex) { Log.Exception(ex); }
            return valid;
        }



        /// <summary>
        /// Applies both lists with ModifyHosts, passing true to add and false to remove. A return
        /// code of 0 counts as success and every other code as failure. An empty list counts as
        /// success without any call. The removal runs even when the addition failed.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            bool policyApplied = false;
            bool host = false;
            bool host2 = false;
            try
            {
                if (_AddToHost.Count > 0)
                {
                    int resp = _globalOps.ModifyHosts(_AddToHost, true);
                    switch (resp)
                    {
                        case 0:
                            host = true;
                            break;
                        case 1:
                            host = false;
                            break;
                        case 2:
                            host = false;
                            break;
                        case 3:
                            host = false;
                            break;
                        default:
                            host = false;
                            break;
                    }
                }
                else
                {
                    host = true;
                }
                if (_RemoveFromHost.Count > 0)
                {
                    int resp = _globalOps.ModifyHosts(_RemoveFromHost, false);
                    switch (resp)
                    {
                        case 0:
                            host2 = true;
                            break;
                        case 1:
                            host2 = false;
                            break;
                        case 2:
                            host2 = false;
                            break;
                        case 3:
                            host2 = false;
                            break;
                        default:
                            host2 = false;
                            break;
                    }
                }
                else
                {
                    host2 = true;
                }
                // Both steps must succeed. Example: the add returns 0 but the removal returns 2,
                // so host2 is false and the status is left untouched.
                policyApplied = host && host2;
                if (policyApplied)
                {
                    // On success the status moves from Applying to PolicyApplied or from
                    // PolicyApplied to PolicyFixed, any other value is kept, and the result is
                    // stored.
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
        /// Removes every non-null attribute value from the hosts file, whether or not each was
        /// blocked, and marks the status Released only when ModifyHosts returns 0. An exception is
        /// logged and returns false.
        /// </summary>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool policyReleased = false;
            bool host = false;
            // Replaced before the Released check, so even an early return leaves this list empty
            // for ReturnResponse.
            _RemoveFromHost = new List<string>();
            releaseSet = false;
            try
            {
                if (_policyStatus == (int)TW_CM_Status.Released)
                {
                    return true;
                }
                foreach (PropertyInfo prop in Policy.AttributeData.GetType().GetProperties())
                {
                    object value = prop.GetValue(Policy.AttributeData);
                    if (value != null)
                    {
                        _RemoveFromHost.Add(value.ToString());
                    }
                }
                int resp = _globalOps.ModifyHosts(_RemoveFromHost, false);
                switch (resp)
                {
                    case 0:
                        host = true;
                        break;
                    case 1:
                        host = false;
                        break;
                    case 2:
                        host = false;
                        break;
                    case 3:
                        host = false;
                        break;
                    default:
                        host = false;
                        break;
                }
                policyReleased = host;
                if (policyReleased)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                    _policyStatus = (int)TW_CM_Status.Released;
                    releaseSet = true;
                }
            }
            catch (Exception ex) { Log.Exception(ex); }
            return policyReleased;
        }

        /// <summary>
        /// With publishToUnifiedAudit false nothing is queued. Otherwise the shared action is
        /// filled with the policy identity and the message, and its notes list the revoked sites,
        /// then the granted sites.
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

                    if (_AddToHost != null && _AddToHost.Count > 0)
                    {
                        _evroRiaAction.notes = "The following URL's: " + _blockedSites.Trim() + " have been revoked.";
                    }
                    if (_RemoveFromHost != null && _RemoveFromHost.Count > 0)
                    {
                        // The granted text is joined with a space when revoked text already
                        // exists. Example: blocked "a.com" and allowed "b.com" give "The following
                        // URL's: a.com have been revoked. The following URL's: b.com have been
                        // granted."
                        _evroRiaAction.notes += (string.IsNullOrEmpty(_evroRiaAction.notes) ? "" : " ") + "The following URL's: " + _allowedSites.Trim() + " have been granted.";
                    }

                    TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);


                }

            }
            catch (Exception ex) { Log.Exception(ex); }
        }
    }
}
