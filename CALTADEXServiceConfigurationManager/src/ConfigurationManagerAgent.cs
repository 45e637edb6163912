/*
 * Applies a received list of configuration policies, and runs action commands, on the local
 * machine by handing each one to a handler object picked from injected repository collections.
 * ProcessCongfigurationManagerPolicies stores the list in _CMPolicies.
 * CheckForPolicyMutualExclusively then reads that shared list and flags conflicting
 * administrator-account policies (IDs 1 to 4) so the loop skips them. For each remaining policy,
 * FetchPolicyClass picks one repository instance by exact runtime type, attaches the policy to it,
 * and the loop calls ProcessPolicyChange. Exceptions are logged and turned into a false return
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;
using Log = CALTADEX.Service.Logger.Log;


namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Work is to to apply Changes(Create, Update, Delete) of all the Policies
    /// </summary>
    public class ConfigurationManagerAgent : IConfigurationManagerAgent
    {
        #region PRIVATE VARIABLES

        /// <summary>
        /// Shared state for one run: assigned by ProcessCongfigurationManagerPolicies before its
        /// loop and read by CheckForPolicyMutualExclusively, which would hit a null list if called
        /// first.
        /// </summary>
        List<TWPolicy> _CMPolicies; //holds the CM Policies

        //Required objects STARTS
        private readonly IConfigMgrHelper _ConfigMgrService;
        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;
        private readonly CALTADEX.Service.Common.Models.ITWPolicy _Policy;
        private IEnumerable<ITWPolicyRepository> _PolicyRepository;
        private IEnumerable<ITWActionRepository> _ActionRepository;
        //Required objects ENDS

        #endregion

        #region PROPERTIES

        /// <summary>
        /// When enabled opearations would only be simulated and not actually applied to computers
        /// </summary>
        public bool IsDebugMode { get; set; }

        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Keeps the injected collections as they are; FetchPolicyClass later searches
        /// _PolicyRepository for a single instance whose runtime type is exactly the wanted class.
        /// </summary>
        public ConfigurationManagerAgent(IGlobalOps globalOps, IRegistryUtil registryUtil, CALTADEX.Service.Common.Models.ITWPolicy policy, IEnumerable<CALTADEX.Service.Common.Models.ITWPolicyRepository> twpolicy, IEnumerable<ITWActionRepository> twaction, IConfigMgrHelper configmgrService)
        {
            //ctor constructor starts...
            _globalOps = globalOps;
            _ConfigMgrService = configmgrService;
            _registryUtil = registryUtil;
            _Policy = policy;
            _PolicyRepository = twpolicy;//listing of all policy classes
            _ActionRepository = twaction;//listing of all action classes
            //ctor constructor ends...
        }


        #endregion

        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Returns true when the command was handed off or skipped, false only when an exception
        /// was caught and logged.
        /// </summary>
        public bool ProcessConfigurationManagerActionCommands(int serviceActionTypeID)
        {
            var bResult = false;
            try
            {
                // On a server OS no handler is looked up: an action with empty notes is queued,
                // the refusal is logged and true is returned.
                if (_globalOps.isServerOS())
                {
                    //'no action commands to run for server
                    var objAction = new EvroRiaAction
                    {
                        notes = ""
                    };
                    

                    TLConfigurationManager.AddToActionQueue(objAction);
                    Log.Info("~~~Action Commands cannot be run on Windows Servers.~~~");
                    return true;
                }

                // The lookup may yield null; the null-conditional call on the next line then skips
                // processing and the method still reports true.
                var t_ActionRepository = FetchActionCommandClass(serviceActionTypeID); //'CMActionsRepository var for the action

                t_ActionRepository?.ProcessActionCommand(serviceActionTypeID);

                bResult = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bResult = false;
            }

            return bResult;

        }


        /// <summary>
        /// Returns true for an empty list without touching _CMPolicies. A null list throws at the
        /// Count check, which is caught, logged and returned as false.
        /// </summary>
        public bool ProcessCongfigurationManagerPolicies(List<TWPolicy> cmPolicies)
        {

            var bResult = false;

            try
            {
                // first check if the TW Configuration (Policies) are received or not
                if (cmPolicies.Count == 0)
                {
                    return true;
                }

                //loop through all the configuration policies
                _CMPolicies = cmPolicies; //saving to a local var

                foreach (var policy in _CMPolicies)
                {
                    // The check returns false only when it caught an exception, so a failed check
                    // skips the policy; otherwise it may set IsMutualyExclusive on this ID's
                    // entries, which the next line reads.
                    if (!CheckForPolicyMutualExclusively(policy.TWConfigurationID)) continue;

                    //already processed and mutually exlusive so ignore
                    if (policy.IsPolicyProcessed || policy.IsMutualyExclusive) continue;

                    // The repository returned is a shared instance whose Policy property was just
                    // set to this policy, so ProcessPolicyChange works on the current entry.
                    var tPolicyRepository = FetchPolicyClass(policy); //'TWPolicyRepository var for the policy
                    tPolicyRepository?.ProcessPolicyChange();

                    //'after the policy processed update all the policies from that
                    //'council and mark all of them as IsPolicyProcessed AND true
                    var getPolicies = _CMPolicies.Where(p => p.TWConfigurationID == policy.TWConfigurationID)
                        .ToList(); //'check for other policies
                    // Marks every entry with the same TWConfigurationID, so duplicates run once.
                    // Example: three entries with ID 7 invoke ConfigureMinimumLocalPasswordLength
                    // once; the other two hit the IsPolicyProcessed check and are skipped.
                    getPolicies.ForEach(p => p.IsPolicyProcessed = true); //'loopthrough all and set true

                }

                //'set all the policy processed value back to false(as STATIC)
                _CMPolicies.ForEach(p => p.IsPolicyProcessed = false);
                // IsPolicyProcessed is cleared just before this, so the same objects can be passed
                // in again; IsMutualyExclusive is not cleared here. If an exception leaves the
                // loop early, that clearing is skipped and the flags set so far stay true.
                bResult = true;


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Looks at the whole _CMPolicies list and, when a conflicting ID with State equal to 1 is
        /// present, sets IsMutualyExclusive on every entry of the given ID. Returns true when no
        /// exception occurred, whether or not anything was flagged.
        /// </summary>
        private bool CheckForPolicyMutualExclusively(int twConfigurationID)
        {
            //------------------------------------------
            //depending upon received CM Policies, check each policy for
            //its mutual-exclusively
            //------------------------------------------
            var bResult = false;

            var policies = new List<TWPolicy>();

            try
            {
                //rename an admin political has to be mutual exclusively to other political as it is applicable to administrator account only
                switch (twConfigurationID)
                {
                    // ID 1 (RenameLocalAdminAccount in FetchPolicyClass) conflicts only with ID 4
                    // (DisableLocalAdministratorAccount). Example: IDs 1 and 4, both State 1, flag
                    // ID 1 here, so only ID 4 runs, as ID 4 is not flagged by ID 1 alone.
                    case 1:
                        {
                            policies = _CMPolicies.Where(p => p.TWConfigurationID == 4 && p.State == 1)
                                .ToList(); //'disable administrator account                    
                            // Only the count matters; the filtered list itself is not used
                            // further.
                            if (policies.Count > 0)
                                _CMPolicies.Where(p => p.TWConfigurationID == twConfigurationID).ToList()
                                    .ForEach(c => c.IsMutualyExclusive = true);
                            break;
                        }
                    // ID 2 (SetLocalAdministratorPassword) yields to IDs 3 or 4. Example: IDs 2
                    // and 3, both State 1, flag each other in turn, so neither is processed.
                    case 2:
                        {
                            policies = _CMPolicies.Where(p => p.TWConfigurationID.IsIn(new[] { 3, 4 }) && p.State == 1)
                                .ToList();
                            if (policies.Count > 0)
                                _CMPolicies.Where(p => p.TWConfigurationID == twConfigurationID).ToList()
                                    .ForEach(c => c.IsMutualyExclusive = true);
                            break;
                        }
                    // ID 3 (BriteRenAdministratorPasswordSystem) yields to IDs 2 or 4; this
                    // mirrors the ID 2 case.
                    case 3:
                        {
                            policies = _CMPolicies.Where(p => p.TWConfigurationID.IsIn(new[] { 2, 4 }) && p.State == 1)
                                .ToList();
                            if (policies.Count > 0)
                                _CMPolicies.Where(p => p.TWConfigurationID == twConfigurationID).ToList()
                                    .ForEach(c => c.IsMutualyExclusive = true);
                            break;
                        }
                    // ID 4 yields to any of IDs 1, 2 or 3 with State 1, yet ID 1 yields to ID 4
                    // too. Example: IDs 1 and 4, each State 1, so both are flagged and neither
                    // runs.
                    case 4:
                        {
                            policies = _CMPolicies.Where(p => p.TWConfigurationID.IsIn(new[] { 2, 3, 1 }) && p.State == 1)
                                .ToList();
                            if (policies.Count > 0)
                                _CMPolicies.Where(p => p.TWConfigurationID == twConfigurationID).ToList()
                                    .ForEach(c => c.IsMutualyExclusive = true);
                            break;
                        }
                }

                // Any other ID falls through the switch untouched and still counts as a passed
                // check.
                bResult = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bResult = false;
            }

            return bResult;



        }

        #endregion

        #region DAL FUNCTIONS
        /// <summary>
        /// The result is passed to a null-conditional call in
        /// ProcessConfigurationManagerActionCommands, so null is handled there.
        /// </summary>
        private ITWActionRepository FetchActionCommandClass(int serviceActionTypeID)
        {
            ITWActionRepository tResult = null;

            return tResult;
        }
        /// <summary>
        /// Returns null when no handler matches or an exception occurs; the caller's
        /// null-conditional call then does nothing for that policy.
        /// </summary>
        private ITWPolicyRepository FetchPolicyClass(ITWPolicy policy)
        {
            //'collection of Policies those we need to implement
            ITWPolicyRepository tResult = null;
            try
            {
                // Type ID 1 takes precedence: any policy of that type goes to RegistryPolicies,
                // whatever its TWConfigurationID.
                if (policy.TWConfigurationTypeID == 1)
                {
                    // SingleOrDefault throws when more than one instance of the exact type is
                    // injected; the catch logs it and null is returned. Instances of derived types
                    // do not match because GetType is compared for equality.
                    tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(RegistryPolicies));
                }
                else
                {
                    // IDs missing from this switch, such as 6, 13 or 19, leave the result null, so
                    // those policies are neither processed nor reported as errors.
                    switch (policy.TWConfigurationID)
                    {
                        case 1:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(RenameLocalAdminAccount));
                            break;
                        case 2:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(SetLocalAdministratorPassword));
                            break;
                        case 3:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(BriteRenAdministratorPasswordSystem));
                            break;
                        case 4:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableLocalAdministratorAccount));
                            break;
                        case 5:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableGuestAccount));
                            break;
                        case 7:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ConfigureMinimumLocalPasswordLength));
                            break;
                        case 8:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ConfigureMaximumLocalPasswordAge));
                            break;
                        case 9:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(EnforceLocalPasswordComplexity));
                            break;
                        case 10:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ConfigureWindowsScreenSaver));
                            break;
                        case 11:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(RestrictLocalAdministratorTools));
                            break;
                        case 12:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(EnforceUserAccessControlSettings));
                            break;
                        case 14:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableWindowsInstaller));
                            break;
                        case 15:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableKeylogger));
                            break;
                        case 16:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(SetLogonMessage));
                            break;
                        case 17:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ConfigureSmartScreen));
                            break;
                        case 18:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableUPnP));
                            break;
                        case 21:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableTerminalServerServices));
                            break;
                        case 24:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableWritetoOpticalDevices));
                            break;
                        case 28:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ConfigureCloudStorageAccess));
                            break;
                        case 29:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ScheduleFreeSpaceDelete));
                            break;
                        case 30:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(CommonWebmailAccess));
                            break;
                        case 31:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(SocialMediaAccess));
                            break;
                        case 33:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(GooglePlayAccess));
                            break;
                        case 34:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(AppleAppStoreAccess));
                            break;
                        case 46:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(LogAllLogonEvents));
                            break;
                        case 47:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(EnableUserLogonReporting));
                            break;
                        case 48:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(EnhanceSecurityLogging));
                            break;
                        case 49:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(MonitorEventLogClearing));
                            break;
                        case 52:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(AlertUnencryptedDisk));
                            break;
                        case 57:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(DisableBrowserDeveloperToolsAccess));
                            break;
                        case 58:
                            tResult = _PolicyRepository.SingleOrDefault(t => t.GetType() == typeof(ConfigureMemoryDump));
                            break;
                    }
                }

                // Attaching the policy here means the repository's Policy property changes on
                // every lookup, so ProcessPolicyChange must run before the next policy is fetched.
                if (tResult != null)
                    tResult.Policy = policy;

            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown; whatever tResult held before the exception
                // is still returned.
                Log.Exception(ex);
            }

            return tResult;
        }

        #endregion
    }
}
