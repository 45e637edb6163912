/*
 * Manages the local Core SQLite database of known hashes. It downloads a full copy from the CDN,
 * trying a zip archive first and the plain database file second, and retries with growing waits
 * until the copy validates. StartWindowsCoreDatabase downloads only when validation fails, then
 * opens the connections and sets Cache.WindowsCoreLoaded. CoreFileValidation adds CoreCertificate
 * to actions whose hash is found. Until the database is loaded, it uses a Windows-directory path
 * check instead. Lookups run under _lockCoreSQL, and matching .dll and .sys hashes are remembered
 * in Cache.CoreFileHash so later checks skip the query.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        public static string CoreDatabaseFullPath => SysInfo.AssemblyPath + "\\" + CoreDatabaseFile;
        public static string CoreConnectionString => "Data Source=" + CoreDatabaseFullPath + ";Version=3;";

        public static string CoreSelectSQL => "SELECT [Hash] FROM [Core] WHERE [Hash] = @Hash;";

        public static string CoreInsertSQL => "INSERT OR IGNORE INTO [Core] ([hash]) VALUES (@hash);";

        public static string CoreDeleteSQL => "DELETE FROM [Core] Where [Hash] = @Hash";

        /// <summary>
        /// Major and minor version joined by a dot, with SysInfo.CPU appended with no separator.
        /// </summary>
        public static string OSVersion => $"{SysInfo.OS.Version.Major}.{SysInfo.OS.Version.Minor}{SysInfo.CPU}";

        /// <summary>
        /// Returns at once if a download is already flagged. Otherwise it loops until a downloaded
        /// copy validates, and the flag stays set through every retry.
        /// </summary>
        public static void DownloadInititalDatabase()
        {
            if (Cache.IsDownloadingCoreDB)
            {
                return;
            }

            while (true)
            {
                // Waits 30 seconds at a time while the drive holding the assembly path is low on
                // space, measured against one gigabyte.
                if (DriveHelper.IsLowDiskSpace(SysInfo.AssemblyPath.Substring(0, 1), DriveHelper.GigaByte))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(30));
                    continue;
                }

                // The wait comes before every attempt, including the first, and grows by 120,000
                // ms (two minutes) per attempt until it reaches 7,200,000 ms (two hours).
                Thread.Sleep(DownloadInitialCoreSleep);
                if (DownloadInitialCoreSleep < 7200000) DownloadInitialCoreSleep += 120000;
                CALTADEX.Service.Logger.Log.Info("Downloading full core database " + DownloadInitialCoreSleep);

                try
                {
                    Cache.IsDownloadingCoreDB = true;

                    if (File.Exists(CoreDatabaseFullPath))
                    {
                        try
                        {
                            // Connections are closed first, because an open database file cannot
                            // be moved.
                            CloseCoreConnections();
                            Thread.Sleep(100);

                            if (File.Exists(CoreDatabaseFullPath))
                            {
                                // The old file is renamed with six characters of a new GUID and
                                // ".oldcore", so the fresh download does not overwrite it.
                                File.Move(CoreDatabaseFullPath, CoreDatabaseFullPath + Guid.NewGuid().ToString().Substring(0, 6) + ".oldcore");
                            }
                        }
                        catch (Exception ex)
                        {
                            CALTADEX.Service.Logger.Log.Exception(ex);
                        }
                    }

                    // If the old file could not be moved aside, the attempt is dropped and the
                    // loop starts again with the next wait.
                    if (File.Exists(CoreDatabaseFullPath))
                    {
                        continue;
                    }

                    try
                    {
                        // Replace changes every "db" in the file name, not only the extension.
                        string targetPath = SysInfo.AssemblyPath + "\\" + CoreDatabaseFile.Replace("db", "zip");
                        DownloadCoreDatabase(CoreDatabaseFile.Replace("db", "zip"), targetPath);
                        // If the archive does not unpack, the plain database file is downloaded
                        // instead.
                        if (!FileService.DecompressFile(targetPath, SysInfo.AssemblyPath)) DownloadCoreDatabase(CoreDatabaseFile, CoreDatabaseFullPath);
                        File.Delete(targetPath);
                    }
                    catch (Exception ex)
                    {
                        CALTADEX.Service.Logger.Log.Exception(ex);
                        CALTADEX.Service.Logger.Log.Warning("Core database archive couldn't be downloaded. Starting download of Core database.");
                        DownloadCoreDatabase(CoreDatabaseFile, CoreDatabaseFullPath);
                    }

                    // A copy that fails validation leads to another attempt; the file stays in
                    // place and is renamed at the start of the next pass.
                    if (!Tasks.ValidateCoreDatabase())
                    {
                        CALTADEX.Service.Logger.Log.Warning("Core failed to validate after download");
                        continue;
                    }

                    Cache.IsDownloadingCoreDB = false;
                    CALTADEX.Service.Logger.Log.Info("Download of core database complete");
                }
                catch (Exception ex)
                {
                    // After the first failure with a proxy configured, the CDN is retried through
                    // the proxy. If that fails too, proxy use is turned off, the error is logged
                    // and the next pass comes after two minutes.
                    if (!ApiHelper.UseProxyForCDN & !string.IsNullOrEmpty(Reg.ProxyURL))
                    {
                        ApiHelper.UseProxyForCDN = true;
                    }
                    else
                    {
                        ApiHelper.UseProxyForCDN = false;
                        System.Threading.Thread.Sleep(TimeSpan.FromMinutes(2));
                        CALTADEX.Service.Logger.Log.Exception(ex);
                    }

                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Streams the response into targetPath in 16 KB chunks. FileMode.Create empties any
        /// existing file before the request is sent, so a failed request leaves an empty or partial
        /// file behind.
        /// </summary>
        private static void DownloadCoreDatabase(string sourceName, string targetPath)
        {
            var url = ApiHelper.GetTargetApiUrl(TargetApi.Cdn) + "/core/" + sourceName;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Headers.Add("TLAPIURL", "https://core-cdn.example");

            using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[16384];
                        int bytesRead;
                        do
                        {
                            bytesRead = stream.Read(buffer, 0, 16384);
                            fs.Write(buffer, 0, bytesRead);
                        }
                        while (bytesRead > 0);
                    }
                }
                fs.Close();
            }
        }

        /// <summary>
        /// Any exception is logged, and WindowsCoreLoaded stays false, so lookups keep using the
        /// path check.
        /// </summary>
        public static void StartWindowsCoreDatabase()
        {
            try
            {
                if (!Tasks.ValidateCoreDatabase())
                {
                    DownloadInititalDatabase();
                    ServiceConsole.WriteLine("Download Core Hashes");
                    Tasks.DownloadCoreHashes();
                    ServiceConsole.WriteLine("ResetCoreDatabaseInDriver");
                    // Set only on this download path, never when the existing database validated.
                    ResetCoreDatabaseInDriver = true;
                }

                ServiceConsole.WriteLine("Open Connection to Core Database");
                OpenCoreDatabaseConnections();
                ServiceConsole.WriteLine("Core File Loaded");
                Cache.WindowsCoreLoaded = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Ignores empty hashes. A hash already in Cache.CoreFileHash is certified at once. Before
        /// the database loads, or when it is marked bad, only files under the Windows directory are
        /// certified. Otherwise the database is queried. Only .dll and .sys hits outside three
        /// excluded paths are cached and marked skipProcessing; other hits are queried again each
        /// time.
        /// </summary>
        public static void CoreFileValidation(EvroRiaAction ta)
        {
            if (ta.hash.IsEmptyHash())
            {
                return;
            }

            if (Cache.CoreFileHash.ContainsKey(ta.hash))
            {
                ta.certs.Add(CoreCertificate);
                return;
            }

            if (!Cache.WindowsCoreLoaded || Cache.BadCore)
            {
                if (IsInWindowsPath(ta.fullpath))
                {
                    ta.certs.Add(CoreCertificate);
                }

                return;
            }

            lock (_lockCoreSQL)
            {
                try
                {
                    // Called before each query, inside the lock.
                    ValidateConnection();

                    using (SQLiteCommand cmd = CoreSQLConnection.CreateCommand())
                    {
                        cmd.CommandText = CoreSelectSQL;
                        cmd.Parameters.AddWithValue("@Hash", ta.hash);

                        // ExecuteScalar returns null when no row matches, and
                        // Convert.ToString(null) gives an empty string, so a miss adds nothing.
                        if (!string.IsNullOrEmpty(Convert.ToString(cmd.ExecuteScalar())))
                        {
                            ta.certs.Add(CoreCertificate);

                            if ((ta.fullpath.EndsWith(".dll") || ta.fullpath.EndsWith(".sys")) &&
                                !ta.fullpath.EndsWith("\\windows\\system32\\wpdmtp.dll") &&
                                !ta.fullpath.EndsWith("\\windows\\system32\\drivers\\applelowerfilter.sys") &&
                                !ta.fullpath.Contains("\\windows\\system32\\drivers\\usbaapl"))
                            {
                                Cache.CoreFileHash.TryAdd(ta.hash, ta.hash);
                                ta.skipProcessing = true;
                            }
                        }
                    }
                }
                catch (SQLiteException ex)
                {
                    Log.Exception(ex);
                    if (ex.ResultCode == SQLiteErrorCode.Corrupt)
                    {
                        // A corrupt-database error starts a repair in the background and does not
                        // wait for it.
                        Task.Factory.StartNew(() => Tasks.RepairCoreDatabase());
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// True only when the path starts with the Windows directory and continues at a backslash.
        /// With "c:\windows", "c:\windows\a.dll" matches and "c:\windowsold\a.dll" does not. The
        /// comparison is case-sensitive.
        /// </summary>
        private static bool IsInWindowsPath(string fullPath)
        {
            string windowsPath = SysInfo.WindowsPath;
            if (string.IsNullOrEmpty(windowsPath) || !fullPath.StartsWith(windowsPath))
                return false;

            return fullPath.Length == windowsPath.Length || windowsPath.EndsWith("\\") || fullPath[windowsPath.Length] == '\\';
        }
    }
}
