/*
 * Keeps a local SQLite store of SHA-256 certificate hashes that the API reports as validated, and
 * answers lookups against it. StartCertDatabase either opens the existing store or, when
 * validation fails, has CreateCertDatabase rebuild the schema, open the connections and download
 * the full list starting from id 0. DownloadValidatedCerts writes through CertSQLUpdateConnection,
 * while GetLatestValidatedCertId and IsValidCert read through CertSQLConnection. Both connections
 * must be open before any of these three methods run. All three methods take _lockCertSQL, and
 * writes also take _lockCertUpdateSQL inside it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;

namespace GalteRo
{
    public partial class EvroRia
    {
        #region Cert SQL
        /// <summary>
        /// Returns true only when the file exists, opens, and sqlite_master has at least one row. A
        /// file with no schema objects counts as corrupt, and so does any exception, which is
        /// logged rather than thrown.
        /// </summary>
        public static bool ValidateCertDatabase()
        {
            if (!File.Exists(CertDBFullPath))
            {
                Log.Warning("Cert Database is Missing");
                return false;
            }

            try
            {
                using (var conn = new SQLiteConnection(CertConnectionString))
                {
                    conn.Open();
                    using (var cmdCheck = conn.CreateCommand())
                    {
                        cmdCheck.CommandText = "SELECT COUNT(1) FROM sqlite_master;";
                        // sqlite_master lists schema objects, and CreateCertDatabase makes three
                        // of them (one table and two indexes), so a healthy store yields 3 or
                        // more.
                        var value = cmdCheck.ExecuteScalar().ToSafeLong();
                        if (value == 0)
                        {
                            // Sends the zero-schema case through the same catch that logs the
                            // problem and returns false.
                            throw new Exception("Database is corrupt");
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Cert Database is corrupt.", ex);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Failures are logged and swallowed, so the caller gets no signal that startup went wrong.
        /// </summary>
        public static void StartCertDatabase()
        {
            try
            {
                if (!ValidateCertDatabase())
                {
                    CreateCertDatabase();
                    // Returns here because CreateCertDatabase already opens the connections
                    // itself.
                    return;
                }
                OpenCertDatabaseConnections();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void CreateCertDatabase()
        {
            try
            {

                // An existing file is moved aside rather than deleted: its new name is the old one
                // plus the GUID string without its first five characters plus ".tmp". This lets
                // CreateFile start from an empty file.
                if (File.Exists(CertDBFullPath)) File.Move(CertDBFullPath, CertDBFullPath + Guid.NewGuid().ToString().Substring(5) + ".tmp");
                SQLiteConnection.CreateFile(CertDBFullPath);
                using (var conn = new SQLiteConnection())
                {
                    conn.ConnectionString = CertConnectionString;
                    conn.Open();
                    // The table has no key or unique constraint, so the same hash may be stored
                    // more than once.
                    var sql = @"CREATE TABLE Cert(
                                   [ValidatedCertificateId] BIGINT,
                                   [SHA256] TEXT)";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // The SHA256 index serves the lookup in IsValidCert, and the id index serves
                    // the MAX query in GetLatestValidatedCertId.
                    sql = @"CREATE INDEX IDX_Cert_SHA256
                            ON Cert([SHA256])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    sql = @"CREATE INDEX IDX_Cert_ID
                            ON Cert([ValidatedCertificateId])";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                }
                // The connections must be open before the download, because it inserts through
                // CertSQLUpdateConnection.
                OpenCertDatabaseConnections();
                DownloadValidatedCerts(0);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Sends the given id in the ValidatedCertificateId header and expects a JSON object that
        /// maps each SHA256 hash to its certificate id, then inserts every pair. A network error, a
        /// non-success status (thrown by GetResponse) or unreadable JSON is logged, and no rows are
        /// written.
        /// </summary>
        public static void DownloadValidatedCerts(long id)
        {
            string sqlInsert = @"INSERT INTO [Cert] ([ValidatedCertificateId], [SHA256])
                           VALUES (@ValidatedCertificateId, @SHA256);";

            // Holding _lockCertSQL across the whole HTTP request blocks readers until the download
            // finishes. The lock order is always _lockCertSQL, then _lockCertUpdateSQL.
            lock (_lockCertSQL)
            {
                try
                {
                    Dictionary<string, long> listValidatedCerts = new Dictionary<string, long>();
                    string sURL = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/servicecert?computerid=" + Reg.ComputerId;
                    var httpRequest = (HttpWebRequest)WebRequest.Create(sURL);
                    // 60000 ms gives the request a 60-second timeout.
                    httpRequest.Timeout = 60000;
                    httpRequest.Method = "GET";
                    httpRequest.ContentType = @"application/json";
                    httpRequest.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                    httpRequest.Headers.Add("ValidatedCertificateId", id.ToString());
                    httpRequest.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                    httpRequest.Credentials = CredentialCache.DefaultCredentials;
                    using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                    {
                        var json = "";
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            json = streamReader.ReadToEnd();
                        }
                        // A body of the JSON literal null deserializes to null, so the Any() call
                        // throws and the catch handles it.
                        listValidatedCerts = JsonConvert.DeserializeObject<Dictionary<string, long>>(json);
                    }
                    if (listValidatedCerts.Any())
                    {
                        lock (_lockCertUpdateSQL)
                        {
                            // The whole batch runs in one transaction, so if any insert throws,
                            // the disposed and uncommitted transaction keeps none of the rows.
                            using (DbTransaction dbTransaction = CertSQLUpdateConnection.BeginTransaction())
                            {
                                foreach (var item in listValidatedCerts)
                                {
                                    using (SQLiteCommand command = CertSQLUpdateConnection.CreateCommand())
                                    {
                                        command.CommandText = sqlInsert;
                                        command.Parameters.AddWithValue("@ValidatedCertificateId", item.Value);
                                        command.Parameters.AddWithValue("@SHA256", item.Key);
                                        command.ExecuteNonQuery();
                                    }
                                }
                                dbTransaction.Commit();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        /// <summary>
        /// Runs MAX over the ids and converts the result with ToSafeLong; on an exception it logs
        /// the error and returns 0.
        /// </summary>
        public static long GetLatestValidatedCertId()
        {
            string sur = @"SELECT MAX([ValidatedCertificateId]) FROM [Cert];";
            long returnValue = 0;
            lock (_lockCertSQL)
            {
                try
                {
                    using (SQLiteCommand command = CertSQLConnection.CreateCommand())
                    {
                        command.CommandText = sur;
                        var result = command.ExecuteScalar();
                        returnValue = result.ToSafeLong();
                    }

                    return returnValue;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// The = comparison uses the column's default binary collation, so the hash must match
        /// exactly, including letter case; an exception yields false.
        /// </summary>
        public static bool IsValidCert(string sha256)
        {
            // EXISTS returns a single 1 or 0, so duplicate rows for one hash do not change the
            // answer.
            string sur = @"SELECT EXISTS(SELECT SHA256 FROM [Cert] WHERE SHA256 = @SHA256);";
            bool returnValue = false;
            lock (_lockCertSQL)
            {
                try
                {
                    using (SQLiteCommand command = CertSQLConnection.CreateCommand())
                    {
                        command.CommandText = sur;
                        command.Parameters.AddWithValue("@SHA256", sha256);
                        var result = command.ExecuteScalar();
                        returnValue = result.ToSafeBool();
                    }
                    return returnValue;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
            return returnValue;
        }
        #endregion
    }
}
