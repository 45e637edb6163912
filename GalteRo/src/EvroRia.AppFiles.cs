/*
 * Keeps application-file rules from a web API in step with a local SQLite table and the in-memory
 * AppFiles map. DownloadAppFiles fetches organization-wide files page by page, starting from the
 * highest file id already stored. DownloadAppFilesForApplications instead posts a list of
 * per-application last-seen ids, and it asks again for any application whose page came back full.
 * Both pass each record to UpdateAppFilesData, which normalizes case, prefixes the id with a
 * source string, and inserts or deletes the row. Rows with path, certificate or installer criteria
 * are also turned into wildcard patterns and added to AppFiles. Each response is committed in one
 * transaction together with the new high-water id in ApplicationVersion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using Newtonsoft.Json;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Builds the request list, then loops: each POST returns one package per application, the
        /// list is cleared, and only packages that filled a whole page are queued again with their
        /// highest file id. The loop ends on the first response in which no package filled a page.
        /// </summary>
        public static void DownloadAppFilesForApplications(List<string> apps, AppOwner appOwner)
        {
            // Returns before the shared connection is created or opened if the cache is not
            // running.
            if (!Cache.IsRunning)
                return;

            // The update connection is shared with the other download method and opened on first
            // use, then left open.
            if (AppsFilesSQLConnectionUpdate == null)
                AppsFilesSQLConnectionUpdate = new SQLiteConnection(AppsConnectionString);

            if (AppsFilesSQLConnectionUpdate.State != ConnectionState.Open)
                AppsFilesSQLConnectionUpdate.Open();

            // Sent as a header; a package holding exactly this many files is treated as possibly
            // having more to fetch.
            int pageSize = 20000;
            List<ApplicationVersion> applicationVersions = new List<ApplicationVersion>();

            string source;
            string url;

            if (appOwner == AppOwner.EvroRia)
            {
                source = ApiHelper.AppsAPIUrl;
                url = ApiHelper.GetTargetApiUrl(TargetApi.Apps) + "api/ServiceApplicationFiles/GetByAppId/?computerid=" + Reg.ComputerId;
                // Runs before the loop below, which compares each app against
                // GetEvroRiaOwnedVersion.
                UpdateEvroRiaOwnedVersions();
            }
            else
            {
                source = ApiHelper.APIUrl;
                url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "api/ServiceApplicationFiles/GetByAppId/?computerid=" + Reg.ComputerId;
            }

            // Built from the base source, not from url; UpdateAppFilesData puts it in front of
            // every stored file id and delete key.
            string targetSource = GetSourceFromURL(source + "api/ServiceApplicationFiles/GetByAppId/?computerid=" + Reg.ComputerId);

            foreach (string app in apps)
            {
                bool addApp = false;

                if (!string.IsNullOrEmpty(app))
                {
                    // The version stored locally for this app, sent as ApplicationFileId so the
                    // request carries the last id already held.
                    long applicationFileId = GetApplicationVersion(app);

                    if (appOwner == AppOwner.EvroRia)
                    {
                        long evroRiaOwnedVersion = GetEvroRiaOwnedVersion(app);
                        // For example, an owned version of 120 against a local 100 queues the app;
                        // 100 against 100 skips it.
                        addApp = evroRiaOwnedVersion > applicationFileId;
                    }
                    else
                    {
                        addApp = true;
                    }

                    if (addApp)
                    {
                        ApplicationVersion applicationVersion = new ApplicationVersion()
                        {
                            ApplicationId = app,
                            ApplicationFileId = applicationFileId.ToString()
                        };
                        applicationVersions.Add(applicationVersion);
                    }
                }
            }

            // The same list object is sent, cleared and refilled, so its contents at the top of
            // each pass are exactly the apps still to page through.
            while (applicationVersions.Any())
            {
                string strJSON = "";

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    // 2,000,000 ms, roughly 33 minutes.
                    request.Timeout = 2000000;
                    request.Method = "POST";
                    request.Headers.Add("PageSize", pageSize.ToSafeString());
                    request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                    // Carries the base source rather than the request URL.
                    request.Headers.Add("TLAPIURL", source);
                    request.Headers.Add("TLVERSION", Reg.EvroRiaVersion);
                    request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");
                    request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(applicationVersions));
                    request.ContentType = "application/json";
                    request.ContentLength = bytes.Length;

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }

                    using (HttpWebResponse resp = (HttpWebResponse)request.GetResponse())
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            strJSON = sr.ReadToEnd();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Thrown out of the method; pages committed on earlier passes stay in the
                    // database.
                    throw new Exception("Unable to connect; " + e.Message + " " + url);
                }

                List<ApplicationPackage> applicationPackages = JsonConvert.DeserializeObject<List<ApplicationPackage>>(strJSON);

                // Cleared before the packages are read, so only packages that fill a page on this
                // pass are requested again.
                applicationVersions.Clear();

                // Serializes writes on the shared update connection, which takes one transaction
                // at a time.
                lock (_LockAppsFilesSQLUpdate) // unable to handle multiple operations at the same time
                {
                    using (DbTransaction dbTransaction = AppsFilesSQLConnectionUpdate.BeginTransaction())
                    {
                        foreach (ApplicationPackage applicationPackage in applicationPackages)
                        {
                            // Highest file id in this package, starting from 0 so an empty package
                            // yields 0.
                            long applicationFileId = 0;

                            foreach (ApplicationFileV2 applicationFile in applicationPackage.ApplicationFiles)
                            {
                                // The maximum is taken before the skip below, so skipped files
                                // still move the stored version forward.
                                if (applicationFile.ApplicationFileId.ToSafeLong() > applicationFileId)
                                    applicationFileId = applicationFile.ApplicationFileId.ToSafeLong();

                                // Files of this single application id are not stored; their hash
                                // goes to Tasks.DeleteFromCore instead.
                                if (applicationFile.ApplicationId == "7374dc7e-6f5f-4db7-8296-3aeaf58cab25")
                                {
                                    Tasks.DeleteFromCore(applicationFile.Hash);
                                    continue;
                                }

                                UpdateAppFilesData(targetSource, applicationFile);
                            }

                            // With pageSize 20000, a package of 20000 files whose highest id is
                            // 55000 is queued again with 55000; a package of 19999 ends paging for
                            // that app.
                            if (applicationPackage.ApplicationFiles.Count == pageSize)
                            {
                                ApplicationVersion applicationVersion = new ApplicationVersion();
                                applicationVersion.ApplicationFileId = applicationFileId.ToSafeString();
                                applicationVersion.ApplicationId = applicationPackage.ApplicationId;
                                applicationVersions.Add(applicationVersion);
                            }

                            // An empty package leaves the stored version as it was, instead of
                            // resetting it to 0.
                            if (applicationPackage.ApplicationFiles.Count > 0)
                            {
                                using (SQLiteCommand cmd = AppsFilesSQLConnectionUpdate.CreateCommand())
                                {
                                    cmd.CommandText = "UPDATE [ApplicationVersion] SET [Value] = @NewVersion WHERE [ApplicationId] = @ApplicationId;";
                                    cmd.Parameters.AddWithValue("@NewVersion", applicationFileId.ToSafeString());
                                    cmd.Parameters.AddWithValue("@ApplicationId", applicationPackage.ApplicationId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // One commit covers every package in this response, including the version
                        // updates.
                        dbTransaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Pages through all files for the organization. Each pass reads the stored version, sends
        /// it as ApplicationFileVer, applies the records and stores the highest id seen. The loop
        /// stops only on a page shorter than pageSize, so 45000 new files take three requests
        /// (20000, 20000, 5000), and a final page of exactly 20000 triggers one more request.
        /// </summary>
        public static void DownloadAppFiles()
        {
            if (!Cache.IsRunning)
                return;

            // Runs when Elevation, DefaultDeny or RingFencing is set, or when ApplicationAudit is
            // set.
            if (!(!TLService.HasElevation && !TLService.HasDefaultDeny && !TLService.HasRingFencing) || TLService.HasApplicationAudit)
            {
                if (AppsFilesSQLConnectionUpdate == null)
                    AppsFilesSQLConnectionUpdate = new SQLiteConnection(AppsConnectionString);

                if (AppsFilesSQLConnectionUpdate.State != ConnectionState.Open)
                    AppsFilesSQLConnectionUpdate.Open();

                bool allAppsLoaded = false;
                int pageSize = 20000;
                long appFileVer = 0;
                string url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/ServiceApplicationFiles/GetByOrgId/?computerid=" + Reg.ComputerId;
                // This source string is both the ApplicationVersion key and the prefix for stored
                // file ids.
                string source = GetSourceFromURL(ApiHelper.APIUrl + "/api/ServiceApplicationFiles/GetByOrgId/?computerid=" + Reg.ComputerId);

                while (!allAppsLoaded)
                {
                    allAppsLoaded = false;
                    // Re-read each pass; the previous pass committed its highest id, so this
                    // becomes the starting point for the next page.
                    appFileVer = GetApplicationVersion(source);

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Headers.Add("PageSize", pageSize.ToString());
                    request.Headers.Add("ApplicationFileVer", appFileVer.ToString());
                    request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                    request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                    request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");
                    request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
                    request.Timeout = 2000000;
                    request.Credentials = CredentialCache.DefaultCredentials;

                    string json = "";

                    // No catch here, so a network or HTTP failure leaves the method and the loop.
                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream dataStream = response.GetResponseStream())
                        {
                            using (StreamReader sreader = new StreamReader(dataStream))
                            {
                                json = sreader.ReadToEnd();
                                sreader.Close();
                            }
                        }
                        response.Close();
                    }

                    List<ApplicationFileV2> applicationFilesV2 = JsonConvert.DeserializeObject<List<ApplicationFileV2>>(json);

                    using (DbTransaction dbTransaction = AppsFilesSQLConnectionUpdate.BeginTransaction())
                    {
                        foreach (ApplicationFileV2 applicationFile in applicationFilesV2)
                        {
                            if (applicationFile.ApplicationFileId.ToSafeLong() > appFileVer)
                                appFileVer = applicationFile.ApplicationFileId.ToSafeLong();

                            UpdateAppFilesData(source, applicationFile);
                        }

                        if (applicationFilesV2.Count < pageSize)
                            allAppsLoaded = true;

                        // Runs even when the page is empty, writing back the unchanged version.
                        using (SQLiteCommand cmd = AppsFilesSQLConnectionUpdate.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE [ApplicationVersion] SET [Value] = @NewVersion WHERE [ApplicationId] = @ApplicationId;";
                            cmd.Parameters.AddWithValue("@NewVersion", appFileVer);
                            cmd.Parameters.AddWithValue("@ApplicationId", source);
                            cmd.ExecuteNonQuery();
                        }

                        dbTransaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes the record (hash upper case, the other text fields lower case) and prefixes
        /// its id with source. It then deletes the row named by RelatedAppFileId or inserts the
        /// record. INSERT OR IGNORE leaves an existing row with the same id untouched. The object
        /// passed in is changed in place, and callers reuse it afterwards. Errors inside the try
        /// are logged and swallowed, so the caller's transaction goes on with the next record.
        /// </summary>
        private static void UpdateAppFilesData(string source, ApplicationFileV2 applicationFile)
        {
            string insertSQL = @"INSERT OR IGNORE INTO applicationfile (ApplicationFileId, ApplicationId, [Hash], [Cert], FullPath, ProcessPath, InstalledBy, CustomRule, MinSize, MaxSize)
                                 VALUES (@ApplicationFileId, @ApplicationId, @Hash, @Cert, @FullPath, @ProcessPath, @InstalledBy, @CustomRule, @MinSize, @MaxSize);";

            string deleteSQL = @"DELETE FROM applicationfile 
                                 WHERE ApplicationFileId = @ApplicationFileId";

            if (!Cache.IsRunning)
                return;

            // For example, source "src" and id "42" give "src42", the key used in both the table
            // and AppFiles.
            applicationFile.ApplicationFileId = source + applicationFile.ApplicationFileId;
            applicationFile.Hash = applicationFile.Hash.ToUpper();
            applicationFile.Cert = applicationFile.Cert.ToLower();
            applicationFile.ProcessPath = applicationFile.ProcessPath.ToLower();
            applicationFile.InstalledBy = applicationFile.InstalledBy.ToLower();
            applicationFile.FullPath = applicationFile.FullPath.ToLower();
            applicationFile.ApplicationId = applicationFile.ApplicationId.ToLower();

            try
            {
                if (applicationFile.TransactionType == TransactionType.Delete)
                {
                    // A delete record names its target through RelatedAppFileId, prefixed the same
                    // way as stored ids; its own id is not used.
                    var applicationFileId = $"{source}{applicationFile.RelatedAppFileId}";

                    using (SQLiteCommand cmd = AppsFilesSQLConnectionUpdate.CreateCommand())
                    {
                        cmd.CommandText = deleteSQL;
                        cmd.Parameters.AddWithValue("@ApplicationFileId", applicationFileId);
                        cmd.ExecuteNonQuery();
                        // The row and the in-memory entry are removed together, so AppFiles does
                        // not keep a rule the table no longer has.
                        RemoveItemFromAppFiles(applicationFileId);
                    }
                }
                else
                {
                    using (SQLiteCommand cmd = AppsFilesSQLConnectionUpdate.CreateCommand())
                    {
                        bool customRule = false;

                        // Any path, installer or certificate value makes this a custom rule; a
                        // record with only a hash is stored in the table but not added to
                        // AppFiles.
                        if (!string.IsNullOrEmpty(applicationFile.FullPath) || !string.IsNullOrEmpty(applicationFile.ProcessPath) ||
                            !string.IsNullOrEmpty(applicationFile.InstalledBy) || !string.IsNullOrEmpty(applicationFile.Cert))
                        {
                            customRule = true;
                        }

                        cmd.CommandText = insertSQL;
                        cmd.Parameters.AddWithValue("@ApplicationFileId", applicationFile.ApplicationFileId);
                        cmd.Parameters.AddWithValue("@ApplicationId", applicationFile.ApplicationId);
                        cmd.Parameters.AddWithValue("@Hash", applicationFile.Hash);
                        cmd.Parameters.AddWithValue("@Cert", applicationFile.Cert);
                        cmd.Parameters.AddWithValue("@FullPath", applicationFile.FullPath);
                        cmd.Parameters.AddWithValue("@ProcessPath", applicationFile.ProcessPath);
                        cmd.Parameters.AddWithValue("@InstalledBy", applicationFile.InstalledBy);
                        cmd.Parameters.AddWithValue("@MinSize", applicationFile.MinSize);
                        cmd.Parameters.AddWithValue("@MaxSize", applicationFile.MaxSize);
                        cmd.Parameters.AddWithValue("@CustomRule", customRule);
                        cmd.ExecuteNonQuery();

                        if (customRule)
                        {
                            // Gets the prefixed id, which matches the key used for removal.
                            AddItemFromAppFiles(applicationFile.ApplicationFileId, applicationFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex.Message + " - Inserting a single record; " + source, ex);
            }
        }

        /// <summary>
        /// Turns '*' wildcards into anchored regex patterns, collapses repeated wildcards, and adds
        /// the record to AppFiles. ProcessPath and FullPath are converted only when not prefixed
        /// "regex:"; InstalledBy is converted whenever it has a '*'. For "c:\tools\*.exe" the '*'
        /// becomes '%' so Regex.Escape leaves it alone, and after escaping '%' becomes ".*", giving
        /// "^c:\\tools\\.*\.exe$". A literal '%' in the value also ends up as ".*".
        /// </summary>
        private static void AddItemFromAppFiles(string applicationFileId, ApplicationFileV2 applicationFile)
        {
            if (!applicationFile.ProcessPath.StartsWith("regex:") && applicationFile.ProcessPath.Contains("*"))
            {
                applicationFile.ProcessPathRegexPattern = ("^" + Regex.Escape(applicationFile.ProcessPath.Replace("*", "%")) + "$").Replace("%", ".*");
            }

            if (!applicationFile.FullPath.StartsWith("regex:") && applicationFile.FullPath.Contains("*"))
            {
                applicationFile.FullPathRegexPattern = ("^" + Regex.Escape(applicationFile.FullPath.Replace("*", "%")) + "$").Replace("%", ".*");
            }

            if (applicationFile.InstalledBy.Contains("*"))
            {
                applicationFile.InstalledByRegexPattern = ("^" + Regex.Escape(applicationFile.InstalledBy.Replace("*", "%")) + "$").Replace("%", ".*");
            }

            // These clean-ups change the stored fields after the patterns above have been built.
            if (applicationFile.ProcessPath.Contains("**") || applicationFile.ProcessPath.Contains(".*.*"))
            {
                Log.Error("Invalid custom rule; ProcessPath:" + applicationFile.ProcessPath);
                applicationFile.ProcessPath = CleanConsecutiveWildcards(applicationFile.ProcessPath);
            }

            if (applicationFile.FullPath.Contains("**") || applicationFile.FullPath.Contains(".*.*"))
            {
                Log.Error("Invalid custom rule; FullPath:" + applicationFile.FullPath);
                applicationFile.FullPath = CleanConsecutiveWildcards(applicationFile.FullPath);
            }

            if (applicationFile.InstalledBy.Contains("**") || applicationFile.InstalledBy.Contains(".*.*"))
            {
                Log.Error("Invalid custom rule; InstalledBy:" + applicationFile.InstalledBy);
                applicationFile.InstalledBy = CleanConsecutiveWildcards(applicationFile.InstalledBy);
            }

            // Each "regex:" field must hold a valid expression after its six-character prefix; if
            // any fails, the record is left out of AppFiles but stays in the table.
            if (((!applicationFile.ProcessPath.StartsWith("regex:") || RegexHelper.IsValidRegex(applicationFile.ProcessPath.Substring(6))) &&
                (!applicationFile.FullPath.StartsWith("regex:") || RegexHelper.IsValidRegex(applicationFile.FullPath.Substring(6)))) &&
                (!applicationFile.InstalledBy.StartsWith("regex:") || RegexHelper.IsValidRegex(applicationFile.InstalledBy.Substring(6))))
            {
                // TryAdd does not replace an entry that already has this id.
                AppFiles.TryAdd(applicationFileId, applicationFile);
            }
        }

        private static void RemoveItemFromAppFiles(string applicationFileId)
        {
            try
            {
                // Removing an id that is not present just returns false.
                AppFiles.TryRemove(applicationFileId, out _);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Collapses runs of '*' to one '*', then repeatedly replaces ".*.*" with ".*". A single
        /// Replace is not enough: ".*.*.*" becomes ".*.*" after one pass and ".*" after the second.
        /// If the value contains neither sequence, the result is an empty string, so callers only
        /// call it when one is present.
        /// </summary>
        public static string CleanConsecutiveWildcards(string value)
        {
            string newString = "";

            if (value.Contains("**"))
            {
                StringBuilder sb = new StringBuilder();
                foreach (char c in value.ToCharArray())
                {
                    // Appends each character except a '*' that directly follows another '*', so
                    // "a***b" becomes "a*b".
                    if (sb.Length == 0 || c != '*' || sb[sb.Length - 1] != c) sb.Append(c);
                }
                newString = sb.ToString();
            }

            if (value.Contains(".*.*"))
            {
                // Starts from the first step's result when it ran, so both clean-ups apply.
                newString = string.IsNullOrEmpty(newString) ? value : newString;
                while (newString.Contains(".*.*"))
                {
                    newString = newString.Replace(".*.*", ".*");
                }
            }

            return newString;
        }

        /// <summary>
        /// Checks the policies only when ApplicationAudit, Elevation or DefaultDeny is set, or when
        /// RingFencing is set. It returns false when the policies are null, number fewer than five,
        /// or ValidateAppsDatabase returns non-zero. An exception is logged, and the method still
        /// returns true.
        /// </summary>
        public static bool ValidateAppPolicies()
        {
            try
            {
                if (!(!TLService.HasApplicationAudit && !TLService.HasElevation && !TLService.HasDefaultDeny) || TLService.HasRingFencing)
                {
                    if (Cache.ApplicationPolicies == null)
                    {
                        Log.Error("Policies are null");
                        return false;
                    }

                    if (Cache.ApplicationPolicies.Count < 5)
                    {
                        Log.Error($"Policy count below 5");
                        return false;
                    }

                    if (ValidateAppsDatabase() != 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return true;
        }
    }
}
