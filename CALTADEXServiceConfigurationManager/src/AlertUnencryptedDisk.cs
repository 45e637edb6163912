using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;


namespace CALTADEX.Service.ConfigurationManager
{
    public class AlertUnencryptedDisk : ITWPolicyRepository
    {
        private readonly IOSUtil _osUtil;
        private readonly IEvroRiaAction _evroRiaAction;
        private static readonly string _FullAppPath = SysInfo.SystemPath + @"\manage-bde.exe";
        private static readonly string _AppParam = @"%systemdrive% -status";
        private readonly string[] _EncryptionCheck = { _FullAppPath, _AppParam };

        private readonly IGlobalOps _globalOps;
        private string _monitorFixedMessage;
        private string _validationPassedMessage;
        private string _monitorAppliedMessage;
        private string _monitorCouldNotBeAppliedMessage;
        private string _monitorReleaseMessage;
        private string _monitorAlertMessage;

        /// <summary>
        /// An ITWPolicy object representing the policy configuration being performed
        /// </summary>
        public ITWPolicy Policy { get; set; }

        private string _policyStatusName = String.Empty;
        private int _policyStatus = (int)PolicyStatusStateEnum.PolicyReleased;

        private string strLocale = "en-US";
        private string _comparor = "percentage encrypted:";
        private string _protectStatus = "protection status:";
        private string _protectOn = "protection on";
        private readonly string _frComparor = "pourcentage chiffré :";
        private readonly string _frprotectStatus = "statut de protection:";
        private readonly string _frprotectOn = "\r\nprotection sur";
        private readonly string _deComparor = "verschlüsselt (prozent):";
        private readonly string _deprotectStatus = "schutz status:";
        private readonly string _deprotectOn = "schutz an";
        private readonly string _itComparor = "percentuale completamento crittografia:";
        private readonly string _itprotectStatus = "stato di protezione:";
        private readonly string _itprotectOn = "\r\nprotezione attiva";

        /// <summary>
        /// Basic constructor for the object
        /// </summary>
        /// <param name="globalOps"></param>
        /// <param name="osUtil"></param>
        /// <param name="evroRiaAction"></param>        
        public AlertUnencryptedDisk(IGlobalOps globalOps, IOSUtil osUtil, IEvroRiaAction evroRiaAction)
        {
            _globalOps = globalOps;
            _osUtil = osUtil;
            _evroRiaAction = evroRiaAction;
        }

