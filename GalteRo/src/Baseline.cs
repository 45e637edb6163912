/*
 * Builds the machine's baseline by letting a background thread walk local drives and queue a
 * baseline action for each matching executable or extension manifest. A completion action follows
 * the last file. The static ProcessingBaseline flag keeps runs from overlapping: the entry points
 * set it before any waiting, and Process clears it in its finally block. Exclusions are fetched
 * once per run, before the thread starts, and consulted for every file. FullFileScan streams files
 * lazily, so scanning and queueing interleave instead of building a full list first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.Service.Logger;
using System.IO;
using CALTADEX.Service.Common.Models;
using System.Management;
using CALTADEX.Service.Utilities;
using System.Text.RegularExpressions;

namespace GalteRo
{
    public class Baseline
    {
        /// <summary>
        /// Replaced wholesale by each WaitForBaselineExclusionsUpdate call and read by
        /// IsInBaselineExclusions on the scan thread.
        /// </summary>
        private static List<string> _baselineExclusions = new List<string>();
        /// <summary>
        /// True from the moment an entry point accepts a run until Process finishes; while it is
        /// true, CanRunBaseline refuses new runs.
        /// </summary>
        public static bool ProcessingBaseline = false;
        public static DateTime LastBaseline = DateTime.MinValue;

        /// <summary>
        /// Runs only when the UploadBaseFile setting is on. The three waits then run on the
        /// caller's thread in order (service check-in, application policy, exclusions), so the scan
        /// starts only after all three return. The UseLegacyBaseline registry value chooses between
        /// Process and Tasks.ProcessBaseline.
        /// </summary>
        public static void UploadBaseline()
        {
            if (CALTADEX.Service.Common.Cache.ComputerSettings.UploadBaseFile && CanRunBaseline)
            {
                ProcessingBaseline = true;

                CALTADEX.Service.Utilities.CheckIn.WaitForServiceCheckin();

                EvroRia.WaitForApplicationPolicyUpdate();

                WaitForBaselineExclusionsUpdate();

                if (CALTADEX.Service.Utilities.Reg.UseLegacyBaseline == 0)
                {
                    var baselineThread = new System.Threading.Thread(Process);

                    baselineThread.Start();
                }
                else
                {
                    var baselineThread = new System.Threading.Thread(Tasks.ProcessBaseline);

                    baselineThread.Start();
                }
            }
        }

        /// <summary>
        /// Same sequence as UploadBaseline, gated by the BaselineOnStartup registry value instead
        /// of the cached setting.
        /// </summary>
        public static void ProcessBaselineOnStartup()
        {
            if (CALTADEX.Service.Utilities.Reg.BaselineOnStartup == 1 && CanRunBaseline)
            {
                ProcessingBaseline = true;

                CALTADEX.Service.Utilities.CheckIn.WaitForServiceCheckin();

                EvroRia.WaitForApplicationPolicyUpdate();

                WaitForBaselineExclusionsUpdate();

                if (CALTADEX.Service.Utilities.Reg.UseLegacyBaseline == 0)
                {
                    var baselineThread = new System.Threading.Thread(Process);

                    baselineThread.Start();
                }
                else
                {
                    var baselineThread = new System.Threading.Thread(Tasks.ProcessBaseline);

                    baselineThread.Start();
                }
            }

        }

        /// <summary>
        /// True only when at least one of the four feature flags is on, no run is in progress, and
        /// the databases are loaded. At least 5 minutes must also have passed since
        /// LastBaseline.
        /// </summary>
        private static bool CanRunBaseline
        {
            get
            {
                return (CALTADEX.Service.Common.TLService.HasApplicationAudit ||
                    CALTADEX.Service.Common.TLService.HasElevation ||
                    CALTADEX.Service.Common.TLService.HasDefaultDeny ||
                    CALTADEX.Service.Common.TLService.HasRingFencing) &&
                    !ProcessingBaseline &&
                    CALTADEX.Service.Common.ExtensionMethods.Difference(DateTime.UtcNow, LastBaseline).TotalMinutes >= 5 &&
                    CALTADEX.Service.Common.Cache.DatabasesLoaded;
            }
        }

        /// <summary>
        /// Matches the full path against every exclusion pattern, ignoring case, through
        /// FileService.IsPathMatch; an empty list returns false straight away.
        /// </summary>
        public static bool IsInBaselineExclusions(string fullPath)
        {
            if (_baselineExclusions.Count == 0) return false;

            return _baselineExclusions.Any(be => FileService.IsPathMatch(fullPath, be, RegexOptions.IgnoreCase));
        }

        private static void WaitForBaselineExclusionsUpdate()
        {
            // A blocking REST call whose result becomes the exclusion list for the rest of the
            // run.
            var exclusions = CALTADEX.Service.Utilities.Helpers.Rest.Get<List<string>>(CALTADEX.Service.Common.TargetApi.Api, "BaselineExclusion", null, 10000, new List<string>(), false, false, false);

            _baselineExclusions = exclusions;
        }

        /// <summary>
        /// Runs on the thread started by an entry point. Any exception that escapes the scan is
        /// logged, and the finally block always clears ProcessingBaseline so later runs can start.
        /// </summary>
        private static void Process()
        {
            try
            {

                // Polls every 10 seconds until the policies validate and the Windows core data is
                // loaded; the first check comes only after the first sleep.
                while (true)
                {
                    System.Threading.Thread.Sleep(10000);

                    if (!EvroRia.ValidateAppPolicies()) continue;

                    if (!CALTADEX.Service.Common.Cache.WindowsCoreLoaded)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                Log.Info("Baseline started");

                var drives = GetLocalDrives();

                foreach (string drive in drives)
                {
                    // Empty names are skipped; otherwise a name such as "c:" becomes the root
                    // "c:\".
                    if (string.IsNullOrEmpty(drive)) continue;

                    var root = new DirectoryInfo(drive + "\\");

                    foreach (FileInfo file in FullFileScan(root))
                    {
                        // Per-file failures stay contained: access and path-length errors are
                        // dropped silently, other errors are logged, and the scan moves on.
                        try
                        {
                            BaselineFile(file);

                            // The 15 ms pause throttles the scan; over 100,000 matching files it
                            // adds about 25 minutes.
                            System.Threading.Thread.Sleep(15);
                        }
                        catch (UnauthorizedAccessException) { }
                        catch (PathTooLongException) { }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                }

                // GetLocalDrives lowercases the names, so this looks for a name starting with "c".
                // If none does, for example when the WMI query failed and the list is empty, c:\
                // is scanned anyway.
                if (!drives.Any(x => x.StartsWith("c")))
                {
                    var root = new DirectoryInfo("c:\\");

                    foreach (FileInfo file in FullFileScan(root))
                    {
                        try
                        {
                            BaselineFile(file);

                            System.Threading.Thread.Sleep(15);
                        }
                        catch (UnauthorizedAccessException) { }
                        catch (PathTooLongException) { }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                        }
                    }
                }

                // The completion marker is an ordinary action with fixed text fields and an empty
                // certificate list, queued after every file action of this run.
                var completeNotification = new CALTADEX.Service.Common.Models.EvroRiaAction();

                completeNotification.datetime = DateTime.UtcNow;
                completeNotification.fullpath = "Basefile Complete";
                completeNotification.processName = "Basefile Complete";
                completeNotification.username = "EvroRia";
                completeNotification.hash = "COMPLETE";
                completeNotification.certs = new List<EvroRiaCert>();

                CALTADEX.Service.Utilities.ActionHelper.AddToActionQueue(completeNotification);

                Log.Info("Baseline complete");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                ProcessingBaseline = false;
            }

        }

        /// <summary>
        /// Excluded paths, and files for which CreateInstance returns null, are dropped. The action
        /// is typed Execute for the IsPermitAccess call so the check treats it as an execution. It
        /// is then retyped Baseline with actionid 1 before it is queued.
        /// </summary>
        private static void BaselineFile(FileInfo fileInfo)
        {
            if (IsInBaselineExclusions(fileInfo.FullName)) return;

            var action = EvroRiaActionHelper.CreateInstance(fileInfo);

            if (action == null) return;

            action.actionType = CALTADEX.Service.Common.ActionType.Execute.Value;

            EvroRia.IsPermitAccess(action, true);

            action.actionType = CALTADEX.Service.Common.ActionType.Baseline.Value;

            action.actionid = 1;

            CALTADEX.Service.Utilities.ActionHelper.AddToActionQueue(action);

        }

        /// <summary>
        /// A depth-first walk that uses an explicit stack instead of recursion, so deep trees
        /// cannot overflow the call stack. As an iterator it yields a directory's matching files
        /// before moving on to further directories.
        /// </summary>
        private static IEnumerable<FileInfo> FullFileScan(DirectoryInfo root)
        {
            var pending = new Stack<DirectoryInfo>();

            pending.Push(root);

            while (pending.Count != 0)
            {
                var directoryInfo = pending.Pop();

                IEnumerable<FileInfo> next = null;
                DirectoryInfo[] nextDir = null;

                try
                {
                    // Filters on the lowercased full path. Empty files, paths over 260 characters,
                    // paths under recycle-bin, $windows.~bt or old Windows folders, and paging,
                    // swap or hibernation files are dropped before the type test.
                    next = directoryInfo.EnumerateFiles("*").Where(file =>
                                file.Length > 0 &&
                                file.FullName.Length <= 260 &&
                                !file.FullName.ToLower().Contains("$recycle") &&
                                !file.FullName.ToLower().StartsWith("c:\\windows.old\\") &&
                                !file.FullName.ToLower().StartsWith(SysInfo.WindowsPath + ".old\\") &&
                                !file.FullName.ToLower().Contains("$windows.~bt") &&
                                !file.FullName.ToLower().Contains("pagefile.sys") &&
                                !file.FullName.ToLower().Contains("hiberfil.sys") &&
                                !file.FullName.ToLower().Contains("swapfile.sys"));
                }
                catch (UnauthorizedAccessException) { }
                catch (PathTooLongException) { }
                catch (Exception ex)
                {
                    CALTADEX.Service.Logger.Log.Exception(ex);
                }

                if (next != null)
                {
                    foreach (FileInfo file in next)
                    {
                        string filePath = file.FullName.ToLower().Trim();

                        // A file is kept when EvroRia.IsExecutable accepts its path, or when it
                        // is a manifest.json anywhere below an extensions folder, such as
                        // "...\extensions\abc\1.0\manifest.json".
                        if (EvroRia.IsExecutable(filePath) ||
                            (filePath.EndsWith("manifest.json") &&
                            filePath.Contains("\\extensions\\")))
                        {
                            yield return file;
                        }
                    }
                }

                try
                {
                    // Drops directories over 248 characters, the listed system, log, recovery and
                    // ProgramData folders, and names ending in mui; windowsfilter folders are
                    // dropped only under SysInfo.UsersPath. The rest are sorted descending so the
                    // stack pops them ascending: children a, b, c are pushed c, b, a, so a is
                    // visited first.
                    nextDir = directoryInfo.GetDirectories().Where(dir =>
                                dir.FullName.Length <= 248 &&
                                !dir.FullName.ToLower().StartsWith(SysInfo.WindowsPath + "\\system32\\logfiles") &&
                                !dir.FullName.ToLower().StartsWith("c:\\windows.old") &&
                                !dir.FullName.ToLower().StartsWith(SysInfo.WindowsPath + ".old") &&
                                !dir.FullName.ToLower().StartsWith(SysInfo.WindowsPath + "\\winsxs") &&
                                !dir.FullName.ToLower().StartsWith("c:\\system recovery\\repair") &&
                                !dir.FullName.ToLower().StartsWith(SysInfo.ProgramData + "\\docker") &&

                                (!dir.FullName.ToLower().StartsWith(SysInfo.UsersPath) || !dir.FullName.ToLower().Contains("docker\\windowsfilter")) &&

                                !dir.FullName.ToLower().Contains("$windows.~bt") &&
                                !dir.FullName.ToLower().EndsWith("mui"))
                                .OrderByDescending(x => x.Name)
                                .ToArray();

                    foreach (var subdir in nextDir)
                    {
                        pending.Push(subdir);
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (PathTooLongException) { }
                catch (Exception ex)
                {
                    CALTADEX.Service.Logger.Log.Exception(ex);
                }

                next = null;
                nextDir = null;
            }
        }

        /// <summary>
        /// Walks WMI from each physical disk to its partitions and then to their logical disks. It
        /// keeps lowercased names of NTFS or FAT-family volumes whose disk interface is not USB. A
        /// failure on one logical disk is logged and skipped, while a failure anywhere else ends
        /// the walk and returns the names gathered so far.
        /// </summary>
        private static List<string> GetLocalDrives()
        {
            var drives = new List<string>();

            try
            {
                var diskQuery = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

                foreach (ManagementObject disk in diskQuery.Get())
                {
                    var interfaceType = Convert.ToString(disk["InterfaceType"]);

                    foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            try
                            {
                                var fileSystem = logicalDisk["FileSystem"].ToString();

                                if ((fileSystem.ToLower() == "ntfs"|| fileSystem.ToLower().StartsWith("fat")) && interfaceType.ToLower() != "usb")
                                    drives.Add(logicalDisk["Name"].ToString().ToLower());
                            }
                            catch (Exception ex)
                            {
                                CALTADEX.Service.Logger.Log.Exception(ex);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                CALTADEX.Service.Logger.Log.Exception(ex);
            }

            return drives;
        }
    }
}
