using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {
        private static readonly object _lock = new object();

        private static bool _repairingCoreDatabase = false;

        /// <summary>
        /// Check the core database file to confirm it is valid. 
        /// </summary>
        /// <returns>Returns a boolean value indicating if the core database is valid or invalid.</returns>
        public static bool ValidateCoreDatabase()
        {
            // If the file does not exist, return false and set 
            // a flag to indicate the the file is not valid.
            if (!File.Exists(EvroRia.CoreDatabaseFullPath))
            {
                Log.Error("Windows Core Database is Missing");
                Cache.BadCore = true;
                return false;
            }

            var coreSigned = false;
            int CurrentCoreVersion = 0;

            // Attempt to access the database and check its version to ensure file integrity.
            try
            {
                using (var conn = new SQLiteConnection(EvroRia.CoreConnectionString))
                {
                    conn.Open();

                    using (var comm = conn.CreateCommand())
                    {
                        comm.CommandText = "select [Value] from CoreVersion;";
                        int.TryParse(Convert.ToString(comm.ExecuteScalar()), out CurrentCoreVersion);
                    }
                    using (var comm = conn.CreateCommand())
                    {
                        comm.CommandText = EvroRia.CoreSelectSQL;
                        comm.Parameters.AddWithValue("@Hash", "7ECB661F50F34A941A44DAC7241F7D08");
                        coreSigned = !string.IsNullOrEmpty(Convert.ToString(comm.ExecuteScalar()));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Cache.BadCore = true;
                return false;
            }

            Cache.BadCore = CurrentCoreVersion <= 0 || !coreSigned;
            if (Cache.BadCore)
            {
                Log.Error("Core Database does not have a version");
            }
            return !Cache.BadCore;
        }


        /// <summary>
        /// Takes the core database and repairs it so that it contains all information so it can verify files. 
        /// </summary>
        public static void RepairCoreDatabase()
        {
            if (_repairingCoreDatabase) return;
            _repairingCoreDatabase = true;
            Cache.BadCore = true;
            Log.Error("Repairing Core Database");
            EvroRia.DownloadInititalDatabase();
            EvroRia.OpenCoreDatabaseConnections();
            Reg.RebuildCoreDatabase = 0;
            _repairingCoreDatabase = false;
        }

        /// <summary>
        ///  This is the entry point for the method that manages the core database files and hashes. 
        /// </summary>
        public static void UpdateCoreFiles()
        {
            while (Cache.IsRunning)
            {
                if (!Cache.IsDownloadingCoreDB)
                {
                    if (!ValidateCoreDatabase())
                    {
                        RepairCoreDatabase();
                    }

                    DownloadCoreHashes();
                    SendCoreHashesToDriver();
                }

                Thread.Sleep(TimeSpan.FromMinutes(5));
            }
        }

        /// <summary>
        /// Deletes a specific certificate/hash entry from the core database.
        /// </summary>
        /// <param name="hash">The hash of the certificate/hash entry to be deleted from the local core 
        /// database.</param>
        public static void DeleteFromCore(string hash)
        {
            try
            {
                using (var conn = new SQLiteConnection(EvroRia.CoreConnectionString))
                {
                    conn.Open();
                    using (var comm = conn.CreateCommand())
                    {
                        comm.CommandText = EvroRia.CoreDeleteSQL;
                        comm.Parameters.AddWithValue("@hash", hash);
                        comm.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }
        private static bool _isDownloadingCoreHashes = false;

        /// <summary>
        /// Downloads the core hashes from the remote URL. 
        /// </summary>
        public static void DownloadCoreHashes()
        {
            if (_isDownloadingCoreHashes) return;
            _isDownloadingCoreHashes = true;
            try
            {
                if (Reg.DisableCore == 1)
                {
                    ServiceConsole.WriteLine("DisableCore is set - skip download of Core Hashes");
                    Cache.CoreFileHash.Clear();
                    return;
                }

                string url = "";
                bool done = false;
                int cfvnumber = 0;
                int pageNumber = 0;
                int pageSize = 20000;
                int CurrentCoreVersion = 0;

                using (var conn = new SQLiteConnection(EvroRia.CoreConnectionString))
                {
                    conn.Open();
                    using (var comm = conn.CreateCommand())
                    {
                        comm.CommandText = @"SELECT [Value] FROM CoreVersion;";
                        int.TryParse(Convert.ToString(comm.ExecuteScalar()), out CurrentCoreVersion);
                    }

                    if (CurrentCoreVersion == 0)
                    {
                        Log.Error("Core database version is an unexpected 0");
                    }

                    long totalLinesRead = 0;
                    while (!done)
                    {
                        done = true;
                        try
                        {
                            url = ApiHelper.GetTargetApiUrl(TargetApi.Core) + "/getcore.ashx?computerid=" + Reg.ComputerId + "&authkey=" + Reg.ComputerAuthKey + "&corefileversion=" + CurrentCoreVersion + "&os=" + EvroRia.OSVersion;
                            System.Net.HttpWebRequest wreq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                            wreq.Headers.Add("PageSize", Convert.ToString(pageSize));
                            wreq.Headers.Add("TLAPIURL", ApiHelper.CoreAPIUrl);
                            wreq.Headers.Add(System.Net.HttpRequestHeader.AcceptEncoding, "gzip");
                            wreq.AutomaticDecompression = System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.GZip;
                            wreq.Timeout = 20000;
                            wreq.Credentials = System.Net.CredentialCache.DefaultCredentials;
                            string strdata = "";
                            using (System.Net.WebResponse wresp = wreq.GetResponse())
                            {
                                using (System.IO.Stream datastrm = wresp.GetResponseStream())
                                {
                                    using (System.IO.StreamReader reader = new System.IO.StreamReader(datastrm))
                                    {
                                        strdata = reader.ReadToEnd();
                                        reader.Close();
                                    }
                                }
                                wresp.Close();
                            }

                            int totalLinesRecived = 0;
                            using (var reader = new StringReader(strdata))
                            {
                                string eachline;
                                var transaction = conn.BeginTransaction();
                                try
                                {
                                    while ((eachline = reader.ReadLine()) != null)
                                    {
                                        if (totalLinesRecived == 0)
                                        {
                                            if (!int.TryParse(eachline, out cfvnumber))
                                            {
                                                ServiceConsole.WriteLine("no core file version specified");
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                using (var commInsert = conn.CreateCommand())
                                                {
                                                    commInsert.CommandText = EvroRia.CoreInsertSQL;
                                                    commInsert.Parameters.AddWithValue("@hash", eachline);
                                                    commInsert.ExecuteNonQuery();
                                                    totalLinesRead += 1;
                                                }
                                            }
                                            catch (SQLiteException sEx)
                                            {
                                                Log.Exception(sEx);
                                                if (sEx.ResultCode == SQLiteErrorCode.Corrupt)
                                                {
                                                    Task.Factory.StartNew(() => RepairCoreDatabase());
                                                    return;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Log.Exception(ex);
                                            }
                                        }
                                        totalLinesRecived++;
                                    }
                                    if (cfvnumber > 0)
                                    using (var commInsert = conn.CreateCommand())
                                    {
                                        commInsert.CommandText = "Update [CoreVersion] set [Value] = @NewVersion;";
                                        commInsert.Parameters.AddWithValue("@NewVersion", cfvnumber);
                                        commInsert.ExecuteNonQuery();
                                    }
                                    transaction.Commit();
                                }
                                finally
                                {
                                    transaction.Dispose();
                                }

                                strdata = null;
                                if (totalLinesRecived >= pageSize)
                                {
                                    CurrentCoreVersion = cfvnumber;
                                    done = false;
                                }

                            }
                        }
                        catch (SQLiteException sEx)
                        {
                            Log.Exception(sEx);
                            if (sEx.ResultCode == SQLiteErrorCode.Corrupt)
                            {
                                Task.Factory.StartNew(() => RepairCoreDatabase());
                            }
                            return;
                        }
                        catch (Exception e3)
                        {
                            Log.Exception(e3);
                        }

                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception e4)
            {
                Log.Exception(e4);
            }
            finally
            {
                _isDownloadingCoreHashes = false;
            }
        }

        /// <summary>
        /// Sends the next batch of core file hashes to the Driver. 
        /// </summary>
        private static void SendCoreHashesToDriver()
        {
            lock (_lock)
            {
                try
                {
                    var totalItems = Cache.CoreFileHash.Count();
                    if (totalItems > 0)
                    {
                        var coreFileHashes = new List<byte[]>();
                        var keys = Cache.CoreFileHash.Select(x => x.Key).Take(totalItems).ToList();
                        foreach (var key in keys)
                        {
                            try
                            {
                                coreFileHashes.Add(EvroRia.ToByteArray(key));
                            }
                            catch (Exception ex)
                            {
                                Log.Exception(ex.Message + "-" + key, ex);
                            }
                        }
                        EvroRia.evroRia.AddCoreFileHashes(100, coreFileHashes);

                        foreach (var key in keys)
                        {
                            string val;
                            //remove the keys from the dictionary
                            Cache.CoreFileHash.TryRemove(key, out val);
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
        /// Removes all core file hashes from the driver.
        /// </summary>
        public static void RemoveAllHashesFromDriver()
        {
            lock (_lock)
            {
                try
                {
                    var hashes = new List<byte[]>();
                    EvroRia.evroRia.SetCoreFileHashes(100, hashes);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }






    }
}
