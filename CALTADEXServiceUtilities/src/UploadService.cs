/*
 * Sends files to the storage API. UploadFile hashes a file with SHA256 unless a hash is given,
 * then asks verify.ashx whether the server already holds that hash, and posts the file to
 * upload.ashx only when it does not. It returns the hash, or an empty string on failure.
 * MemoryDump, ErrorLog and AgentFile each zip a local file beside itself, pass the zip to
 * UploadFile, log the outcome and delete the zip after success or failure. MemoryDump also keeps
 * two values in Reg: the last dump time it reported and a pending-upload flag.
 */
using System;
using System.IO;
using System.Net;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class UploadService
    {
        /// <summary>
        /// Returns the hash when the file is known to the server afterwards, whether it was already
        /// present or has just been posted. Returns an empty string when the file is missing,
        /// hashing fails, or the verify or upload call throws. A caller-supplied hash is used as
        /// given, and the file's existence is then not checked before verifying.
        /// </summary>
        public static string UploadFile(string fullPath, string sha256 = "")
        {
            try
            {
                if (string.IsNullOrEmpty(sha256))
                {
                    if (File.Exists(fullPath))
                    {
                        sha256 = Crypto.GetFileSha256Checksum(fullPath);
                    }
                    else
                    {
                        Log.Error($"File does not exist: {fullPath}");
                        return "";
                    }

                    if (string.IsNullOrEmpty(sha256))
                    {
                        Log.Error($"Could not create SHA256: {fullPath}");
                        return "";
                    }
                }

                // VerifyIfUploadRequired rethrows, so a failed verify reaches the catch below and
                // yields an empty string instead of forcing an upload.
                if (VerifyIfUploadRequired(sha256))
                {
                    using (var client = new WebClient())
                    {
                        // The hash and ApiHelper.UploadUrl go in the same two headers that the
                        // verify request sends.
                        client.Headers.Add("Sha256", sha256);
                        client.Headers.Add("TLAPIURL", ApiHelper.UploadUrl);
                        client.UploadFile(ApiHelper.GetTargetApiUrl(TargetApi.Storage) + "/upload.ashx", "POST", fullPath);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception($"{e.Message} {fullPath}", e);
                // An empty result is how every caller in this file detects failure.
                sha256 = string.Empty;
            }

            return sha256;
        }

        /// <summary>
        /// True means the file is not present on the server yet and has to be uploaded
        /// </summary>
        /// <param name="sha256"></param>
        private static bool VerifyIfUploadRequired(string sha256)
        {
            // Defaults to true: any body without the text "filepresent", including an empty one,
            // means the file must be uploaded.
            var shouldCheck = true;
            var startUploadUrl = string.Empty;
            try
            {
                // The computer id and auth key travel in the query string. The catch logs only the
                // part before '?', so they do not reach the log.
                startUploadUrl = ApiHelper.GetTargetApiUrl(TargetApi.Storage) + "/verify.ashx?computerid=" + Reg.ComputerId + "&authkey=" + Reg.ComputerAuthKey;

                using (var client = new WebClient())
                {
                    client.Headers.Add("sha256", sha256);
                    client.Headers.Add("TLAPIURL", ApiHelper.UploadUrl);

                    var result = client.DownloadString(startUploadUrl);
                    //upload process is not required as it's already uploaded
                    if (result.Contains("filepresent")) shouldCheck = false;
                }
            }
            catch (Exception e)
            {
                Log.Exception($"{e.Message} {startUploadUrl.Split('?')[0]} {sha256}", e);
                throw;
            }
            return shouldCheck;
        }

        public class MemoryDump
        {
            /// <summary>
            /// Warns once per new dump. MEMORY.DMP must exist, have been written within the last 24
            /// hours, and be newer than Reg.LastMemoryDump. That value then moves to the file's
            /// time, so later calls stay quiet for the same file. For example, a 5,242,880-byte
            /// file is shown as 5,242 KB, since the size is divided by 1000 with integer division.
            /// </summary>
            public static void LogIfNewFileExist()
            {
                try
                {
                    var windowsDmp = Path.Combine(SysInfo.WindowsPath, "MEMORY.DMP");
                    var file = new FileInfo(windowsDmp);

                    if (file.Exists)
                    {
                        if ((DateTime.Now - file.LastWriteTime).TotalHours <= 24)
                        {
                            var newFileDetected = file.LastWriteTime > Reg.LastMemoryDump;
                            if (newFileDetected)
                            {
                                var fileKb = file.Length > 0 ? file.Length / 1000 : 0;
                                Log.Warning($"MEMORY DUMP: File detected;  Size: {fileKb:n0} KB ({file.Length} bytes)");
                                Reg.LastMemoryDump = file.LastWriteTime;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            /// <summary>
            /// Uploads the Windows memory dump, whether or not it is new since the last upload
            /// </summary>
            public static void Upload()
            {
                var windowsDmp = Path.Combine(SysInfo.WindowsPath, "MEMORY.DMP");
                var zip = Path.Combine(SysInfo.WindowsPath, "CALTADEX-MEMORY.DMP.ZIP");
                try
                {
                    // The flag is reset to 0 only at the end of the try. The low-disk return and
                    // any exception leave it at 1.
                    Reg.PendingMemoryDumpUpload = 1;
                    if (File.Exists(windowsDmp))
                    {
                        var success = false;
                        // The drive checked is the first character of the service's assembly path,
                        // and one GigaByte must be free before the dump is compressed.
                        if (DriveHelper.IsLowDiskSpace(SysInfo.AssemblyPath.Substring(0, 1), DriveHelper.GigaByte))
                        {
                            Log.WarningNoCache("MEMORY DUMP: Upload cancelled due to low disk space.");
                            return;
                        }

                        // The zip goes next to the dump in the Windows folder. A false result
                        // skips the upload and falls into the failure branch below.
                        if (FileService.CompressFile(windowsDmp, zip))
                        {
                            var sha256 = UploadFile(zip);
                            if (!string.IsNullOrEmpty(sha256))
                            {
                                Log.InfoNoCache($"MEMORY DUMP: File captured; SHA256: " + sha256);
                                success = true;
                                File.Delete(zip);
                            }
                        }
                        if (!success)
                        {
                            Log.WarningNoCache("MEMORY DUMP: Request was made to upload file but upload failed.");
                            // Removes a partial or leftover zip; File.Delete does not throw when
                            // the file is absent.
                            File.Delete(zip);
                        }
                    }
                    else
                    {
                        Log.WarningNoCache("MEMORY DUMP: Request was made to upload file but file does not exist.");
                    }

                    Reg.PendingMemoryDumpUpload = 0;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        public class ErrorLog
        {

            /// <summary>
            /// Uploads the service log and the tray log of the given day
            /// </summary>
            /// <param name="dateTime"></param>
            public static void Upload(DateTime dateTime)
            {
                // Files are named log_yyyyMMdd.txt for the given day. The service log under the
                // assembly's logs folder is handled first, then the tray log under
                // ProgramData\evroria\logs. Each has its own try, so a missing or failed service
                // log does not stop the tray log.
                var log = Path.Combine(SysInfo.AssemblyPath, "logs", $"log_{dateTime:yyyyMMdd}.txt");
                var zip = Path.Combine(SysInfo.AssemblyPath, "logs", $"log_{dateTime:yyyyMMdd}.txt.zip");
                if (File.Exists(log))
                {
                    try
                    {
                        var success = false;

                        // The zip is written beside the log with a .zip suffix added. If
                        // compression fails, no upload is tried and the failure branch deletes
                        // whatever zip exists.
                        if (FileService.CompressFile(log, zip))
                        {
                            var sha256 = UploadFile(zip);
                            if (!string.IsNullOrEmpty(sha256))
                            {
                                Log.InfoNoCache($"ERROR LOG: Service Log File {log} captured; SHA256: " + sha256);
                                success = true;
                                File.Delete(zip);
                            }
                        }

                        if (!success)
                        {
                            Log.WarningNoCache($"ERROR LOG: Upload failed for {log}. Upload failed.");
                            File.Delete(zip);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                else
                {
                    Log.WarningNoCache($"ERROR LOG: Upload failed for {log}. File not found.");
                }

                // Same compress, upload and delete sequence as above, run whatever the service
                // log's outcome was.
                var trayLog = Path.Combine(SysInfo.ProgramData, "evroria", "logs", $"log_{dateTime:yyyyMMdd}.txt");
                var trayZip = Path.Combine(SysInfo.ProgramData, "evroria", "logs", $"log_{dateTime:yyyyMMdd}.txt.zip");
                if (File.Exists(trayLog))
                {
                    try
                    {
                        var success = false;

                        if (FileService.CompressFile(trayLog, trayZip))
                        {
                            // An empty hash here covers both a failed verify and a failed post,
                            // since UploadFile folds them together.
                            var sha256 = UploadFile(trayZip);
                            if (!string.IsNullOrEmpty(sha256))
                            {
                                Log.InfoNoCache($"ERROR LOG: Tray Log File {trayLog} captured; SHA256: " + sha256);
                                success = true;
                                File.Delete(trayZip);
                            }
                        }

                        if (!success)
                        {
                            Log.WarningNoCache($"ERROR LOG: Upload failed for {trayLog}. Upload failed.");
                            File.Delete(trayZip);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                else
                {
                    Log.WarningNoCache($"ERROR LOG: Upload failed for {trayLog}. File not found.");
                }
            }
        }

        public class AgentFile
        {
            /// <summary>
            /// Uploads a copy of the given file from the service folder
            /// </summary>
            /// <param name="filename"></param>
            public static void Upload(string filename)
            {
                // filename is relative to the service's assembly folder. The file is copied to a
                // .bak sibling and that copy is compressed, so the zip is built from the copy, not
                // the original. Both the .bak and the .zip are deleted after either outcome.
                var file = Path.Combine(SysInfo.AssemblyPath, filename);
                var fileBak = file + ".bak";
                var zip = Path.Combine(SysInfo.AssemblyPath, filename + ".zip");
                if (File.Exists(file))
                {
                    try
                    {
                        var success = false;
                        // The low-space check returns before the copy is made, so no .bak or .zip
                        // is created on a nearly full drive.
                        if (DriveHelper.IsLowDiskSpace(SysInfo.AssemblyPath.Substring(0, 1), DriveHelper.GigaByte))
                        {
                            Log.WarningNoCache("AGENT FILE: Upload cancelled due to low disk space.");
                            return;
                        }

                        // overwrite: true replaces any .bak left by an earlier call instead of
                        // throwing.
                        File.Copy(file, fileBak, true);

                        if (FileService.CompressFile(fileBak, zip))
                        {
                            var sha256 = UploadFile(zip);
                            if (!string.IsNullOrEmpty(sha256))
                            {
                                Log.InfoNoCache($"AGENT FILE: File {file} captured; SHA256: {sha256}");
                                success = true;
                                File.Delete(zip);
                                File.Delete(fileBak);
                            }
                        }

                        if (!success)
                        {
                            Log.WarningNoCache($"AGENT FILE: Upload failed for {file}. Upload failed.");
                            File.Delete(zip);
                            File.Delete(fileBak);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                else
                {
                    Log.WarningNoCache($"AGENT FILE: Upload failed for {file}. File not found.");
                }
            }
        }
    }
}
