/*
 * Caches facts about each file (path, TLHash, SHA-256, a certificate list stored as JSON, size and
 * update time) in a SQLite file beside the assembly, and copies them back into EvroRiaAction or
 * ExecutableObject instances. StartDatabase must run first: it validates or rebuilds the file,
 * adds the FullPath index when it is absent, and opens two shared static connections. Lookups run
 * synchronously on the read connection under one lock. Inserts and updates are queued with
 * Task.Factory.StartNew and run on the second connection under a separate lock, so reads in this
 * class do not wait on writes. Write failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public class FileInfoDb
    {
        /// <summary>
        /// Serializes every use of _fileInfoSQLConnection by the two GetFileInfoFromDB overloads,
        /// which share that one connection object.
        /// </summary>
        private static readonly object _lockFileInfoSQL = new object();
        /// <summary>
        /// Serializes the background insert and update tasks on _fileInfoSQLUpdateConnection, since
        /// several of them may be queued at once.
        /// </summary>
        private static readonly object _lockFileInfoUpdateSQL = new object();

        /// <summary>
        /// The database lives in SysInfo.AssemblyPath; CreateFileInfoDatabase renames any file
        /// already here before it builds a new one.
        /// </summary>
        private static readonly string _fileInfoDBFullPath = Path.Combine(SysInfo.AssemblyPath, "fileinfoV4.db");
        private static readonly String _connectionString = "Data Source=" + _fileInfoDBFullPath + ";Version=3;";
        /// <summary>
        /// Both shared connections start closed; OpenDatabaseConnections opens them, and commands
        /// run on them before that will fail.
        /// </summary>
        private static SQLiteConnection _fileInfoSQLConnection = new SQLiteConnection(_connectionString);
        private static SQLiteConnection _fileInfoSQLUpdateConnection = new SQLiteConnection(_connectionString);

        /// <summary>
        /// Matches exactly on FullPath, the table's primary key, so at most one row comes back.
        /// </summary>
        private static readonly String _selectByPathSQL = @"SELECT [FullPath], [TLHash], [Sha256], [Certs], [FileSize], [DateUpdated]
                                                            FROM [FileInfo] 
                                                            WHERE [FullPath] = @FullPath";

        /// <summary>
        /// Matches every row with this TLHash at any path, using IDX_FileInfo_TLHash; several rows
        /// may come back.
        /// </summary>
        private static readonly String _selectByHashSQL = @"SELECT [FullPath], [TLHash], [Sha256], [Certs], [FileSize], [DateUpdated]
                                                            FROM [FileInfo] 
                                                            WHERE [TLHash] = @Hash";

        /// <summary>
        /// Fills missing certs and sha256 on ta from cached rows and sets updateFileInfo when the
        /// cached row for this path is stale. It writes nothing in that case, and the caller
        /// decides what to do. When no row for the path matched and nothing is stale, it queues a
        /// background insert. Example: no row for the path gives insertNewRecord true and
        /// updateFileInfo false, so a row is inserted. A row with another hash gives updateFileInfo
        /// true and no insert, which also avoids a primary-key clash on FullPath.
        /// </summary>
        public static void GetFileInfoFromDB(EvroRiaAction ta, out bool updateFileInfo)
        {
            lock (_lockFileInfoSQL)
            {
                // Stays true unless the row for this path carries the same hash as ta.
                bool insertNewRecord = true;
                updateFileInfo = false;

                using (var cmd = new SQLiteCommand(_selectByPathSQL, _fileInfoSQLConnection))
                {
                    cmd.Parameters.AddWithValue("@FullPath", ta.fullpath);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        // FullPath is the primary key, so this loop runs at most once.
                        while (rdr.Read())
                        {
                            String tlhash = rdr["TLHASH"].ToSafeString();


                            // Same path and same hash: the cached row describes this exact file
                            // content.
                            if (tlhash == ta.hash)
                            {
                                insertNewRecord = false;

                                String certfile = rdr["Certs"].ToSafeString();
                                String sha256 = rdr["Sha256"].ToSafeString();
                                var certList = new List<EvroRiaCert>();

                                if (!String.IsNullOrEmpty(certfile))
                                {
                                    // The Certs column holds the JSON written by
                                    // SerializeObject(ta.certs) in the insert and update methods.
                                    certList = JsonConvert.DeserializeObject<List<EvroRiaCert>>(certfile);
                                }

                                // If the file info has certs but the current file does not, then use the certs from the fileinfoDB
                                // Will be useful when a sig file is requesting the certs, but the executable is already running.
                                if (ta.certs.Count == 0 && certList.Count > 0)
                                {
                                    ta.certs = certList;
                                }

                                // Only an empty ta.sha256 is filled in; a different non-empty
                                // value marks the row stale instead. Example: stored "abc" with ta
                                // "" gives ta "abc"; stored "abc" with ta "def" sets
                                // updateFileInfo.
                                if (!String.IsNullOrEmpty(sha256) && String.IsNullOrEmpty(ta.sha256))
                                {
                                    ta.sha256 = sha256;
                                }
                                else if (!String.IsNullOrEmpty(ta.sha256) && ta.sha256 != sha256)
                                {
                                    updateFileInfo = true;
                                }
                            }
                            else
                            {
                                // The path is known but its hash has changed, so the cached row is
                                // stale.
                                updateFileInfo = true;
                            }
                        }
                    }
                }

                // Falls back to rows for the same content at any path, but only while certificates
                // are still missing after the path lookup.
                if (ta.certs.Count == 0)
                {
                    using (var cmd2 = new SQLiteCommand(_selectByHashSQL, _fileInfoSQLConnection))
                    {
                        cmd2.Parameters.AddWithValue("@Hash", ta.hash);
                        using (var rdr2 = cmd2.ExecuteReader())
                        {
                            // Several rows can match. The first non-empty cert list wins, because
                            // later rows find ta.certs already filled; sha256 likewise comes from
                            // the first row that has one.
                            while (rdr2.Read())
                            {
                                String certfile = rdr2["Certs"].ToSafeString();
                                String sha256 = rdr2["Sha256"].ToSafeString();
                                var certList = new List<EvroRiaCert>();

                                if (!String.IsNullOrEmpty(certfile))
                                {
                                    certList = JsonConvert.DeserializeObject<List<EvroRiaCert>>(certfile);
                                }

                                // If the file info has certs but the current file does not, then use the certs from the fileinfoDB
                                if (ta.certs.Count == 0 && certList.Count > 0)
                                {
                                    ta.certs = certList;
                                }

                                if (!String.IsNullOrEmpty(sha256) && String.IsNullOrEmpty(ta.sha256))
                                {
                                    ta.sha256 = sha256;
                                }
                                else if (!insertNewRecord && !String.IsNullOrEmpty(ta.sha256) && ta.sha256 != sha256)
                                {
                                    // A sha256 mismatch from this lookup counts only when the path
                                    // already has a row with the same hash; for a new path the
                                    // insert below still goes ahead.
                                    updateFileInfo = true;
                                }
                            }
                        }
                    }
                }

                // Inserts only for a path with no row matching ta.hash and nothing stale; an
                // existing path with a new hash is left to UpdateFileInfo.
                if (insertNewRecord && !updateFileInfo)
                {
                    InsertFileInfo(ta);
                }
            }
        }

        /// <summary>
        /// Read-only counterpart for ExecutableObject: fills Certificates and Sha256 from the path
        /// row, then from any row with the same hash. It never flags staleness, updates or inserts.
        /// </summary>
        public static void GetFileInfoFromDB(ExecutableObject eo)
        {
            lock (_lockFileInfoSQL)
            {
                using (var cmd = new SQLiteCommand(_selectByPathSQL, _fileInfoSQLConnection))
                {
                    cmd.Parameters.AddWithValue("@FullPath", eo.FullPath);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            String tlhash = rdr["TLHASH"].ToSafeString();


                            // A row whose hash differs from eo.Hash is skipped, and eo stays
                            // unchanged.
                            if (tlhash == eo.Hash)
                            {
                                String certfile = rdr["Certs"].ToSafeString();
                                String sha256 = rdr["Sha256"].ToSafeString();
                                var certList = new List<EvroRiaCert>();

                                if (!String.IsNullOrEmpty(certfile))
                                {
                                    certList = JsonConvert.DeserializeObject<List<EvroRiaCert>>(certfile);
                                }

                                // If the file info has certs but the current file does not, then use the certs from the fileinfoDB
                                // Will be useful when a sig file is requesting the certs, but the executable is already running.
                                if (eo.Certificates.Count == 0 && certList.Count > 0)
                                {
                                    eo.Certificates = certList;
                                }

                                if (!String.IsNullOrEmpty(sha256) && String.IsNullOrEmpty(eo.Sha256))
                                {
                                    eo.Sha256 = sha256;
                                }
                            }
                        }
                    }
                }

                // Same fallback by hash as the EvroRiaAction overload, skipped once certificates
                // are known.
                if (eo.Certificates.Count == 0)
                {
                    using (var cmd2 = new SQLiteCommand(_selectByHashSQL, _fileInfoSQLConnection))
                    {
                        cmd2.Parameters.AddWithValue("@Hash", eo.Hash);
                        using (var rdr2 = cmd2.ExecuteReader())
                        {
                            while (rdr2.Read())
                            {
                                String certfile = rdr2["Certs"].ToSafeString();
                                String sha256 = rdr2["Sha256"].ToSafeString();
                                var certList = new List<EvroRiaCert>();

                                if (!String.IsNullOrEmpty(certfile))
                                {
                                    certList = JsonConvert.DeserializeObject<List<EvroRiaCert>>(certfile);
                                }

                                // If the file info has certs but the current file does not, then use the certs from the fileinfoDB
                                if (eo.Certificates.Count == 0 && certList.Count > 0)
                                {
                                    eo.Certificates = certList;
                                }

                                if (!String.IsNullOrEmpty(sha256) && String.IsNullOrEmpty(eo.Sha256))
                                {
                                    eo.Sha256 = sha256;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a background task and rewrites every column of the row keyed by ta.fullpath with
        /// ta's current values and the UTC time. A path with no row updates nothing. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        public static void UpdateFileInfoAsync(EvroRiaAction ta)
        {
            String sqlStatement =
                @"UPDATE [FileInfo] 
                            SET [FullPath] = @FullPath, 
                                [TLHash] = @TLHash,
                                [Sha256] = @Sha256,
                                [Certs] = @Certs,
                                [FileSize] = @FileSize,
                                [DateUpdated] = @DateUpdated
                            WHERE [FullPath] = @FullPath";

            lock (_lockFileInfoUpdateSQL)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(sqlStatement, _fileInfoSQLUpdateConnection))
                    {
                        // @FullPath feeds both the SET and the WHERE, so the key itself is
                        // rewritten with the same value.
                        cmd.Parameters.AddWithValue("@FullPath", ta.fullpath);
                        cmd.Parameters.AddWithValue("@TLHash", ta.hash);
                        cmd.Parameters.AddWithValue("@Sha256", ta.sha256);
                        cmd.Parameters.AddWithValue("@FileSize", ta.size);

                        // Stored as JSON so that GetFileInfoFromDB can deserialize it back into
                        // List<EvroRiaCert>.
                        cmd.Parameters.AddWithValue("@Certs", JsonConvert.SerializeObject(ta.certs));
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
        /// <summary>
        /// Returns at once and the write happens later. The task reads ta's fields only when it
        /// runs, so changes made to ta before then end up in the row.
        /// </summary>
        public static void UpdateFileInfo(EvroRiaAction ta)
        {

            Task.Factory.StartNew(() => UpdateFileInfoAsync(ta));
        }


        /// <summary>
        /// Background insert of a new row. If a row already exists at ta.fullpath, the primary key
        /// rejects the insert and the exception is only logged.
        /// </summary>
        private static void InsertFileInfoAsync(EvroRiaAction ta)
        {
            String sqlStatement =
                @"INSERT INTO [FileInfo] ([FullPath], TLHash, [Sha256], [Certs], [FileSize], [DateUpdated])
                           VALUES (@FullPath, @TLHash, @Sha256, @Certs, @FileSize, @DateUpdated);";

            lock (_lockFileInfoUpdateSQL)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(sqlStatement, _fileInfoSQLUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@FullPath", ta.fullpath);
                        cmd.Parameters.AddWithValue("@TLHash", ta.hash);
                        cmd.Parameters.AddWithValue("@Sha256", ta.sha256);
                        cmd.Parameters.AddWithValue("@Certs", JsonConvert.SerializeObject(ta.certs));
                        cmd.Parameters.AddWithValue("@FileSize", ta.size);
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
        private static void InsertFileInfo(EvroRiaAction ta)
        {
            // A row is never inserted when the hash equals this all-zero constant.
            if (ta.hash == "00000000000000000000000000000000")
                return;

            Task.Factory.StartNew(() => InsertFileInfoAsync(ta));
        }

        /// <summary>
        /// Returns false when the file is missing, cannot be opened or queried, or has no schema
        /// objects in sqlite_master; StartDatabase then rebuilds it.
        /// </summary>
        public static bool ValidateDatabase()
        {
            if (!File.Exists(_fileInfoDBFullPath))
            {
                Log.Warning("FileInfo Database is Missing");
                return false;
            }

            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master;";
                        // A zero count means the file holds no tables or indexes, for instance a
                        // zero-length file, so it is routed to the catch as corrupt.
                        long qc = cmd.ExecuteScalar().ToSafeLong();
                        if (qc == 0)
                        {
                            throw new Exception("Database is corrupt");
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception("FileInfo Database is corrupt.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when IDX_FileInfo_FullPath exists. It returns false when the index is
        /// missing or the check throws, and StartDatabase then calls UpdateSchemaV5.
        /// </summary>
        public static bool ValidateDatabaseV5()
        {
            bool isV5 = false;
            try
            {
                using (var conn = new SQLiteConnection(_fileInfoSQLConnection))
                {
                    conn.Open();
                    using (var cmd2 = conn.CreateCommand())
                    {
                        cmd2.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='index' AND name='IDX_FileInfo_FullPath';";
                        long index2 = cmd2.ExecuteScalar().ToSafeLong();
                        if (index2 == 0)
                        {
                            Log.Error("Index IDX_FileInfo_FullPath is missing for table FileInfo and will be created.");
                        }
                        else
                        {
                            isV5 = true;
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return isV5;
        }

        /// <summary>
        /// Adds the FullPath index on a connection of its own. Errors, such as the index already
        /// existing, are logged and swallowed.
        /// </summary>
        public static void UpdateSchemaV5()
        {
            try
            {
                string sqlStatement = string.Empty;
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();

                    sqlStatement = @"CREATE INDEX IDX_FileInfo_FullPath
                            ON FileInfo([FullPath])";
                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Moves any existing file aside under a random .tmp name and creates an empty file. It
        /// then builds the FileInfo table with FullPath as primary key and an index on TLHash, and
        /// finally opens the shared connections. It does not create IDX_FileInfo_FullPath, so the
        /// next StartDatabase finds ValidateDatabaseV5 false and adds that index.
        /// </summary>
        public static void CreateFileInfoDatabase()
        {
            try
            {
                if (File.Exists(_fileInfoDBFullPath))
                    File.Move(_fileInfoDBFullPath, $"{_fileInfoDBFullPath}{Guid.NewGuid().ToString().Substring(5)}.tmp");

                SQLiteConnection.CreateFile(_fileInfoDBFullPath);

                // FullPath as PRIMARY KEY allows at most one row per path, which the path lookup
                // and the update by path rely on.
                string sqlStatement = @"CREATE TABLE FileInfo(
                                [FullPath] TEXT PRIMARY KEY,
                                [TLHash] TEXT,
                                [Sha256] TEXT,
                                [Certs] TEXT,
                                [FileSize] TEXT,
                                [DateUpdated] TEXT)";

                using (var conn = new SQLiteConnection())
                {
                    conn.ConnectionString = _connectionString;
                    conn.Open();

                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        cmd.ExecuteNonQuery();

                    }
                    sqlStatement = @"CREATE INDEX IDX_FileInfo_TLHash 
                            ON FileInfo([TLHash])";

                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        cmd.ExecuteNonQuery();

                    }
                    conn.Close();
                }

                // The shared connections are opened only after the schema exists.
                OpenDatabaseConnections();

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Entry point to call before any lookup or write. A missing or empty file is rebuilt, an
        /// existing one gets the FullPath index if it lacks it, and both shared connections are
        /// opened.
        /// </summary>
        public static void StartDatabase()
        {

            try
            {
                if (!ValidateDatabase())
                {
                    CreateFileInfoDatabase();
                }
                else
                {
                    if (!ValidateDatabaseV5())
                    {
                        UpdateSchemaV5();
                    }

                    // Opened on this branch only; on the other branch CreateFileInfoDatabase opens
                    // them itself.
                    OpenDatabaseConnections();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Recreates a connection left null and opens any that is not open, so it can be called
        /// again after CloseDatabaseConnections.
        /// </summary>
        public static void OpenDatabaseConnections()
        {
            try
            {
                if (_fileInfoSQLConnection == null)
                    _fileInfoSQLConnection = new SQLiteConnection(_connectionString);

                if (_fileInfoSQLConnection.State != System.Data.ConnectionState.Open)
                    _fileInfoSQLConnection.Open();

                if (_fileInfoSQLUpdateConnection == null)
                    _fileInfoSQLUpdateConnection = new SQLiteConnection(_connectionString);

                if (_fileInfoSQLUpdateConnection.State != System.Data.ConnectionState.Open)
                    _fileInfoSQLUpdateConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Closes both shared connections without disposing them, so OpenDatabaseConnections can
        /// reopen them.
        /// </summary>
        public static void CloseDatabaseConnections()
        {
            if (_fileInfoSQLConnection != null)
                _fileInfoSQLConnection.Close();

            if (_fileInfoSQLUpdateConnection != null)
                _fileInfoSQLUpdateConnection.Close();
        }
    }
}
