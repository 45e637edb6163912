/*
 * Keeps a SQLite store of pre-authorization hosts and of per-IP authentication keywords.
 * StartNACDatabase validates the file. It either rebuilds the file through CreateNACDatabase,
 * which opens the connections and downloads the host list, or it only opens the connections.
 * DownloadPreAuthorizationHosts replaces the AuthorizationHost table with a list from the web API,
 * then LoadPreAuthorizationHosts copies that table into the shared Cache.PreAuthorizationHosts
 * collection. UpdateAuthenicationKeys writes keyword rows through NACSQLUpdateConnection, and
 * GetAuthenicationKey reads them through NACSQLConnection, each under its own lock.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Security;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Checks to see if a NAC database is there and checks that it is not corrupt
        /// </summary>
        /// <returns></returns>
        public static bool ValidateNACDatabase()
        {
            // A missing file is reported as invalid, which makes StartNACDatabase create it.
            if (!File.Exists(NACDBFullPath))
            {
                Log.Error("NAC Database is Missing", false);
                return false;
            }

            try
            {
                using (var connection = new SQLiteConnection(NACConnectionString))
                {
                    connection.Open();
                    using (var myCmd = connection.CreateCommand())
                    {
                        myCmd.CommandText =
                            "SELECT COUNT(1) FROM sqlite_master;";
                        // A zero count in sqlite_master means no tables or indexes exist, so the
                        // file is treated as corrupt.
                        var countObj = myCmd.ExecuteScalar().ToSafeLong();
                        if (countObj == 0)
                        {
                            throw new Exception("Database is corrupt");
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Open errors, query errors and the zero-count case all return false here.
                Log.Exception("NAC Database is corrupt.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts NAC database, creates the database if missing and validates.
        /// </summary>
        public static void StartNACDatabase()
        {
            try
            {
                // Only the valid branch opens connections here, because CreateNACDatabase opens
                // them after building the schema.
                if (!ValidateNACDatabase())
                {
                    CreateNACDatabase();
                }
                else
                {
                    OpenNACDatabaseConnections();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Creates the database and all of the tables.
        /// </summary>
        public static void CreateNACDatabase()
        {
            try
            {
                // The old file is kept under a name with a GUID fragment and a ".tmp" suffix
                // rather than being overwritten.
                if (File.Exists(NACDBFullPath))
                    File.Move(NACDBFullPath, NACDBFullPath + Guid.NewGuid().ToString().Substring(5) + ".tmp");
                SQLiteConnection.CreateFile(NACDBFullPath);
                using (var conn = new SQLiteConnection())
                {
                    conn.ConnectionString = NACConnectionString;
                    conn.Open();

                    // AuthorizationHost holds the host/keyword pairs downloaded from the API, and
                    // its Host index serves lookups on that column.
                    var sql = @"CREATE TABLE AuthorizationHost(               
                                   [Host] TEXT,
                                   [Keyword] TEXT)";
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    sql = @"CREATE INDEX IDX_AuthorizationHost_Host
                            ON AuthorizationHost([Host])";
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    // UpdateAuthenicationKeys keeps one row per IP and keyword pair, and the
                    // composite index below matches that pair lookup.
                    sql = @"CREATE TABLE AuthenicationKey(
                            [IPAddress] TEXT,
                            [AuthorizationKeyword] TEXT,
                            [DateTime] TEXT)";
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    sql = @"CREATE INDEX IDX_AuthenicationKey_IPAddress
                            ON AuthenicationKey([IPAddress], [AuthorizationKeyword])";
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    conn.Close();
                }

                // The connections open after the schema exists, since
                // DownloadPreAuthorizationHosts writes through NACSQLConnection.
                OpenNACDatabaseConnections();

                // A new database gets its host list fetched right away instead of starting empty.
                DownloadPreAuthorizationHosts();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Submits An Authentication Keyword For The Specified IP Address
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="authKeyword"></param>
        /// <param name="timeStamp"></param>
        public static void UpdateAuthenicationKeys(IPAddress ip, string authKeyword, DateTime timeStamp)
        {
            // Holding _lockNACUpdateSQL across the lookup and the write stops two concurrent calls
            // from both seeing no row and both inserting one.
            lock (_lockNACUpdateSQL)
            {
                var networkAuthorization = new NetworkAuthorization
                {
                    IPAddress = ip,
                    AuthorizationKeyword = authKeyword,
                    Datetime = timeStamp
                };
                var tmpString = string.Empty;
                using (var command = new SQLiteCommand(AuthKeySelectSQL, NACSQLUpdateConnection))
                {
                    command.Parameters.AddWithValue("@IPAddress", networkAuthorization.IPAddress.ToString());
                    command.Parameters.AddWithValue("@AuthorizationKeyword", networkAuthorization.AuthorizationKeyword);
                    // An empty result means no row exists for this IP and keyword, so a new row is
                    // inserted; anything else leads to an update.
                    tmpString = command.ExecuteScalar().ToSafeString();
                }

                if (string.IsNullOrEmpty(tmpString))
                {
                    InsertAuthenicationKey(networkAuthorization);
                }
                else
                {
                    UpdateAuthenicationKey(networkAuthorization);
                }
            }
        }

        /// <summary>
        /// Gets An Authenication Key, Returns Null If Not Found
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="authKeyword"></param>
        /// <returns></returns>
        public static NetworkAuthorization GetAuthenicationKey(IPAddress ip, string authKeyword)
        {
            lock (_lockNACSQL)
            {
                NetworkAuthorization networkAuthorization = null;
                var ipAdd = ip.ToString();
                var authKey = authKeyword;
                using (var command = new SQLiteCommand(AuthKeySelectSQL, NACSQLConnection))
                {
                    command.Parameters.AddWithValue("@IPAddress", ipAdd);
                    command.Parameters.AddWithValue("@AuthorizationKeyword", authKey);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Only the first matching row is considered. Its stored time is
                            // converted to UTC and must fall within the last five minutes. For
                            // example, a keyword stored 3 minutes ago is returned, while one
                            // stored 6 minutes ago gives null, as does having no row.
                            var datetimeStamp = reader["DateTime"].ToSafeDateTime().ToUniversalTime();
                            if (datetimeStamp >= DateTime.UtcNow.AddMinutes(-5))
                            {
                                networkAuthorization = new NetworkAuthorization
                                    { IPAddress = ip, AuthorizationKeyword = authKeyword, Datetime = datetimeStamp };
                            }

                            break;
                        }
                    }
                }

                return networkAuthorization;
            }
        }

        /// <summary>
        /// Inserts New A Network Authorization
        /// </summary>
        /// <param name="networkAuthorization"></param>
        private static void InsertAuthenicationKey(NetworkAuthorization networkAuthorization)
        {
            // This method has no lock of its own; UpdateAuthenicationKeys holds _lockNACUpdateSQL
            // around the call.
            try
            {
                using (var command = new SQLiteCommand(AuthKeyInsertSQL, NACSQLUpdateConnection))
                {
                    command.Parameters.AddWithValue("@IPAddress", networkAuthorization.IPAddress);
                    command.Parameters.AddWithValue("@AuthorizationKeyword", networkAuthorization.AuthorizationKeyword);
                    command.Parameters.AddWithValue("@DateTime", networkAuthorization.Datetime);

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller can't tell whether the row
                // was written.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Updates A Network Authorization
        /// </summary>
        /// <param name="networkAuthorization"></param>
        private static void UpdateAuthenicationKey(NetworkAuthorization networkAuthorization)
        {
            try
            {
                // Like the insert, this relies on the caller's lock for use of
                // NACSQLUpdateConnection.
                using (var command = new SQLiteCommand(AuthKeyUpdateSQL, NACSQLUpdateConnection))
                {
                    command.Parameters.AddWithValue("@IPAddress", networkAuthorization.IPAddress);
                    command.Parameters.AddWithValue("@AuthorizationKeyword", networkAuthorization.AuthorizationKeyword);
                    command.Parameters.AddWithValue("@DateTime", networkAuthorization.Datetime);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and the existing row keeps its previous time.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Rebuilds the in-memory host list from the AuthorizationHost table: the collection is
        /// emptied, then each row becomes an AuthorizationHost.
        /// </summary>
        public static void LoadPreAuthorizationHosts()
        {
            var sql = @"SELECT [Host], [Keyword]
                           FROM [AuthorizationHost]";
            lock (_lockNACSQL)
            {
                // The collection is drained item by item with TryTake until Count reaches 0, then
                // refilled, all while _lockNACSQL is held.
                while (CALTADEX.Service.Common.Cache.PreAuthorizationHosts.Count > 0)
                {
                    CALTADEX.Service.Common.Cache.PreAuthorizationHosts.TryTake(out var item);
                }
                using (var command = new SQLiteCommand(sql, NACSQLConnection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var host = reader["Host"].ToSafeString();
                            var keyword = reader["Keyword"].ToSafeString();
                            CALTADEX.Service.Common.Cache.PreAuthorizationHosts.Add(
                              new AuthorizationHost(host, keyword));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the host list from the API and, when the response is non-empty, replaces the
        /// table contents and reloads the cache.
        /// </summary>
        public static void DownloadPreAuthorizationHosts()
        {
            var insertSql = @"INSERT INTO [AuthorizationHost] ([Host], [Keyword])
                           VALUES (@Host, @Keyword);";
            var deleteSql = @"DELETE FROM [AuthorizationHost]";
            lock (_lockNACSQL)
            {
                try
                {
                    // The computer ID and the auth key from Reg are passed in the query string.
                    var url = ApiHelper.GetTargetApiUrl(TargetApi.Api) +
                              "/api/networkaccesspolicy/getauthorizationhosts?computerid=" + Reg.ComputerId +
                              "&authkey=" + Reg.ComputerAuthKey;
                    var result = EvroRia.GetStringFromWebServer(url, ApiHelper.APIUrl,
                        string.Empty, TLService.HasThreatOps);

                    // An empty response leaves both the table and the cache unchanged.
                    if (!string.IsNullOrEmpty(result))
                    {
                        var hostKeywordList = JsonConvert.DeserializeObject<List<CALTADEX.Service.Common.Models.AuthorizationHost>>(result);

                        // The delete and all the inserts share one transaction. If any insert
                        // throws, the transaction is disposed without Commit and rolled back, so
                        // the table keeps its old rows.
                        using (var transaction = NACSQLConnection.BeginTransaction())
                        {
                            using (var command = new SQLiteCommand(deleteSql, NACSQLConnection, transaction))
                            {
                                command.ExecuteNonQuery();
                            }

                            foreach (var hostKeyword in hostKeywordList)
                            {
                                using (var command = new SQLiteCommand(insertSql, NACSQLConnection, transaction))
                                {
                                    command.Parameters.AddWithValue("@Host", hostKeyword.Host);
                                    command.Parameters.AddWithValue("@Keyword", hostKeyword.Keyword);
                                    command.ExecuteNonQuery();
                                }
                            }

                            transaction.Commit();
                        }

                        // LoadPreAuthorizationHosts takes _lockNACSQL again. C# locks are
                        // reentrant on the same thread, so this nested call doesn't block.
                        LoadPreAuthorizationHosts();
                    }
                }
                catch (Exception ex)
                {
                    // Network, JSON and SQL errors are logged here and not rethrown to the caller.
                    Log.Exception(ex);
                }
            }
        }
    }
}