        /// <summary>
        /// A check to determine what is needed for the monitor and then set that cycle.  Monitors run on timelines.
        /// </summary>
        /// <returns></returns>
        public bool ProcessPolicyChange()
        {
            bool bRet = false;
            SetMonitorObjects();

            try
            {
                switch (Policy.State)
                {
                    // Validate task is running properly
                    case (int)PolicyStateEnum.ValidationCheck:
                        bRet = true;
                        break;
                    //This is an active policy.  Check if it's already active
                    case (int)PolicyStateEnum.PolicySetting:
                        if (ValidateMonitorIsActive())
                        {
                            bRet = true;
                            if (_policyStatus == (int)PolicyStatusStateEnum.PolicySet)
                            {
                                _globalOps.SetPolicyStatusValue(_policyStatusName, (int)PolicyStatusStateEnum.PolicyMonitorSetValidated);
                                _policyStatus = (int)PolicyStatusStateEnum.PolicyMonitorSetValidated;
                            }
                            else
                            {
                                ReturnResponse(_validationPassedMessage);
                            }
                        }
                        else
                        {
                            if (ApplyMonitorSettings())
                            {
                                bRet = true;
                            }
                            else
                            {
                                ReturnResponse(_monitorCouldNotBeAppliedMessage);
                                bRet = false;
                            }
                        }
                        break;
                    // This policy has been pulled and needs to be removed
                    case (int)PolicyStateEnum.PolicyRelease:
                        bool releaseSet = false;
                        if (!ReleaseMonitorSettings(out releaseSet))
                        {
                            ReturnResponse(_monitorCouldNotBeAppliedMessage);
                        }
                        bRet = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Sets various local variables and messages the class will use for the duration of class calls.  This needs to be done at the start of each pass to get the proper enabled values.
        /// </summary>
        private void SetMonitorObjects()
        {
            try
            {
                _validationPassedMessage = "^^^^The " + Policy.PolicyName + " Policy/Configuration has been validated, monitor operating correctly.^^^^";
                _monitorAppliedMessage = "The " + Policy.PolicyName + " Policy Configuration was applied to this device.";
                _monitorCouldNotBeAppliedMessage = "This device is assigned the " + Policy.PolicyName + " policy configuration, but it can not be applied.";
                _monitorReleaseMessage = "The " + Policy.PolicyName + " Policy Configuration has been removed from this device:.";
                _monitorFixedMessage = "The Monitor for the " + Policy.PolicyName +
                                       " Policy Configuration detected a change, the policy was reapplied/fixed for this device:. ";
                _monitorAlertMessage = String.Empty;
                _policyStatusName = string.Format(@"Policy{0}_Status", Policy.TWConfigurationID);
                _policyStatus = _globalOps.GetPolicyStatusValue(_policyStatusName);

                // This is a new policy.  Inform the Service that there is one so we don't require a restart until a policy set.
                if ((_policyStatus == (int)PolicyStatusStateEnum.PolicyReleased || _policyStatus == (int)PolicyStatusStateEnum.ComputerReleaseOnlyValidated) && Policy.State == (int)PolicyStateEnum.PolicySetting)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)PolicyStatusStateEnum.PolicyPartialSet);
                    _policyStatus = (int)PolicyStatusStateEnum.PolicyPartialSet;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Checks the BitLocker status of the fixed drives to determine whether this device meets the policy.
        /// </summary>
        /// <returns></returns>
        private bool ValidateMonitorIsActive()
        {
            bool bRet = false;
            try
            {
                bool bAlert = File.Exists(SysInfo.SystemPath + @"\manage-bde.exe");
                if (bAlert == false)
                {
                    Log.Warning("Alert on Unencrypted Disk cannot find required file managed-bde.exe.  Aborting");
                    return bRet;
                }

                List<string> drives = new List<string>();
                string stdOut = string.Empty;
                string stdError = string.Empty;


                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.Fixed)
                    {
                        drives.Add(d.Name);
                        bRet = ConfigMgrHelper.ExecuteDOSCommand((int)TWActionObjectCommands.RunExecutableStatement, drives, out stdOut, out stdError);
                    }
                }

                string strLanguageCode = strLocale.Substring(0, 3).ToLower();
                if (strLanguageCode == "fr-")
                {
                    _comparor = _frComparor;
                    _protectStatus = _frprotectStatus;
                    _protectOn = _frprotectOn;
                }
                else if (strLanguageCode == "it-")
                {
                    _comparor = _itComparor;
                    _protectStatus = _itprotectStatus;
                    _protectOn = _itprotectOn;
                }
                else if (strLanguageCode == "de-")
                {
                    _comparor = _deComparor;
                    _protectStatus = _deprotectStatus;
                    _protectOn = _deprotectOn;
                }

                // Check for Percentage Encrypted, sometimes this says 100% but still show Protection on not true... that's why they should be done in tandem.
                string strEncryption = ConfigMgrHelper.GetValueFromLine((stdOut.ToLower()), _comparor, false).Trim();
                string strProtection = ConfigMgrHelper.GetValueFromLine((stdOut.ToLower()), _protectStatus, false).Trim();

                if (strEncryption.IsNullOrEmpty(true) == false && strProtection.IsNullOrEmpty(true) == false)
                {                    
                    if (Policy.Attributes.AUDFullDiskEncryption == true)  //if disk encryption monitor query should be Encryption != Percentage Encrypted: 100%
                    {
                        if (strEncryption.Contains("100"))
                        {
                            return true;
                        }
                        else
                        {
                            _monitorAlertMessage = @"The monitor for policy " + Policy.PolicyName + " has detected that the Bitlocker Full Disk Encryption is not at 100% (" + strEncryption + ") for this device. Please validate that the BitLocker Drive Encryption is active for this device.";
                            return bRet;
                        }

                    }
                    else //if disk protection monitor query should be Protection != Protection on
                    {
                        if (strProtection.Contains(_protectOn) == true)
                        {
                            return true;
                        }
                        else
                        {
                            _monitorAlertMessage = @"The monitor for policy " + Policy.PolicyName + @" has detected that the Bitlocker Protection Status is currently set to " + '"' + "Protection Off" + '"' + " for this device. Please validate that the BitLocker Drive Encryption is active for this device.";
                            return bRet;
                        }                        
                    }
                }

                bRet = false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Apply the relevant settings.  We do this on the first pass (for policies loaded after service start up), and when firing a backup check as well as hard on start up.
        /// </summary>
        /// <returns></returns>
        private bool ApplyMonitorSettings()
        {
            bool bRet = false;

            try
            {
                if (_monitorAlertMessage.IsNullOrEmpty(true) == false)
                {
                    ReturnResponse(_monitorAlertMessage, true);
                }

                bRet = true;
                if (bRet)
                {
                    if (_policyStatus == (int) PolicyStatusStateEnum.PolicyPartialSet)
                    {
                        _policyStatus = (int) PolicyStatusStateEnum.PolicyAlertUnencryptedDiskAlreadyReported;
                    }
                    else if (_policyStatus == (int) PolicyStatusStateEnum.PolicyMonitorSetValidated)
                    {
                        _policyStatus = (int) PolicyStatusStateEnum.PolicyAlertUnencryptedDiskMonitorValidated;
                    }
                    _globalOps.SetPolicyStatusValue(_policyStatusName, _policyStatus);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Remove any reg keys, services, etc that were created to implement this monitor.
        /// </summary>
        /// <returns></returns>
        private bool ReleaseMonitorSettings(out bool releaseSet)
        {
            bool bRet = false;
            releaseSet = false;
            try
            {
                if (_policyStatus == (int)PolicyStatusStateEnum.ComputerReleaseOnlyValidated)
                {
                    return bRet = true;
                }

                bRet = true;
                if (bRet)
                {
                    _globalOps.SetPolicyStatusValue(_policyStatusName, (int)PolicyStatusStateEnum.ComputerReleaseOnlyValidated);
                    _policyStatus = (int)PolicyStatusStateEnum.ComputerReleaseOnlyValidated;
                    releaseSet = true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Send a policy monitor log to the queue to go up to the Console.  This information may or may not be the same as information being logged by the LogAction on the client.  RS might log a straight lockout,
        /// the monitor version here will send an HC alert, and Unified Audit entry.
        /// </summary>
        /// <param name="ReturnMessage">The message to send to the server</param>
        /// <param name="publishToUnifiedAudit">Should this be logged to UA?</param>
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
