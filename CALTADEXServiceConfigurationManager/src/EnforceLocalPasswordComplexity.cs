using System;
using System.Collections.Generic;
using System.IO;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Keeps the local security policy's PasswordComplexity on (secedit); release turns it off.
    /// </summary>
    public class EnforceLocalPasswordComplexity : ITWPolicyRepository
    {
        private readonly IGlobalOps _globalOps;
        private readonly IEvroRiaAction _evroRiaAction;

        private string _monitorFixedMessage;
        private string _monitorCouldNotBeAppliedMessage;

        private string _policyStatusName = string.Empty;
        private int _policyStatus = (int)TW_CM_Status.NewPolicy; //(0)None, (1)Validate, (2)Validated, (3)Fixed, (4)Released

        public ITWPolicy Policy { get; set; }

        public EnforceLocalPasswordComplexity(IEvroRiaAction evroRiaAction, IGlobalOps globalOps)
        {
            _evroRiaAction = evroRiaAction;
            _globalOps = globalOps;
        }

        public bool ProcessPolicyChange()
        {
            bool policyMonitored = false;
            if (_globalOps.isDomainController())
            {
                return true;
            }
            SetMonitorObjects();
            try
            {
                switch (Policy.State)
                {
                    case TW_CM_State.PolicyOff:
                        policyMonitored = true;
                        break;
                    case TW_CM_State.Enable:
                        if (GetComplexity() == "1")
                        {
                            policyMonitored = true;
                            if (_policyStatus == (int)TW_CM_Status.Applying)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.PolicyApplied);
                                _policyStatus = (int)TW_CM_Status.PolicyApplied;
                            }
                        }
                        else if (SetComplexity(1))
                        {
                            policyMonitored = true;
                            _policyStatus = _policyStatus == (int)TW_CM_Status.PolicyApplied ? 3 : 2;
                            _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                            if (_policyStatus == (int)TW_CM_Status.PolicyFixed)
                            {
                                ReturnResponse(_monitorFixedMessage);
                            }
                        }
                        else
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        break;
                    case TW_CM_State.Release:
                        policyMonitored = _policyStatus == (int)TW_CM_Status.Released || SetComplexity(0);
                        if (policyMonitored && _policyStatus != (int)TW_CM_Status.Released)
                        {
                            _globalOps.SetPolicyStatusValue(_policyStatusName, (int)TW_CM_Status.Released);
                            _policyStatus = (int)TW_CM_Status.Released;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                policyMonitored = false;
            }
            return policyMonitored;
        }

        void SetMonitorObjects()
        {
            try
            {
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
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
        /// The PasswordComplexity value of the exported security policy; empty when it could not be read.
        /// </summary>
        private string GetComplexity()
        {
            var cfg = Path.GetTempFileName();
            try
            {
                string output, error;
                if (!ConfigMgrHelper.ExecuteDOSCommand((int)DOSType.SecEdit_Export, new List<string> { cfg }, out output, out error))
                {
                    Log.Error($"{Policy.PolicyName}: secedit export failed. {error}");
                    return string.Empty;
                }
                return ConfigMgrHelper.GetValueFromLine(File.ReadAllText(cfg), "PasswordComplexity =", true);
            }
            finally
            {
                File.Delete(cfg);
            }
        }

        private bool SetComplexity(int value)
        {
            var cfg = Path.GetTempFileName();
            var db = Path.ChangeExtension(cfg, ".sdb");
            try
            {
                File.WriteAllText(cfg, "[Unicode]\r\nUnicode=yes\r\n[System Access]\r\nPasswordComplexity = " + value + "\r\n[Version]\r\nsignature=\"$CHICAGO$\"\r\nRevision=1\r\n", System.Text.Encoding.Unicode);
                string output, error;
                var done = ConfigMgrHelper.ExecuteDOSCommand((int)DOSType.SecEdit_Configure, new List<string> { db, cfg }, out output, out error);
                if (!done)
                {
                    Log.Error($"{Policy.PolicyName}: secedit configure failed. {error}");
                }
                return done;
            }
            finally
            {
                File.Delete(cfg);
                File.Delete(db);
            }
        }

        private void ReturnResponse(string ReturnMessage)
        {
            try
            {
                _evroRiaAction.policyid = Policy.TWPolicyID.ToString();
                _evroRiaAction.policyName = Policy.PolicyName;
                _evroRiaAction.applicationName = Policy.AppName;
                _evroRiaAction.processName = Policy.ProcessName;
                _evroRiaAction.fullpath = ReturnMessage;
                _evroRiaAction.notes = string.Empty;

                TLConfigurationManager.AddToActionQueue((EvroRiaAction)_evroRiaAction);
            }
            catch (Exception ex) { Log.Exception(ex); }
        }
    }
}
