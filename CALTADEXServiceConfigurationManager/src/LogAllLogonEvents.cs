/*
 * Enforces a policy that checks and sets the audit setting of five logon-related subcategories:
 * Account Lockout, Logoff, Logon, Other Logon/Logoff Events and Special Logon. It tracks progress
 * in the stored per-configuration status value. ProcessPolicyChange first calls SetMonitorObjects
 * to build the messages and load the status, then branches on Policy.State. Learning needs no
 * action, Monitoring queries the five subcategories and reapplies them if any is off, and Deleted
 * only marks the policy released. Queries and changes go through
 * ConfigMgrHelper.ExecuteDOSCommand, and each query's output is matched against a "Success and
 * Failure" text chosen by strLocale. When EnableArso is on, the DisableAutomaticRestartSignOn
 * registry value is checked and written too.
 */
using System;
using System.Collections.Generic;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common.Models;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Policy;
using Microsoft.Win32;
using System.Threading;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// State kept between calls lives in _policyStatus, the message fields and the three Compare
    /// fields, which the locale branches in ValidateMonitorIsActive overwrite.
    /// </summary>
    public class LogAllLogonEvents : ITWPolicyRepository
    {
        #region Initializing Public variables
        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _RegistyUtil;
        private readonly IEvroRiaAction _evroRiaAction;
        #endregion

        #region Initializing Private variables
        private static readonly string PrimaryCommand = "auditpol";
        private static readonly string checkLogonParam = "/get /subcategory:\"{0CCE9215-69AE-11D9-BED3-505054503030}\"";
        private static readonly string checkLogoffParam = "/get /subcategory:\"{0CCE9216-69AE-11D9-BED3-505054503030}\"";
        private static readonly string checkOtherParam = "/get /subcategory:\"{0CCE921C-69AE-11D9-BED3-505054503030}\"";
        /// <summary>
        /// Each array pairs the auditpol command name with its /get arguments for one subcategory,
        /// identified by GUID.
        /// </summary>
        private static readonly string[] logonCheck = { PrimaryCommand, checkLogonParam };
        private static readonly string[] logoffCheck = { PrimaryCommand, checkLogoffParam };
        private static readonly string[] otherCheck = { PrimaryCommand, checkOtherParam };
        /// <summary>
        /// The /set arguments enable success and failure auditing for the logon and other
        /// subcategories, but success only, with failure disabled, for logoff.
        /// </summary>
        private static readonly string fixLogonParam = "/set /subcategory:\"{0CCE9215-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable";
        private static readonly string fixLogoffParam = "/set /subcategory:\"{0CCE9216-69AE-11D9-BED3-505054503030}\" /success:enable /failure:disable";
        private static readonly string fixOtherParam = "/set /subcategory:\"{0CCE921C-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable";
        private static readonly string[] logonFix = { PrimaryCommand, fixLogonParam };
        private static readonly string[] logoffFix = { PrimaryCommand, fixLogoffParam };
        private static readonly string[] otherFix = { PrimaryCommand, fixOtherParam };
        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _policyStatusName = string.Empty;
        /// <summary>
        /// Only a starting value; SetMonitorObjects replaces it with the stored status before any
        /// branch reads it.
        /// </summary>
        private int _policyStatus = (int)TW_CM_Status.NewPolicy;
        /// <summary>
        /// The first three characters, lower-cased, choose the comparison texts. With "en-US" the
        /// prefix is "en-", no branch matches, and the English texts stay in use.
        /// </summary>
        private string strLocale = "en-US";
        /// <summary>
        /// Texts searched for in the query output. The locale branches overwrite these fields in
        /// place, so a language swap lasts for the life of the instance.
        /// </summary>
        private string CompareSuccessAndFailure = "Success and Failure";
        private string CompareSuccess = "Success";
        private string CompareNoAudit = "No Auditing";
        /// <summary>
        /// Replacement texts per language, copied into the three Compare fields when strLocale
        /// starts with fr-, it-, es- or de-.
        /// </summary>
        private string FrCompareSuccessAndFailure = "Succès et échec";
        private string FrCompareSuccess = "Réussite";
        private string FrCompareNoAudit = "Pas d'audit";
        private readonly string ItCompareSuccessAndFailure = "Esito positivo e negativo";
        private readonly string ItCompareSuccess = "Operazione riuscita";
        private readonly string ItCompareNoAudit = "Nessun controllo";
        private readonly string EsCompareSuccessAndFailure = "Aciertos y errores";
        private readonly string EsCompareSuccess = "Aciertos";
        private readonly string EsCompareNoAudit = "Sin auditoría";
        private readonly string DeCompareSuccessAndFailure = "Erfolg und Fehler";
        private readonly string DeCompareSuccess = "Erfolg";
        private readonly string DeCompareNoAudit = "Keine Prüfung";

        /// <summary>
        /// When true, validation also requires the registry value below to read as strArsoValue,
        /// and applying writes that value.
        /// </summary>
        private bool EnableArso = false;
        /// <summary>
        /// The policy key path, value name and expected value used for the ARSO check and write.
        /// The value read back is compared with ToString, so it must render exactly as "1".
        /// </summary>
        private string strArsoRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private string strArsoRegName = "DisableAutomaticRestartSignOn";
        private string strArsoValue = "1";

        private string _monitorReleaseMessage;
        string[] FailureCause = { };

        public ITWPolicy Policy { get; set; }
        #endregion

        public LogAllLogonEvents(IGlobalOps globalOps, IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _RegistyUtil = registryUtil;
            _evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// Returns true when the audit settings hold or no action is needed, and false when
        /// applying fails, the state is unrecognised or an exception escapes. Unlike the host-based
        /// policy, every successful apply and every failed apply is published. Example for a
        /// Monitoring policy stored as Undefined whose check fails: SetMonitorObjects stores New,
        /// ApplyMonitorSettings moves it to Set, and _monitorAppliedMessage is queued. A later
        /// failing check moves Set to Fixed and queues _monitorFixedMessage.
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
                                // A passing check while the status is still New means the settings
                                // were already in place when monitoring began, so it is recorded
                                // as Set without applying anything.
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)SharedEnums.PolicyStatus.Set);
                                _policyStatus = (int)SharedEnums.PolicyStatus.Set;
                            }
                            else
                            {
                                // The publish flag is left false here, so nothing is queued.
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                result = true;
                                // After ApplyMonitorSettings, a status of Set means this was the
                                // first apply, coming from New, and gets the applied message. Any
                                // other status, normally Fixed, gets the fixed message.
                                ReturnResponse(_policyStatus == (int)SharedEnums.PolicyStatus.Set ? _monitorAppliedMessage : _monitorFixedMessage, true);
                            }
                            else
                            {
                                // Failure is published here, unlike the unpublished validation
                                // message.
                                ReturnResponse(_monitorCouldNotBeAppliedMessage, true);
                                result = false;
                            }
                        }
                        break;
                    case (int)SharedEnums.ApplicationControlStates.Deleted:
                        bool releaseSet = false;
                        if (!ReleaseMonitorSettings(out releaseSet))
                        {
                            // Unpublished because the flag is false; ReleaseMonitorSettings can
                            // only return false here through an exception.
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        // Deleted always returns true, whatever the release outcome.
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
        /// Runs one query per subcategory in a fixed order: Account Lockout, Logoff, Logon, Other
        /// Logon/Logoff Events, Special Logon. Each query passes 1 and a one-name list to
        /// ExecuteDOSCommand and keeps the call's success flag and its output separately. All five
        /// output texts must contain the chosen "Success and Failure" text for the result to be
        /// true. Exceptions are logged and not rethrown.
        /// </summary>
        private bool ValidateMonitorIsActive()
        {
            bool result = false;

            try
            {
                bool logonCheckResult = false;
                bool logoffCheckResult = false;
                bool otherCheckResult = false;
                bool accLockoutCheckResult = false;
                bool spLogonCheckResult = false;
                string strLogonResults = string.Empty;
                string strLogoffResults = string.Empty;
                string strOtherResults = string.Empty;
                string strAccLockoutResults = string.Empty;
                string strSpLogonResults = string.Empty;
                string errorLogon = string.Empty;
                string errorLogoff = string.Empty;
                string errorOther = string.Empty;
                string errorAccLockout = string.Empty;
                string errorSpLogon = string.Empty;

                List<string> checkParams = new List<string>();

                checkParams.Add("Account Lockout");
                accLockoutCheckResult = ConfigMgrHelper.ExecuteDOSCommand(1, checkParams, out strAccLockoutResults, out errorAccLockout);

                // The list is reused across the five calls, so clearing it before each Add keeps
                // exactly one name per call.
                checkParams.Clear();
                checkParams.Add("Logoff");
                logoffCheckResult = ConfigMgrHelper.ExecuteDOSCommand(1, checkParams, out strLogoffResults, out errorLogoff);

                checkParams.Clear();
                checkParams.Add("Logon");
                logonCheckResult = ConfigMgrHelper.ExecuteDOSCommand(1, checkParams, out strLogonResults, out errorLogon);

                checkParams.Clear();
                checkParams.Add("Other Logon/Logoff Events");
                otherCheckResult = ConfigMgrHelper.ExecuteDOSCommand(1, checkParams, out strOtherResults, out errorOther);

                checkParams.Clear();
                checkParams.Add("Special Logon");
                spLogonCheckResult = ConfigMgrHelper.ExecuteDOSCommand(1, checkParams, out strSpLogonResults, out errorSpLogon);

                // A single failed query fails the whole check before any output is read, which
                // sends ProcessPolicyChange to ApplyMonitorSettings.
                if (!logonCheckResult || !logoffCheckResult || !otherCheckResult || !accLockoutCheckResult || !spLogonCheckResult )
                {
                    return false;
                }


                // Example: "fr-FR" gives "fr-" and selects the French texts. A locale shorter than
                // three characters makes Substring throw; the exception is caught and the result
                // stays false.
                string strCheckLocale = strLocale.Substring(0, 3).ToLower();

                if (strCheckLocale == "fr-")
                {
                    CompareSuccessAndFailure = FrCompareSuccessAndFailure;
                    CompareSuccess = FrCompareSuccess;
                    CompareNoAudit = FrCompareNoAudit;
                }
                if (strCheckLocale == "it-")
                {
                    CompareSuccessAndFailure = ItCompareSuccessAndFailure;
                    CompareSuccess = ItCompareSuccess;
                    CompareNoAudit = ItCompareNoAudit;
                }
                if (strCheckLocale == "es-")
                {
                    CompareSuccessAndFailure = EsCompareSuccessAndFailure;
                    CompareSuccess = EsCompareSuccess;
                    CompareNoAudit = EsCompareNoAudit;
                }
                if (strCheckLocale == "de-")
                {
                    CompareSuccessAndFailure = DeCompareSuccessAndFailure;
                    CompareSuccess = DeCompareSuccess;
                    CompareNoAudit = DeCompareNoAudit;
                }

                bool CompareLogon = false;
                // IndexOf must be greater than 0, so the text has to start after the output's
                // first character. An output showing only "Success" or "No Auditing" does not
                // contain the full "Success and Failure" text and fails.
                if (strLogonResults.IndexOf(CompareSuccessAndFailure) > 0)
                {
                    CompareLogon = true;
                }

                bool CompareLogoff = false;
                if (strLogoffResults.IndexOf(CompareSuccessAndFailure) > 0)
                {
                    CompareLogoff = true;
                }

                bool CompareOther = false;
                if (strOtherResults.IndexOf(CompareSuccessAndFailure) > 0)
                {
                    CompareOther = true;
                }

                bool CompareSpLogon = false;
                if (strSpLogonResults.IndexOf(CompareSuccessAndFailure) > 0)
                {
                    CompareSpLogon = true;
                }

                bool CompareAccLockOut = false;
                if (strAccLockoutResults.IndexOf(CompareSuccessAndFailure) > 0)
                {
                    CompareAccLockOut = true;
                }

                // All five subcategories must match, Logoff included.
                if (CompareLogon && (CompareLogoff) && CompareOther && CompareSpLogon && CompareAccLockOut)
                {
                    result = true;
                }

                // Checked only after the audit comparison passed: when EnableArso is on, a
                // registry value that does not read as strArsoValue turns the result back to
                // false.
                if (result && EnableArso)
                {
                    object arsoKey = _RegistyUtil.GetRegistryValue(strArsoRegistryPath, strArsoRegName, false);
                    if (arsoKey.ToString() != strArsoValue)
                        result = false;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return result;
        }
        /// <summary>
        /// Sends a set request for each of the five subcategories, in the same order as the check,
        /// passing 8 and the name. Every request runs even if an earlier one fails. When all five
        /// report success the result is true. On success the status advances New to Set or Set to
        /// Fixed, Fixed stays Fixed, and the value is stored through IGlobalOps.
        /// </summary>
        private bool ApplyMonitorSettings()
        {
            bool result = false;

            try
            {
                bool logonSetResult = false;
                bool logoffSetResult = false;
                bool otherSetResult = false;
                bool accLockoutSetResult = false;
                bool spLogonSetResult = false;
                string setLogonResults = string.Empty;
                string setLogoffResults = string.Empty;
                string setOtherResults = string.Empty;
                string setAccLockoutResults = string.Empty;
                string setSpLogonResults = string.Empty;

                string errorLogon = string.Empty;
                string errorLogoff = string.Empty;
                string errorOther = string.Empty;
                string errorAccLockout = string.Empty;
                string errorSpLogon = string.Empty;

                List<string> commandParams = new List<string>();

                commandParams.Add("Account Lockout");
                accLockoutSetResult = ConfigMgrHelper.ExecuteDOSCommand(8, commandParams, out setAccLockoutResults, out errorAccLockout);

                commandParams.Clear();
                commandParams.Add("Logoff");
                logoffSetResult = ConfigMgrHelper.ExecuteDOSCommand(8, commandParams, out setLogoffResults, out errorLogoff);
                commandParams.Clear();
                commandParams.Add("Logon");
                logonSetResult = ConfigMgrHelper.ExecuteDOSCommand(8, commandParams, out setLogonResults, out errorLogon);

                commandParams.Clear();
                commandParams.Add("Other Logon/Logoff Events");
                otherSetResult = ConfigMgrHelper.ExecuteDOSCommand(8, commandParams, out setOtherResults, out errorOther);

                commandParams.Clear();
                commandParams.Add("Special Logon");
                spLogonSetResult = ConfigMgrHelper.ExecuteDOSCommand(8, commandParams, out setSpLogonResults, out errorSpLogon);

                if (EnableArso)
                {
                    // When EnableArso is on, the outcome of this write becomes the starting value
                    // of result, and the value is written as RegistryValueKind.ExpandString.
                    result = _RegistyUtil.SetRegistryValue(strArsoRegistryPath, strArsoRegName, strArsoValue, RegistryValueKind.ExpandString);              
                }

                if (logonSetResult && logoffSetResult && otherSetResult && accLockoutSetResult && spLogonSetResult)
                {
                    result = true;
                }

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

        /// <summary>
        /// Runs no command and leaves the audit settings as they are; it only records Release in
        /// storage and in memory and sets releaseSet. A status already at Release returns true
        /// without writing again.
        /// </summary>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool result = false;
            releaseSet = false;
            try
            {
                if (_policyStatus == (int)SharedEnums.PolicyStatus.Release)
                {
                    return true;
                }
                result = true;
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
        /// notes and hands the action to TLConfigurationManager.AddToActionQueue. A failed cast to
        /// EvroRiaAction is caught and logged. With the flag false, the method does nothing.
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
