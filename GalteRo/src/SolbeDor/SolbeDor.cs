/*
 * Hosts the agent as a Windows service. The constructor wires up driver callbacks and
 * session-creation events. OnStart records users who are already signed in and hands the long
 * startup sequence to a separate thread. OnStop and OnShutdown detach those handlers before
 * calling the shared stop routine. The user map in Cache.ActiveUsers is written from the startup,
 * session-change and session-create paths, each through InitializeActiveUser. StartupWorker runs
 * in a fixed order, and Cache.DatabasesLoaded and EvroRia.BindingComplete mark how far it got.
 */
using System;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using GalteRo;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using static CALTADEX.Service.Utilities.UploadService;
using static GalteRo.EvroRiaApi;

namespace SolbeDor
{
    public class SolbeDor : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public SolbeDor()
        {
            // These flags are set in the constructor because ServiceBase reads them when the
            // service is handed to Run; CanHandleSessionChangeEvent is what makes OnSessionChange
            // receive calls.
            CanStop = true;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
            InitializeComponent();
            // The API object is created before the event subscriptions below, which attach to this
            // instance.
            EvroRia.evroRia = new EvroRiaApi();
            EvroRia.evroRia.onTimeout += EvroRia_onTimeout;
            EvroRia.evroRia.onErrorMessage += EvroRia_onErrorMessage;
            EvroRia.evroRia.onFileChanged += EvroRia.OnChangedFiles;
            EvroRia.evroRia.onFileOperation += EvroRia.OnFileOperation;
            EvroRia.evroRia.onNetworkOperation += EvroRia.OnNetworkOperation;
            EvroRia.evroRia.onElevationConsent += EvroRia.OnElevationConsent;
            EvroRia.TerminalSessionWatcher.onSessionCreate += OnSessionCreate;

            // Raises the thread pool's minimum to 8 worker threads and 1 IO thread, so the several
            // tasks started by StartupWorker get threads at once instead of waiting on the pool's
            // gradual thread injection.
            ThreadPool.SetMinThreads(8, 1);
        }

        /// <summary>
        /// Runs when a terminal session is created. It records the session's user and then starts
        /// the tray app in that session with the user's token, unless the tray is disabled or the
        /// process is not SYSTEM. Any failure is logged and swallowed, so no exception propagates
        /// out of this handler.
        /// </summary>
        private void OnSessionCreate(int sessionId)
        {
            try
            {
                InitializeActiveUser(sessionId);

                if (CALTADEX.Service.Common.Cache.ComputerSettings.TrayIcon == "(disable)")
                {
                    Log.Warning("Tray Icon for organization set to (disable). Do not launch tray app");
                    return;
                }

                if (!UserAccount.IsRunningAsSystem())
                {
                    Log.Warning($"Service not running as System. Currently running as {WindowsIdentity.GetCurrent().Name}. Do not launch tray app");
                    return;
                }

                using SafeFileHandle hToken = UserAccount.GetUserToken(sessionId);
                // The raw handle is borrowed from hToken, which the using declaration closes when
                // the method returns; the created object is not kept.
                _ = new ExternalProcess($"{SysInfo.AssemblyPath}\\evroriatray.exe", hToken.DangerousGetHandle());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Refreshes the user map for every session change the service receives; unlike
        /// OnSessionCreate, it never launches the tray app.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                InitializeActiveUser(changeDescription.SessionId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void EvroRia_onTimeout(object fullPath)
        {
            Log.Warning($"Timeout:: {fullPath}");
        }

        private void EvroRia_onErrorMessage(OnErrorMessageData data)
        {
            // Driver errors are logged with the driver's own function name and line in place of
            // the caller details the logger would otherwise record.
            Log.Error($"{data.Message}; Status:{data.Status}; Process:{data.ProcessName} ({data.ProcessId})", subProcess: CallerProcess.Driver, functionLocationOverride: data.FunctionName, lineNoOverride: data.Line);
        }

        /// <summary>
        /// Runs the same start and stop paths as the service and blocks in between until a line is
        /// read from the console.
        /// </summary>
        public void RunAsConsole(string[] args)
        {
            OnStart(args);
            ServiceConsole.WriteLine("Press any key to exit...");
            Console.ReadLine();
            OnStop();
        }

        /// <summary>
        /// Only the quick user scan runs here, and the lengthy startup moves onto its own thread,
        /// because the service control manager expects OnStart to return promptly. If the scan or
        /// the thread start throws, the service stops itself.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                InitializeActiveUsers();

                Thread thread = new Thread(StartupWorker);
                thread.Start();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                Stop();
            }
        }

