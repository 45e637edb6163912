/*
 * Keeps a SQLite cache that maps IPv4 addresses to host names. StartDNSDatabase runs
 * ValidateDNSDatabase first. If the check fails, it rebuilds the file with CreateDNSDatabase,
 * which creates the schema, calls OpenDNSDatabaseConnections and imports a legacy JSON cache.
 * Otherwise it only calls OpenDNSDatabaseConnections. GetARecord reads through DNSSQLConnection
 * under _LockDNSSQL. On a miss or a stale row it resolves the name through DnsGetCache and writes
 * the result back through InsertARecord, UpdateARecord or DeleteARecord on DNSSQLUpdateConnection,
 * so the start path should run before any lookup.
 */
using System;
using CALTADEX.Service.Logger;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Net;
using Newtonsoft.Json;
using System.IO;
using CALTADEX.Service.Common;
using CALTADEX.Service.Utilities;
using System.Net.Sockets;

namespace GalteRo
{
    public partial class EvroRia
    {
        /// <summary>
        /// Checks to see if a DNS database is there and checks that it is not corrupt
        /// </summary>
        /// <returns></returns>
        public static bool ValidateDNSDatabase()
        {
            // A missing file counts as invalid, so StartDNSDatabase builds a new one instead of
            // failing.
            if (!File.Exists(DNSDBFullPath))
            {
                Log.Error("DNS Database is Missing", false);
                return false;
            }

            try
            {
                using (var connection = new SQLiteConnection(DNSConnectionString))
                {
                    connection.Open();
                    using (var myCmd = connection.CreateCommand())
                    {
                        myCmd.CommandText =
                            "SELECT COUNT(1) FROM sqlite_master;";
                        // SQLite lists every table and index in sqlite_master, and a zero-byte
                        // file opens as an empty database. A count of 0 therefore means no schema,
                        // and it is handled like an open or query failure.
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
                // Every failure ends here and returns false, whether the open failed, the query
                // failed or the zero count was thrown.
                Log.Exception("DNS Database is corrupt.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts DNS database, creates the database if missing and validates.
        /// </summary>
        public static void StartDNSDatabase()
        {
            try
            {
                // CreateDNSDatabase opens the connections itself, so only the valid branch calls
                // OpenDNSDatabaseConnections here.
                if (!ValidateDNSDatabase())
                {
                    CreateDNSDatabase();
                }
                else
                {
                    OpenDNSDatabaseConnections();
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
        public static void CreateDNSDatabase()
        {
            try
            {
                // An invalid file is renamed aside rather than deleted. The new name adds a fresh
                // GUID with its first five characters dropped, plus ".tmp", so repeated rebuilds
                // don't collide.
                if (File.Exists(DNSDBFullPath))
                    File.Move(DNSDBFullPath, DNSDBFullPath + Guid.NewGuid().ToString().Substring(5) + ".tmp");
                // CreateFile only makes an empty file; the table and index come from the commands
                // below.
                SQLiteConnection.CreateFile(DNSDBFullPath);

                var sql = @"CREATE TABLE ARecord(               
                                [IPAddress] TEXT,
                                [HostName] TEXT,
                                [DateUpdated] TEXT)";
                using (var conn = new SQLiteConnection())
                {
                    conn.ConnectionString = DNSConnectionString;
                    conn.Open();
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    // This index backs the per-address WHERE lookup in GetARecord.
                    sql = @"CREATE INDEX IDX_ARecord_IPAddress
                            ON ARecord([IPAddress])";
                    using (var command = new SQLiteCommand(sql, conn))
                    {
                        command.ExecuteNonQuery();
                    }

                    conn.Close();
                }

                // Connections open only after the schema exists and before the import, because
                // InsertARecord writes through DNSSQLUpdateConnection.
                OpenDNSDatabaseConnections();

                ImportAndRemoveLegacyDnsCache();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Returns the host name for an IPv4 address. The stored row is used while it is fresh;
        /// otherwise the name is resolved again through DnsGetCache. An empty string means no name
        /// is known.
        /// </summary>
        public static string GetARecord(IPAddress ipv4)
        {
            // IPv6 addresses skip both the table and the resolver.
            if (ipv4.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return ""; // all IPv6 addresses will be blank
            }

            var sql = @"SELECT [IPAddress], [HostName], [DateUpdated]
                           FROM [ARecord] 
                           WHERE [IPAddress] = @IPAddress";

            var ipAddress = ipv4.ToString();
            var srvHostName = "";
            var insertRecord = true;
            var updateRecord = false;
            // The lookup, the resolve and the write all run under one lock, so concurrent
            // GetARecord calls can't interleave between reading a row and changing it.
            lock (_LockDNSSQL)
            {
                using (var command = new SQLiteCommand(sql, DNSSQLConnection))
                {
                    command.Parameters.AddWithValue("@IPAddress", ipv4.ToString());
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first matching row is read; the break ends the loop after it.
                        while (reader.Read())
                        {
                            insertRecord = false;
                            srvHostName = reader["HostName"].ToSafeString();
                            var dateUpdated = reader["DateUpdated"].ToSafeNullableDateTime();
                            // Short-circuiting keeps .Value safe: the age test runs only when the
                            // name is non-empty and the date is present. For example, a row
                            // "host-a" updated 8 days ago is older than 7 days and is refreshed,
                            // while the same row updated 2 days ago is returned as is.
                            if (!(!string.IsNullOrEmpty(srvHostName) && dateUpdated.HasValue) ||
                                dateUpdated.Value < DateTime.UtcNow.AddDays(-7))
                            {
                                updateRecord = true;
                            }

                            break;
                        }
                    }
                }

                // When there is no row, a resolved name is stored, but an empty answer is not, so
                // the next call for that address resolves again.
                if (insertRecord)
                {
                    srvHostName = DnsGetCache.DnsCache.GetHostByIp(ipv4);
                    if (!string.IsNullOrEmpty(srvHostName))
                    {
                        var aRecordItem = new ARecordItem
                            { IPAddress = ipv4.ToString(), HostName = srvHostName, DateTime = DateTime.UtcNow };
                        InsertARecord(aRecordItem);
                    }
                }
                else if (updateRecord)
                {
                    // For a stale or incomplete row, a new name overwrites it and resets
                    // DateUpdated, while an empty answer goes to DeleteARecord.
                    srvHostName = DnsGetCache.DnsCache.GetHostByIp(ipv4);
                    var aRecordItem = new ARecordItem
                        { IPAddress = ipAddress, HostName = srvHostName, DateTime = DateTime.UtcNow };
                    if (!string.IsNullOrEmpty(srvHostName))
                    {
                        UpdateARecord(aRecordItem);
                    }
                    else
                    {
                        DeleteARecord(aRecordItem);
                    }
                }
            }

            // This is the cached name, the freshly resolved one, or "" when nothing was found.
            return srvHostName;
        }

        private static void InsertARecord(ARecordItem aRecordItem)
        {
            var insertSql =
                @"INSERT INTO [ARecord] ([IPAddress], [HostName], [DateUpdated])
                           VALUES (@IPAddress, @HostName, @DateUpdated);";
            // _lockDNSUpdateSQL serializes inserts and updates on the shared
            // DNSSQLUpdateConnection.
            lock (_lockDNSUpdateSQL)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(insertSql, DNSSQLUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@IPAddress", aRecordItem.IPAddress);
                        cmd.Parameters.AddWithValue("@HostName", aRecordItem.HostName);
                        cmd.Parameters.AddWithValue("@DateUpdated", aRecordItem.DateTime);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Write failures are logged and swallowed, so GetARecord still returns the
                    // resolved name.
                    Log.Exception(ex);
                }
            }
        }

        private static void UpdateARecord(ARecordItem aRecordItem)
        {
            var updateSql = @"UPDATE [ARecord] 
                            SET [HostName] = @HostName, 
                                [DateUpdated] = @DateUpdated
                            WHERE IPAddress = @IPAddress";
            lock (_lockDNSUpdateSQL)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(updateSql, DNSSQLUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@IPAddress", aRecordItem.IPAddress);
                        cmd.Parameters.AddWithValue("@HostName", aRecordItem.HostName);
                        // DateUpdated is stamped with the current UTC time here, not taken from
                        // the item.
                        cmd.Parameters.AddWithValue("@DateUpdated", DateTime.UtcNow);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        private static void DeleteARecord(ARecordItem aRecordItem)
        {
            // Only rows for this address whose stored HostName is empty are removed.
            var deleteSql = @"DELETE FROM ARecord
                           WHERE IPAddress = @IPAddress
                           AND HostName = '';";
            lock (_lockDNSDeleteSQL)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(deleteSql, DNSSQLUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@IPAddress", aRecordItem.IPAddress);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Allows A Smooth Transition From File Storage To Database
        /// </summary>
        private static void ImportAndRemoveLegacyDnsCache()
        {
            // The legacy cache is a dnscache.json file next to the assembly. It is read, imported
            // and then deleted, so the import happens once.
            if (File.Exists(SysInfo.AssemblyPath + "\\dnscache.json"))
            {
                var json = File.ReadAllText(SysInfo.AssemblyPath + "\\dnscache.json");
                var dnsCacheList = JsonConvert.DeserializeObject<List<ARecordItem>>(json);
                if (dnsCacheList != null)
                {
                    // Sorting newest first and taking the first entry of each IPAddress group
                    // keeps one entry per address. For example, entries for one address from day 1
                    // and day 3 leave only the day-3 entry.
                    var newestDnsCacheList = dnsCacheList.OrderByDescending(p => p.DateTime)
                        .GroupBy(p => p.IPAddress).Select(p => p.First()).ToList();
                    foreach (var dnsCache in newestDnsCacheList)
                    {
                        // IPv6 entries are skipped, matching GetARecord, which never stores them.
                        // Strings that don't parse count as IPv4 here and are imported.
                        if (GetIPAddressFamilyFromString(dnsCache.IPAddress) == AddressFamily.InterNetwork)
                        {
                            // A host name of "empty", in any case and with surrounding spaces
                            // ignored, is stored as "".
                            if (dnsCache.HostName.ToLower().Trim() == "empty")
                                dnsCache.HostName = "";
                            InsertARecord(dnsCache);
                        }
                    }
                }

                // The file is deleted even when deserialization returns null and nothing is
                // imported.
                File.Delete(SysInfo.AssemblyPath + "\\dnscache.json");
            }
        }

        /// <summary>
        /// An unparseable string falls back to InterNetwork instead of throwing.
        /// </summary>
        private static AddressFamily GetIPAddressFamilyFromString(string ip)
        {
            if (IPAddress.TryParse(ip, out var ipAddress))
            {
                return ipAddress.AddressFamily;
            }

            return AddressFamily.InterNetwork;
        }
    }
}
