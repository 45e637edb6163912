/*
 * Does housekeeping for the service's install folder and handles on-demand file removal.
 * StartFileMaintenance runs startup cleanup once: obsolete files, wildcard temp files, and moving
 * a legacy log.txt into the logs folder. It then loops every five minutes while the cache says the
 * service is running, cleaning logs at most daily and the file-install database at most weekly.
 * DeleteRequestedFiles is a separate loop that drains the shared queue of paths. It checks each
 * executable with EvroRia, and for any result other than Permit it zips, uploads and deletes the
 * file, then queues the updated action record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    class FileMaintenance
    {
        /// <summary>
        /// These are fixed paths under the assembly folder, removed at startup; entries that do not
        /// exist are simply skipped.
        /// </summary>
        private static List<string> _filesNoLongerInUse = new List<string>()
        {
            SysInfo.AssemblyPath + @"\md5cache.json",
            SysInfo.AssemblyPath + @"\md5cacheV2.json",
            SysInfo.AssemblyPath + @"\fileinformationcache.json",
            SysInfo.AssemblyPath + @"\fileinformationcacheV2.json",
            SysInfo.AssemblyPath + @"\applicationHash.json",
            SysInfo.AssemblyPath + @"\applicationHashv2.json",
            SysInfo.AssemblyPath + @"\applicationHashv3.json",
            SysInfo.AssemblyPath + @"\AppFiles.json",
            SysInfo.AssemblyPath + @"\AppHash.json",
            SysInfo.AssemblyPath + @"\corefilelist.txt",
            SysInfo.AssemblyPath + @"\applications.json",
            SysInfo.AssemblyPath + @"\v5policydownloaded.txt",
            SysInfo.AssemblyPath + @"\authorizationhosts.txt",
            SysInfo.AssemblyPath + @"\certcache.json",
            SysInfo.AssemblyPath + @"\fileinfo.db",
            SysInfo.AssemblyPath + @"\fileinfoV2.db",
            SysInfo.AssemblyPath + @"\fileinfoV3.db",
            SysInfo.AssemblyPath + @"\ringfencedPaths.json",
            SysInfo.AssemblyPath + @"\threatopspolicies.txt",
            SysInfo.AssemblyPath + @"\EvroRiaOps.db"
        };

        public static void DeleteFilesNoLongerInUse()
        {
            // Each path has its own try block, so a locked or protected file is logged and the
            // remaining paths are still attempted.
            foreach (var filePath in _filesNoLongerInUse)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        public static void RemoveTempFiles()
        {
            // The drivers folder gets only the two .tmp patterns; the assembly folder also gets
            // the ops, .bak and .old* patterns.
            FileService.DeleteFiles(SysInfo.WindowsPath + @"\system32\drivers\", "tltmpold*.tmp");
            FileService.DeleteFiles(SysInfo.WindowsPath + @"\system32\drivers\", "evroriatmp*.tmp");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "tltmpold*.tmp");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "ops*.tmp");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "evroriatmp*.tmp");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "evroriatmp*.bak");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "*.oldapps");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "*.oldazad");
            FileService.DeleteFiles(SysInfo.AssemblyPath, "*.oldcore");
        }

        private static void MoveLegacyErrorLog()
        {
            try
            {
                if (System.IO.File.Exists(SysInfo.AssemblyPath + @"\log.txt"))
                {
                    if (!System.IO.Directory.Exists(SysInfo.AssemblyPath + @"\logs"))
                    {
                        System.IO.Directory.CreateDirectory(SysInfo.AssemblyPath + @"\logs");
                    }

                    // Starts from yesterday's date and steps back one day until no
                    // logs\log_yyyyMMdd.txt exists. If yesterday's and the day before's files both
                    // exist, the name for three days ago is used, so an existing dated log is
                    // never overwritten.
                    DateTime date = DateTime.Now.AddDays(-1);
                    string logFile = String.Format(@"{0}\logs\log_{1:yyyyMMdd}.txt", SysInfo.AssemblyPath, date);
                    while (System.IO.File.Exists(logFile))
                    {
                        date = date.AddDays(-1);
                        logFile = String.Format(@"{0}\logs\log_{1:yyyyMMdd}.txt", SysInfo.AssemblyPath, date);
                    }

                    // Any failure, such as log.txt being in use, is logged and leaves log.txt
                    // where it is.
                    System.IO.File.Move(SysInfo.AssemblyPath + @"\log.txt", logFile);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void StartFileMaintenance()
        {
            // Null means the task has not run yet in this call, so both cleanups are eligible on
            // the first pass.
            DateTime? lastLogClean = null;
            DateTime? lastFileInstallClean = null;

            ServiceConsole.WriteLine("Remove old files");
            DeleteFilesNoLongerInUse();

            ServiceConsole.WriteLine("Remove temp files");
            RemoveTempFiles();

            MoveLegacyErrorLog();

            while (Cache.IsRunning)
            {
                try
                {
                    // Log cleanup is only considered when Difference between now and the expected
                    // next check-in is under six minutes. For example, with a 300 second interval
                    // and a check-in at t, the expected time is t+5 min, and at t+8 min the gap is
                    // 3.
                    if (DateTime.UtcNow.Difference(Cache.LastServiceCheckinDate.AddSeconds(Cache.ComputerSettings.PolicyRefreshIntervalSeconds)).TotalMinutes < 6)
                    {
                        // Within that window, cleanup runs at most once per 24 hours and removes
                        // logs older than 30 days, judged by creation date.
                        if (lastLogClean == null || lastLogClean < DateTime.UtcNow.AddHours(-24))
                        {
                            lastLogClean = DateTime.UtcNow;
                            Log.CleanupLogs(TimeSpan.FromDays(30), CALTADEX.Service.Logger.Cleanup.DeleteBy.CreationDate);
                        }
                    }

                    // Fileinstall.db
                    if (!Cache.ComputerSettings.UploadBaseFile && !Baseline.ProcessingBaseline && Reg.BaselineOnStartup != 1) //As long as we are not doing a baseline or uploading the base file.
                    {
                        // Runs at most every seven days, and is skipped while a baseline is
                        // processing, pending on startup, or the base file is being uploaded.
                        if (lastFileInstallClean == null || lastFileInstallClean < DateTime.UtcNow.AddDays(-7))
                        {
                            if (lastFileInstallClean == null)
                            {
                                // The first cleanup waits an extra five minutes, which also blocks
                                // this loop and its log cleanup.
                                Thread.Sleep(TimeSpan.FromMinutes(5));
                            }

                            lastFileInstallClean = DateTime.UtcNow;
                            FileInstallDb.CleanDatabase();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                // The sleep sits outside the try, so a pass that throws still waits five minutes
                // before retrying.
                Thread.Sleep(TimeSpan.FromMinutes(5));
            }
        }

        public static void DeleteRequestedFiles()
        {
            while (Cache.IsRunning)
            {
                string path;
                // Empties the queue completely before the ten second sleep; paths enqueued during
                // draining are handled in the same pass.
                while (Cache.FilesRequestedToDelete.TryDequeue(out path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    // Paths that no longer exist or are not reported executable are dropped
                    // without logging.
                    if (fileInfo.Exists && EvroRia.IsExecutable(path, ""))
                    {
                        var ta = EvroRiaActionHelper.CreateInstance(fileInfo);
                        if (ta != null)
                        {
                            // The returned action replaces ta. Anything but Permit goes down the
                            // delete path.
                            ta = EvroRia.IsPermitAccess(ta, true);

                            // Process the file and delete if not permitted
                            if (ta.actionid != (int)ActionID.Permit)
                            {
                                // CompressUploadAndDelete rewrites ta's notes, type and id, and
                                // the action is queued whether deletion succeeded or failed.
                                CompressUploadAndDelete(fileInfo, ta);

                                // Still notify about the file write
                                ActionHelper.AddToActionQueue(ta);
                            }
                        }
                    }
                }

                Thread.Sleep(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// On success it sets actionType to Delete and actionid to 3, then returns early. Every
        /// failure sets msg, so the tail marks the action None/Unknown with a "Check logs." note.
        /// </summary>
        private static void CompressUploadAndDelete(FileInfo fileInfo, CALTADEX.Service.Common.Models.EvroRiaAction ta)
        {
            string msg = null;
            var filePath = fileInfo.FullName;

            try
            {
                // The zip sits next to the file with a "TL-" prefix, so C:\x\a.exe becomes
                // C:\x\TL-a.exe.zip.
                string logFileName = Path.Combine(fileInfo.DirectoryName, "TL-" + fileInfo.Name + ".zip");
                if (FileService.CompressFile(fileInfo.FullName, logFileName))
                {
                    // A null or empty hash counts as a failed upload. The zip is removed and the
                    // original file is kept.
                    string sha256 = UploadService.UploadFile(logFileName);
                    if (string.IsNullOrEmpty(sha256))
                    {
                        msg = "FILE DELETE: File '" + logFileName + "' was not uploaded.";
                        Log.ErrorNoCache(msg + " Requested file to delete is: '" + filePath + "'");
                        File.Delete(logFileName);
                    }
                    else
                    {
                        string notes = "FILE DELETE: File '" + filePath + "' backed up; SHA256: " + sha256;
                        ta.notes += notes;
                        Log.InfoNoCache(notes);
                        File.Delete(logFileName);

                        try
                        {
                            // The original is deleted only after a successful upload, and the zip
                            // has already been removed by this point.
                            File.Delete(filePath);
                            string deleteMsg = "FILE DELETE: File '" + filePath + "' was deleted.";
                            Log.InfoNoCache(deleteMsg);
                            ta.notes += Environment.NewLine + deleteMsg;
                            ta.actionType = CALTADEX.Service.Common.ActionType.Delete;
                            ta.actionid = 3;
                            return;
                        }
                        catch (Exception ex)
                        {
                            msg = "FILE DELETE: File '" + filePath + "' delete error.";
                            Log.Exception(msg, ex);
                        }
                    }
                }
                else
                {
                    msg = "FILE DELETE: File '" + filePath + "' cannot be compressed to path '" + logFileName + "'.";
                    Log.ErrorNoCache(msg);
                }
            }
            catch (Exception ex)
            {
                msg = "FILE DELETE: File '" + filePath + "' backup error.";
                Log.Exception(msg, ex);
            }

            // msg is non-empty only on failure paths, because the success path returns before
            // reaching here.
            if (!string.IsNullOrEmpty(msg))
            {
                ta.notes += msg + " Check logs.";
                ta.actionType = CALTADEX.Service.Common.ActionType.None;
                ta.actionid = (int)ActionID.Unknown;
            }
        }
    }
}
