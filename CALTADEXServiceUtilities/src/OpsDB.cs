/*
 * Keeps a local SQLite file named Ops.db in the assembly folder that stores ops alerts,
 * occurrences, action policies, policy exclusions, condition-match hashes and serialized published
 * policies, and wraps each query in a static method. StartDatabase must run first: it creates the
 * file when it is missing or unreadable, otherwise applies whichever schema steps V2 to V5 are
 * absent, and on both paths the two cached connections get opened. Afterwards every data method
 * runs on one of those connections: _dbConnection is used only inside lock(_lockGet) and
 * _dbUpdateConnection only inside lock(_lockUpdate). Calls sharing a connection are therefore
 * serialized, while the two connections can be busy at the same time. Most methods catch their own
 * exceptions, log them, and report failure as false, zero, a default object or a partly filled
 * list instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    /// <summary>
    /// All members are static, so the two cached connections and their locks are shared by the
    /// whole process and there is no instance state.
    /// </summary>
    public class OpsDB
    {
        /// <summary>
        /// Serializes every use of _dbConnection, including the writes that run on it (exclusion
        /// batches, condition-match inserts and published-policy inserts), since one
        /// SQLiteConnection must not run commands from two threads at once.
        /// </summary>
        private static readonly object _lockGet = new object();
        /// <summary>
        /// Serializes every use of _dbUpdateConnection; because it is a separate lock object, a
        /// write here does not wait in .NET for a read holding _lockGet.
        /// </summary>
        private static readonly object _lockUpdate = new object();
        /// <summary>
        /// One path for everything: the existence check, the create, the moves and deletes, and
        /// every connection all resolve to this file beside the assembly.
        /// </summary>
        private static string _databaseFullPath = @"" + SysInfo.AssemblyPath + "\\Ops.db";
        /// <summary>
        /// Shared by the cached connections and by the short-lived connections that the validate,
        /// update and create methods open.
        /// </summary>
        private static string _connectionString = "Data Source=" + _databaseFullPath + ";Version=3;";
        /// <summary>
        /// Read-side cached connection, constructed at type load but left closed.
        /// OpenDatabaseConnections opens it, and until then any command on it throws, so the
        /// calling method returns its failure value.
        /// </summary>
        private static SQLiteConnection _dbConnection = new SQLiteConnection(_connectionString);
        /// <summary>
        /// Write-side cached connection with the same lifecycle as _dbConnection: it is constructed
        /// closed and opened only by OpenDatabaseConnections.
        /// </summary>
        private static SQLiteConnection _dbUpdateConnection = new SQLiteConnection(_connectionString);

        #region SqlStatements

        #region Occurrences
        /// <summary>
        /// Occurrences has no key, so every call appends a row, even for the same policy and the
        /// same time.
        /// </summary>
        private const string _opsOccurrencesInsertSQL = "INSERT INTO [Occurrences] ([OpsPolicyId], [DateTime]) VALUES (@OpsPolicyId, @DateTime);";
        /// <summary>
        /// Returns every occurrence row in no set order; GetAllOccurrences turns each row into an
        /// OpsPolicyOccurences.
        /// </summary>
        private const string _opsOccurrencesGetAllSQL = "SELECT OpsPolicyId, DateTime FROM [Occurrences];";
        private const string _opsOccurrencesGetAllCountSQL = "SELECT COUNT(*) AS Occurrence FROM [Occurrences] WHERE [DateTime] >= @DateTime;";
        /// <summary>
        /// Counts rows by exact text match on the policy id, so the parameter must be in the
        /// lowercase form that the inserts write.
        /// </summary>
        private const string _opsOccurrencesGetCountSQL = "SELECT COUNT(*) AS Occurrence FROM [Occurrences] WHERE [OpsPolicyID] = @OpsPolicyId;";
        /// <summary>
        /// Strict less-than, so a row stamped exactly at the cutoff is kept. The comparison runs on
        /// a TEXT column, so it orders correctly only when the cutoff and the stored values are
        /// formatted alike by the provider.
        /// </summary>
        private const string _opsOccurrencesDeleteSQL = "DELETE FROM [Occurrences] WHERE [DateTime] < @DateTime;";
        /// <summary>
        /// Clears the rows, removes the table's sqlite_sequence entry (Occurrences has no
        /// AUTOINCREMENT, so that delete matches nothing), then runs VACUUM to rebuild the file and
        /// release freed pages. VACUUM fails inside an open transaction, and these delete-all
        /// strings are only run outside one.
        /// </summary>
        private const string _opsOccurrencesDeleteAllSQL = "DELETE FROM [Occurrences]; DELETE FROM sqlite_sequence WHERE name = 'Occurrences'; VACUUM;";
        #endregion

        #region OpsAlert
        private const string _opsAlertInsertSQL = "INSERT INTO [OpsAlert] ([OpsPolicyId], [ThreatLevel], [DateTime]) VALUES (@OpsPolicyId, @ThreatLevel, @DateTime);";
        /// <summary>
        /// In files built by CreateDatabase, OpsPolicyId is the primary key, so INSERT OR REPLACE
        /// overwrites the existing alert for a policy: the level and time are replaced, not added.
        /// For example, inserting level 3 and then level 5 for one policy leaves a single row
        /// holding 5.
        /// </summary>
        private const string _opsAlertUpsertSQL = "INSERT OR REPLACE INTO [OpsAlert] ([OpsPolicyId], [ThreatLevel], [DateTime]) VALUES (@OpsPolicyId, @ThreatLevel, @DateTime);";
        private const string _opsAlertUpdateSQL = "UPDATE [OpsAlert] SET [ThreatLevel] = [ThreatLevel] + @ThreatLevel WHERE [OpsPolicyId] = @OpsPolicyId;";
        /// <summary>
        /// Removes the alert row for the policy; an unknown id deletes nothing and the call still
        /// counts as a success.
        /// </summary>
        private const string _opsAlertDeleteSQL = "DELETE FROM [OpsAlert] WHERE [OpsPolicyId] = @OpsPolicyId;";
        /// <summary>
        /// OpsAlert has no AUTOINCREMENT column, so the sqlite_sequence delete matches nothing;
        /// only the row delete and the VACUUM have an effect.
        /// </summary>
        private const string _opsAlertDeleteAllSQL = "DELETE FROM [OpsAlert]; DELETE FROM sqlite_sequence WHERE name = 'OpsAlert'; VACUUM;";

        /// <summary>
        /// SUM over the policy's rows. With the primary key there is at most one row, so the sum
        /// equals that row's level. With no rows, SQLite still returns one row holding NULL, which
        /// then goes through ToSafeInt.
        /// </summary>
        private const string _opsAlertPolicyThreatLevelSQL = "SELECT SUM([ThreatLevel]) AS TotalThreatLevel FROM [OpsAlert]  WHERE [OpsPolicyId] = @OpsPolicyId;";
        /// <summary>
        /// Returns every alert as an id and level pair, with no filter.
        /// </summary>
        private const string _opsAlertGetAllComputerThreatLevelSQL = "SELECT OpsPolicyId,ThreatLevel FROM [OpsAlert];";
        #endregion

        #region OpsActionPolicy
        /// <summary>
        /// Filters by the lowercase text id. The PolicyId index is not UNIQUE, so more than one row
        /// can match.
        /// </summary>
        private const string _opsActionPolicyGetSQL = "SELECT [PolicyId], [PolicyTypeId], [IsEnabled] FROM [OpsActionPolicy] WHERE [PolicyId] = @PolicyId;";
        private const string _opsActionPolicyGetAllSQL = "SELECT [PolicyId], [PolicyTypeId], [IsEnabled] FROM [OpsActionPolicy];";
        /// <summary>
        /// OpsActionPolicy does use AUTOINCREMENT, so removing its sqlite_sequence row makes
        /// OpsActionPolicyId numbering restart at 1 after the clear.
        /// </summary>
        private const string _opsActionPolicyDeleteAllSQL = "DELETE FROM [OpsActionPolicy]; DELETE FROM sqlite_sequence WHERE name = 'OpsActionPolicy'; VACUUM;";
        private const string _opsActionPolicyUpsertSQL = "INSERT OR IGNORE INTO OpsActionPolicy (PolicyId, PolicyTypeId, IsEnabled) VALUES (@PolicyId, @PolicyTypeId, @IsEnabled)";
        #endregion

        #region OpsPolicyExclusion
        /// <summary>
        /// Reads every exclusion column, including the stored TransactionType and related id, in no
        /// set order.
        /// </summary>
        private const string _opsPolicyExclusionsGetAllSQL = "SELECT [OpsPolicyExclusionId], [OpsPolicyId], [OpsConditionId], [Value], [TransactionType], [RelatedOpsPolicyExclusionId] FROM [OpsPolicyExclusion]";
        /// <summary>
        /// INSERT ... SELECT with WHERE NOT EXISTS makes the insert conditional: if any row already
        /// has the same OpsPolicyId and OpsConditionId, nothing is inserted, even when Value
        /// differs. For example, with (P, 5, a) stored, inserting (P, 5, b) adds no row and leaves
        /// a in place.
        /// </summary>
        private const string _opsPolicyExclusionsInsertSQL = @"INSERT OR IGNORE INTO [OpsPolicyExclusion] ([OpsPolicyId], [OpsConditionId], [Value], [TransactionType], [RelatedOpsPolicyExclusionId]) 
                                                               SELECT @OpsPolicyId, @OpsConditionId, @Value, @TransactionType, @RelatedOpsPolicyExclusionId WHERE NOT EXISTS(SELECT 1 FROM OpsPolicyExclusion WHERE [OpsPolicyId] = @OpsPolicyId AND [OpsConditionId] = @OpsConditionId);";
        /// <summary>
        /// Reads only the hash column; the row ids are not returned.
        /// </summary>
        private const string _opsConditionMatchGetAllSQL = "SELECT [sha256_hash] FROM OpsConditionMatch;";
        /// <summary>
        /// Neither the statement nor the table rejects duplicates, so inserting the same hash twice
        /// stores two rows.
        /// </summary>
        private const string _opsConditionMatchInsertSQL = "INSERT INTO [OpsConditionMatch] ([sha256_hash]) VALUES (@SHA256);";
        /// <summary>
        /// OpsConditionMatch uses AUTOINCREMENT, so dropping its sqlite_sequence row restarts
        /// OpsConditionMatchId numbering after the clear.
        /// </summary>
        private const string _opsConditionMatchDeleteAllSQL = "DELETE FROM [OpsConditionMatch]; DELETE FROM sqlite_sequence WHERE name = 'OpsConditionMatch'; VACUUM;";
        /// <summary>
        /// Deletes every exclusion row for the policy and condition pair. For rows written through
        /// the conditional insert above, that is at most one row.
        /// </summary>
        private const string _opsPolicyExclusionsDeleteSQL = "DELETE FROM [OpsPolicyExclusion] WHERE [OpsPolicyId] = @OpsPolicyId AND [OpsConditionId] = @OpsConditionId;";
        #endregion

        #region OpsTLPolicy
        /// <summary>
        /// Selects all stored columns, but GetAllTLOpsPolicies reads only the JSON column.
        /// </summary>
        private const string _opsTLPoliciesGetAllSQL = "SELECT [PublishedTLOpsPolicyId],[OpsPolicyId],[PublishedTLOpsPolicyJson],[TransactionType],[RelatedPublishedTLOpsPolicyId] FROM [PublishedTLOpsPolicy];";
        /// <summary>
        /// Compares the row's own PublishedTLOpsPolicyId with the parameter named Related, so the
        /// caller passes the id of the row to remove.
        /// </summary>
        private const string _opsTLPoliciesDeleteSQL = "DELETE FROM [PublishedTLOpsPolicy] WHERE [PublishedTLOpsPolicyId] = @RelatedPublishedTLOpsPolicyId;";
        /// <summary>
        /// PublishedTLOpsPolicy has a plain INTEGER PRIMARY KEY without AUTOINCREMENT, so the
        /// sqlite_sequence delete matches nothing.
        /// </summary>
        private const string _opsTLPoliciesDeleteAllSQL = "DELETE FROM [PublishedTLOpsPolicy]; DELETE FROM sqlite_sequence WHERE name = 'PublishedTLOpsPolicy'; VACUUM;";
        /// <summary>
        /// The caller supplies the primary key. Reusing an existing PublishedTLOpsPolicyId breaks
        /// the key constraint, the command throws, and InsertOpsTLPolicy returns false.
        /// </summary>
        private const string _opsTLPoliciesInsertSQL = @"INSERT INTO [PublishedTLOpsPolicy] ([PublishedTLOpsPolicyId],[OpsPolicyId],[PublishedTLOpsPolicyJson],[TransactionType],[RelatedPublishedTLOpsPolicyId])
                                                                                       VALUES(@PublishedTLOpsPolicyId, @OpsPolicyId,@PublishedTLOpsPolicyJson,@TransactionType,@RelatedPublishedTLOpsPolicyId)";

        #endregion

        #endregion

        /// <summary>
        /// Returns false when the file is missing, cannot be opened or queried, or holds no schema
        /// objects at all. A true result only means at least one table, index or other object
        /// exists, not that the expected tables are there.
        /// </summary>
        public static bool ValidateDatabase()
        {
            // Checked before opening, because System.Data.SQLite by default creates an empty file
            // when a connection opens at a missing path.
            if (!File.Exists(_databaseFullPath))
            {
                Log.Error("Ops Database is Missing");
                return false;
            }

            try
            {
                // Uses its own short-lived connection rather than the cached ones, which are not
                // open yet when StartDatabase calls this.
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    using (var cmd = cn.CreateCommand())
                    {
                        // sqlite_master lists every schema object, so a zero-length file, such as
                        // one left by CreateFile before any table was built, yields 0.
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master;";
                        var result = cmd.ExecuteScalar().ToSafeLong();
                        if (result == 0)
                        {
                            // Thrown only to reach the catch below, which logs it and returns
                            // false: the same outcome as a failure to open or read.
                            throw new Exception("Database is corrupt");
                        }
                    }
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Ops Database is corrupt.", ex);
                return false;
            }            

            return true;
        }

        /// <summary>
        /// Checks for the OpsPolicyExclusion table.
        /// </summary>
        public static bool ValidateDatabaseV2()
        {
            // Stays false unless the query finds the table. Any exception also returns false,
            // which StartDatabase treats like a missing table and answers with UpdateSchemaV2.
            bool isOpsPolicyExclusionPresent = false;
            try
            {
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    using (var cmd = cn.CreateCommand())
                    {
                        // Matches both type and exact name, so an index or view with that name
                        // does not count.
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='OpsPolicyExclusion';";
                        var result = cmd.ExecuteScalar().ToSafeLong();
                        if (result == 0)
                        {
                            Log.Error("OpsPolicyExclusion table missing, schema update required");
                        }
                        else
                        {
                            isOpsPolicyExclusionPresent = true;
                        }
                    }
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return isOpsPolicyExclusionPresent;
        }

        /// <summary>
        /// Checks for the OpsConditionMatch table, which holds condition sha256 for allowed operations.
        /// </summary>
        public static bool ValidateDatabaseV3()
        {
            // Same pattern as ValidateDatabaseV2: false on an exception or when the table is
            // absent, and either result makes StartDatabase run UpdateSchemaV3.
            bool isOpsConditionMatchPresent = false;
            try
            {
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    using (var cmd = cn.CreateCommand())
                    {
                        // Only a table counts; the hash table's index is not checked.
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='OpsConditionMatch';";
                        var result = cmd.ExecuteScalar().ToSafeLong();
                        if (result == 0)
                        {
                            Log.Error("OpsConditionMatch table missing, schema update required");
                        }
                        else
                        {
                            isOpsConditionMatchPresent = true;
                        }
                    }
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return isOpsConditionMatchPresent;
        }

        /// <summary>
        /// Checks whether the outdated index IDX_OpsActionPolicy_PolicyId, replaced by IDX_OpsActionPolicy_PolicyIdV2, is gone.
        /// </summary>
        /// <returns>true if index IDX_OpsActionPolicy_PolicyId does not exist else false</returns>
        public static bool ValidateDatabaseV4()
        {
            // The sense is the reverse of the other checks: true means the old index is absent, so
            // StartDatabase skips UpdateSchemaV4. A file built by CreateDatabase never has the old
            // index, so it passes.
            bool modifiedOpsActionPolicyPresent = false;
            try
            {
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();

                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='index' AND name='IDX_OpsActionPolicy_PolicyId';";
                        var result = cmd.ExecuteScalar().ToSafeLong();
                        // Only the old name is checked, so this passes whether or not
                        // IDX_OpsActionPolicy_PolicyIdV2 exists.
                        if (result == 0)
                        {
                            modifiedOpsActionPolicyPresent = true;
                        }
                        else
                        {
                            Log.Error("Index IDX_OpsActionPolicy_PolicyId is outdated for table OpsActionPolicy and will be removed. New Index IDX_OpsActionPolicy_PolicyIdV2 will be created.");
                        }
                    }
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return modifiedOpsActionPolicyPresent;
        }

        /// <summary>
        /// Checks for the PublishedTLOpsPolicy table, which holds full CALTADEX ops policies.
        /// </summary>
        public static bool ValidateDatabaseV5()
        {
            // Same pattern as the V2 and V3 checks: false on an exception or when the table is
            // absent, and either result makes StartDatabase run UpdateSchemaV5.
            bool isPublishedTLOpsPolicyPresent = false;
            try
            {
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    using (var cmd = cn.CreateCommand())
                    {
                        // Only the table's presence is tested, not its column layout.
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='PublishedTLOpsPolicy';";
                        var result = cmd.ExecuteScalar().ToSafeLong();
                        if (result == 0)
                        {
                            Log.Error("PublishedTLOpsPolicy table missing, schema update required");
                        }
                        else
                        {
                            isPublishedTLOpsPolicyPresent = true;
                        }
                    }
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            return isPublishedTLOpsPolicyPresent;
        }

        /// <summary>
        /// Adds the exclusion table and its index through a short-lived connection. Errors are
        /// logged and swallowed, so StartDatabase goes on to the next step even when this one
        /// fails; a CREATE TABLE on an existing table throws and ends up here.
        /// </summary>
        public static void UpdateSchemaV2()
        {
            try
            {
                string sql = string.Empty;
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    //OpsPolicyExclusion
                    sql = @"CREATE TABLE OpsPolicyExclusion(
                                [OpsPolicyExclusionId] INTEGER PRIMARY KEY AUTOINCREMENT,
                                [OpsPolicyId] TEXT,
                                [OpsConditionId] INT,
                                [Value] TEXT,
                                [TransactionType] INT,
                                [RelatedOpsPolicyExclusionId] INT)";
                    // The two statements are not in a transaction. If the index step fails, the
                    // table stays, and ValidateDatabaseV2 reports it present on the next start.
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_OpsPolicyExclusion_OpsPolicyExclusionId
                                ON OpsPolicyExclusion([OpsPolicyExclusionId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Adds the hash table with the same two-step, non-transactional pattern as UpdateSchemaV2.
        /// A failed index step leaves the table in place, and the table's presence alone is what
        /// ValidateDatabaseV3 checks.
        /// </summary>
        public static void UpdateSchemaV3()
        {
            try
            {
                string sql = string.Empty;
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    //OpsConditionMatch
                    sql = @"CREATE TABLE OpsConditionMatch(
                            [OpsConditionMatchId] INTEGER PRIMARY KEY AUTOINCREMENT,
                            [sha256_hash] TEXT )";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_OpsConditionMatch_OpsConditionMatchId
                            ON OpsConditionMatch([OpsConditionMatchId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Swaps the old PolicyId index for IDX_OpsActionPolicy_PolicyIdV2 on the same column. If
        /// the drop throws, nothing changes and the next start runs this again. If the create
        /// throws after a successful drop, the table has neither index, and ValidateDatabaseV4
        /// passes from then on because it looks only for the old name.
        /// </summary>
        public static void UpdateSchemaV4()
        {
            try
            {
                string sql = string.Empty;
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    //OpsActionPolicy
                    sql = @"DROP INDEX IDX_OpsActionPolicy_PolicyId;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_OpsActionPolicy_PolicyIdV2
                            ON OpsActionPolicy([PolicyId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Adds the published-policy table. Its key has no AUTOINCREMENT and is filled by the
        /// caller in InsertOpsTLPolicy.
        /// </summary>
        public static void UpdateSchemaV5()
        {
            try
            {
                string sql = string.Empty;
                using (var cn = new SQLiteConnection(_connectionString))
                {
                    cn.Open();
                    //PublishedTLOpsPolicy
                    sql = @"CREATE TABLE PublishedTLOpsPolicy(
                                [PublishedTLOpsPolicyId] INTEGER PRIMARY KEY,
                                [OpsPolicyId] TEXT,
                                [PublishedTLOpsPolicyJson] TEXT,
                                [TransactionType] INTEGER,
                                [RelatedPublishedTLOpsPolicyId] INTEGER)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_PublishedTLOpsPolicy_PublishedTLOpsPolicyId
                                ON PublishedTLOpsPolicy([PublishedTLOpsPolicyId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Entry point to call before any data method. A missing or unreadable file goes to
        /// CreateDatabase, which builds the full current schema and opens the cached connections
        /// itself. Otherwise each V2 to V5 check runs in order, its update step runs only where the
        /// check fails, and the cached connections open at the end. Because every step swallows its
        /// own errors, a failed migration stops neither the later steps nor the opening of the
        /// connections.
        /// </summary>
        public static void StartDatabase()
        {
            try
            {
                if (!ValidateDatabase())
                {
                    CreateDatabase();
                }
                else
                {
                    // Each check and update pair opens and closes its own connection, so no
                    // migration runs on the cached connections.
                    if (!ValidateDatabaseV2())
                    {
                        UpdateSchemaV2();
                    }
                    if (!ValidateDatabaseV3())
                    {
                        UpdateSchemaV3();
                    }
                    if (!ValidateDatabaseV4())
                    {
                        UpdateSchemaV4();
                    }
                    if (!ValidateDatabaseV5())
                    {
                        UpdateSchemaV5();
                    }
                    // Runs only after every migration step has returned, so the cached connections
                    // start on the updated schema.
                    OpenDatabaseConnections();
                }
            }
            catch (Exception ex)
            {
                // Mainly catches failures from OpenDatabaseConnections, which does not catch its
                // own. The connections can then stay closed, and later data methods return their
                // failure values.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Creates the Ops database. Meant to be executed only when the database is missing or invalid.
        /// </summary>
        public static void CreateDatabase()
        {
            // The backup name is the database path plus a new Guid's 36-character string without
            // its first five characters (31 left), plus .tmp, so each call gets a fresh name.
            var oldFile = _databaseFullPath + Guid.NewGuid().ToString().Substring(5) + ".tmp";
            try
            {
                // Moving the old file aside instead of deleting it lets the catch block restore it
                // if building the new file fails.
                if (File.Exists(_databaseFullPath))
                    File.Move(_databaseFullPath, oldFile);

                // CreateFile writes an empty file; the tables below are what ValidateDatabase
                // later needs to find in sqlite_master.
                SQLiteConnection.CreateFile(_databaseFullPath);

                using (var cn = new SQLiteConnection(_connectionString))
                {
                    // Builds the current schema in one pass, including the tables and the V2 index
                    // that the UpdateSchema steps add to older files, so a new file passes every
                    // V2 to V5 check.
                    cn.Open();
                    //Occurrence
                    string sql = @"CREATE TABLE Occurrences(               
                                   [OpsPolicyId] TEXT,
                                   [DateTime] TEXT)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // Composite index led by OpsPolicyId, which covers lookups by policy and by
                    // policy plus time.
                    sql = @"CREATE INDEX IDX_Occurrences_OpsPolicyId_DateTime
                            ON Occurrences([OpsPolicyId], [DateTime])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    //Actions
                    sql = @"CREATE TABLE OpsAlert(
                            [OpsPolicyId] TEXT PRIMARY KEY,
                            [ThreatLevel] INT,
                            [DateTime] TEXT)";
                    // OpsAlert's text primary key is what makes the INSERT OR REPLACE in
                    // InsertOpsAlert keep one row per policy.
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_OpsAlert_OpsPolicyId
                            ON OpsAlert([OpsPolicyId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    //ActionPolicy
                    sql = @"CREATE TABLE OpsActionPolicy(
                            [OpsActionPolicyId] INTEGER PRIMARY KEY AUTOINCREMENT,
                            [PolicyId] TEXT,
                            [PolicyTypeId] INT,
                            [IsEnabled] INT)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // Created directly under the V2 name, so ValidateDatabaseV4 finds no outdated
                    // index on this file.
                    sql = @"CREATE INDEX IDX_OpsActionPolicy_PolicyIdV2
                            ON OpsActionPolicy([PolicyId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    //OpsPolicyExclusion
                    sql = @"CREATE TABLE OpsPolicyExclusion(
                            [OpsPolicyExclusionId] INTEGER PRIMARY KEY AUTOINCREMENT,
                            [OpsPolicyId] TEXT,
                            [OpsConditionId] INT,
                            [Value] TEXT,
                            [TransactionType] INT,
                            [RelatedOpsPolicyExclusionId] INT)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_OpsPolicyExclusion_OpsPolicyExclusionId
                            ON OpsPolicyExclusion([OpsPolicyExclusionId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    //OpsConditionMatch
                    sql = @"CREATE TABLE OpsConditionMatch(
                            [OpsConditionMatchId] INTEGER PRIMARY KEY AUTOINCREMENT,
                            [sha256_hash] TEXT )";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_OpsConditionMatch_OpsConditionMatchId
                            ON OpsConditionMatch([OpsConditionMatchId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    //PublishedTLOpsPolicy
                    sql = @"CREATE TABLE PublishedTLOpsPolicy(
                                [PublishedTLOpsPolicyId] INTEGER PRIMARY KEY,
                                [OpsPolicyId] TEXT,
                                [PublishedTLOpsPolicyJson] TEXT,
                                [TransactionType] INTEGER,
                                [RelatedPublishedTLOpsPolicyId] INTEGER)";
                    // The published-policy table takes its ids from the caller, matching what
                    // UpdateSchemaV5 creates on older files.
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    sql = @"CREATE INDEX IDX_PublishedTLOpsPolicy_PublishedTLOpsPolicyId
                                ON PublishedTLOpsPolicy([PublishedTLOpsPolicyId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    cn.Close();
                }

                // Opened here because StartDatabase does not open the connections on this path. A
                // failure to open is caught below, and the new file is rolled back.
                OpenDatabaseConnections();

                // The backup is discarded only after the schema exists and both cached connections
                // are open.
                if (File.Exists(oldFile))
                    File.Delete(oldFile);
            }
            catch (Exception ex)
            {
                // Rollback: removes the partly built file and, when a backup exists, moves it back
                // to the original path so the previous data returns.
                if (File.Exists(_databaseFullPath)) File.Delete(_databaseFullPath);
                if (File.Exists(oldFile)) File.Move(oldFile, _databaseFullPath);
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Renames the file aside rather than deleting it, and leaves that copy on disk. The next
        /// StartDatabase then finds no file at the path and calls CreateDatabase.
        /// </summary>
        public static void RemoveOpsDatabase()
        {
            try
            {
                if (File.Exists(_databaseFullPath))
                {
                    File.Move(_databaseFullPath, _databaseFullPath + Guid.NewGuid().ToString().Substring(5) + ".tmp");
                }

                // Resets values held by Reg: the reset flag to 0, both last-check times to two
                // hours before now, and the three policy version numbers to 0. These lines run
                // only when the rename did not throw.
                Reg.ResetOpsDatabase = 0;
                Reg.LastTLPolicyChecked = DateTime.Now.AddHours(-2);
                Reg.LastOpsExclusionCheck = DateTime.Now.AddHours(-2);
                Reg.EvroRiaOpsPolicyVersion = 0;
                Reg.OpsExclusionPolicyVersion = 0;
                Reg.OpsPolicyVersion = 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Set the global Ops Database connection cache.
        /// </summary>
        public static void OpenDatabaseConnections()
        {
            //Get
            if (_dbConnection == null)
                _dbConnection = new SQLiteConnection(_connectionString);

            // Opens only a connection that is not already open, and rebuilds a null field first,
            // so a second call leaves open connections as they are. Exceptions from Open are not
            // caught here.
            if (_dbConnection.State != System.Data.ConnectionState.Open)
                _dbConnection.Open();

            //Update
            if (_dbUpdateConnection == null)
                _dbUpdateConnection = new SQLiteConnection(_connectionString);

            if (_dbUpdateConnection.State != System.Data.ConnectionState.Open)
                _dbUpdateConnection.Open();
        }

        /// <summary>
        /// Closes the Ops Database connections associated with global cache.
        /// </summary>
        public static void CloseDatabaseConnections()
        {
            // Closes without disposing or nulling, so OpenDatabaseConnections can reopen the same
            // objects. Data methods called in between throw inside their try and return failure
            // values.
            if (_dbConnection != null && _dbConnection.State == System.Data.ConnectionState.Open)
            {
                _dbConnection.Close();
            }

            if (_dbUpdateConnection != null && _dbUpdateConnection.State == System.Data.ConnectionState.Open)
            {
                _dbUpdateConnection.Close();
            }

        }

        /// <summary>
        /// Removes all alerts, occurrences, action policies and condition matches.
        /// </summary>
        /// <returns>true if all commands succeeded.</returns>
        public static bool ResolveOpsActions()
        {
            // Runs four separate delete-all commands without a transaction, since each ends with
            // VACUUM, which SQLite refuses inside one. If one fails, the earlier ones stay
            // applied, the rest are skipped, and the method returns false. Exclusions and
            // published policies are left alone, and no in-memory cache is cleared here.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsAlertDeleteAllSQL, _dbUpdateConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand(_opsOccurrencesDeleteAllSQL, _dbUpdateConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand(_opsActionPolicyDeleteAllSQL, _dbUpdateConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand(_opsConditionMatchDeleteAllSQL, _dbUpdateConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Inserts new Alert to the Ops Database when an OpsPolicy condition is met.
        /// </summary>
        /// <param name="opsPolicyId">Id of the OpsCondition notification.</param>
        /// <param name="threatLevel">The threat level of the OpsCondition.</param>
        /// <returns>true if command succeeded.</returns>
        public static bool InsertOpsAlert(Guid opsPolicyId, int threatLevel)
        {
            // The stored time is the current UTC time, not a value from the caller, and an
            // existing alert for the policy is overwritten rather than added to.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsAlertUpsertSQL, _dbUpdateConnection))
                    {
                        // Guid.ToString already yields the lowercase hyphenated form, and ToLower
                        // keeps every stored id in the lowercase form the string-taking lookups
                        // must be given.
                        cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyId.ToString().ToLower());
                        cmd.Parameters.AddWithValue("@ThreatLevel", threatLevel);
                        cmd.Parameters.AddWithValue("@DateTime", DateTime.UtcNow);
                        cmd.ExecuteNonQuery();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Delete an Ops Alert from the Ops Database.
        /// </summary>
        /// <param name="opsPolicyId">Id of the OpsCondition notification.</param>
        /// <returns>true if command succeeded.</returns>
        public static bool DeleteOpsAlert(Guid opsPolicyId)
        {
            // Returns true even when no row matched; it returns false only when the command
            // throws, for example on a closed connection.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsAlertDeleteSQL, _dbUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyId.ToString().ToLower());
                        cmd.ExecuteNonQuery();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Return the total threat level associated to the OpsPolicyId given.
        /// </summary>
        /// <param name="opsPolicyId">Id of the OpsCondition notification.</param>
        /// <returns>integer sum of all threat levels.</returns>
        public static int GetPolicyThreatLevel(Guid opsPolicyId)
        {
            // The aggregate query yields exactly one row, so the loop assigns once. A zero result
            // can come from the catch, or from the NULL sum for a policy with no alert, depending
            // on how ToSafeInt converts it.
            lock (_lockGet)
            {
                try
                {
                    int totalThreatLevel = 0;
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsAlertPolicyThreatLevelSQL, _dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyId.ToString().ToLower());
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                totalThreatLevel = nextRow["TotalThreatLevel"].ToSafeInt();
                            }
                        }
                    }
                    return totalThreatLevel;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Get the threat level stored for each OpsPolicy alert.
        /// </summary>
        /// <returns>ConcurrentDictionary with mapped OpsPolicyId => threatLevel.</returns>
        public static ConcurrentDictionary<Guid, int> GetComputerThreatLevels()
        {
            // The dictionary is created outside the try, so an error partway through still returns
            // the pairs read so far. TryAdd keeps the first level for a repeated id, which cannot
            // arise while OpsAlert is keyed on OpsPolicyId.
            lock (_lockGet)
            {
                ConcurrentDictionary<Guid, int> computerSummaries = new ConcurrentDictionary<Guid, int>();
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsAlertGetAllComputerThreatLevelSQL, _dbConnection))
                    {
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                computerSummaries.TryAdd(nextRow["OpsPolicyID"].ToSafeGuid(), nextRow["ThreatLevel"].ToSafeInt());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return computerSummaries;
            }
        }

        /// <summary>
        /// Inserts a new Occurrence to the Ops Database when an OpsPolicy condition is met.
        /// </summary>
        /// <param name="opsPolicyId">Id of the OpsCondition notification.</param>
        /// <param name="dateTime">The time of the occurrence.</param>
        /// <returns>true if command succeeded.</returns>
        public static bool InsertOccurrences(Guid opsPolicyId, DateTime dateTime)
        {
            // The caller supplies the timestamp, unlike InsertOpsAlert, which stamps UTC now.
            // DeleteExpiredOccurrences compares its cutoff against these stored values, so both
            // must use the same kind of DateTime.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsOccurrencesInsertSQL, _dbUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyId.ToString().ToLower());
                        cmd.Parameters.AddWithValue("@DateTime", dateTime);
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets all occurrences from the Ops Database
        /// </summary>
        /// <returns>List of occurrences in the database.</returns>
        public static List<OpsPolicyOccurences> GetAllOccurrences()
        {
            // Returns a partial list if reading fails partway, and an empty list when the
            // connection is closed or the table is empty.
            lock (_lockGet)
            {
                var occurrences = new List<OpsPolicyOccurences>();
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsOccurrencesGetAllSQL, _dbConnection))
                    {
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                occurrences.Add(new OpsPolicyOccurences
                                {
                                    OpsPolicyID = nextRow["OpsPolicyId"].ToSafeGuid(),
                                    DateTime = nextRow["DateTime"].ToSafeDateTime()
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return occurrences;
            }
        }

        /// <summary>
        /// Gets the count of Occurrences of the given OpsPolicy within the Ops Database.
        /// </summary>
        /// <returns>int count of occurrences.</returns>
        public static int GetOccurrences(string opsPolicyId)
        {
            // The string id is bound as given, without lowercasing, so it matches only when the
            // caller passes the lowercase form the inserts store; an uppercase Guid string counts
            // 0. COUNT always returns one row.
            lock (_lockGet)
            {
                try
                {
                    int totalOccurrences = 0;
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsOccurrencesGetCountSQL, _dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyId);
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                totalOccurrences = nextRow["Occurrence"].ToSafeInt();
                            }
                        }
                    }
                    return totalOccurrences;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Removes Occurrences older than the given time.
        /// </summary>
        /// <param name="dateTime">Occurrences before this time are removed.</param>
        /// <returns>true if command succeeded.</returns>
        public static bool DeleteExpiredOccurrences(DateTime dateTime)
        {
            // Deletes rows strictly older than dateTime. For example, with rows at 10:00 and 10:30
            // and a cutoff of 10:30, only the 10:00 row is removed.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsOccurrencesDeleteSQL, _dbUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@DateTime", dateTime);
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Clears all the occurrences from the Ops Database. Usually to be cleared before repopulating Ops Database from Service restart.
        /// </summary>
        /// <returns>true if command succeeded.</returns>
        public static bool DeleteAllOccurrences()
        {
            // Also runs VACUUM, which rewrites the whole database file and holds _lockUpdate for
            // that time.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsOccurrencesDeleteAllSQL, _dbUpdateConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Insert any missing OpsActionPolicy Ids, so that they can be read the Ops Database, rather than the default values.
        /// </summary>
        /// <param name="policyId">Id of the OpsActionPolicyId notification.</param>
        /// <param name="policyTypeId">The id of the policy type.</param>
        /// <param name="isEnabled">The flag to determine if the OpsCondition should be enabled.</param>
        /// <returns>true if command succeeded.</returns>
        public static bool InsertOrIgnoreOpsActionPolicy(Guid policyId, int policyTypeId, bool isEnabled)
        {
            // The cache entry is added only after the command returns without throwing, so a
            // failed insert leaves Common.Cache unchanged. Each successful call appends to the
            // cache, whether or not the insert changed a row.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsActionPolicyUpsertSQL, _dbUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@PolicyId", policyId.ToString().ToLower());
                        cmd.Parameters.AddWithValue("@PolicyTypeId", policyTypeId);
                        // IsEnabled is stored as 1 or 0 in an INT column and read back through
                        // ToSafeBool.
                        cmd.Parameters.AddWithValue("@IsEnabled", isEnabled ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                    Common.Cache.OpsActionPolicies.Add(new OpsActionPolicy { PolicyId = policyId, PolicyTypeId = policyTypeId, IsEnabled = isEnabled });
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Retrieve Ops Action Policy from the Ops Database
        /// </summary>
        /// <param name="policyId">Id of the OpsActionPolicyId notification.</param>
        /// <returns>Ops Action Policy object if it exists, defaulted Ops Action Policy object if not found</returns>
        public static OpsActionPolicy GetOpsActionPolicy(string policyId)
        {
            // Starts from a default OpsActionPolicy. A policy id with no row, a null id (ToLower
            // throws inside the try) and a query error all return that default. If several rows
            // match, each overwrites the previous one, leaving the last row read.
            lock (_lockGet)
            {
                OpsActionPolicy result = new OpsActionPolicy();

                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsActionPolicyGetSQL, _dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@PolicyId", policyId.ToLower());
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                result.PolicyId = nextRow["PolicyId"].ToSafeGuid();
                                result.PolicyTypeId = nextRow["PolicyTypeId"].ToSafeInt();
                                result.IsEnabled = nextRow["IsEnabled"].ToSafeBool();
                            }
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return result;
                }
            }
        }

        /// <summary>
        /// Retrieve the list of all Ops Action Policy from the Ops Database.
        /// </summary>
        /// <returns>List of all Ops Action Policies.</returns>
        public static List<OpsActionPolicy> GetAllOpsActionPolicies()
        {
            // Returns the rows read so far on error, and an empty list when nothing is stored or
            // the connection is closed.
            lock (_lockGet)
            {
                List<OpsActionPolicy> result = new List<OpsActionPolicy> { };

                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsActionPolicyGetAllSQL, _dbConnection))
                    {
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                result.Add(new OpsActionPolicy { PolicyId = nextRow["PolicyId"].ToSafeGuid(), PolicyTypeId = nextRow["PolicyTypeId"].ToSafeInt(), IsEnabled = nextRow["IsEnabled"].ToSafeBool() });
                            }
                        }
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return result;
                }
            }
        }

        /// <summary>
        /// Get all the Ops Exclusions from the Ops Database
        /// </summary>
        public static List<OpsPolicyExclusion> GetAllOpsExclusion()
        {
            // Maps each row column by column, including the stored TransactionType, which is 1 for
            // every row written by AlterOpsExclusionsBatch. Rows read before an error are
            // returned.
            lock (_lockGet)
            {
                List<OpsPolicyExclusion> opsExclusions = new List<OpsPolicyExclusion>();

                try
                {
                    using (var cmd = new SQLiteCommand(_opsPolicyExclusionsGetAllSQL, _dbConnection))
                    {
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                opsExclusions.Add(new OpsPolicyExclusion
                                {
                                    OpsPolicyExclusionId = nextRow["OpsPolicyExclusionId"].ToSafeLong(),
                                    OpsConditionId = nextRow["OpsConditionId"].ToSafeInt(),
                                    OpsPolicyId = nextRow["OpsPolicyId"].ToSafeGuid(),
                                    RelatedOpsPolicyExclusionId = nextRow["RelatedOpsPolicyExclusionId"].ToSafeLong(),
                                    TransactionType = nextRow["TransactionType"].ToSafeInt(),
                                    Value = nextRow["Value"].ToSafeString()
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return opsExclusions;
            }
        }
        /// <summary>
        /// Delete those Ops Exclusions that are TransactionType 2
        /// Insert those Ops Exclusion that are TransactionType 1
        /// Acts like a SYNC operation
        /// </summary>
        /// <param name="opsPolicyExclusions">list of exclusions to upsert/delete in db</param>
        public static bool AlterOpsExclusionsBatch(IEnumerable<OpsPolicyExclusion> opsPolicyExclusions)
        {
            // Applies the whole batch in one transaction on _dbConnection. Items run in sequence
            // order: TransactionType 2 deletes the policy and condition pair, 1 inserts it unless
            // that pair already exists, and any other value is skipped. For example, [insert (P,
            // 5), delete (P, 5)] leaves no row for (P, 5), while the reverse order leaves one.
            // BeginTransaction runs outside the try, so a closed connection makes this method
            // throw instead of returning false.
            lock (_lockGet)
            {
                using (var transaction = _dbConnection.BeginTransaction())
                {
                    try
                    {
                        // A null sequence throws here, inside the try, and is rolled back like any
                        // other failure.
                        foreach (OpsPolicyExclusion opsPolicyExclusion in opsPolicyExclusions)
                        {
                            if (opsPolicyExclusion.TransactionType == 2) // delete
                            {
                                using (var cmd = new SQLiteCommand(_opsPolicyExclusionsDeleteSQL, _dbConnection, transaction))
                                {
                                    cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyExclusion.OpsPolicyId.ToString().ToLower());
                                    cmd.Parameters.AddWithValue("@OpsConditionId", opsPolicyExclusion.OpsConditionId.ToSafeString());
                                    cmd.ExecuteNonQuery();
                                    cmd.Parameters.Clear();
                                }
                            }
                            else if (opsPolicyExclusion.TransactionType == 1) //insert
                            {
                                using (var cmd = new SQLiteCommand(_opsPolicyExclusionsInsertSQL, _dbConnection, transaction))
                                {
                                    cmd.Parameters.AddWithValue("@OpsPolicyExclusionId", opsPolicyExclusion.OpsPolicyExclusionId.ToSafeString());
                                    cmd.Parameters.AddWithValue("@OpsPolicyId", opsPolicyExclusion.OpsPolicyId.ToSafeString().ToLower());
                                    cmd.Parameters.AddWithValue("@OpsConditionId", opsPolicyExclusion.OpsConditionId);
                                    cmd.Parameters.AddWithValue("@Value", opsPolicyExclusion.Value);
                                    cmd.Parameters.AddWithValue("@TransactionType", opsPolicyExclusion.TransactionType);
                                    cmd.Parameters.AddWithValue("@RelatedOpsPolicyExclusionId", opsPolicyExclusion.RelatedOpsPolicyExclusionId);
                                    cmd.ExecuteNonQuery();
                                    cmd.Parameters.Clear();
                                }
                            }
                        }                        
                        // Nothing from this call is stored until Commit, which makes all the
                        // deletes and inserts visible at once.
                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        // Undoes every item applied earlier in this batch, so the table is as it
                        // was before the call.
                        transaction.Rollback();
                        return false;
                    }
                }                
            }
        }

        /// <summary>
        /// Copies every stored hash into Common.Cache.OpsConditionMatch without clearing it first,
        /// so repeated calls behave as that collection handles repeated adds. An error ends the
        /// copy early and keeps the hashes already added.
        /// </summary>
        public static void SetOpsConditionMatchCache()
        {
            lock (_lockGet)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(_opsConditionMatchGetAllSQL, _dbConnection))
                    {
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                Common.Cache.OpsConditionMatch.Add(nextRow["sha256_hash"].ToSafeString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }

        /// <summary>
        /// Insert Ops Condition Match
        /// </summary>
        /// <param name="sha256">condition match sha256 to be inserted</param>
        public static bool InsertOpsConditionMatch(string sha256)
        {
            // Writes through _dbConnection under _lockGet, outside any transaction, and stores a
            // second row if the hash is already present; Common.Cache is not updated here.
            lock (_lockGet)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsConditionMatchInsertSQL, _dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@SHA256", sha256);
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// delete all Ops Condition Match
        /// </summary>
        public static void DeleteAllOpsConditionMatch()
        {
            // Also resets the id sequence and runs VACUUM. Common.Cache.OpsConditionMatch is not
            // touched, and a failure is only logged, since the method returns nothing.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsConditionMatchDeleteAllSQL, _dbUpdateConnection))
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

        /// <summary>
        /// Get full tl ops policies from db
        /// </summary>
        public static List<OpsPolicy> GetAllTLOpsPolicies()
        {
            // Only the JSON column is used: each row becomes the OpsPolicy that InsertOpsTLPolicy
            // serialized, and the id, transaction type and related id are not returned. A row
            // whose JSON fails to parse throws and ends the read with the policies parsed so far;
            // a JSON null adds a null entry.
            lock (_lockGet)
            {
                List<OpsPolicy> opsPolicies = new List<OpsPolicy>();

                try
                {
                    using (var cmd = new SQLiteCommand(_opsTLPoliciesGetAllSQL, _dbConnection))
                    {
                        using (SQLiteDataReader nextRow = cmd.ExecuteReader())
                        {
                            while (nextRow.Read())
                            {
                                opsPolicies.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<OpsPolicy>(nextRow["PublishedTLOpsPolicyJson"].ToSafeString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return opsPolicies;
            }
        }

        /// <summary>
        /// Insert full ops policy to db
        /// </summary>
        public static bool InsertOpsTLPolicy(TLOpsPolicy tLOpsPolicy)
        {
            lock (_lockGet)
            {
                try
                {
                    // Serialized before the command is built, so a serialization failure returns
                    // false without touching the table.
                    var opsPolicyJson = Newtonsoft.Json.JsonConvert.SerializeObject(tLOpsPolicy.OpsPolicy);
                    using (var cmd = new SQLiteCommand(_opsTLPoliciesInsertSQL, _dbConnection))
                    {
                        cmd.Parameters.AddWithValue("@PublishedTLOpsPolicyId", tLOpsPolicy.PublishedTLOpsPolicyId);
                        cmd.Parameters.AddWithValue("@PublishedTLOpsPolicyJson", opsPolicyJson);
                        // Only the OpsPolicy member goes into the JSON; the remaining fields are
                        // stored in their own columns.
                        cmd.Parameters.AddWithValue("@OpsPolicyId", tLOpsPolicy.OpsPolicyId.ToString().ToLower());
                        cmd.Parameters.AddWithValue("@TransactionType", tLOpsPolicy.TransactionType);
                        cmd.Parameters.AddWithValue("@RelatedPublishedTLOpsPolicyId", tLOpsPolicy.RelatedPublishedTLOpsPolicyId);
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Delete the associated full tl policy from db
        /// </summary>
        public static bool DeleteOpsTLPolicy(long relatedPublishedTLOpsPolicyId)
        {
            // Returns true even when no row had that id; it returns false only after a logged
            // exception.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsTLPoliciesDeleteSQL, _dbUpdateConnection))
                    {
                        cmd.Parameters.AddWithValue("@RelatedPublishedTLOpsPolicyId", relatedPublishedTLOpsPolicyId);
                        cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return false;
            }
        }

        /// <summary>
        /// delete all tl ops policies from db
        /// </summary>
        public static void DeleteAllOpsTLPolicies()
        {
            // Also runs VACUUM; failures are logged and not reported to the caller.
            lock (_lockUpdate)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(_opsTLPoliciesDeleteAllSQL, _dbUpdateConnection))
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
}
