using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;

namespace GalteRo
{
    /// <summary>
    /// The service's start and stop, application policies, apps database, certificates and web helpers.
    /// </summary>
    public partial class EvroRia
    {
        private static readonly object _storagePolicyLock = new object();
        private static string ApplicationPoliciesTxt => SysInfo.AssemblyPath + @"\policies.txt";

        public class PermissionRequestResult
        {
            public Guid RequestID { get; set; }
        }

        #region Service start and stop
        /// <summary>
        /// Takes the computer settings of the last check-in (Reg.ComputerSettings) and their products.
        /// </summary>
        public static void LoadComputerSettings()
        {
            try
            {
                if (string.IsNullOrEmpty(Reg.ComputerSettings)) return;

                var settings = JsonConvert.DeserializeObject<ComputerSetting>(Reg.ComputerSettings);
                if (settings == null) return;

                Cache.ComputerSettings = settings;
                TLService.SetProducts(settings.Products);
                Cache.IsNetworkControlServicesEnabled = TLService.HasNetworkControl;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void OnServiceStop()
        {
            Log.Info("Service stopping");
            Cache.IsRunning = false;

            try
            {
                evroRia?.Close();
                Save256MappingsToDisk();
                CloseAllDatabaseConnections();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Locks the service against administrators when PreventStop is set, unless the override code is in use.
        /// </summary>
        public static void SetupTamperProtection()
        {
            if (Reg.PreventStop > 0 && !EvroRiaOverride) ServiceHelper.LockServicePermissions();
            else ServiceHelper.FullUnlockServicePermissions();
        }

        /// <summary>
        /// Has the service control manager restart the service (sc failure) when it ends unexpectedly.
        /// </summary>
        public static void SetRecoveryOptions(string serviceName)
        {
            ServiceHelper.RunCommand($"sc.exe failure {serviceName} reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        }

        /// <summary>
        /// Restarts the service from a separate process, which outlives the stop.
        /// </summary>
        public static void RestartService(bool serviceNeedsRestart, bool proxyChange, string serviceActions)
        {
            Log.Warning($"Restarting service; restart requested: {serviceNeedsRestart}; proxy changed: {proxyChange}; actions: {serviceActions}");
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c net stop SolbeDor & net start SolbeDor") { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// With the SetLocalTime option, sets the clock to the date the API server gives.
        /// </summary>
        public static void SetLocalTime()
        {
            if (!Cache.ComputerSettings.Options.Contains("SetLocalTime")) return;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ApiHelper.GetTargetApiUrl(TargetApi.Api));
                request.Method = "HEAD";
                request.Timeout = 10000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (DateTime.TryParse(response.Headers[HttpResponseHeader.Date], out var serverDate))
                        SetLocalTime(serverDate.ToUniversalTime());
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Ends the tray applications so that the session watcher starts them anew; with notify the trays are asked to close first.
        /// </summary>
        public static void KillEvroRiaTray(bool notify)
        {
            if (notify) TrayHelper.NotifyTrayShutDown();

            foreach (var process in Process.GetProcessesByName("evroriatray"))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Log.Warning($"Tray {process.Id} not ended: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Ends the running processes of the files a policy asks to kill, as the install queue hands them over.
        /// </summary>
        public static void KillRunningProcesses()
        {
            foreach (var item in RunningProcesses.GetConsumingEnumerable())
            {
                if (!Cache.IsRunning) break;

                foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(item.FullPath)))
                {
                    try
                    {
                        if (string.Equals(process.MainModule?.FileName, item.FullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            process.Kill();
                            Log.Info($"Ended {item.FullPath} ({process.Id})");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"{item.FullPath} not ended: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the logo the settings name (an http address) when it changed.
        /// </summary>
        public static void DownloadIcons(ComputerSetting cs)
        {
            if (string.IsNullOrEmpty(cs.Logo) || cs.Logo == Reg.Logo || !Uri.TryCreate(cs.Logo, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http")) return;

            try
            {
                using (var client = new WebClient())
                    client.DownloadFile(uri, Path.Combine(SysInfo.AssemblyPath, Path.GetFileName(uri.LocalPath)));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sends the exclusions to the driver once it is bound.
        /// </summary>
        public static void InitializeProcessExclusions() => SetupProcessExclusions();

        /// <summary>
        /// Keeps the ringfenced processes the application policies monitor in the driver.
        /// </summary>
        public static void SetupProcessExclusions()
        {
            if (BindingComplete) UpdateDriverRingfencedProcessesAsync();
        }
        #endregion

        #region Application policies
        public static void UpdateApplicationPolicies(bool force)
        {
            lock (_appPolicyLock)
            {
                if (!force && Cache.ComputerSettings.PolicyVersion <= Reg.PolicyVersion) return;

                DownloadAppInProgress = true;
                try
                {
                    var url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/getpolicyjson.ashx?computerid=" + Reg.ComputerId + "&authkey=" + Reg.ComputerAuthKey;
                    var json = GetStringFromWebServer(url, ApiHelper.APIUrl, string.Empty, TLService.HasThreatOps);
                    if (string.IsNullOrEmpty(json)) return;

                    File.WriteAllText(ApplicationPoliciesTxt, json);
                    LoadApplicationPoliciesFromDisk();
                    DownloadAppFiles();
                    DownloadAppFilesForApplications(Cache.ApplicationPolicies.Select(p => p.ApplicationId).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList(), AppOwner.EvroRia);

                    Reg.PolicyVersion = Cache.ComputerSettings.PolicyVersion;
                    LastDownloadedApplications = DateTime.UtcNow;
                    HasPolicyVersionChanged = true;
                    Cache.IsClearPositiveCache = true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    DownloadAppInProgress = false;
                }
            }
        }

        public static void LoadApplicationPoliciesFromDisk()
        {
            try
            {
                if (!File.Exists(ApplicationPoliciesTxt)) return;

                var policies = JsonConvert.DeserializeObject<List<ApplicationPolicy>>(File.ReadAllText(ApplicationPoliciesTxt));
                if (policies == null) return;

                Cache.ApplicationPolicies = policies;
                CachedProcessPolicies.Clear();
                SetupProcessExclusions();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void WaitForApplicationPolicyUpdate()
        {
            while (DownloadAppInProgress && Cache.IsRunning)
                Thread.Sleep(TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Clears the driver's positive cache when a policy schedule window opened or closed since the last check.
        /// </summary>
        public static void CheckScheduleReset()
        {
            var now = DateTime.UtcNow;
            var permitted = Cache.ApplicationPolicies.SelectMany(p => p.Schedule ?? new List<PolicySchedule>()).Where(s => s.IsPermitted(now)).ToList();
            if (permitted.Count != PolicyScheduleReset.Count || permitted.Except(PolicyScheduleReset).Any())
            {
                PolicyScheduleReset = permitted;
                evroRia?.ClearPositiveCache();
            }
            ClearCacheIfPoliciesExpired();
        }

        /// <summary>
        /// The applications (ids, lower case) a file belongs to: by its hash in apps.db and by the custom rules.
        /// </summary>
        public static List<string> GetApplicationsCache(EvroRiaAction action, string appId)
        {
            var installedBy = action.installedBy ?? new List<string>();
            return GetApplications(action.hash, action.sha256, action.fullpath, action.filename, action.FullPathWithCmdLine,
                action.processName ?? string.Empty, action.ProcessPathWithCmdLine, action.certs ?? new List<EvroRiaCert>(), installedBy);
        }

        public static List<string> GetApplicationsForParentProcessCache(ExecutableObject eo)
        {
            return GetApplications(eo.Hash, eo.Sha256, eo.FullPath, Path.GetFileName(eo.FullPath ?? string.Empty), null,
                "unknown", null, eo.Certificates ?? new List<EvroRiaCert>(), eo.InstalledBy ?? new List<string>());
        }

        private static List<string> GetApplications(string hash, string sha256, string fullPath, string fileName, string fullPathWithCmdLine,
            string processName, string processPathWithCmdLine, List<EvroRiaCert> certs, List<string> installedBy)
        {
            var applications = new HashSet<string>();
            fullPath = (fullPath ?? string.Empty).ToLower();

            lock (_LockAppsHashSQL)
            {
                try
                {
                    if (AppsHashSQLConnection.State != ConnectionState.Open) AppsHashSQLConnection.Open();
                    using (var command = new SQLiteCommand(AppsSelectHashesSQLSha256, AppsHashSQLConnection))
                    {
                        command.Parameters.AddWithValue("@Hash", hash.ToSafeString().ToUpper());
                        command.Parameters.AddWithValue("@sha256", string.IsNullOrEmpty(sha256) ? DBNull.Value : sha256.ToUpper());
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                                applications.Add(reader["ApplicationId"].ToSafeString().ToLower());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }

            var processFileName = Path.GetFileName(processName);
            foreach (var appFile in AppFiles.Values)
            {
                if (IsHashMatch(appFile, hash.ToSafeString().ToUpper(), sha256.ToSafeString().ToUpper()) && IsCertMatch(appFile, certs, fullPath) &&
                    IsFullPathMatch(appFile, fullPath, fileName, fullPathWithCmdLine) && IsProcessMatch(appFile, processName.ToLower(), processFileName, processPathWithCmdLine) &&
                    IsInstalledByMatch(appFile, installedBy))
                {
                    applications.Add(appFile.ApplicationId.ToLower());
                }
            }

            return applications.ToList();
        }
        #endregion

        #region Apps database
        public static void StartAppsDatabase()
        {
            try
            {
                if (ValidateAppsDatabase() != 0) CreateAppsDatabase();
                OpenAppsDatabaseConnections();
                LoadCustomRulesFromAppsDatabase();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// 0 when apps.db is usable, 1 when it is missing, 2 when it is damaged.
        /// </summary>
        public static int ValidateAppsDatabase()
        {
            if (!File.Exists(AppsDatabaseFullPath)) return 1;

            try
            {
                using (var conn = new SQLiteConnection(AppsConnectionString))
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('ApplicationFile', 'ApplicationVersion', 'EvroRiaOwnedVersions');";
                        return command.ExecuteScalar().ToSafeLong() == 3 ? 0 : 2;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Apps Database is corrupt.", ex);
                return 2;
            }
        }

        private static void CreateAppsDatabase()
        {
            if (File.Exists(AppsDatabaseFullPath)) File.Move(AppsDatabaseFullPath, AppsDatabaseFullPath + Guid.NewGuid().ToString().Substring(0, 6) + ".oldapps");
            SQLiteConnection.CreateFile(AppsDatabaseFullPath);

            using (var conn = new SQLiteConnection(AppsConnectionString))
            {
                conn.Open();
                foreach (var sql in new[]
                {
                    @"CREATE TABLE ApplicationFile (ApplicationFileId STRING PRIMARY KEY, ApplicationId STRING, [Hash] STRING, [Cert] STRING, FullPath STRING,
                        ProcessPath STRING, InstalledBy STRING, CustomRule BOOLEAN, MinSize BIGINT, MaxSize BIGINT);",
                    "CREATE INDEX IDX_ApplicationFile_Hash ON ApplicationFile([Hash]);",
                    "CREATE TABLE ApplicationVersion (ApplicationId STRING PRIMARY KEY, [Value] BIGINT);",
                    "CREATE TABLE EvroRiaOwnedVersions (ApplicationId STRING PRIMARY KEY, [Value] BIGINT);"
                })
                {
                    using (var command = new SQLiteCommand(sql, conn))
                        command.ExecuteNonQuery();
                }
            }
        }

        private static void LoadCustomRulesFromAppsDatabase()
        {
            lock (_LockAppsFilesSQL)
            {
                using (var command = new SQLiteCommand("SELECT ApplicationFileId, ApplicationId, [Hash], [Cert], FullPath, ProcessPath, InstalledBy, MinSize, MaxSize FROM ApplicationFile WHERE CustomRule = 1", AppsFilesSQLConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var appFile = new ApplicationFileV2
                        {
                            ApplicationFileId = reader["ApplicationFileId"].ToSafeString(),
                            ApplicationId = reader["ApplicationId"].ToSafeString(),
                            Hash = reader["Hash"].ToSafeString(),
                            Cert = reader["Cert"].ToSafeString(),
                            FullPath = reader["FullPath"].ToSafeString(),
                            ProcessPath = reader["ProcessPath"].ToSafeString(),
                            InstalledBy = reader["InstalledBy"].ToSafeString(),
                            MinSize = reader["MinSize"].ToSafeLong(),
                            MaxSize = reader["MaxSize"].ToSafeLong()
                        };
                        AddItemFromAppFiles(appFile.ApplicationFileId, appFile);
                    }
                }
            }
        }

        /// <summary>
        /// Sets apps.db aside so that it is built and downloaded anew.
        /// </summary>
        public static void RemoveAppsDatabase()
        {
            try
            {
                CloseAppsConnections();
                if (File.Exists(AppsDatabaseFullPath)) File.Move(AppsDatabaseFullPath, AppsDatabaseFullPath + Guid.NewGuid().ToString().Substring(0, 6) + ".oldapps");
                AppFiles.Clear();
                Reg.PolicyVersion = 0;
                Reg.ResetAppsDatabase = 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The version (highest ApplicationFileId) of the files of an application or source; a new row with 0 when there is none.
        /// </summary>
        public static long GetApplicationVersion(string applicationId)
        {
            lock (_LockAppsFilesSQLUpdate)
            {
                if (AppsVersionSQLConnection.State != ConnectionState.Open) AppsVersionSQLConnection.Open();
                using (var command = new SQLiteCommand("SELECT [Value] FROM [ApplicationVersion] WHERE [ApplicationId] = @ApplicationId;", AppsVersionSQLConnection))
                {
                    command.Parameters.AddWithValue("@ApplicationId", applicationId);
                    var value = command.ExecuteScalar();
                    if (value != null && !(value is DBNull)) return value.ToSafeLong();
                }
                using (var command = new SQLiteCommand("INSERT OR IGNORE INTO [ApplicationVersion] ([ApplicationId], [Value]) VALUES (@ApplicationId, 0);", AppsVersionSQLConnection))
                {
                    command.Parameters.AddWithValue("@ApplicationId", applicationId);
                    command.ExecuteNonQuery();
                }
                return 0;
            }
        }

        public static long GetEvroRiaOwnedVersion(string applicationId)
        {
            lock (_lockEvroRiaOwnedVersionsSQL)
            {
                if (AppsVersionSQLConnection.State != ConnectionState.Open) AppsVersionSQLConnection.Open();
                using (var command = new SQLiteCommand("SELECT [Value] FROM [EvroRiaOwnedVersions] WHERE [ApplicationId] = @ApplicationId;", AppsVersionSQLConnection))
                {
                    command.Parameters.AddWithValue("@ApplicationId", applicationId);
                    return command.ExecuteScalar().ToSafeLong();
                }
            }
        }

        /// <summary>
        /// Stores the versions of the applications the vendor keeps (apps server: application id to version).
        /// </summary>
        public static void UpdateEvroRiaOwnedVersions()
        {
            var versions = Rest.Get<Dictionary<string, long>>(TargetApi.Apps, "ServiceApplicationFiles/GetEvroRiaOwnedVersions", null, 60000, new Dictionary<string, long>());
            lock (_lockEvroRiaOwnedVersionsSQL)
            {
                if (AppsVersionSQLConnection.State != ConnectionState.Open) AppsVersionSQLConnection.Open();
                foreach (var version in versions ?? new Dictionary<string, long>())
                {
                    using (var command = new SQLiteCommand(EvroRiaOwnedVersionsUpdateSQL, AppsVersionSQLConnection))
                    {
                        command.Parameters.AddWithValue("@ApplicationId", version.Key);
                        command.Parameters.AddWithValue("@Value", version.Value);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
        #endregion

        #region Database connections
        public static void CloseCertConnections()
        {
            CloseConnection(CertSQLConnection);
            CloseConnection(CertSQLUpdateConnection);
        }

        public static void CloseCoreConnections() => CloseConnection(CoreSQLConnection);

        public static void CloseDNSConnections()
        {
            CloseConnection(DNSSQLConnection);
            CloseConnection(DNSSQLUpdateConnection);
        }

        public static void CloseNACConnections()
        {
            CloseConnection(NACSQLConnection);
            CloseConnection(NACSQLUpdateConnection);
        }

        private static void CloseConnection(SQLiteConnection connection)
        {
            if (connection != null && connection.State == ConnectionState.Open) connection.Close();
        }
        #endregion

        #region Certificates
        public static string ExportToPEMOnly(X509Certificate certificate)
        {
            var base64 = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
            var pem = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
            for (var i = 0; i < base64.Length; i += 64)
                pem.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append('\n');
            return pem.Append("-----END CERTIFICATE-----").ToString();
        }

        /// <summary>
        /// True when the server validated the certificate (cert.db) or its chain builds on this computer.
        /// </summary>
        public static bool ValidCert(string pem, string sha)
        {
            if (IsValidCert(sha)) return true;

            try
            {
                using (var chain = new X509Chain())
                    return chain.Build(new X509Certificate2(Encoding.ASCII.GetBytes(pem)));
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Web
        /// <summary>
        /// GETs the url with the service's headers; empty on failure.
        /// </summary>
        public static string GetStringFromWebServer(string url, string apiUrl, string authKey, bool hasThreatOps)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 60000;
                request.Headers.Add("AuthKey", string.IsNullOrEmpty(authKey) ? Reg.ComputerAuthKey : authKey);
                request.Headers.Add("TLAPIURL", apiUrl);
                request.Headers.Add("ThreatOps", hasThreatOps.ToString());
                request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;

                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.Exception($"{ex.Message} {url}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// The server (host) of a url, the source the downloaded rows are keyed by.
        /// </summary>
        public static string GetSourceFromURL(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.ToLower() : url.ToSafeString().ToLower();
        }

        /// <summary>
        /// Posts a permission request to the server; its RequestID is empty when the server did not take it.
        /// </summary>
        public static PermissionRequestResult SendRequestJson(EvroRiaAction action, bool sendNotification, int statusId, string requestorReason, string requestorEmailAddress)
        {
            var request = new RequestPermission
            {
                Action = action,
                SendNotification = sendNotification,
                StatusId = statusId,
                RequestorReason = requestorReason,
                RequestorEmailAddress = requestorEmailAddress
            };
            return Rest.Post(TargetApi.Api, "RequestPermission", request, null, 10000, new PermissionRequestResult()) ?? new PermissionRequestResult();
        }

        /// <summary>
        /// The network control objects a computer on the network belongs to: from the server, or by challenging it.
        /// </summary>
        public static List<string> GetSourceObjectIds(IPAddress ipAddress)
        {
            if (ipAddress == null) return new List<string>();

            var objectIds = GetNetworkControlObjectsFromWeb(ipAddress.ToString());
            if (objectIds.Count == 0 && Cache.ComputerSettings.NetworkControlChallenge.Enabled)
                objectIds = NetworkControl.ChallengeIP(ipAddress.ToString()) ?? new List<string>();
            return objectIds;
        }
        #endregion

        #region Files
        private static readonly string[] _executableExtensions = { ".exe", ".dll", ".sys", ".ocx", ".com", ".scr", ".cpl", ".msi", ".msp", ".ps1", ".bat", ".cmd", ".vbs", ".js", ".jar" };

        public static bool IsExecutable(string path) => IsExecutable(path, string.Empty);

        public static bool IsExecutable(EvroRiaAction action) => IsExecutable(action.fullpath, action.processName);

        /// <summary>
        /// True for the executable file types, and for the types of the enforce-execute list ("ext:process") run by their process (any, when no process is named).
        /// </summary>
        public static bool IsExecutable(string path, string process)
        {
            var extension = Path.GetExtension(path ?? string.Empty).ToLower();
            if (string.IsNullOrEmpty(extension)) return false;
            if (_executableExtensions.Contains(extension)) return true;

            return Reg.EnforceExecuteFlagList.Select(f => f.Split(':')).Any(f =>
                "." + f[0].Trim().ToLower() == extension &&
                (string.IsNullOrEmpty(process) || f.Length < 2 || process.ToLower().EndsWith(f[1].Trim().ToLower())));
        }

        public static string WildCardToRegular(string value) => "^" + Regex.Escape(value).Replace("\\*", ".*") + "$";

        /// <summary>
        /// The content of a canary file, from the service configuration (appSettings CanaryContent{n}).
        /// </summary>
        public static string GetEasterEggFromConfig(int index)
        {
            return System.Configuration.ConfigurationManager.AppSettings["CanaryContent" + index] ?? string.Empty;
        }
        #endregion
    }
}
