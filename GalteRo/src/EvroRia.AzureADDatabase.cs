/*
 * Keeps a local SQLite store of Azure AD group member hashes in step with a server API and answers
 * whether any given hash belongs to a group. StartAzureADDatabase validates the file and rebuilds
 * it when validation fails, then opens the shared connections. DownloadAzureADGroupMembers pulls
 * pages of member changes, using a per-source watermark as its position. Each page's inserts,
 * deletes and new watermark are applied in one transaction on the update connection.
 * IsAzureADGroupSHAMatch then queries the member table, and UpdateAzureActiveDirectoryFromPolicies
 * starts a download only after a policy change or once an hour.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        #region Azure AD SQLite
        /// <summary>
        /// Parameterized statements for the AuthenicationKey table, each matching rows on the pair
        /// of IP address and authorization keyword.
        /// </summary>
        private const string AuthKeySelectSQL = @"SELECT [IPAddress], [AuthorizationKeyword], [DateTime]
                                                  FROM [AuthenicationKey] 
                                                  WHERE [IPAddress] = @IPAddress 
                                                  AND [AuthorizationKeyword] = @AuthorizationKeyword";
        private const string AuthKeyInsertSQL = @"INSERT INTO [AuthenicationKey] ([IPAddress], [AuthorizationKeyword], [DateTime])
                                                  VALUES (@IPAddress, @AuthorizationKeyword, @DateTime);";
        private const string AuthKeyUpdateSQL = @"UPDATE [AuthenicationKey] 
                                                  SET [DateTime] = @DateTime
                                                  WHERE IPAddress = @IPAddress
                                                  AND [AuthorizationKeyword] = @AuthorizationKeyword";
        private const string _wildcardSymbol = "*";

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetSystemTime(ref SYSTEMTIME st);

        [DllImport("kernel32.dll")]
        private static extern bool QueryFullProcessImageName(IntPtr hprocess, int dwFlags, StringBuilder lpExeName, out int size);

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(ProcessAccessFlags dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Returns false in three cases: the file is missing, it cannot be opened or holds no
        /// schema objects, or it has no AzureGroupVersion row. Exceptions are logged here, so
        /// callers only ever see the bool.
        /// </summary>
        public static bool ValidateAzureADDatabase()
        {
            if (!File.Exists(_azureADDBFullPath))
            {
                Log.Warning("AzureAD Database is Missing");
                return false;
            }

            try
            {
                using (var conn = new SQLiteConnection(AzureADConnectionString))
                {
                    conn.Open();
                    using (var cmdCheck = conn.CreateCommand())
                    {
                        // sqlite_master lists every table and index, so zero means the file has no
                        // schema at all. A file made by CreateFile and never populated is one such
                        // case, and it is treated as corrupt.
                        cmdCheck.CommandText = "SELECT COUNT(1) FROM sqlite_master;";
                        var value = cmdCheck.ExecuteScalar().ToSafeLong();
                        if (value == 0)
                        {
                            throw new Exception("Database is corrupt");
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception("AzureAD Database is corrupt.", ex);
                return false;
            }

            if (!ValidateAzureGroupDatabaseVersion())
            {
                Log.Warning("Azure Group Version Missing");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any exception, including a missing AzureGroupVersion table, yields false. If the scalar
        /// cannot be parsed, TryParse leaves count at 0, which also gives false.
        /// </summary>
        public static bool ValidateAzureGroupDatabaseVersion()
        {
            bool returnValue = false;
            try
            {
                using (var conn = new SQLiteConnection(AzureADConnectionString))
                {
                    conn.Open();

                    long count = 0;
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT (1) FROM [AzureGroupVersion]";
                        long.TryParse(Convert.ToString(command.ExecuteScalar()), out count);
                    }
                    if (count > 0) returnValue = true;

                    return returnValue;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }


        /// <summary>
        /// Retries until the schema is built or Cache.IsRunning turns false. Success breaks out
        /// before the sleep, while each failure adds a second to the wait, giving pauses of 1 s, 2
        /// s, 3 s and so on.
        /// </summary>
        public static void CreateAzureADDatabase()
        {
            int loopCount = 0;
            while (Cache.IsRunning)
            {
                try
                {
                    // An existing file is renamed rather than deleted. The suffix is the GUID
                    // minus its first five characters (31 characters) plus .tmp, so every attempt
                    // gets a distinct name.
                    if (File.Exists(_azureADDBFullPath)) File.Move(_azureADDBFullPath, _azureADDBFullPath + Guid.NewGuid().ToString().Substring(5) + ".tmp");
                    SQLiteConnection.CreateFile(_azureADDBFullPath);
                    // Member rows are keyed by the source-prefixed member id built in
                    // UpdateAzureGroupMembers.
                    string sql = @"CREATE TABLE AzureGroupMember (
                                       AzureGroupMemberId STRING PRIMARY KEY,
                                       GroupMemberSHA     STRING
                                   );";

                    using (var conn = new SQLiteConnection(AzureADConnectionString))
                    {
                        conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // IsAzureADGroupSHAMatch filters on GroupMemberSHA, so that column is
                        // indexed.
                        sql = @"CREATE INDEX IDX_AzureGroupMember_GroupMemberSHA 
                                    ON AzureGroupMember([GroupMemberSHA])";
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // Holds one download watermark per source, read by GetAzureADGroupVersion
                        // and written after each page.
                        sql = @"CREATE TABLE AzureGroupVersion (
                                    Source                  STRING PRIMARY KEY,
                                    AzureGroupMemberVersion BIGINT
                                );";
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        conn.Close();
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    loopCount++;
                }

                Thread.Sleep(TimeSpan.FromSeconds(loopCount));
            }
        }

        /// <summary>
        /// The database is rebuilt only when validation fails, and the connections are opened in
        /// either case. Errors are logged and not rethrown.
        /// </summary>
        public static void StartAzureADDatabase()
        {
            try
            {
                if (!ValidateAzureADDatabase())
                {
                    CreateAzureADDatabase();
                }
                OpenAzureADDatabaseConnections();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Moves the file aside with an .oldazad suffix and then clears Reg.ResetAzureADDatabase.
        /// Both steps share one try block, so a failed move leaves the flag set.
        /// </summary>
        public static void RemoveAzureADDatabase()
        {
            try
            {
                if (File.Exists(_azureADDBFullPath))
                {
                    File.Move(_azureADDBFullPath, _azureADDBFullPath + Guid.NewGuid().ToString().Substring(5) + ".oldazad");
                }
                Reg.ResetAzureADDatabase = 0;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }


        /// <summary>
        /// Returns the stored watermark for the source. When no row exists or the query throws, it
        /// inserts a row with version 0 and returns 0. For example, the first call for a new source
        /// creates its row, and later calls return whatever the download loop last wrote.
        /// </summary>
        public static long GetAzureADGroupVersion(string source)
        {
            long? returnValue = null;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(_sqlAzureGroupVersionGet, AzureADVersionSQLConnection))
                {
                    command.Parameters.AddWithValue("@Source", source);
                    returnValue = command.ExecuteScalar().ToSafeNullableLong();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // The insert sits outside the try, so its exceptions reach the caller.
            if (returnValue == null)
            {
                returnValue = 0;
                using (SQLiteCommand command = new SQLiteCommand(_sqlAzureGroupVersionInsert, AzureADVersionSQLConnection))
                {
                    command.Parameters.AddWithValue("@Source", source);
                    command.Parameters.AddWithValue("@AzureGroupMemberVersion", "0");
                    command.ExecuteNonQuery();
                }
            }
            return returnValue.Value;
        }


        public static bool IsAzureADGroupSHAMatch(List<string> groupMemberSHAList)
        {
            int returnCount = 0;
            if (Reg.EnableAzureADGroups == 0 || !groupMemberSHAList.Any()) return false;
            var parameterNames = groupMemberSHAList.Select((sha, index) => "@SHA" + index).ToList();
            string sql =
                $@"SELECT Count(1)
                            FROM [AzureGroupMember] 
                            WHERE GroupMemberSHA IN ({string.Join(",", parameterNames)});";
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(sql, AzureADGroupSQLConnection))
                {
                    for (int i = 0; i < parameterNames.Count; i++)
                    {
                        command.Parameters.AddWithValue(parameterNames[i], groupMemberSHAList[i]);
                    }
                    returnCount = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch
            {
                // ignored
            }
            return returnCount > 0;
        }

        /// <summary>
        /// Starts a download when the policy flag is set or more than 60 minutes have passed since
        /// the last one. The timestamp and flag are reset before the task starts, so repeated calls
        /// do not launch more runs.
        /// </summary>
        public static void UpdateAzureActiveDirectoryFromPolicies()
        {
            if (HasPolicyVersionChanged || LastAzureActiveDirectoryUpdate < DateTime.UtcNow.AddMinutes(-60))
            {
                // Captured before the flag is cleared, so the download knows whether a policy
                // change triggered it.
                var policiesUpdated = HasPolicyVersionChanged;
                LastAzureActiveDirectoryUpdate = DateTime.UtcNow;
                HasPolicyVersionChanged = false;
                Task.Factory.StartNew(() => DownloadAzureADGroupMembers(policiesUpdated));
            }
        }

        /// <summary>
        /// Returns at once if a run is in progress or none of the listed TLService features is
        /// enabled. The in-progress flag is cleared in finally, including when a request or
        /// database step throws.
        /// </summary>
        public static void DownloadAzureADGroupMembers(bool policiesUpdated)
        {
            if (_downloadAzureADInProgress)
                return;
            if (!TLService.HasElevation && !TLService.HasDefaultDeny && !TLService.HasRingFencing && !TLService.HasApplicationAudit && !TLService.HasStorageAudit && !TLService.HasStorageControl)
                return;
            _downloadAzureADInProgress = true;
            try
            {
            lock (_lockAzureADSQL)
            {
                // The dedicated update connection is created and opened on first use and then
                // reused by later runs.
                if (AzureADGroupSQLUpdateConnection == null) AzureADGroupSQLUpdateConnection = new SQLiteConnection(AzureADConnectionString);
                if (AzureADGroupSQLUpdateConnection.State != ConnectionState.Open) AzureADGroupSQLUpdateConnection.Open();

                string url = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/Azure/GetGroupMembersByOrgId/?computerid=" + Reg.ComputerId;

                // The request goes to the target API URL. The source key comes from the APIUrl
                // form of the same endpoint, and it prefixes stored member ids and keys the
                // watermark row.
                string source = GetSourceFromURL(ApiHelper.APIUrl + "/api/Azure/GetGroupMembersByOrgId/?computerid=" + Reg.ComputerId);

                bool results = false;
                bool eof = false;
                // Each pass re-reads the watermark from the database, where the previous pass's
                // transaction stored it. The server receives that watermark in the
                // AzureGroupMemberId header, along with a page size of 500.
                while (!eof)
                {
                    eof = false;
                    int pageSize = 500;

                    var azureGroupMemberId = GetAzureADGroupVersion(source);

                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Headers.Add("PageSize", Convert.ToString(pageSize));
                    httpWebRequest.Headers.Add("AzureGroupMemberId", azureGroupMemberId.ToSafeString());
                    httpWebRequest.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                    httpWebRequest.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                    // The value is in milliseconds, so 2,000,000 is about 33 minutes.
                    httpWebRequest.Timeout = 2000000;
                    httpWebRequest.Credentials = CredentialCache.DefaultCredentials;

                    string jsonReturn = "";

                    // A failed request throws out of the loop. Pages already committed keep their
                    // watermark, so the next run resumes after the last committed page.
                    using (WebResponse webResponse = httpWebRequest.GetResponse())
                    {
                        using (Stream stream = webResponse.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(stream))
                            {
                                jsonReturn = streamReader.ReadToEnd();
                                streamReader.Close();
                            }
                        }

                        webResponse.Close();
                    }
                    var returnList = JsonConvert.DeserializeObject<List<AzureADGroupMember>>(jsonReturn);

                    // This is overwritten on each page, so after the loop it reflects only the
                    // final page.
                    results = returnList.Any();

                    // Members and watermark commit together. If UpdateAzureGroupMembers rethrows,
                    // the transaction is disposed without commit and the whole page rolls back.
                    using (DbTransaction dbTransaction = AzureADGroupSQLUpdateConnection.BeginTransaction())
                    {
                        foreach (var item in returnList)
                        {
                            // The watermark becomes the highest member id seen. For example, a
                            // stored 1200 and a page of ids 1201 to 1700 writes 1700.
                            if (item.AzureGroupMemberId.ToSafeLong() > azureGroupMemberId) azureGroupMemberId = item.AzureGroupMemberId.ToSafeLong();
                            UpdateAzureGroupMembers(source, item);
                        }

                        // A page shorter than 500 ends the loop. A full page of exactly 500
                        // triggers another request, which may come back empty.
                        eof = returnList.Count < pageSize;

                        //Update Azure Group Member watermark version in Database.
                        using (SQLiteCommand command = new SQLiteCommand(_sqlAzureGroupVersionUpdate, AzureADGroupSQLUpdateConnection))
                        {
                            command.Parameters.AddWithValue("@AzureGroupMemberVersion", azureGroupMemberId);
                            command.Parameters.AddWithValue("@Source", source);
                            command.ExecuteNonQuery();
                        }

                        dbTransaction.Commit();
                    }
                }

                // The positive cache is cleared only when a policy change did not trigger this run
                // and the final page had rows. With bool operands, & gives the same result as &&.
                if (!policiesUpdated & results)
                {
                    evroRia.ClearPositiveCache();
                }

            }
            }
            finally
            {
                _downloadAzureADInProgress = false;
            }
        }

        /// <summary>
        /// Changes the passed member in place and rethrows after logging, so the caller's
        /// transaction aborts on any failed row.
        /// </summary>
        static void UpdateAzureGroupMembers(string source, AzureADGroupMember member)
        {
            // The source prefix keeps ids from different sources apart in the primary key; for
            // example, source S with id 42 becomes S42.
            member.AzureGroupMemberId = source + member.AzureGroupMemberId;
            member.GroupMemberSHA = member.GroupMemberSHA.ToUpper();

            try
            {
                // A delete removes the row of the related member id, prefixed with the source, not
                // the row of this change's own id.
                if (member.TransactionType == DbTransactionType.DELETE)
                {
                    string azureGroupMemberId = $"{source}{member.RelatedAzureGroupMemberId}";
                    using (SQLiteCommand command = new SQLiteCommand(_sqlAzureGroupMembersDelete, AzureADGroupSQLUpdateConnection))
                    {
                        command.Parameters.AddWithValue("@AzureGroupMemberId", azureGroupMemberId);
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (SQLiteCommand command = new SQLiteCommand(_sqlAzureGroupMembersInsert, AzureADGroupSQLUpdateConnection))
                    {
                        command.Parameters.AddWithValue("@AzureGroupMemberId", member.AzureGroupMemberId);
                        // The hash is uppercased above but lowered here, so stored hashes are
                        // always lower case.
                        command.Parameters.AddWithValue("@GroupMemberSHA", member.GroupMemberSHA.ToLower());
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e.Message + " - Inserting a single record; " + source, e);
                throw;
            }
        }
        #endregion
    }
}
