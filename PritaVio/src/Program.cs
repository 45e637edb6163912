/*
 * Runs the tray companion's startup and keeps its shared in-memory state: lazily created queues
 * and dictionaries, a cached host name and an auth token that reads as null once expired. Main
 * configures the proxy and logger, hooks both exception events, sets invariant culture and then
 * runs one of two main windows chosen by a registry flag. Permission requests made while offline
 * are keyed by a hash of their Action, saved as JSON under the user's ApplicationData folder and
 * reloaded from there. SubmitOfflinePermissionRequests later posts each one to the API and removes
 * it only after a non-empty reply. StartRapidCheckin sends one line over a local named pipe.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TorsaZa.Common.Models;
using TorsaZa.Common.Helpers;
using Microsoft.Win32;
using CALTADEX.Service.Logger;
using System.Globalization;

namespace PritaVio
{
    static class Program
    {
        private static AuthenicationToken _authToken;
        /// <summary>
        /// The collection fields below start null; each property creates an empty collection on
        /// first read, and a setter given null is undone by the next read.
        /// </summary>
        private static ConcurrentDictionary<string, bool> _ignoredItems;
        private static ConcurrentQueue<string> _blockedItemsQueue;
        private static ConcurrentDictionary<string, RequestPermission> _offlinePermissionRequests;
        private static ConcurrentQueue<string> _notificationQueue;
        private static ConcurrentQueue<string> _elevationUACRequestQueue;
        private static string _computerHostName;

        /// <summary>
        /// Machine-wide folder with a trailing backslash, used here only for logs; the JSON files
        /// below go to the per-user ApplicationData folder instead.
        /// </summary>
        static public string ProgramDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"EvroRia\");

        public static ConcurrentDictionary<string, bool> IgnoredItems
        {
            get
            {
                if (_ignoredItems == null)
                {
                    _ignoredItems = new ConcurrentDictionary<string, bool>();
                }
                return _ignoredItems;
            }

            set
            {
                _ignoredItems = value;
            }
        }

        public static ConcurrentQueue<string> BlockedItemsQueue
        {
            get
            {
                if (_blockedItemsQueue == null)
                {
                    _blockedItemsQueue = new ConcurrentQueue<string>();
                }
                return _blockedItemsQueue;
            }

            set
            {
                _blockedItemsQueue = value;
            }
        }

        public static ConcurrentDictionary<string, RequestPermission> OfflinePermissionRequests
        {
            get
            {
                if (_offlinePermissionRequests == null)
                {
                    _offlinePermissionRequests = new ConcurrentDictionary<string, RequestPermission>();
                }
                return _offlinePermissionRequests;
            }

            set
            {
                _offlinePermissionRequests = value;
            }
        }

        public static ConcurrentQueue<string> NotificationQueue
        {
            get
            {
                if (_notificationQueue == null)
                {
                    _notificationQueue = new ConcurrentQueue<string>();
                }
                return _notificationQueue;
            }

            set
            {
                _notificationQueue = value;
            }
        }

        public static ConcurrentQueue<string> ElevationUACRequestQueue
        {
            get
            {
                if (_elevationUACRequestQueue == null)
                {
                    _elevationUACRequestQueue = new ConcurrentQueue<string>();
                }
                return _elevationUACRequestQueue;
            }

            set
            {
                _elevationUACRequestQueue = value;
            }
        }

        public static string ComputerHostName
        {
            get
            {
                if (_computerHostName == null)
                {
                    // Looked up once; later reads return the cached value unless the helper
                    // returned null.
                    _computerHostName = HostnameHelper.GetComputerName();
                }
                return _computerHostName;
            }
        }

        static public void SaveIgnoredBlocks()
        {

            try
            {
                // Writes the IgnoredItems of TorsaZa.Common.Base, not this class's IgnoredItems
                // property; any failure is logged and swallowed, so callers get no result.
                string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                if (!Directory.Exists(applicationData + @"\EvroRia\"))
                {
                    Directory.CreateDirectory(applicationData + @"\EvroRia\");
                }

                File.WriteAllText(applicationData + @"\EvroRia\IgnoredBlocks.json", Newtonsoft.Json.JsonConvert.SerializeObject(TorsaZa.Common.Base.IgnoredItems));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        static public void LoadOfflinePermissionRequests()
        {

            string fileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EvroRia\offlinepermissionrequests.json";
            // When the file is absent the dictionary is left as it is, so requests already queued
            // in memory survive.
            if (File.Exists(fileName))
            {
              
                try
                {
                    string fileContents = File.ReadAllText(fileName);
                    OfflinePermissionRequests = Newtonsoft.Json.JsonConvert.DeserializeObject<ConcurrentDictionary<string, RequestPermission>>(fileContents);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs after success or failure: a file holding the JSON literal null, or a
                    // failed read, still leaves an empty dictionary rather than null.
                    if (OfflinePermissionRequests == null)
                    {
                        OfflinePermissionRequests = new ConcurrentDictionary<string, RequestPermission>();
                    }
                }
            }
        }

        static public bool SaveOfflinePermissionRequests()
        {
            try
            {
                // Serializes the whole dictionary and overwrites the file, so the file always
                // mirrors memory; a false return means the write failed and was logged.
                string fileContents = Newtonsoft.Json.JsonConvert.SerializeObject(OfflinePermissionRequests);
                string applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                if (!Directory.Exists(applicationData + @"\EvroRia\"))
                {
                    Directory.CreateDirectory(applicationData + @"\EvroRia\");
                }

                File.WriteAllText(applicationData + @"\EvroRia\offlinepermissionrequests.json", fileContents);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        static public bool AddAndSaveOfflinePermissionRequests(RequestPermission requestPermission)
        {
         
            // Duplicate requests, meaning the same Action giving the same key, are not added again
            // and report true without rewriting the file.
            if (!OfflinePermissionRequests.ContainsKey(Crypto.GetIgnoredItemsKey(requestPermission.Action)))
            {
                try
                {
                    OfflinePermissionRequests.TryAdd(Crypto.GetIgnoredItemsKey(requestPermission.Action), requestPermission);
                    return SaveOfflinePermissionRequests();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return false;
            }
            return true;
        }

        static public bool SubmitOfflinePermissionRequests()
        {
            bool success = false;
            bool hasEx = false;
            // Returns true when nothing is queued, or when every queued request got a non-empty
            // reply.
            if (OfflinePermissionRequests.Any())
            {
                // Convert Dictionary to array
                var permissionRequestsCopy = OfflinePermissionRequests.ToArray();

                // Iterates a snapshot so entries can be removed from the live dictionary inside
                // the loop; TryGetValue skips any entry removed elsewhere meanwhile.
                foreach (var request in permissionRequestsCopy)
                {
                    RequestPermission requestPermission;
                    if (OfflinePermissionRequests.TryGetValue(request.Key, out requestPermission))
                    {
                        var json = Newtonsoft.Json.JsonConvert.SerializeObject(requestPermission.Action, Newtonsoft.Json.Formatting.None);
                        byte[] jdata = System.Text.Encoding.UTF8.GetBytes(json);
                        string response = string.Empty;
                        string archiveFile = string.Empty;

                        try
                        {
                            // Computer id and auth key go in the query string, while the request's
                            // other fields travel as headers and the Action as the UTF-8 JSON
                            // body.
                            archiveFile = ApiHelper.GetTargetApiUrl(TorsaZa.Common.Constants.TargetApi.Api) + "/requestpermissionjson.ashx?computerid=" + RegistrySettings.ComputerId + "&authkey=" + RegistrySettings.ComputerAuthKey;
                            using (WebClient w = new System.Net.WebClient())
                            {
                                w.Headers.Add("SendNotification", requestPermission.SendNotification);
                                w.Headers.Add("StatusId", requestPermission.StatusId);
                                w.Headers.Add("RequestorReason", requestPermission.RequestorReason);
                                w.Headers.Add("RequestorEmailAddress", requestPermission.RequestorEmailAddress);
                                w.Headers.Add("TLAPIURL", ApiHelper.APIUrl);

                                byte[] responsebyte = w.UploadData(archiveFile, jdata);
                                response = System.Text.Encoding.UTF8.GetString(responsebyte);
                            }

                            // An empty reply counts as failure; it stops the loop, like an
                            // exception does, and leaves this and all later requests queued for
                            // the next call.
                            if (!String.IsNullOrEmpty(response))
                            {
                                //Remove it
                                OfflinePermissionRequests.TryRemove(request.Key, out requestPermission);
                                success = true;
                            }
                            else
                            {
                                hasEx = true;
                                break;
                            }

                        }
                        catch (Exception)
                        {
                            hasEx = true;
                            break;
                        }
                    }
                }
                // Rewrites the file only if something was removed. Example: three queued and the
                // second fails, so the first is removed, the file is saved with two entries and
                // false is returned.
                if(success)
                    SaveOfflinePermissionRequests();
            }
            return !hasEx;
        }

        /// <summary>
        /// UTF-8 bytes then Base64, for example "ab" gives "YWI=".
        /// </summary>
        public static string Base64Encode(string input)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static void StartRapidCheckin(int concludeAfterMinutes = 5)
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream("EvroRiaRapidCheckin"))
                {
                    // Waits up to 5000 ms for the local pipe server; a timeout throws and is
                    // logged, so no check-in request is sent.
                    pipeClient.Connect(5000);
                    StreamReader reader = new StreamReader(pipeClient);
                    StreamWriter writer = new StreamWriter(pipeClient);
                    // One line, for example "ConcludeAfterMinutes:5"; Flush is needed because
                    // StreamWriter buffers and would otherwise send nothing before the pipe
                    // closes.
                    writer.WriteLine($"ConcludeAfterMinutes:{concludeAfterMinutes}");
                    writer.Flush();
                    pipeClient.Dispose();

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Runs before the logger is configured with the API URLs, so any network use by the
            // logger sees the proxy.
            ProxyHelper.SetProxy();

            //Log setup
            CALTADEX.Service.Logger.Models.Configuration configLog = new CALTADEX.Service.Logger.Models.Configuration(
                ApiHelper.GetTargetApiUrl(TorsaZa.Common.Constants.TargetApi.Api),
                ApiHelper.APIUrl,
                RegistrySettings.ComputerId,
                RegistrySettings.ComputerAuthKey);
            // TrimEnd drops ProgramDataPath's trailing backslash, giving a Logs folder inside the
            // machine-wide data folder.
            configLog.LogsDirectoryPath = Path.Combine(ProgramDataPath.TrimEnd('\\'), "Logs");
            Log.Configure(configLog);

            // Add the event handler for handling UI thread exceptions to the event.
            Application.ThreadException += new ThreadExceptionEventHandler(MainThreadExceptionHandler);

            // Add the event handler for handling non-UI thread exceptions to the event.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(DomainUnhandledExceptionHandler);

            // Makes threads created from here on format numbers and dates the same on every
            // machine.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture =CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws if called after a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Log.Info($"Application Started using PID: {System.Diagnostics.Process.GetCurrentProcess().Id}");

            // The registry flag alone picks the window; Application.Run blocks until that window
            // closes.
            if (RegistrySettings.EnabledVDI)
            {
                Application.Run(new VDISupport.fmMainVDI());
            }
            else
            {
                Application.Run(new fmMain());
            }
        }

        private static void MainThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            StackTrace st = new StackTrace(e.Exception, true);
            // Frame 0 is where the exception was thrown; its line number is 0 when no symbol file
            // is available.
            StackFrame frame = st.GetFrame(0);
            Log.Exception(e.Exception, e.Exception.Source, frame.GetFileLineNumber());

        }

        private static void DomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            StackTrace st = new StackTrace(ex, true);
            StackFrame frame = st.GetFrame(0);
            Log.Exception(ex, ex.Source, frame.GetFileLineNumber());
            // Ends the process after logging the unhandled exception.
            Environment.FailFast(ex.Message, ex);
        }

        public static AuthenicationToken AuthToken
        {
            get
            {
                // An expired token reads as null, so callers treat it as absent; expiry is
                // compared in UTC.
                if (_authToken != null && _authToken.ExpiryDate > DateTime.UtcNow)
                    return _authToken;
                return null;
            }
            set => _authToken = value;
        }

    }
}