        /// <summary>
        /// Fills the ActiveUsers dictionary.
        /// This is called on Service Startup
        /// </summary>
        private void InitializeActiveUsers()
        {
            try
            {
                // Version must be 1 for this call; pLogonId receives an array of totalSessions
                // WTS_SESSION_INFO records.
                WinApi.WTSEnumerateSessions(WinApi.WTS_CURRENT_SERVER_HANDLE, 0, 1, out IntPtr pLogonId, out int totalSessions);

                try
                {
                    int dataSize = Marshal.SizeOf(typeof(WinApi.WTS_SESSION_INFO));

                    int iterator = 0;
                    while (iterator < totalSessions)
                    {
                        // Records lie back to back, so entry i starts at pLogonId + i * dataSize; with
                        // a record size of s, entry 2 starts 2s bytes in.
                        WinApi.WTS_SESSION_INFO se = Marshal.PtrToStructure<WinApi.WTS_SESSION_INFO>(pLogonId + iterator * dataSize);

                        // Session 0 is the non-interactive services session and is skipped. Only
                        // sessions in the Active state get a user lookup, so disconnected sessions are
                        // left out at startup.
                        if (se.SessionID == 0) { }
                        else if (se.State == WinApi.WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            InitializeActiveUser(se.SessionID);
                        }

                        iterator++;
                    }
                }
                finally
                {
                    if (pLogonId != IntPtr.Zero)
                        WTSFreeMemory(pLogonId);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Cache.SessionId is overwritten on every call, so after startup it holds the last active
        /// session enumerated, and later the most recent session event. A blank username or a lone
        /// backslash is not stored. Otherwise the entry for sessionId is added or replaced, so each
        /// session keeps one name and a later event for the same session overwrites the earlier
        /// one.
        /// </summary>
        private static void InitializeActiveUser(int sessionId)
        {
            Cache.SessionId = sessionId;

            string user = ConfigMgrHelper.GetUsernameBySessionId(sessionId, true);

            if (!string.IsNullOrWhiteSpace(user) && user != @"\")
            {
                if (Cache.ActiveUsers.ContainsKey(sessionId))
                    Cache.ActiveUsers[sessionId] = user;
                else Cache.ActiveUsers.Add(sessionId, user);
            }
        }

        /// <summary>
        /// Runs on its own thread after OnStart. URLs, logging and proxy come first because later
        /// network calls and logs use them. A failure inside the inner block is logged, and the
        /// service keeps running with whatever had loaded by then. A failure in the first four
        /// steps stops the service.
        /// </summary>
        protected void StartupWorker()
        {
            try
            {
                ApiHelper.SetupURLs();
                Tasks.ConfigureLogger();
                NetworkServices.SetProxy();
                EvroRia.PreDriverBindingStartup();                

                try
                {
                    Task.Factory.StartNew(() => MemoryDump.LogIfNewFileExist());

                    EvroRia.LoadComputerSettings();
                    ServiceUpdate.Initialize();

                    Task.Factory.StartNew(() => Tasks.StartNetworkControlChallengeMonitor());

                    EvroRia.ProcessServiceActions();

                    Task.Factory.StartNew(() => Tasks.StartServiceCheckinSchedule());
                    EvroRia.BindToDriver();
                    TagHelper.ReadTagsFromDisk();
                    EvroRia.StartWindowsCoreDatabase();
                    EvroRia.StartAppsDatabase();
                    DeniedActionQueue.StartDeniedActionQueueDatabase();
                    OpsDB.StartDatabase();
                    EvroRia.StartAzureADDatabase();

                    // A policy version of 0 means no policies are stored. In that case a full
                    // synchronous check-in downloads them before the organisation settings and the
                    // remaining databases are opened; otherwise the stored policies are read from
                    // disk.
                    if (Reg.PolicyVersion == 0)
                    {
                        Log.Warning("No policies exist, redownloading everything");
                        Tasks.ServiceCheckin(true);
                        Log.Warning("No policies exist, redownloaded everything complete");
                    }
                    else
                    {
                        EvroRia.LoadApplicationPoliciesFromDisk();

                        ServiceConsole.WriteLine("Policies Loaded from Disk");
                    }
                    
                    Tasks.UpdateOrganizationSettings();

                    FileInstallDb.StartFileInstallDatabase();
                    FileInfoDb.StartDatabase();
                    EvroRia.StartDNSDatabase();
                    EvroRia.StartCertDatabase();
                    EvroRia.StartNACDatabase();

                    // Reached only after every database above has opened; an exception earlier
                    // leaves it unset.
                    Cache.DatabasesLoaded = true;

                    //Load network control policies and authorization hosts.
                    if (TLService.HasNetworkControl)
                    {
                        ServiceConsole.WriteLine("Loading Network Control Policies");
                        EvroRia.LoadNetworkAccessPoliciesFromDisk();
                        ServiceConsole.WriteLine("Loading Authorization Hosts");
                        EvroRia.LoadPreAuthorizationHosts();
                    }

                    // Records the feature state whether or not the network control branch above
                    // ran.
                    Cache.IsNetworkControlServicesEnabled = TLService.HasNetworkControl;

                    ServiceConsole.WriteLine("Setting Monitored Registry Path in Driver");
                    //always send, even on startup to clear out the old ones, if they exist
                    EvroRia.evroRia.SetMonitoredRegistryPaths(null);

                    if (TLService.HasThreatOps)
                    {
                        ServiceConsole.WriteLine("Loading ThreatOps Policy Objects");
                        OpsDB.SetOpsConditionMatchCache();
                        EvroRia.LoadThreatOpsPolicyObjects();
                    }

                    if (TLService.HasConfigurationManagement)
                    {
                        ServiceConsole.WriteLine("Loading Configuration Manager Policies");
                        EvroRia.LoadConfigurationManagerPoliciesFromDisk();
                    }

                    if (TLService.HasElevation)
                    {
                        EvroRia.LoadConfigurationsFromDisk();
                    }

                    if (EvroRia.ResetCoreDatabaseInDriver)
                    {
                        Tasks.RemoveAllHashesFromDriver();
                    }

                    Reg.ToggleElevationProductDriverHook(TLService.HasElevation);

                    EvroRia.evroRia.SetRequestTimeout(4500);

                    ServiceConsole.WriteLine("Loading Storage Policies");
                    EvroRia.LoadStoragePoliciesFromFile();

                    ServiceConsole.WriteLine("Binding Complete");
                    // Set only after the policies of every enabled feature and the storage
                    // policies are loaded, and after the driver request timeout is set.
                    EvroRia.BindingComplete = true;
                    ServiceHelper.StartUpTime = DateTime.UtcNow;

                    EvroRia.InitializeProcessExclusions();

                    ServiceConsole.WriteLine("Setting Install Mode Extensions");
                    EvroRia.evroRia.SetExtensionFilter();

                    Task.Factory.StartNew(() => EvroRia.StartConfigurationManagerMonitorSchedule());
                    EvroRia.StartupPostBindRoutine();
                    EvroRia.evroRia.ClearPositiveCache();

                    //Baseline Config changes
                    Task.Factory.StartNew(() => Baseline.ProcessBaselineOnStartup());

                    //Settings schedule
                    Task.Factory.StartNew(() => EvroRia.StartConfigurationSettingsSchedule());
                }
                catch (Exception ex)
                {
                    Thread.Sleep(100);

                    Log.Exception(ex);
                }

                //At this point if everything is properly setup, it will hang out and just check back in per the schedule
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Stop();
            }
        }

        /// <summary>
        /// Handlers are detached first so no session or driver callback runs while
        /// EvroRia.OnServiceStop tears down. Any error while detaching is ignored so that the stop
        /// routine always runs.
        /// </summary>
        protected override void OnShutdown()
        {
            Log.Info("OnShutdown was called...");

            try
            {
                EvroRia.TerminalSessionWatcher.onSessionCreate -= OnSessionCreate;
                EvroRia.evroRia.onTimeout -= EvroRia_onTimeout;
                EvroRia.evroRia.onErrorMessage -= EvroRia_onErrorMessage;
                EvroRia.evroRia.onFileChanged -= EvroRia.OnChangedFiles;
                EvroRia.evroRia.onFileOperation -= EvroRia.OnFileOperation;
                EvroRia.evroRia.onNetworkOperation -= EvroRia.OnNetworkOperation;
                EvroRia.evroRia.onElevationConsent -= EvroRia.OnElevationConsent;
            }
            catch { }

            EvroRia.OnServiceStop();
        }

        /// <summary>
        /// Follows the same order as OnShutdown, for a normal stop request.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                EvroRia.TerminalSessionWatcher.onSessionCreate -= OnSessionCreate;
                EvroRia.evroRia.onTimeout -= EvroRia_onTimeout;
                EvroRia.evroRia.onErrorMessage -= EvroRia_onErrorMessage;
                EvroRia.evroRia.onFileChanged -= EvroRia.OnChangedFiles;
                EvroRia.evroRia.onFileOperation -= EvroRia.OnFileOperation;
                EvroRia.evroRia.onNetworkOperation -= EvroRia.OnNetworkOperation;
                EvroRia.evroRia.onElevationConsent -= EvroRia.OnElevationConsent;
            }
            catch { }

            EvroRia.OnServiceStop();
        }

        /// <summary>
        /// Disposes the component container created in InitializeComponent, then the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here is the name the service control manager uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "SolbeDor";
        }

        enum BlockType
        {
            None,
            Blocked,
            Permitted,
            AllowedAfterTimeout
        }

        /// <summary>
        /// Pairs a driver file operation with its outcome. The constructor only produces Blocked or
        /// Permitted, so None and AllowedAfterTimeout never come from it.
        /// </summary>
        struct LogData
        {
            public readonly OnFileOperationData data;
            public readonly BlockType block;

            public LogData(OnFileOperationData data_, bool isBlocked)
            {
                data = data_;
                block = isBlocked ? BlockType.Blocked : BlockType.Permitted;
            }
        }
    }
}
