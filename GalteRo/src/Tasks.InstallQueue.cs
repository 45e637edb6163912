using System;
using System.Management;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {
        public static void ProcessInstallQueue()
        {
            ServiceConsole.WriteLine("Starting Process InstallQueue");

            while (Cache.IsRunning)
            {
                Thread.Sleep(TimeSpan.FromSeconds(Cache.ComputerSettings.PolicyRefreshIntervalSeconds));
                if (!Cache.IsRunning) return;
                var itemCount = Cache.InstallQueue.Count;
                for (int x = 0; x < itemCount; x++)
                {
                    if (Cache.InstallQueue.TryDequeue(out var item))
                    {

                        OnFileHandlerEvent(item);
                        Thread.Sleep(1);
                    }
                }

            }
        }

        private static void OnFileHandlerEvent(OnChangeItem item)
        {
            try
            {
                if (item.FullPath.StartsWith(SysInfo.WindowsPath + @"\softwaredistribution\") || item.FullPath.Contains("$recycle.bin") ||
                    (item.FullPath.Contains("__psscriptpolicytest_") && item.FullPath.EndsWith(".ps1")))
                {
                    return;
                }

                var ta = new EvroRiaAction();
                ta.datetime = DateTime.UtcNow;
                ta.fullpath = item.FullPath;
                ta.processName = item.ProcessPath;
                ta.username = item.Username;
                ta.hash = EvroRia.GenerateUniqueSignature(item.Hash, ta.fullpath, ta.processName).ToUpper();
                ta.sha256 = item.Sha256;
                ta.sha1 = item.Sha1;
                ta.md5 = item.Md5;
                ta.certs = item.TLCerts;

                EvroRia.CoreFileValidation(ta);

                if (ta.certs.Contains(EvroRia.CoreCertificate))
                {
                    ServiceConsole.WriteLine("core file being skipped on install:" + ta.fullpath);
                    return;
                }

                if (ta.fullpath.Length > 3 && ta.fullpath.Substring(3).Contains(":"))
                {
                    return;
                }
                ta.actionType = ActionType.Install.Value;

                FileInstallDb.GetFileInstalledFiles(ta, ta.processName);

                var isDuplicate = false;
                EvroRia.GetFileInformation(ta, out isDuplicate);

                ta = EvroRia.IsPermitAccess(ta, false);

                if (ta.fullpath.EndsWith(".exe") && ta.killRunningProcess)
                {
                    var isListed = false;
                    foreach (var process in EvroRia.RunningProcesses)
                    {
                        if (process.FullPath == ta.fullpath)
                        {
                            isListed = true;
                            break;
                        }

                    }
                    if (!isListed)
                    {
                        var item2 = new EvroRia.RunningProcess();
                        item2.FullPath = ta.fullpath;
                        item2.Process = ta.processName;
                        item2.Certs = ta.certs;
                        item2.Hash = ta.hash;
                        EvroRia.RunningProcesses.TryAdd(item2);
                    }
                }

                ta.actionid = (int)ActionID.Unknown;
					
				ActionHelper.AddToActionQueue(ta);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        public static void UpdateValidatedCerts()
        {
            ServiceConsole.WriteLine("Starting Update Validated Certs");

            while (Cache.IsRunning)
            {
                var latestValidatedCertId = EvroRia.GetLatestValidatedCertId();

                EvroRia.DownloadValidatedCerts(latestValidatedCertId);

                Thread.Sleep(TimeSpan.FromMinutes(30));
            }
        }


    }
}
