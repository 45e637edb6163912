using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {
        public static string TLVersion
        {
            get
            {
                string returnValue = "";
                string driverVersion;
                try
                {
                    driverVersion = Cache.IsRunning ? EvroRia.evroRia.GetDriverVersion() : "NotBound";
                }
                catch
                {
                    driverVersion = "Unknown";
                }
                try { returnValue = $"{Assembly.GetExecutingAssembly().GetName().Version}/{driverVersion}{SysInfo.CPU}"; } catch { }
                return returnValue;
            }
        }

        public static string DownloadComputerSettings(string url)
        {
            var returnValue = "";
            ServiceConsole.WriteLine("++Computer Check-in++");
            var request = WebRequest.Create(url);
            request.Timeout = 60000;
            request.Method = "GET";
            request.ContentType = "application/json";
            request.Headers.Add("Hostname", SysInfo.HostName);
            request.Headers.Add("TLVersion", TLVersion);
            request.Headers.Add("APIUrl", ApiHelper.APIUrl);
            request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
            request.Headers.Add("OSBase64", EvroRia.Base64Encode(SysInfo.OS.ToString()));
            request.Headers.Add("CPU", SysInfo.CPU);
            request.Headers.Add("DriverStatus", ServiceHelper.GetDriverStatus("EvroRiaDriver").ToSafeString());
            request.Headers.Add("MakeAndModel", EvroRia.GetMakeModel());
            request.Headers.Add("MemoryUsage", SysInfo.GetMemoryUsage().ToSafeString());
            request.Headers.Add("OverrideUsed", EvroRia.OverrideCodeUsed.ToSafeString());
            request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
            request.Headers.Add("DotNETFramework", SysInfo.DotNETFramework);
            request.Headers.Add("IsIsolated", Reg.IsIsolated.ToSafeString());
            request.Headers.Add("IsLockedDown", Reg.IsLockedDown.ToSafeString());
            request.Headers.Add("RestartComputerNeeded", SysInfo.IsComputerRestartNeeded.ToSafeString());

            if (TLService.HasNetworkControl)
            {
                List<string> localIpAddresses = EvroRia.GetLocalIPAddresses();
                request.Headers.Add("LocalIPAddresses", JsonConvert.SerializeObject(localIpAddresses));
            }

            if (TLService.HasApplicationAudit || TLService.HasElevation || TLService.HasDefaultDeny || TLService.HasRingFencing)
            {
                request.Headers.Add("CoreValid", (Cache.WindowsCoreLoaded && !Cache.BadCore).ToString());
            }


            using (var response = request.GetResponse())
            {
                var status = ((HttpWebResponse)response).StatusCode;
                if (status == HttpStatusCode.OK)
                {
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        returnValue = reader.ReadToEnd();

                    if (!WebResponseValidator.GetIsWebResponseValid(returnValue, response.Headers["Validation"]))
                    {
                        Log.Error("Response validation failure");
                        returnValue = null;
                    }
                }
                else
                {
                    Log.Error($"Response failure ({(int)status}-{status})");
                    returnValue = null;
                }
            }

            return returnValue;
        }

        private static bool _isProcessingServiceActions = false;

        public static void ServiceCheckin(bool force)
        {
            var url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/ServiceCheckin?ComputerId=" + Reg.ComputerId;
            var policiesWereUpdated = false;

            try
            {
                if (Reg.EvroRiaVersion != TLVersion)
                {
                    Reg.EvroRiaVersion = TLVersion;
                    ConfigureLogger();
                }

                var computerSettingsJson = DownloadComputerSettings(url);

                if (!string.IsNullOrEmpty(computerSettingsJson))
                {

                    EvroRia.OverrideCodeUsed = false;
                    var cs = JsonConvert.DeserializeObject<ComputerSetting>(computerSettingsJson);

                    var productsChanged = Cache.ComputerSettings == null || Cache.ComputerSettings.Products.IsDifferent(cs.Products);
                    var optionsChanged = Cache.ComputerSettings == null || Cache.ComputerSettings.Options.Contains("DisableInstalledFileMonitoring") != cs.Options.Contains("DisableInstalledFileMonitoring");

                    if (productsChanged)
                    {
                        TLService.SetProducts(cs.Products);
                        Cache.IsNetworkControlServicesEnabled = TLService.HasNetworkControl;
                    }

                    EvroRia.DownloadIcons(cs);
                    cs = ApiHelper.APIUrlsUpdate(cs);
                    SetRegistryFromOptions(cs);

                    Cache.ComputerSettings = cs;
                    Reg.ComputerSettings = computerSettingsJson;
                    policiesWereUpdated = Cache.ComputerSettings.PolicyVersion > Reg.PolicyVersion;

                    if (!Cache.ComputerSettings.NetworkControlChallenge.Enabled && Cache.IsListeningForNetworkControlChallenge)
                    {
                        Cache.IsClearPositiveCache = true;
                    }

                    if (!ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.DisableOpsAlerts))
                    {
                        if (ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.Lockdown) && Reg.IsLockedDown == 0)
                        {
                            EvroRiaApi.LockdownComputer();
                        }
                        else if (ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.Isolation) && Reg.IsIsolated == 0)
                        {
                            EvroRiaApi.IsolateComputer();
                        }
                    }
                    
                    Reg.InterceptNetworkAccessForAll = !TLService.HasNetworkControl && !TLService.HasRingFencing && Reg.IsIsolated != 1 && Reg.IsLockedDown != 1 ? 0 : 1;

                    if (productsChanged || optionsChanged)
                    {
                        ServiceConsole.WriteLine("Setting Install Mode Extensions");
                        EvroRia.evroRia.SetExtensionFilter();
                    }

                    EvroRia.SetupTamperProtection();
                    EvroRia.SetupProcessExclusions();
                    Reg.ToggleElevationProductDriverHook(TLService.HasElevation);

                    
                    EvroRia.SetLocalTime();

                    if (Reg.Logo != cs.Logo)
                    {
                        Reg.Logo = cs.Logo;
                    }
                    if (Reg.BrandName != cs.BrandName)
                    {
                        Reg.BrandName = cs.BrandName;
                    }

                    UpdateProxyUrl(cs);

                    if (force || Cache.DatabasesLoaded)
                    {
                        TagHelper.DownloadTags();
                        EvroRia.UpdateThreatOpsPolicies();
                        EvroRia.UpdateApplicationPolicies(force);
                        EvroRia.UpdateStoragePolicies();
                        EvroRia.UpdateAzureActiveDirectoryFromPolicies();
                        EvroRia.UpdateNetworkAccessPolicies();
                        EvroRia.UpdateConfigurationManagerPolicies();
                        if (policiesWereUpdated)
                        {
                            EvroRia.UpdateConfigurationExceptions();
                        }
                        if (Cache.IsClearPositiveCache)
                        {
                            EvroRia.evroRia.ClearPositiveCache();
                        }
                        else
                        {
                            EvroRia.CheckScheduleReset();
                        }
                        
                        Task.Factory.StartNew(() => ProcessTrayNotificationQueue());
                        Task.Factory.StartNew(() => Baseline.UploadBaseline());
                    }

                    Reg.DisableAllDrivesMonitoring = TLService.HasStorageControl || TLService.HasStorageAudit ? 0 : 1;


                    var serviceNeedsRestart = SetServiceActions(cs.ServiceActionObjects) || cs.ShouldRestart;
                    var proxyChange = UpdateProxySetting(cs.ProxySetting);
                    var serviceActionsList = cs.ServiceActionObjects.Any() ? string.Join(",", cs.ServiceActionObjects.Select(x => x.Type)) : string.Empty;
                    if (serviceNeedsRestart || proxyChange)
                    {
                        EvroRia.RestartService(serviceNeedsRestart, proxyChange, serviceActionsList);
                    }

                    Cache.HasServiceCheckedIn = true;
                    Cache.LastServiceCheckinDate = DateTime.UtcNow;
                }

                EvroRia.RecoverStoppedDriver(true);
                EvroRia.ClearCacheIfPoliciesExpired();
                Reg.DeleteImageFileExtensions();
            }
            catch (Exception ex)
            {
                ApiHelper.MarkAPIOffline(ApiHelper.APIUrl);
                Log.Exception(ex);
            }
        }

        private static void UpdateProxyUrl(ComputerSetting cs)
        {
            var proxyUrl = cs.ProxyURL.ToSafeString().ToLower();
            if (!string.IsNullOrWhiteSpace(proxyUrl) && !proxyUrl.Equals(Reg.ProxyURL, StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(proxyUrl);
                Reg.ProxyURL = uri.Scheme == Uri.UriSchemeHttp && uri.Port == 443 ? string.Empty : cs.ProxyURL ?? string.Empty;
            }
        }

        private static bool SetServiceActions(List<ServiceActionObject> serviceActions)
        {
            bool returnValue;

            if (_isProcessingServiceActions || serviceActions == null || !serviceActions.Any())
            {
                return false;
            }

            _isProcessingServiceActions = true;

            returnValue = false;
            var actions = new List<string>();

            try
            {
                foreach (var action in serviceActions)
                {
                    switch (action.Type)
                    {
                        case ServiceActionType.RebuildAppsDatabase:
                            Reg.ResetAppsDatabase = 1;
                            returnValue = true;
                            actions.Add("Rebuild Apps Database");
                            break;
                        case ServiceActionType.RebuildAzureADDatabase:
                            Reg.ResetAzureADDatabase = 1;
                            returnValue = true;
                            actions.Add("Rebuild AzureAD Database");
                            break;
                        case ServiceActionType.RebuildCoreDatabase:
                            Reg.RebuildCoreDatabase = 1;
                            returnValue = true;
                            actions.Add("Rebuild Core Database");
                            break;
                        case ServiceActionType.RebuildTags:
                            actions.Add("Rebuild Tags");
                            TagHelper.RecoverTags();
                            break;
                        case ServiceActionType.Restart:
                            returnValue = true;
                            actions.Add("Restart Service");
                            break;
                        case ServiceActionType.ScreenLockComputer:
                            if (!WinApi.LockWorkStation())
                            {
                                throw new ApplicationException("The lockworkstation method returned false.");
                            }
                            actions.Add("Screen Lock Computer");

                            break;
                        case ServiceActionType.UnlockComputer:
                            Reg.IsLockedDown = 0;
                            EvroRia.evroRia.ClearPositiveCache();
                            actions.Add("Unlock Computer");
                            break;
                        case ServiceActionType.UnisolateComputer:
                            Reg.IsIsolated = 0;
                            EvroRia.evroRia.ClearPositiveCache();
                            actions.Add("Unisolate Computer");
                            break;
                        case ServiceActionType.ResolvedHealthCenterAlert:
                            var alertGuid = action.Value.ToSafeGuid();
                            if (alertGuid != Guid.Empty)
                            {
                                OpsDB.DeleteOpsAlert(alertGuid);
                            }
                            actions.Add("Health Center Alert Resolved");
                            break;
                        case ServiceActionType.UploadMemoryDump:
                            Task.Factory.StartNew(() => UploadService.MemoryDump.Upload());
                            actions.Add("Upload Memory Dump");
                            break;
                        case ServiceActionType.UploadLogFiles:
                            var dateTimeToUpload = action.Value.ToSafeDateTime();
                            Task.Factory.StartNew(() => UploadService.ErrorLog.Upload(dateTimeToUpload));
                            actions.Add("Upload Error Log");
                            break;

                        case ServiceActionType.UploadAgentFile:
                            var fileName = action.Value.ToSafeString();
                            Task.Factory.StartNew(() => UploadService.AgentFile.Upload(fileName));
                            actions.Add("Upload Agent File");
                            break;

                        case ServiceActionType.ResolveOpsActions:
                            Cache.ResolveOpsActions = true;
                            actions.Add("Resolve Ops Actions");
                            break;

                        case ServiceActionType.RebuildOpsDatabase:
                            Reg.ResetOpsDatabase = 1;
                            returnValue = true;
                            actions.Add("Rebuild Ops Database");
                            break;

                        case ServiceActionType.RemediationServiceState:
                            if (Enum.TryParse(action.Value.ToString(), out RemediatorAction val))
                            {
                                actions.Add($"Remediator Service {val}");
                                ServiceHelper.StartStopRemediatorService(val);
                            }
                            break;
                        case ServiceActionType.DeleteFile:
                            var fileToDelete = action.Value.ToString();
                            Cache.FilesRequestedToDelete.Enqueue(fileToDelete);
                            actions.Add($"Delete File '{fileToDelete}'");
                            break;
                    }
                }
                Log.InfoNoCache("Service Actions Received: " + string.Join(",", actions));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally 
            {
                _isProcessingServiceActions = false;
            }

            return returnValue;
        }

        private static bool UpdateProxySetting(ProxySetting proxySetting)
        {

            if (proxySetting == null && string.IsNullOrEmpty(Reg.ProxySetting))
            {
                return false;
            }
            if (proxySetting == null && !string.IsNullOrEmpty(Reg.ProxySetting))
            {
                //Proxy setting was turned off
                Reg.ProxySetting = string.Empty;
                return true;
            }
            if (proxySetting != null && ValidateProxyUrl(proxySetting))
            {
                if (string.IsNullOrEmpty(Reg.ProxySetting))
                {
                    //we do not have a cached copy
                    Reg.ProxySetting = JsonConvert.SerializeObject(proxySetting);
                    return true;
                }

                var cachedproxySetting = JsonConvert.DeserializeObject<ProxySetting>(Reg.ProxySetting);
                //check if the last updated date is greater.
                if (proxySetting.LastUpdated > cachedproxySetting.LastUpdated)
                {
                    Reg.ProxySetting = JsonConvert.SerializeObject(proxySetting);
                    return true;
                }
            }

            return false;
        }

        private static bool ValidateProxyUrl(ProxySetting proxySetting)
        {
            if (string.Equals(Cache.InvalidProxyUrl, proxySetting.Url, StringComparison.OrdinalIgnoreCase)) return false;
            var uri = new Uri(proxySetting.Url);
            //if scheme is http and port is 443, log warning and return false.
            if (uri.Scheme == Uri.UriSchemeHttp && uri.Port == 443)
            {
                Cache.InvalidProxyUrl = proxySetting.Url;
                Log.Warning("Invalid URL for Proxy '" + proxySetting.Url + "'");
                return false;
            }
            try
            {
                // see if the response is okay. We are just doing a ping to the server.
                using(var ping = new System.Net.NetworkInformation.Ping())
                {
                    var reply = ping.Send(uri.Host, 1000);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    {
                        return true;
                    }
                    if(ValidateProxyUrlWithTcpClient(uri))
                    {
                        return true;
                    }
                    Cache.InvalidProxyUrl = proxySetting.Url;
                    Log.Error($"Invalid Proxy URL '{proxySetting.Url}'. Status: {reply.Status}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (ValidateProxyUrlWithTcpClient(uri))
                {
                    return true;
                }
                Cache.InvalidProxyUrl = proxySetting.Url;
                Log.Exception("Invalid Proxy URL '" + proxySetting.Url + "'", ex);
                return false;
            }
        }
        private static bool ValidateProxyUrlWithTcpClient(Uri uri)
        {
            try
            {
                using (System.Net.Sockets.TcpClient tcpClient = new System.Net.Sockets.TcpClient(uri.Host, uri.Port))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        private static void SetRegistryFromOptions(ComputerSetting cs)
        {
            Reg.EnableConsentUI = !cs.Options.Contains("UseWindowsUAC") && TLService.HasElevation ? 1 : 0;
            if (cs.Options.SequenceEqual(Cache.ComputerSettings.Options))
            {
                return;
            }

            Reg.UseLegacyBaseline = cs.Options.Contains("UseLegacyBaseline") ? 1 : 0;
            Reg.EnableDomainNameParsing = cs.Options.Contains("EnableDriverDomainNameParsing") ? 1 : 0;
            Reg.LogRegistryPermit = cs.Options.Contains("LogRegistryPermit") ? 1 : 0;
            Reg.InterceptLocalhost = cs.Options.Contains("InterceptLocalhostOutbound") ? 1 : 0;
            Reg.PermitPsScript = cs.Options.Contains("PermitPsScript") ? 1 : 0;
            Reg.EnableRiskCenter = cs.Options.Contains("EnableRiskCenter") ? 1 : 0;
            Reg.EnableSHA256 = cs.Options.Contains("DisableSHA256") ? 0 : 1;
            Reg.EnableSHA1 = cs.Options.Contains("EnableSHA1") ? 1 : 0;
            Reg.EnableMD5 = cs.Options.Contains("EnableMD5") ? 1 : 0;
            Reg.DotnetDllLearnComputer = cs.Options.Contains("DotnetDllLearnComputer") ? 1 : 0;
            Reg.DotnetDllLearnGroup = cs.Options.Contains("DotnetDllLearnGroup") ? 1 : 0;
            Reg.DotnetDllLearnSystem = cs.Options.Contains("DotnetDllLearnSystem") ? 1 : 0;
            Reg.DotnetDllMonitorOnly = cs.Options.Contains("DotnetDllMonitorOnly") ? 1 : 0;
            Reg.OCXLearnComputer = cs.Options.Contains("OCXLearnComputer") ? 1 : 0;
            Reg.OCXLearnGroup = cs.Options.Contains("OCXLearnGroup") ? 1 : 0;
            Reg.OCXLearnSystem = cs.Options.Contains("OCXLearnSystem") ? 1 : 0;
            Reg.OCXMonitorOnly = cs.Options.Contains("OCXMonitorOnly") ? 1 : 0;
            Reg.WindowsAssemblyLearnComputer = cs.Options.Contains("WindowsAssemblyLearnComputer") ? 1 : 0;
            Reg.WindowsAssemblyLearnGroup = cs.Options.Contains("WindowsAssemblyLearnGroup") ? 1 : 0;
            Reg.WindowsAssemblyLearnSystem = cs.Options.Contains("WindowsAssemblyLearnSystem") ? 1 : 0;
            Reg.WindowsAssemblyMonitorOnly = cs.Options.Contains("WindowsAssemblyMonitorOnly") ? 1 : 0;
            Reg.DisableCore = cs.Options.Contains("DisableCore") ? 1 : 0;
            Reg.BaselineOnStartup = cs.Options.Contains("BaselineOnStartup") ? 1 : 0;
            Reg.SCDisableDirectoryListing = cs.Options.Contains("SCDisableDirectoryListing") ? 1 : 0;
            Reg.DisablePowershellHook = cs.Options.Contains("MonitorPowerShell") ? 0 : 1;
            Reg.EnablePositiveCache = cs.Options.Contains("DisablePositiveCache") ? 0 : 1;
            Reg.EnableUdp = cs.Options.Contains("EnableUDP") ? 1 : 0;
            Reg.EnableRemotePresence = cs.Options.Contains("EnableRemotePresence");
            Reg.DisableOpsCache = cs.Options.Contains("DisableOpsCache");

            //build devices to disable
            if (cs.Options.Any(x => x.StartsWith("DisableDevices:")))
            {
                var devices = new List<string>();
                foreach (var disableDevices in cs.Options.Where(x => x.StartsWith("DisableDevices:")))
                {
                    var device = disableDevices.Split(':')[1] ?? "";
                    if (!string.IsNullOrEmpty(device))
                    {
                        devices.Add(@"\device\" + device);
                    }
                }
                if (devices.Any()) Reg.DisableDevices = string.Join(";", devices);
            }
            else
            {
                if (!string.IsNullOrEmpty(Reg.DisableDevices))
                {
                    Reg.DisableDevices = "";
                }
            }

            if (cs.EnforceExecuteFlags.Any())
            {
                if (Cache.ComputerSettings.EnforceExecuteFlags.IsDifferent(cs.EnforceExecuteFlags) || Cache.ComputerSettings.Options.IsDifferent(cs.Options))
                {

                    if (cs.Options.Contains("DisablePyFileMonitoring") &&
                        cs.EnforceExecuteFlags.Where(f => f.IsIn("py:py.exe", "py:python.exe")).Any())
                    {
                        Reg.EnforceExecuteFlagList = cs.EnforceExecuteFlags.Where(f => !f.IsIn("py:py.exe", "py:python.exe")).ToArray();
                    }
                    else
                    {
                        Reg.EnforceExecuteFlagList = cs.EnforceExecuteFlags.ToArray();
                    }
                }
            }

            Cache.TestChallengeIP = cs.Options.Contains("TestChallengeIP");
        }

        public static void StartServiceCheckinSchedule()
        {
            try
            {
                int sleepInterval = Cache.ComputerSettings.PolicyRefreshIntervalSeconds > 8 ? Cache.ComputerSettings.PolicyRefreshIntervalSeconds : 30;
                Thread.Sleep(TimeSpan.FromSeconds(sleepInterval));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            while (Cache.IsRunning)
            {
                ServiceCheckin(false);
                var sleepInterval = Cache.RapidCheckInDateTime > DateTime.UtcNow || Cache.ComputerSettings.PolicyRefreshIntervalSeconds < 5 ? 5 : Cache.ComputerSettings.PolicyRefreshIntervalSeconds;
                Thread.Sleep(TimeSpan.FromSeconds(sleepInterval));
            }
        }

        public static void ConfigureLogger()
        {
            try
            {
                var configuration = new CALTADEX.Service.Logger.Models.Configuration(
                    ApiHelper.GetTargetApiUrl(TargetApi.Api), ApiHelper.APIUrl, Reg.ComputerId, Reg.ComputerAuthKey, CallerProcess.Service)
                {
                    IsDebugMode = TLService.IsDebugMode,
                };
                Log.Configure(configuration);
            }
            catch
            {
                //Could not configure Service Logger 
            }
        }
    }
}
