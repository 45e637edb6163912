/*
 * Keeps a fixed set of program files in step with an update server, using SHA-256 hashes to decide
 * when to download. Initialize starts a background loop that runs while Cache reports running.
 * Each pass sleeps, restores missing files, calls ProcessUpdate against the configured update
 * path, then checks the result with ValidateEvroRiaFiles. ProcessUpdate asks the server for
 * hashes, compares them with each file's running and temporary hashes, and downloads new copies
 * beside the running file under a temporary name. Static flags and the hash and path fields on
 * each entry of ServiceHelper.EvroRiaFiles carry state between these calls; in this class a file
 * is moved into its running path only when the running copy is missing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Common.Models;
using System.Net.Http;

namespace CALTADEX.Service.Utilities.Helpers
{
    public static class ServiceUpdate
    {
        /// <summary>
        /// Prefix of the temporary download name built by GetTempNewFullPath, which also replaces
        /// dots in the file name and appends .tmp.
        /// </summary>
        private const string NewFilePrefix = "tltmpnew";
        /// <summary>
        /// Used both as the HttpClient timeout and as the maximum wait in
        /// GetFileListSha256FromServer, so one hash request can block its caller for up to ten
        /// minutes.
        /// </summary>
        private const int ApiRequestTimeoutMinutes = 10;

        /// <summary>
        /// Set only after InitializeEvroRiaFiles finishes a pass with a non-empty hash list. Until
        /// then ProcessUpdate returns early, and the post-update SHA check in ValidateEvroRiaFiles
        /// is skipped.
        /// </summary>
        private static bool _isFilesInitialized;
        private static readonly object _validateLocker = new object();
        private static readonly object _httpClientLocker = new object();
        /// <summary>
        /// Update path used by the most recent ProcessUpdate call, recorded even when that call
        /// failed; CheckForUpdates compares it with the configured path.
        /// </summary>
        private static string _lastUpdatePath = string.Empty;
        /// <summary>
        /// Re-entry flag read outside the lock: a caller that sees it set gets true back at once
        /// instead of waiting for the running validation.
        /// </summary>
        private static bool _isValidatingEvroRiaFiles = false;
        private static HttpClient _httpClient = null;
        /// <summary>
        /// UTC time of the last update whose post-update validation passed; null means the next
        /// loop pass will not be skipped by the one-hour rule.
        /// </summary>
        private static DateTime? _lastSuccessfulUpdate = null;

        /// <summary>
        /// Computed once from the entry assembly version; it names the update path for the running
        /// build and is used for initialization and recovery downloads.
        /// </summary>
        public static string RunningUpdatePath { get; } = GetRunningUpdatePath();
        public static bool IsInProgress { get; private set; } = false;

        public static void Initialize()
        {
            // Client and file setup run first on a pool thread, and the continuation then starts
            // the polling loop as a long-running task. With these options the continuation runs
            // even if the first task faulted.
            Task.Factory.StartNew(() =>
            {
                InitializeHttpClient();
                InitializeEvroRiaFiles();
            }, TaskCreationOptions.PreferFairness)
            .ContinueWith(_ => CheckForUpdates(), TaskContinuationOptions.LongRunning);
        }

        /// <summary>
        /// Polling loop that runs until Cache.IsRunning turns false. The delay before the next pass
        /// is 2 minutes after a validated update, 5 after failed validation and 10 after an
        /// exception.
        /// </summary>
        private static void CheckForUpdates()
        {
            try
            {
                var sleepTimeMinutes = 2;

                // Startup check of the running files; a failure clears the success time so the
                // first pass cannot be skipped.
                if (!ValidateEvroRiaFiles())
                {
                    _lastSuccessfulUpdate = null;
                }

                while (Cache.IsRunning)
                {
                    try
                    {
                        Thread.Sleep(TimeSpan.FromMinutes(sleepTimeMinutes));

                        // Checked again after the sleep so that a shutdown during the wait does
                        // not start another update.
                        if (!Cache.IsRunning) break;

                        RecoverMissedFiles();

                        var updatePath = Cache.ComputerSettings.UpdatePath;
                        // Skips the pass when the configured path is unchanged and the last
                        // success is under an hour old. Example: with a success at 10:00 UTC, a
                        // pass at 10:40 skips; a pass at 11:05 compares 10:00 with 10:05, fails
                        // the test and goes on to update.
                        if (updatePath == _lastUpdatePath && _lastSuccessfulUpdate.HasValue && _lastSuccessfulUpdate.Value >= DateTime.UtcNow.AddHours(-1))
                            continue;

                        // An empty path or the value noupdate turns updating off for this pass
                        // without stopping the loop.
                        if (string.IsNullOrEmpty(Cache.ComputerSettings.UpdatePath) || Cache.ComputerSettings.UpdatePath == "noupdate") continue;

                        ProcessUpdate();
                        // Post-update mode only compares downloaded temp hashes with server
                        // hashes; it does not look for missing files.
                        var validated = ValidateEvroRiaFiles(true);
                        if (validated)
                        {
                            _lastSuccessfulUpdate = DateTime.UtcNow;
                            sleepTimeMinutes = 2;
                        }
                        else
                        {
                            sleepTimeMinutes = 5;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        sleepTimeMinutes = 10;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Has two modes. The default reports and logs running files that are missing, ignoring
        /// files marked IsRemediator. Post-update mode, once initialization has finished, flags
        /// files whose temp hash is non-empty and differs from the server hash. Returns false if
        /// either check found anything.
        /// </summary>
        public static bool ValidateEvroRiaFiles(bool isPostUpdate = false)
        {
            if (_isValidatingEvroRiaFiles) return true;
            lock (_validateLocker)
            {
                // Raised inside the lock and cleared in finally, so an exception while checking or
                // logging cannot leave later calls returning true at once.
                _isValidatingEvroRiaFiles = true;

                var isValidated = true;
                var missingFiles = new List<string>();

                try
                {
                    foreach (var file in ServiceHelper.EvroRiaFiles)
                    {
                        if (isPostUpdate)
                        {
                            if (_isFilesInitialized && !string.IsNullOrEmpty(file.TmpNewFileSha256) && file.TmpNewFileSha256 != file.ServerFileSha256)
                            {
                                isValidated = false;
                                Log.Warning(file.RunningFileFullPath + " - Update File SHA Mismatch: The SHA that was downloaded " + file.TmpNewFileSha256 + " does not match the server SHA " + file.ServerFileSha256);
                            }
                        }
                        else if (!file.RunningFileExist && !file.IsRemediator)
                        {
                            missingFiles.Add(file.RunningFileFullPath);
                        }
                    }

                    if (missingFiles.Any())
                    {
                        Log.Error("Missing Files: " + string.Join(",", missingFiles));
                    }
                }
                finally
                {
                    _isValidatingEvroRiaFiles = false;
                }

                return isValidated && !missingFiles.Any();
            }
        }

        /// <summary>
        /// Guarded by IsInProgress and by successful initialization, so nothing is downloaded until
        /// the running-path hashes have loaded once.
        /// </summary>
        public static void ProcessUpdate()
        {
            if (IsInProgress || !InitializeEvroRiaFiles()) return;

            var updatePath = Cache.ComputerSettings.UpdatePath;
            try
            {
                IsInProgress = true;

                // One request for all file names against the configured update path. On any
                // failure this comes back empty, and the loop below then skips every existing
                // file.
                var fileListHashes = GetFileListSha256FromServer(ServiceHelper.EvroRiaFiles.Select(x => x.UpdateFileName), updatePath);

                foreach (var file in ServiceHelper.EvroRiaFiles)
                {
                    if (file.RunningFileExist)
                    {
                        // Files the server did not list are left untouched.
                        if (!fileListHashes.ContainsKey(file.UpdateFileName)) 
                        {
                            continue;
                        }
                        
                        file.ServerFileSha256 = fileListHashes[file.UpdateFileName];

                        if (CheckIfNeedToDownload(file))
                        {
                            Log.Info(updatePath + " update available for " + file.RunningFileFullPath + ". Current file SHA: " + file.RunningFileSha256 + " Download file SHA: " + file.ServerFileSha256);
                            // A leftover temp file from an earlier download is removed and its
                            // path cleared before the fresh download.
                            if (!string.IsNullOrEmpty(file.TmpNewFileFullPath) && File.Exists(file.TmpNewFileFullPath))
                                File.Delete(file.TmpNewFileFullPath);
                            file.TmpNewFileFullPath = string.Empty;
                            DownloadUpdate(file, updatePath);
                        }
                    }
                    else
                    {
                        // Missing files marked IsRemediator are never downloaded here.
                        if (file.IsRemediator)
                        {
                            continue;
                        }

                        // Missing files are downloaded even without a server hash, and an empty
                        // hash makes TryDeleteUnmatchedFile keep whatever arrives.
                        file.ServerFileSha256 = fileListHashes.ContainsKey(file.UpdateFileName) ? fileListHashes[file.UpdateFileName] : string.Empty;

                        Log.Error("File '" + file.RunningFileFullPath + "' is missing");

                        DownloadUpdate(file, updatePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                IsInProgress = false;
                // Recorded in finally, so a failed pass still counts as having tried this path.
                _lastUpdatePath = updatePath;
            }
        }

        /// <summary>
        /// For each missing file not marked IsRemediator, tries a verified download from the
        /// running build's update path and refreshes the stored running hash on success. An
        /// exception is logged and ends the pass.
        /// </summary>
        public static void RecoverMissedFiles()
        {
            try
            {
                foreach (var file in ServiceHelper.EvroRiaFiles)
                {
                    if (file.IsRemediator || file.RunningFileExist)
                    {
                        continue;
                    }

                    if (TryRecoverFile(file))
                    {
                        var fileSha = Crypto.GetFileSha256Checksum(file.RunningFileFullPath);
                        // The stored hash is recomputed from the file now on disk, not copied from
                        // the server value.
                        file.RunningFileSha256 = fileSha;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns true only when the temp file exists, a server hash is known and the two hashes
        /// differ; that file is then deleted. Otherwise the temp path and its freshly computed hash
        /// are stored again when the file exists, and both stay empty when it does not.
        /// </summary>
        public static bool TryDeleteUnmatchedFile(EvroRiaFile file)
        {
            var filenewFilePath = file.TmpNewFileFullPath;
            file.TmpNewFileSha256 = string.Empty;
            file.TmpNewFileFullPath = string.Empty;

            if (File.Exists(filenewFilePath))
            {
                var newFileSha = Crypto.GetFileSha256Checksum(filenewFilePath);
                if (!string.IsNullOrEmpty(file.ServerFileSha256) && !file.ServerFileSha256.Equals(newFileSha))
                {
                    Log.Error("File '" + filenewFilePath + "' SHA: " + newFileSha + " does not match source file SHA: '" + file.ServerFileSha256 + "'. Deleting it.");
                    File.Delete(filenewFilePath);
                    return true;
                }
                else
                {
                    file.TmpNewFileSha256 = newFileSha;
                    file.TmpNewFileFullPath = filenewFilePath;
                }
            }

            return false;
        }
        
        private static string GetRunningUpdatePath()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            var ver = $"{version.Major}.{version.Minor}";
            if (version.Build > 0) ver += $".{version.Build}";

            return ver;
        }

        /// <summary>
        /// On a hit, records the temp path and its hash on the file object so that the caller can
        /// move it into place.
        /// </summary>
        private static bool CheckIfUpdateFileExists(EvroRiaFile localFile)
        {
            var tmpNewFilePath = GetTempNewFullPath(localFile);
            if (File.Exists(tmpNewFilePath))
            {
                var fileSha = Crypto.GetFileSha256Checksum(tmpNewFilePath);
                localFile.TmpNewFileFullPath = tmpNewFilePath;
                localFile.TmpNewFileSha256 = fileSha;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: running file app.exe in folder D gives D\tltmpnewapp_exe.tmp.
        /// </summary>
        private static string GetTempNewFullPath(EvroRiaFile localFile)
        {
            var filename = localFile.RunningFileName.Replace(".", "_");

            return Path.Combine(localFile.DirectoryPath, NewFilePrefix + filename + ".tmp");
        }

        /// <summary>
        /// Download when the server hash is known, differs from the running hash and is not already
        /// held in a temp file. Also download when the temp hash equals the running hash but the
        /// recorded temp file has gone. Example: server A, running B, temp empty gives true; server
        /// A, running B, temp A gives false.
        /// </summary>
        private static bool CheckIfNeedToDownload(EvroRiaFile localFile)
        {
            return (!string.IsNullOrEmpty(localFile.ServerFileSha256) && localFile.ServerFileSha256 != localFile.RunningFileSha256 && localFile.TmpNewFileSha256 != localFile.ServerFileSha256) ||
                   (localFile.RunningFileSha256 == localFile.TmpNewFileSha256 && !string.IsNullOrWhiteSpace(localFile.TmpNewFileFullPath) && !File.Exists(localFile.TmpNewFileFullPath));
        }
        
        /// <summary>
        /// Double-checked locking, so concurrent first callers end up sharing one client.
        /// </summary>
        private static void InitializeHttpClient()
        {
            if (_httpClient == null)
            {
                lock (_httpClientLocker)
                {
                    if (_httpClient == null)
                    {
                        _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(ApiRequestTimeoutMinutes) };
                    }
                }
            }
        }

        private static void EnsureClientInitialized()
        {
            InitializeHttpClient();
        }

        /// <summary>
        /// Succeeds once. It fetches hashes for the running build's path, restores each missing
        /// listed file from a leftover temp file or from the server, and computes running hashes.
        /// An empty hash list or any exception leaves the flag false, so the next call tries again.
        /// </summary>
        private static bool InitializeEvroRiaFiles()
        {
            try
            {
                if (_isFilesInitialized) return true;

                var evroRiaFiles = ServiceHelper.EvroRiaFiles;

                var fileListHashes = GetFileListSha256FromServer(evroRiaFiles.Select(f => f.UpdateFileName), RunningUpdatePath);

                if (fileListHashes.Count == 0)
                {
                    Log.Warning("EvroRia files cannot be initialized. No files SHA were found.");
                    return false;
                }

                foreach (var evroRiaFile in ServiceHelper.EvroRiaFiles)
                {
                    if (fileListHashes.ContainsKey(evroRiaFile.UpdateFileName) && !evroRiaFile.RunningFileExist)
                    {
                        // A leftover temp file is used only when the configured path equals the
                        // running build's path.
                        if (CheckIfUpdateFileExists(evroRiaFile) && RunningUpdatePath == Cache.ComputerSettings.UpdatePath)
                        {
                            File.Move(evroRiaFile.TmpNewFileFullPath, evroRiaFile.RunningFileFullPath);
                            evroRiaFile.RunningFileSha256 = evroRiaFile.TmpNewFileSha256;
                            evroRiaFile.TmpNewFileFullPath = string.Empty;
                            evroRiaFile.TmpNewFileSha256 = string.Empty;
                            continue;
                        }
                        else if (!TryRecoverFile(evroRiaFile))
                        {
                            // A file that could not be recovered gets no running hash on this
                            // pass.
                            continue;
                        }
                    }

                    evroRiaFile.RunningFileSha256 = Crypto.GetFileSha256Checksum(evroRiaFile.RunningFileFullPath);
                }

                _isFilesInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                _isFilesInitialized = false;
            }
            
            return _isFilesInitialized;
        }

        /// <summary>
        /// Blocks for up to ten minutes; on timeout it returns an empty dictionary while the
        /// request task keeps running. Errors inside the async call are caught there, so Result
        /// returns that call's empty dictionary rather than throwing.
        /// </summary>
        private static Dictionary<string, string> GetFileListSha256FromServer(IEnumerable<string> filenames, string updatePath)
        {
            var syncResult = GetFileListSha256FromServerAsync(filenames, updatePath);
            var timeout = TimeSpan.FromMinutes(ApiRequestTimeoutMinutes);
            
            if (!syncResult.Wait(timeout)) 
            {
                Log.Error("Couldn't get the list of Sha256 for the files from the server");
                return new Dictionary<string, string>();
            }

            return syncResult.Result;
        }

        /// <summary>
        /// File names are sent as a JSON array in a header. The body is used only when
        /// WebResponseValidator accepts it against the Validation response header. A missing header
        /// makes GetValues throw, and the catch turns that into an empty result like any other
        /// failure.
        /// </summary>
        private static async Task<Dictionary<string, string>> GetFileListSha256FromServerAsync(IEnumerable<string> filenames, string updatePath)
        {
            var fileListHashes = new Dictionary<string, string>();
            var url = ApiHelper.GetTargetApiUrl(TargetApi.Service) + "/api/GetFileListSha256?ComputerId=" + Reg.ComputerId;
            try
            {
                EnsureClientInitialized();
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                request.Headers.Add("Filenames", JsonConvert.SerializeObject(filenames));
                request.Headers.Add("UpdatePath", updatePath);
                request.Headers.Add("CPU", SysInfo.CPU);
                request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);

                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadAsStringAsync();
                var isResponseValid = WebResponseValidator.GetIsWebResponseValid(result, response.Headers.GetValues("Validation").FirstOrDefault());
                if (isResponseValid)
                    fileListHashes = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                else
                    Log.Error("Response validation failure");
            }
            catch (Exception ex)
            {
                string files = string.Join(",", filenames);
                Log.Exception($"{ex.InnerException?.Message ?? ex.Message}. Files: {files}. Url: {url}", ex);
            }

            return fileListHashes;
        }

        /// <summary>
        /// Downloads into the temp name next to the running file, then checks it through
        /// TryDeleteUnmatchedFile. A kept download of healthservice.exe also triggers the health
        /// service setup.
        /// </summary>
        private static void DownloadUpdate(EvroRiaFile localFile, string updatePath)
        {
            try
            {
                //Get path for a temp file
                var tmpNewFullPath = GetTempNewFullPath(localFile);

                Log.Custom(LogLevel.None, "Downloading file " + localFile.UpdateFileName);
                
                //Check if it does not exist to recreate it
                if (!Directory.Exists(localFile.DirectoryPath))
                {
                    Directory.CreateDirectory(localFile.DirectoryPath);
                }

                if (DownloadFile(tmpNewFullPath, localFile.UpdateFileName, updatePath))
                {
                    //Set File and Path to file object
                    localFile.TmpNewFileFullPath = tmpNewFullPath;

                    // A hash mismatch deletes the download and stops here.
                    if (TryDeleteUnmatchedFile(localFile)) return;

                    if (localFile.RunningFileName.Equals("healthservice.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateHealthService(localFile.RunningFileFullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Update: " + ex.Message + " " + localFile.RunningFileFullPath, ex);
            }
        }

        /// <summary>
        /// Fetches repository/{updatePath}/{CPU}/{name} from the update API into filePath. On
        /// failure it logs the URL, adds the resolved server address when DNS returns one, and
        /// returns false.
        /// </summary>
        private static bool DownloadFile(string filePath, string downloadFileName, string updatePath)
        {
            var url = ApiHelper.GetTargetApiUrl(TargetApi.Update);
            var serverHTTPLocation = url + "/repository/" + updatePath + "/" + SysInfo.CPU + "/" + downloadFileName;

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers.Add("TLAPIURL", ApiHelper.UpdateServer);
                    webClient.DownloadFile(serverHTTPLocation, filePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Resolved only to enrich the log message.
                var resolvedIPAddress = Dns.GetHostAddresses(new Uri(url).Host).FirstOrDefault();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Server url: " + serverHTTPLocation);
                if (resolvedIPAddress != null) sb.Append($" IPAddress is: {resolvedIPAddress}");

                Log.Exception($"{ex.Message} {sb}", ex);
            }

            return false;
        }

        /// <summary>
        /// Downloads to a random name in the target folder and moves it into the running path only
        /// when its hash matches the server hash for the running build. The finally block removes
        /// the random file whenever it is still there, which is how a mismatched download gets
        /// deleted.
        /// </summary>
        private static bool TryRecoverFile(EvroRiaFile evroRiaFile)
        {
            var recoverPath = string.Empty;
            try
            {
                if (evroRiaFile.IsRemediator) return false;

                Log.Custom(LogLevel.Warning, $"File '{evroRiaFile.RunningFileFullPath}' cannot be found. Trying to recover...");

                var fileListHashes = GetFileListSha256FromServer(new[] { evroRiaFile.UpdateFileName }, RunningUpdatePath);
                string expectedSha;
                if (fileListHashes == null || !fileListHashes.TryGetValue(evroRiaFile.UpdateFileName, out expectedSha) || string.IsNullOrEmpty(expectedSha))
                {
                    Log.Error("File '" + evroRiaFile.RunningFileFullPath + "' cannot be recovered. No server SHA was found.");
                    return false;
                }

                recoverPath = Path.Combine(evroRiaFile.DirectoryPath, Path.GetRandomFileName());

                if (DownloadFile(recoverPath, evroRiaFile.UpdateFileName, RunningUpdatePath))
                {
                    var downloadedSha = Crypto.GetFileSha256Checksum(recoverPath);
                    if (!expectedSha.Equals(downloadedSha))
                    {
                        Log.Error("File '" + evroRiaFile.RunningFileFullPath + "' SHA: " + downloadedSha + " does not match source file SHA: '" + expectedSha + "'. Deleting it.");
                        return false;
                    }

                    File.Move(recoverPath, evroRiaFile.RunningFileFullPath);
                    Log.Custom(LogLevel.None, $"File '{evroRiaFile.RunningFileFullPath}' was recovered");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Custom(LogLevel.Exception, $"File '{evroRiaFile.RunningFileFullPath}' cannot be restored. {ex.Message}", false, CacheType.None, true);
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrEmpty(recoverPath) && File.Exists(recoverPath))
                        File.Delete(recoverPath);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Restarts the service when it exists, passing 30 * 1000 as the wait. Otherwise it
        /// registers the service with sc.exe using a quoted binary path and delayed automatic
        /// start. It then sets three restart failure actions of 60000 ms each and starts the
        /// service. Either way the deprecated service name and folder are then passed to
        /// RemoveDeprecatedHealthService.
        /// </summary>
        private static void UpdateHealthService(string fullpath)
        {
            var serviceName = "HealthTLService";
            var deprecatedServiceName = "HealthTService";
            var deprecatedFileDir = SysInfo.ProgramData + @"\healthtservice";

            if (ServiceHelper.DoesServiceExist(serviceName))
            {
                ServiceHelper.RestartService(serviceName, 30 * 1000);
            }
            else
            {
                var commandCreate = SysInfo.SystemPath + @"\sc.exe create " + serviceName + " binPath= \"\\\"" + fullpath + "\\\"\" start= \"delayed-auto\"";
                var commandRecover = SysInfo.SystemPath + @"\sc.exe failure " + serviceName + " actions=restart/60000/restart/60000/restart/60000 reset=0";

                ServiceHelper.RunCommand(commandCreate);
                ServiceHelper.RunCommand(commandRecover);
                ServiceHelper.StartService(serviceName, 30 * 1000);
            }
            
            ServiceHelper.RemoveDeprecatedHealthService(deprecatedServiceName, deprecatedFileDir, serviceName);
        }
    }
}
