/*
 * Records which installers are linked to each file path and hash, in a second SQLite file beside
 * the assembly. StartFileInstallDatabase validates or rebuilds the file and opens a read
 * connection and a write connection held in static fields. Lookups append every non-empty
 * InstalledBy for a path and hash to the caller's list under one lock. The EvroRiaAction overload
 * also queues a background insert when its current installer is not yet recorded. Inserts run on a
 * task under a separate lock and log failures, and CleanDatabase removes rows for ".tmp" paths and
 * compacts the file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public class FileInstallDb
    {
        /// <summary>
        /// Guards the read connection shared by both GetFileInstalledFiles overloads.
        /// </summary>
        private static readonly object _lockFileInstallSQL = new object();
        /// <summary>
        /// Guards the write connection used by the background insert tasks.
        /// </summary>
        private static readonly object _lockFileInstallUpdateSQL = new object();
        private static readonly string _fileInstallDBFullPath = SysInfo.AssemblyPath + "\\FileInstall.db";
        private static readonly String _fileInstallConnectionString = "Data Source=" + _fileInstallDBFullPath + ";Version=3;";

        private static SQLiteConnection _fileInstallSQLConnection = new SQLiteConnection(_fileInstallConnectionString);
        private static SQLiteConnection _fileInstallSQLUpdateConnection = new SQLiteConnection(_fileInstallConnectionString);

        /// <summary>
        /// Served by IDX_FileInstall_Hash on (FullPath, Hash). The table has no unique key, so
        /// repeated rows for one installer are all returned.
        /// </summary>
        private static readonly String _fileInstallSelectSQL = @"SELECT [InstalledBy] FROM [FileInstall] WHERE FullPath = @FullPath AND [Hash] = @Hash";

        /// <summary>
        /// Appends one entry per matching row, without clearing eo.InstalledBy first or removing
        /// duplicates.
        /// </summary>
        public static void GetFileInstalledFiles(ExecutableObject eo)
        {
            lock (_lockFileInstallSQL)
            {
                using (var cmd = new SQLiteCommand(_fileInstallSelectSQL, _fileInstallSQLConnection))
                {
                    cmd.Parameters.AddWithValue("@FullPath", eo.FullPath);
                    cmd.Parameters.AddWithValue("@Hash", eo.Hash);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            String installedBy = rdr["InstalledBy"].ToSafeString();
                            if (!String.IsNullOrEmpty(installedBy))
                            {
                                eo.InstalledBy.Add(installedBy);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the installers for ta's path and hash, then records currentInstalledBy when it is
        /// non-empty and not among them. Example: with rows "A" and "B" and current "B", the list
        /// gets A and B and nothing is inserted. With current "C", the list gets A, B and C, and a
        /// background insert for C is queued.
        /// </summary>
        public static void GetFileInstalledFiles(EvroRiaAction ta, string currentInstalledBy)
        {
            bool insertInstaller = false;
            if (!String.IsNullOrEmpty(currentInstalledBy))
            {
                insertInstaller = true;
            }

            lock (_lockFileInstallSQL)
            {

                using (var cmd = new SQLiteCommand(_fileInstallSelectSQL, _fileInstallSQLConnection))
                {
                    cmd.Parameters.AddWithValue("@FullPath", ta.fullpath);
                    cmd.Parameters.AddWithValue("@Hash", ta.hash);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            String installedBy = rdr["InstalledBy"].ToSafeString();
                            if (!String.IsNullOrEmpty(installedBy))
                            {
                                ta.installedBy.Add(installedBy);
                                if (!String.IsNullOrEmpty(currentInstalledBy) && currentInstalledBy == installedBy)
                                {
                                    insertInstaller = false;
                                }
                            }
                        }
                    }
                }
            }

            // Runs after the read lock is released. The name joins ta.installedBy at once, while
            // the row is written later by the task, whose guards may skip it for a ".tmp" path or
            // the all-zero hash.
            if (insertInstaller)
            {
                InsertFileInstall(ta.fullpath, currentInstalledBy, ta.hash);
                ta.installedBy.Add(currentInstalledBy);
            }
        }

        /// <summary>
        /// Returns without writing for an empty installer, path or hash, for the all-zero hash
        /// constant, or for a path ending in ".tmp". Otherwise it inserts one row stamped with the
        /// UTC time and logs any failure. It does not check whether an identical row already
        /// exists.
        /// </summary>
        public static void InsertFileInstallASync(string fullPath, string InstalledBy, string hash)
        {
            if (String.IsNullOrEmpty(InstalledBy) || hash == "00000000000000000000000000000000" || String.IsNullOrEmpty(hash) || String.IsNullOrEmpty(fullPath) || fullPath.EndsWith(".tmp"))
                return;

            String sqlStatement =
                @"INSERT INTO [FileInstall] ([FullPath], [Hash], [InstalledBy], [DateUpdated])
                            Values (@FullPath, @Hash, @InstalledBy, @DateUpdated);";

            lock (_lockFileInstallUpdateSQL)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(sqlStatement, _fileInstallSQLUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@FullPath", fullPath);
                        cmd.Parameters.AddWithValue("@Hash", hash);
                        cmd.Parameters.AddWithValue("@InstalledBy", InstalledBy);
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
        /// Fire-and-forget wrapper: callers get no completion signal and no error.
        /// </summary>
        public static void InsertFileInstall(string fullPath, string InstalledBy, string hash)
        {
            Task.Factory.StartNew(() => InsertFileInstallASync(fullPath, InstalledBy, hash));
        }

        /// <summary>
        /// Same checks as the FileInfo validator: returns false for a missing file, one that fails
        /// to open or query, or one with nothing in sqlite_master.
        /// </summary>
        public static bool ValidateFileInstallDatabase()
        {
            if (!File.Exists(_fileInstallDBFullPath))
            {
                Log.Warning("FileInstall Database is Missing");
                return false;
            }

            try
            {
                using (var conn = new SQLiteConnection(_fileInstallConnectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master;";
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
                Log.Exception("FileInstall Database is corrupt.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves any existing file aside under a random .tmp name. It then creates the FileInstall
        /// table with no primary key, adds a composite index on FullPath and Hash, and opens the
        /// shared connections.
        /// </summary>
        public static void CreateFileInstallDatabase()
        {
            try
            {
                if (File.Exists(_fileInstallDBFullPath))
                    File.Move(_fileInstallDBFullPath, $"{_fileInstallDBFullPath}{Guid.NewGuid().ToString().Substring(5)}.tmp");

                SQLiteConnection.CreateFile(_fileInstallDBFullPath);

                string sqlStatement = @"CREATE TABLE FileInstall(
                                [FullPath] TEXT,
                                [Hash] TEXT,
                                [InstalledBy] TEXT,
                                [DateUpdated] TEXT)";

                using (var conn = new SQLiteConnection())
                {
                    conn.ConnectionString = _fileInstallConnectionString;
                    conn.Open();

                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        cmd.ExecuteNonQuery();

                    }
                    sqlStatement = @"CREATE INDEX IDX_FileInstall_Hash 
                            ON FileInstall([FullPath], [Hash])";

                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        cmd.ExecuteNonQuery();

                    }
                    conn.Close();

                }

                OpenDatabaseConnections();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Must run before any lookup or insert, so that both shared connections are open.
        /// </summary>
        public static void StartFileInstallDatabase()
        {
            try
            {
                if (!ValidateFileInstallDatabase())
                {
                    CreateFileInstallDatabase();
                }
                else
                {
                    OpenDatabaseConnections();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Opens each shared connection that is not already open, recreating a null one first.
        /// </summary>
        public static void OpenDatabaseConnections()
        {
            try
            {
                if (_fileInstallSQLConnection == null)
                    _fileInstallSQLConnection = new SQLiteConnection(_fileInstallConnectionString);

                if (_fileInstallSQLConnection.State != System.Data.ConnectionState.Open)
                    _fileInstallSQLConnection.Open();

                if (_fileInstallSQLUpdateConnection == null)
                    _fileInstallSQLUpdateConnection = new SQLiteConnection(_fileInstallConnectionString);

                if (_fileInstallSQLUpdateConnection.State != System.Data.ConnectionState.Open)
                    _fileInstallSQLUpdateConnection.Open();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Closes only the connections that are currently open; OpenDatabaseConnections can reopen
        /// them later.
        /// </summary>
        public static void CloseDatabaseConnections()
        {
            if (_fileInstallSQLConnection != null && _fileInstallSQLConnection.State == System.Data.ConnectionState.Open)
            {
                _fileInstallSQLConnection.Close();
            }

            if (_fileInstallSQLUpdateConnection != null && _fileInstallSQLUpdateConnection.State == System.Data.ConnectionState.Open)
            {
                _fileInstallSQLUpdateConnection.Close();
            }
        }

        /// <summary>
        /// Deletes rows whose path ends in .tmp, then runs VACUUM to shrink the file, both on the
        /// read connection; failures are logged.
        /// </summary>
        public static void CleanDatabase()
        {
            // SQLite's LIKE ignores case for ASCII letters, so ".TMP" paths are removed too,
            // unlike the case-sensitive EndsWith check in InsertFileInstallASync.
            string sqlStatement = @"DELETE FROM [FileInstall] WHERE [FullPath] like '%.tmp'; VACUUM;";

            Log.Info("Cleaning FileInstall Database");

            try
            {
                using (var cmd = new SQLiteCommand(sqlStatement, _fileInstallSQLConnection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
