/*
 * Turns a driver file-operation notice into a storage action record and decides it against the
 * cached storage policies. OnStorageOperation fills the record with the lowercased path and
 * process, the read or write kind, the bus type, the serial number and the encryption status. It
 * passes the record to ProcessStoragePolicies on a fresh instance, then queues it for logging and
 * reports a block, based on what the evaluation wrote back. ProcessStoragePolicies tests the
 * enabled policies the cache returns for the path in parallel. A policy that passes every filter
 * writes its action id, policy id, log flag and name onto the shared record under a lock.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Each kind has an explicit value starting at 1, so none of them equals the enum's default
        /// of zero.
        /// </summary>
        private enum ExclusionType
        {
            Execute = 1,
            Install = 2,
            Storage = 3,
            Network = 4
        }

        /// <summary>
        /// The fields follow the Win32 SYSTEMTIME layout of eight 16-bit values in this order, so
        /// reordering them changes the memory layout.
        /// </summary>
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        #region "ProcessStoragePolicies"

        /// <summary>
        /// This is an instance field, and OnStorageOperation creates a new EvroRia for each
        /// operation, so it only serializes the parallel policy checks of a single evaluation.
        /// </summary>
        private readonly object _storageActionLock = new object();

        /// <summary>
        /// The values are Win32 process access rights and can be combined as bit flags.
        /// </summary>
        [Flags]
        private enum ProcessAccessFlags : uint
        {
            /// <summary>
            /// This mask contains every other bit listed below.
            /// </summary>
            All = 0x001F0FFF,
            Terminate = 0x00000001,
            CreateThread = 0x00000002,
            VMOperation = 0x00000008,
            VMRead = 0x00000010,
            VMWrite = 0x00000020,
            DupHandle = 0x00000040,
            SetInformation = 0x00000200,
            QueryInformation = 0x00000400,
            Synchronize = 0x00100000,
            ReadControl = 0x00020000
        }

        /// <summary>
        /// Answers the driver's file operation that is not an execute by the storage policies (ProcessStoragePolicies), under the
        /// storage products. A logged action is queued for upload; a denied one outside monitor mode is reported to the user's tray
        /// and blocked. Returns whether it is blocked.
        /// </summary>
        public static bool OnStorageOperation(EvroRiaApi.OnFileOperationData data)
        {
            // With neither storage product present, nothing is built, logged or blocked.
            if (!TLService.HasStorageControl && !TLService.HasStorageAudit)
                return false;

            var ta = new EvroRiaAction();
            ta.datetime = DateTime.UtcNow;
            // Path and process name are lowercased here because the policy checks compare them
            // with lowercased or uppercased entries.
            ta.fullpath = CleanPath(data.FilePath).ToLower();
            ta.processName = CleanPath(data.ProcessName).ToLower();
            ta.username = data.UserName;
            ta.size = data.FileSize;
            // Any one of Write, Delete or SetSecurity makes this a write; for example, a Delete
            // alone counts as Write, and an operation with none of the three counts as Read.
            ta.actionType = (data.Operation & (OperationType.Write | OperationType.Delete | OperationType.SetSecurity)) != 0 ? ActionType.Write.Value : ActionType.Read.Value;
            // The bus type is uppercased to match the trimmed, uppercased device entries that
            // policies are compared with.
            ta.deviceType = data.DiskBusType.ToString().ToUpper();
            ta.serialNumber = data.DeviceSerialNumber;
            // The record is passed in after its path, device and serial fields are set.
            ta.encryptionStatus = (int)DriveHelper.GetDriveEncryptionStatus(ta);
            ta.remotePresence = data.RemotePresence;

            new EvroRia().ProcessStoragePolicies(ta);
            if (ta.logAction)
                ActionHelper.AddToActionQueue(ta);
            // Only a Deny outside monitor mode blocks; a Deny with monitorOnly set is still queued
            // if logAction is set, but this returns false.
            if (ta.actionid != (int)ActionID.Deny || ta.monitorOnly)
                return false;

            // The tray report runs on its own task and is not awaited, so the block answer is
            // returned without waiting for it.
            Task.Factory.StartNew(() => CreateTrayReport(ta));
            return true;
        }

        public void ProcessStoragePolicies(EvroRiaAction action)
        {
            // The lock is held for the whole parallel loop; Parallel.ForEach returns only after
            // every iteration ends, so the record is final when the lock is released.
            lock (_storagePolicyLock)
            {
                // Groups are looked up once and shared by every iteration for the user check.
                var groups = GetGroupsForUsername(action.username);

                // Iterations run concurrently on the same action record, and a return inside the
                // lambda ends only the current policy's check.
                Parallel.ForEach(Cache.StoragePolicies.GetEnabledCache(action.fullpath), policy =>
                {
                    try
                    {
                        if (TLService.HasThreatOps)
                        {
                            // The value is reset to null first, so a policy with no ops entry does
                            // not keep a value from an earlier evaluation; ids are compared as
                            // strings.
                            policy.IsOpsEnabled = null;
                            var opsAction = Cache.OpsActionPolicies.FirstOrDefault(x => x.PolicyId.ToSafeString() == policy.StoragePolicyId);
                            if (opsAction != null) // policy and ops does not have to be in sync
                            {
                                policy.IsOpsEnabled = opsAction.IsEnabled;
                            }
                        }

                        if (!policy.IsCurrentStateEnabled) return;
                        // Once any policy has set an action id above zero, iterations that reach
                        // this check afterward stop; expired policies are skipped as well.
                        if (action.actionid > 0 || policy.ExpirationDate < DateTime.UtcNow) return;

                        var encryptionOptionMatch = false;
                        var policyTypeMatch = false;
                        var remotePresenceMatch = false;
                        var matchedProcesses = true;
                        var matchedPaths = true;
                        var devicesMatch = true;

                        // An encryption-agnostic policy matches any drive; otherwise the policy's
                        // option must equal the status computed for the drive.
                        if (policy.EncryptionOption == (int)CALTADEX.Service.Common.Models.EncryptionOption.EncryptionAgnostic)
                        {
                            encryptionOptionMatch = true;
                        }
                        else if (policy.EncryptionOption == action.encryptionStatus)
                        {
                            encryptionOptionMatch = true;
                        }

                        // There are four accepted pairings: a write policy with a write action; a
                        // write policy with a read action when the policy's action is
                        // AllowAlwaysApproval; a read policy with a write action when it is
                        // BlockPermanently or AllowAlwaysDenial; and a read policy with a read
                        // action.
                        if (policy.PolicyType == ExclusionPolicyTypes.write && ActionType.IsWriteAction(action.actionType))
                        {
                            policyTypeMatch = true;
                        }
                        else if (policy.PolicyType == ExclusionPolicyTypes.write && action.actionType == ActionType.Read.Value && policy.ActionId == ((int)ComputerActionCodes.AllowAlwaysApproval).ToString())
                        {
                            policyTypeMatch = true;
                        }
                        else if (policy.PolicyType == ActionType.Read.Value && ActionType.IsWriteAction(action.actionType) && (policy.ActionId == ((int)ComputerActionCodes.BlockPermanently).ToString() || policy.ActionId == ((int)ComputerActionCodes.AllowAlwaysDenial).ToString()))
                        {
                            policyTypeMatch = true;
                        }
                        else if (policy.PolicyType == ActionType.Read.Value && action.actionType == ActionType.Read.Value)
                        {
                            policyTypeMatch = true;
                        }

                        // This matches when the DisableRemotePresence option is set, when the
                        // policy does not require remote presence, or when both the policy and the
                        // action have it.
                        if (!(!Cache.ComputerSettings.Options.Contains("DisableRemotePresence") && policy.RemotePresence) || (policy.RemotePresence && action.remotePresence))
                        {
                            remotePresenceMatch = true;
                        }

                        if (!string.IsNullOrEmpty(policy.DeviceType))
                        {
                            bool isDevice = false;
                            // Entries are split on Environment.NewLine, so each device type must
                            // be on its own line.
                            foreach (var device in policy.DeviceType.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (device.Trim().ToUpper() == action.deviceType) isDevice = true;
                            }
                            if (!isDevice)
                            {
                                devicesMatch = false;
                                return;
                            }
                        }

                        if (!string.IsNullOrEmpty(policy.Processes))
                        {
                            bool isMatchedProcess = false;
                            // Each process entry is tried against every rule in order, and any hit
                            // counts; for example, "*\chrome.exe" matches "c:\apps\chrome.exe"
                            // through the ends-with rule.
                            foreach (string process in policy.Processes.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // The entry "[]" matches operations that carry no process name.
                                if (string.IsNullOrEmpty(action.processName) && process.Trim() == "[]")
                                {
                                    isMatchedProcess = true;
                                }
                                else if (process.Trim().ToLower() == action.processName)
                                {
                                    isMatchedProcess = true;
                                }
                                else if (process.Trim().StartsWith("*") && action.processName != null && action.processName.EndsWith(process.Trim().Trim(new[] { '*' })))
                                {
                                    isMatchedProcess = true; //Process ends with
                                }
                                else if (process.Trim().EndsWith("*") && action.processName != null && action.processName.StartsWith(process.Trim().Trim(new[] { '*' })))
                                {
                                    isMatchedProcess = true; //Process begins with
                                }
                                else if (process.Contains("*") && action.processName != null && Regex.IsMatch(action.processName, WildCardToRegular(process), RegexOptions.IgnoreCase))
                                {
                                    isMatchedProcess = true; //Process contains
                                }
                                else if (action.processName != null && action.processName.EndsWith(@"\" + process.Trim()))
                                {
                                    isMatchedProcess = true; //Backwards compatibility - matching by process name only.
                                }
                                else if (process.StartsWith("regex:"))
                                {
                                    try
                                    {
                                        Regex r = new Regex(process.Substring(6), RegexOptions.IgnoreCase);
                                        if (r.IsMatch(action.fullpath))
                                        {
                                            isMatchedProcess = true; //Path matches this regex formula
                                        }
                                    }
                                    catch
                                    { }
                                }
                            }
                            if (!isMatchedProcess)
                            {
                                matchedProcesses = false;
                                return;
                            }
                        }

                        if (!string.IsNullOrEmpty(policy.Paths))
                        {
                            bool isMatchedPath = false;
                            foreach (string path in policy.Paths.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                bool include = true;
                                var strPath = path.Trim();

                                // A leading "!" marks an exclude entry, and the rest of the line
                                // is the pattern.
                                if (path.StartsWith("!"))
                                {
                                    include = false;
                                    strPath = path.Substring(1);
                                }

                                if (include)
                                {
                                    if (strPath.StartsWith("regex:"))
                                    {
                                        try
                                        {
                                            Regex r = new Regex(strPath.Substring(6), RegexOptions.IgnoreCase);
                                            if (r.IsMatch(action.fullpath))
                                            {
                                                isMatchedPath = true;
                                            }
                                        }
                                        catch
                                        { }
                                    }
                                    else
                                    {
                                        // Stars become ".*" and all else is escaped and anchored,
                                        // so "c:\temp\*" gives "^c:\\temp\\.*$" and matches
                                        // "c:\temp\a.txt"; there is no IgnoreCase here, and the
                                        // path is lowercased.
                                        if (Regex.IsMatch(action.fullpath, ("^" + Regex.Escape(strPath.Replace("*", "%")) + "$").Replace("%", ".*")))
                                            isMatchedPath = true;
                                        else if (strPath.StartsWith("*"))
                                        {
                                            //A directory will be represented with a trailing slash, check if that matches the pattern
                                            if (action.fullpath.EndsWith(@"\") && policy.ActionId.Equals(((int)ComputerActionCodes.AllowAlwaysApproval).ToString()))
                                                isMatchedPath = true;
                                        }
                                    }
                                }
                                else //exclude
                                {
                                    var equalExclude = false;
                                    var startsExclude = false;
                                    var endsExclude = false;

                                    // An exclude side without a star needs no further test, so its
                                    // flag starts true.
                                    if (!strPath.StartsWith("*"))
                                    {
                                        startsExclude = true;
                                    }

                                    if (!strPath.EndsWith("*"))
                                    {
                                        endsExclude = true;
                                    }

                                    // For a directory path, any exclude entry resets isMatchedPath
                                    // to false, which clears a match from an earlier include entry
                                    // in the list.
                                    if (action.fullpath.EndsWith(@"\"))
                                    {
                                        // When writing to a dir, we want the exclusion to be added always,
                                        // action.fullpath is written from known path, we just want the least permissions.
                                        isMatchedPath = false;
                                    }
                                    else
                                    {
                                        // An exclude entry matches files outside it: for
                                        // "!c:\temp\*", "d:\a.txt" fails the starts-with test, so
                                        // all three flags become true and the path matches, while
                                        // "c:\temp\a.txt" leaves isMatchedPath unchanged.
                                        if (strPath != action.fullpath)
                                        {
                                            equalExclude = true;
                                        }

                                        if (strPath.StartsWith("*") && !action.fullpath.EndsWith(strPath.Trim(new[] { '*' })))
                                        {
                                            startsExclude = true;
                                        }

                                        if (strPath.EndsWith("*") && !action.fullpath.StartsWith(strPath.Trim(new[] { '*' })))
                                        {
                                            endsExclude = true;
                                        }
                                    }

                                    if (equalExclude && startsExclude && endsExclude)
                                    {
                                        isMatchedPath = true;
                                    }
                                }
                            }
                            if (!isMatchedPath)
                            {
                                matchedPaths = false;
                                return;
                            }
                        }

                        // The serial number and user checks run last, after the cheaper string
                        // filters have passed.
                        if (!IsDeviceSerialNumberMatch(action, policy)) return;

                        if (!IsUserMatch(action.username, groups, policy.Users)) return;

                        // Every filter that fails returns early, so reaching this point needs only
                        // the remote presence, policy type and encryption results.
                        if (remotePresenceMatch && policyTypeMatch && devicesMatch && matchedPaths && matchedProcesses && encryptionOptionMatch)
                        {
                            // The lock keeps the four fields written together from one policy
                            // while other iterations may also be writing.
                            lock (_storageActionLock)
                            {
                                // ActionId is stored as a string; a non-numeric value throws here
                                // and is logged by the catch below without stopping other
                                // policies.
                                action.actionid = Convert.ToInt32(policy.ActionId);
                                action.policyid = policy.StoragePolicyId;
                                action.logAction = policy.LogAction;
                                action.policyName = policy.PolicyName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged with the policy's id, serial number and log flag,
                        // and only that policy's check is abandoned.
                        Log.Exception($"{ex.Message}; StoragePolicyId: {policy.StoragePolicyId}; SerialNumber: {policy.SerialNumber}; LogAction: {policy.LogAction}", ex);
                    }
                });
            }
        }
        #endregion
    }
}
