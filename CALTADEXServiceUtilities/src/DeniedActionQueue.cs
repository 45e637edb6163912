/*
 * Keeps a local SQLite queue of denied actions and sends them on in batches.
 * StartDeniedActionQueueDatabase checks the database file, rebuilds it when it is missing or has
 * no schema, and opens two shared static connections. InsertDeniedAction writes rows through the
 * insert connection under its own lock. UploadDeniedActionQueue reads and deletes rows through the
 * other connection under a second lock, so inserts can go on while an upload runs. The connections
 * must be opened before either method is called, or their commands fail and the error is only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class DeniedActionQueue
    {
        /// <summary>
        /// Lock taken by UploadDeniedActionQueue around the read, upload and delete on
        /// DeniedActionQueueSQLConnection.
        /// </summary>
        public static object _lockDeniedActionQueueSQL = false;
        /// <summary>
        /// Lock taken by InsertDeniedAction so only one command at a time uses the single shared
        /// insert connection.
        /// </summary>
        public static readonly object _lockDeniedActionQueueInsertSQL = false;
        /// <summary>
        /// The file sits beside the assembly, and the name is joined with a backslash separator.
        /// </summary>
        public static string DeniedActionQueueDBFullPath = SysInfo.AssemblyPath + @"\DeniedActionQueue.db";
        public static string DeniedActionQueueConnectionString = $"Data Source={DeniedActionQueueDBFullPath};Version=3;";
        /// <summary>
        /// Both connections are built when the type initializes but stay closed until
        /// OpenDeniedActionQueueDatabaseConnections runs.
        /// </summary>
        public static SQLiteConnection DeniedActionQueueSQLConnection = new SQLiteConnection(DeniedActionQueueConnectionString);
        public static SQLiteConnection DeniedActionQueueSQLInsertConnection = new SQLiteConnection(DeniedActionQueueConnectionString);

        /// <summary>
        /// Returns false when the file is absent, cannot be opened or queried, or has no entries in
        /// sqlite_master. An example is an empty file from CreateFile whose table was never made.
        /// It uses its own short-lived connection and leaves the shared ones untouched.
        /// </summary>
        public static bool ValidateDeniedActionQueueDatabase()
        {
            if (!File.Exists(DeniedActionQueueDBFullPath))
            {
                CALTADEX.Service.Logger.Log.Error("DeniedActionQueue Database is Missing");
                return false;
            }

            try
            {
                using (var conn = new SQLiteConnection(DeniedActionQueueConnectionString))
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT COUNT(1) FROM sqlite_master;";
                        var object_count = cmd.ExecuteScalar().ToSafeLong();

                        // Database is corrupt.
                        if (object_count == 0) { throw new System.Exception("Database is corrupt"); }
                    }
                    conn.Close();
                }
            }
            catch (System.Exception ex)
            {
                CALTADEX.Service.Logger.Log.Exception("DeniedActionQueue Database is corrupt.", ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// A failed check leads to a rebuild, and CreateDeniedActionQueueDatabase opens the shared
        /// connections itself, so both branches end with them open unless an error was logged.
        /// </summary>
        public static void StartDeniedActionQueueDatabase()
        {
            try
            {
                if (!ValidateDeniedActionQueueDatabase())
                {
                    CreateDeniedActionQueueDatabase();
                }
                else
                {
                    OpenDeniedActionQueueDatabaseConnections();
                }
            }
            catch (System.Exception ex) { CALTADEX.Service.Logger.Log.Exception(ex); }
        }
        public static void CreateDeniedActionQueueDatabase()
        {
            try
            {
                // An existing unusable file is renamed aside rather than overwritten. The GUID
                // text with its first five characters dropped, plus .tmp, is appended to the name
                // so each rename gets a new name.
                if (File.Exists(DeniedActionQueueDBFullPath)) File.Move(DeniedActionQueueDBFullPath, DeniedActionQueueDBFullPath + System.Guid.NewGuid().ToString().Substring(5) + ".tmp");
                SQLiteConnection.CreateFile(DeniedActionQueueDBFullPath);
                // The UNIQUE constraint covers every column except ID and Json. Together with
                // INSERT OR IGNORE, a second action matching the first in all nine fields is
                // dropped, even if its JSON differs.
                var sqlStatement = @"CREATE TABLE DeniedActions (
                                   ID           INTEGER  PRIMARY KEY AUTOINCREMENT,
                                   actionType   TEXT,
                                   actionid     INT,
                                   fullpath     TEXT,
                                   hash         TEXT,
                                   processName  TEXT,
                                   username     TEXT,
                                   deviceType   TEXT,
                                   serialNumber TEXT,
                                   notes        TEXT,
                                   Json         TEXT,
                                   UNIQUE (
                                       actionType,
                                       actionid,
                                       fullpath,
                                       hash,
                                       processName,
                                       username,
                                       deviceType,
                                       serialNumber,
                                       notes
                                   )
                               );";

                // The schema is created on a separate connection that is closed before the shared
                // connections are opened.
                using (SQLiteConnection cnn = new SQLiteConnection())
                {
                    cnn.ConnectionString = DeniedActionQueueConnectionString;
                    cnn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(sqlStatement, cnn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    cnn.Close();
                }
                OpenDeniedActionQueueDatabaseConnections();

            }
            catch (System.Exception ex) { CALTADEX.Service.Logger.Log.Exception(ex); }
        }
        /// <summary>
        /// A null connection is rebuilt and a closed one opened, while an already open one is left
        /// alone, so repeated calls are harmless. If one open throws, the exception is logged and
        /// that connection stays closed.
        /// </summary>
        public static void OpenDeniedActionQueueDatabaseConnections()
        {
            try
            {
                if (DeniedActionQueueSQLConnection == null) DeniedActionQueueSQLConnection = new SQLiteConnection(DeniedActionQueueConnectionString);
                if (!(DeniedActionQueueSQLConnection.State == ConnectionState.Open)) DeniedActionQueueSQLConnection.Open();

                if (DeniedActionQueueSQLInsertConnection == null) DeniedActionQueueSQLInsertConnection = new SQLiteConnection(DeniedActionQueueConnectionString);
                if (!(DeniedActionQueueSQLInsertConnection.State == ConnectionState.Open)) DeniedActionQueueSQLInsertConnection.Open();

            }
            catch (Exception ex) { Log.Exception(ex); }
        }
        /// <summary>
        /// The connections are closed but not disposed or nulled, so
        /// OpenDeniedActionQueueDatabaseConnections can reopen the same objects.
        /// </summary>
        public static void CloseDeniedActionQueueConnections()
        {
            if (DeniedActionQueueSQLConnection != null && DeniedActionQueueSQLConnection.State == ConnectionState.Open)
            {
                DeniedActionQueueSQLConnection.Close();
            }

            if (DeniedActionQueueSQLInsertConnection != null && DeniedActionQueueSQLInsertConnection.State == ConnectionState.Open)
            {
                DeniedActionQueueSQLInsertConnection.Close();
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed insert loses that action without telling
        /// the caller.
        /// </summary>
        public static void InsertDeniedAction(EvroRiaAction action)
        {
            var sqlStatement = @"INSERT OR IGNORE INTO [DeniedActions] ([actionType], [actionid], [fullpath], [hash], [processName], [username], [deviceType], [serialNumber], [notes], [Json])
                           VALUES (@actionType, @actionid, @fullpath, @hash, @processName, @username, @deviceType, @serialNumber, @notes, @Json);";

            lock (DeniedActionQueue._lockDeniedActionQueueInsertSQL)
            {
                try
                {
                    // A hash is computed only for execute actions whose SHA-256 is empty and whose
                    // file still exists. The result is written back onto the caller's action
                    // object, so the serialized JSON below carries it.
                    if (action.actionType == ActionType.Execute.Value && action.sha256.IsEmptySha256() && File.Exists(action.fullpath))
                    {
                        action.sha256 = Crypto.GetFileSha256(action.fullpath, action.hash);

                        // An empty result is logged, but the action is still queued without a
                        // hash.
                        if (action.sha256.IsEmptySha256())
                        {
                            Log.Error("GetFileSha256() returned empty string. Action full path: " + action.fullpath);
                        }
                    }

                    // The serialized DTO is stored as text in the Json column, and this text is
                    // exactly what the upload later sends.
                    EvroRiaItemDTO item = new EvroRiaItemDTO(action);
                    string json = JsonConvert.SerializeObject(item);

                    using (SQLiteCommand cmd = new SQLiteCommand(sqlStatement, DeniedActionQueue.DeniedActionQueueSQLInsertConnection))
                    {
                        cmd.Parameters.AddWithValue("@actionType", action.actionType);
                        cmd.Parameters.AddWithValue("@actionid", action.actionid);
                        // Nulls become empty strings because SQLite treats NULLs as distinct in a
                        // UNIQUE constraint. Without this, duplicates with missing fields would
                        // never be ignored.
                        cmd.Parameters.AddWithValue("@fullpath", action.fullpath ?? string.Empty);
                        cmd.Parameters.AddWithValue("@hash", action.hash ?? string.Empty);
                        cmd.Parameters.AddWithValue("@processName", action.processName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@username", action.username ?? string.Empty);
                        cmd.Parameters.AddWithValue("@deviceType", action.deviceType ?? string.Empty);
                        cmd.Parameters.AddWithValue("@serialNumber", action.serialNumber ?? string.Empty);
                        cmd.Parameters.AddWithValue("@notes", action.notes ?? string.Empty);
                        cmd.Parameters.AddWithValue("@Json", json);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception ex) { CALTADEX.Service.Logger.Log.Exception(ex); }
            }
        }
        public static void UploadDeniedActionQueue()
        {
            // Rows are sent and deleted only up to the maximum ID read here. For example, if
            // MAX(ID) is 40 and an insert adds ID 41 during the upload, only IDs up to 40 are
            // deleted and 41 waits for the next run.
            long lastID = 0;
            var json_list = new List<string>();
            lock (DeniedActionQueue._lockDeniedActionQueueSQL)
            {
                try
                {
                    string query_GetMaxID = @"SELECT MAX(ID) 
                                   FROM DeniedActions;";
                    using (SQLiteCommand cmd = new SQLiteCommand(query_GetMaxID, DeniedActionQueue.DeniedActionQueueSQLConnection))
                    {
                        lastID = cmd.ExecuteScalar().ToSafeLong();
                    }

                    // An empty table gives no positive ID, so nothing is read, uploaded or
                    // deleted.
                    if (lastID > 0)
                    {
                        var query_getActionList = @"SELECT Json
                                     FROM DeniedActions
                                     WHERE ID <= @ID;";
                        using (SQLiteCommand cmd = new SQLiteCommand(query_getActionList, DeniedActionQueue.DeniedActionQueueSQLConnection))
                        {
                            cmd.Parameters.AddWithValue("@ID", lastID);
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string json = Convert.ToString(reader["json"]);
                                    json_list.Add(json);
                                }
                            }
                        }

                        // Upload the Json
                        ActionHelper.UploadActions(json_list);
                        
                        // Delete the list from the database

                        var query_DeleteUploadedActions = @"DELETE FROM DeniedActions 
                                        WHERE ID <= @ID;";
                        // The delete runs only after UploadActions returns. If reading or
                        // uploading throws, the catch below skips it and the rows stay queued for
                        // a later attempt.
                        using (SQLiteCommand cmd = DeniedActionQueue.DeniedActionQueueSQLConnection.CreateCommand())
                        {
                            cmd.CommandText = query_DeleteUploadedActions;
                            cmd.Parameters.AddWithValue("@ID", lastID);
                            cmd.ExecuteNonQuery();
                        }

                    }
                }
                catch (System.Exception ex) { CALTADEX.Service.Logger.Log.Exception("Error Uploading Actions: " + ex.Message, ex); }

            }
        }
    }
}
