using System;
using System.ServiceProcess;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace GalteRo
{
    public partial class EvroRia
    {

        public static void PreDriverBindingStartup()
        {
            
            SysInfo.SetLuaStateOnLoad(Reg.IsSystemLimitedUserAction());
            SetDriverRegistryValues();

            //we're going to assume SRS worked.
            Reg.SRS = true;

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            
            ApiHelper.VerifyProxyUseForAPICalls();
            
            RegisterComputer();
        }

        private static void SetDriverRegistryValues()
        {
            if (Reg.Altitude != "389508")
                Reg.Altitude = "389508";

            if (Reg.NetworkAllowCacheMaxSize <= 10000)
                Reg.NetworkAllowCacheMaxSize = 500000;

            if (Reg.NetworkAllowCacheRefreshPeriod < 600)
                Reg.NetworkAllowCacheRefreshPeriod = 600;

            if (Reg.NetworkIncomingDenyCacheMaxSize <= 10000)
                Reg.NetworkIncomingDenyCacheMaxSize = 500000;

            if (Reg.NetworkIncomingDenyCacheLongRefreshPeriod < 600)
                Reg.NetworkIncomingDenyCacheLongRefreshPeriod = 600;

            if (Reg.NetworkIncomingDenyCacheShortRefreshPeriod < 2)
                Reg.NetworkIncomingDenyCacheShortRefreshPeriod = 2;

            if (Reg.NetworkIncomingDenyCacheStepPeriod < 180)
                Reg.NetworkIncomingDenyCacheStepPeriod = 180;

            if (Reg.NetworkIncomingUnknownCacheMaxSize <= 10000)
                Reg.NetworkIncomingUnknownCacheMaxSize = 500000;

            if (Reg.NetworkIncomingUnknownCacheRefreshPeriod < 600)
                Reg.NetworkIncomingUnknownCacheRefreshPeriod = 600;

            if (Reg.GeneralRequestTimeout <= 0)
                Reg.GeneralRequestTimeout = 30000;

            if (Reg.SystemRequestTimeout < 3000)
                Reg.SystemRequestTimeout = 3000;
        }

        public static void BindToDriver()
        {
            var bound = false;
            while (!bound)
            {
                ServiceConsole.WriteLine("Binding to driver");
                try
                {
                    evroRia.Open();
                    bound = true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    System.Threading.Thread.Sleep(1000);
                    ////defender may be doing a scan, so keep trying
                }
            }
        }

        public static void ProcessServiceActions()
        {
            if (Reg.RebuildCoreDatabase == 1)
            {
                Tasks.RepairCoreDatabase();
            }

            if (Reg.ResetAppsDatabase == 1)
            {
                RemoveAppsDatabase();
            }

            if (Reg.ResetAzureADDatabase == 1)
            {
                RemoveAzureADDatabase();
            }

            if(Reg.ResetOpsDatabase == 1)
            {
                OpsDB.RemoveOpsDatabase();
            }

            if (Reg.PendingMemoryDumpUpload == 1)
            {
                Task.Factory.StartNew(() => UploadService.MemoryDump.Upload());
            }
        }

        public static void StartupPostBindRoutine()
        {
            try
            {
                RunStartupStep(() => KillEvroRiaTray(true));

                ServiceConsole.WriteLine("Reading SHA256 Mapping from Disk");
                RunStartupStep(() => ReadSha256MappingFromDisk());

                ServiceConsole.WriteLine("Reading AD Group Members from Disk");
                RunStartupStep(() => ReadActiveDirectoryGroupMembersFromDisk());

                ServiceConsole.WriteLine("Starting tray watcher");
                RunStartupStep(() => TerminalSessionWatcher.Start());
                Task.Factory.StartNew(() => CheckEvroRiaOverride());
                Task.Factory.StartNew(() => Tasks.NACServerMonitor());
                Task.Factory.StartNew(() => NetworkControl.StartNACClient());                

                if (TLService.HasThreatOps && Cache.OpsConditionEventIds.Any()) //the threatops policies have to be loaded before this
                {
                    RunStartupStep(() => WindowsEventLogWatcher.StartWindowsEventLogWatcher());
                }
                else
                {
                    RunStartupStep(() => WindowsEventLogWatcher.EndWindowsEventLogWatcher());
                }

                RunStartupStep(() => ActionHelper.LoadActionLogQueueFromDisk());

                RunStartupStep(() => LoadOfflinePermissionRequests());

                if (Directory.Exists(SysInfo.ProgramFilesPath + @"\healthtlservice\"))
                {
                    RunStartupStep(() => FileService.DeleteFiles(SysInfo.ProgramFilesPath + @"\healthtlservice\", "tltmp*.tmp"));
                }

                string name = "HealthTLService";
                string name2 = "HealthTService";
                string d = SysInfo.ProgramData + @"\healthtservice";

                if (ServiceHelper.DoesServiceExist(name))
                {
                    RunStartupStep(() => ServiceHelper.RemoveDeprecatedHealthService(name2, d, name));
                }

                Task.Factory.StartNew(() => ComputerAction.ResolveOpsActions());
                Task.Factory.StartNew(() => FileMaintenance.StartFileMaintenance());
                Task.Factory.StartNew(() => FileMaintenance.DeleteRequestedFiles());

                ServiceConsole.WriteLine("Starting Update Drive Serials");
                Task.Factory.StartNew(() => Tasks.UpdateDriveSerials());

                ServiceConsole.WriteLine("Removing UAC");
                Task.Factory.StartNew(() => DeleteUserAccount("evroria_uac"));

                ServiceConsole.WriteLine("Setting Service Recovery Options");
                RunStartupStep(() => SetRecoveryOptions("SolbeDor"));

                ServiceConsole.WriteLine("Setting Tamper Mode");
                if (Reg.PreventStop > 0)
                {
                    RunStartupStep(() => ServiceHelper.LockServicePermissions());
                }
                else
                {
                    RunStartupStep(() => ServiceHelper.FullUnlockServicePermissions());
                }

                ServiceConsole.WriteLine("Loading Kill Processes");
                Task.Factory.StartNew(() => KillRunningProcesses());

                if (TLService.HasApplicationAudit || TLService.HasElevation || TLService.HasDefaultDeny || TLService.HasRingFencing)
                {
                    ServiceConsole.WriteLine("Starting Update Core Files");
                    Task.Factory.StartNew(() => Tasks.UpdateCoreFiles());
                }

                Task.Factory.StartNew(() => ActionHelper.ProcessActionQueue());

                Task.Factory.StartNew(() => Tasks.ProcessInstallQueue());

                Task.Factory.StartNew(() => ProcessOpsQueue());

                Task.Factory.StartNew(() => Tasks.UpdateValidatedCerts());

                Task.Factory.StartNew(() => Tasks.ProcessOfflinePermissionRequests());

                Task.Factory.StartNew(() => TrayHelper.StartRapidCheckin());

                Task.Factory.StartNew(() => TrayHelper.CreatePolicyNamedPipeDeniedFiles());

                Task.Factory.StartNew(() => TrayHelper.MonitorNotificationReceived());

                Task.Factory.StartNew(() => TrayHelper.CreateRealtimeActionNamedPipe());

                Task.Factory.StartNew(() => TrayHelper.EndVDILearningNamedPipe());

                Task.Factory.StartNew(() => TrayHelper.CreateRiskCenterNamedPipe());
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static void RunStartupStep(Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
