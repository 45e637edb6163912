/*
 * Connects the service to per-user tray processes over named pipes, and to a web API over HTTP.
 * Queued push notifications are fetched with GetTrayNotifications and written to each tray's pipe
 * by SendPushNotificationToTray, which then records the send time through the API. Trays report
 * receipt back on a separate pipe, and that leads to UpdateLastTrayReceived. Each long-running
 * Create/Start/Monitor/End method is a blocking loop that serves one client at a time on a fixed
 * pipe name through AcceptPipeClient, and it stops only between clients once Cache.IsRunning is
 * false. State is shared through Cache (active users, denied items, action queues, flags) and
 * through the static timestamps and the spare pipe instances kept here.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public class TrayHelper
    {
        /// <summary>
        /// Returns an empty list when the request, the read or the parse throws, because the
        /// exception is logged and the initial list is kept. A response body of the JSON literal
        /// null deserializes to null, so callers can get null back.
        /// </summary>
        public static List<TrayPushNotificationQueueServiceDTO> GetTrayNotifications()
        {
            var trayPushNotifications = new List<TrayPushNotificationQueueServiceDTO>();
            // The computer id from Reg selects this machine's queue on the API.
            var apiUrl = string.Format("{0}/api/TrayPushNotification/GetTrayQueue/{1}", ApiHelper.GetTargetApiUrl(), Reg.ComputerId);
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(apiUrl);
                // A 10-second limit, so an unreachable API only delays the caller for that long
                // before the catch returns the empty list.
                request.Timeout = 10000;
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);

                var responseBody = "";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
                trayPushNotifications = JsonConvert.DeserializeObject<List<TrayPushNotificationQueueServiceDTO>>(responseBody);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return trayPushNotifications;
        }

        /// <summary>
        /// An empty or missing Username sends the notification to every entry in Cache.ActiveUsers.
        /// Otherwise it goes only to the matching active user. When updateLastSent is true and at
        /// least one write was made, the send time is recorded on the API.
        /// </summary>
        public static void SendPushNotificationToTray(EvroRiaNotification notification, bool updateLastSent = true)
        {
            string notificationUser = string.Empty;
            bool multipleUsersLoggedIn = false;
            // Becomes true once any pipe write is made, and it decides whether the send is
            // recorded on the API.
            bool actionSent = false;

            try
            {
                var notificationString = JsonConvert.SerializeObject(notification, Formatting.None);
                if (!string.IsNullOrEmpty(notificationString))
                {
                    if (string.IsNullOrEmpty(notification?.Username)) //Send to all users
                    {
                        // Only used to add the active-user count to the timeout log message in the
                        // outer catch.
                        multipleUsersLoggedIn = true;
                        foreach (var user in Cache.ActiveUsers)
                        {
                            notificationUser = user.Value;
                            try
                            {
                                // Each user's tray listens on its own pipe whose name ends with
                                // the username, so a user without a running tray makes Connect
                                // time out after 5 seconds.
                                using (var pipeClient = new NamedPipeClientStream("PushTrayNotification" + notificationUser))
                                {
                                    pipeClient.Connect(5000); //would rather timeout that hang the service
                                    var writer = new StreamWriter(pipeClient);
                                    writer.WriteLine(notificationString);
                                    // Set after WriteLine but before Flush, so a flush that fails
                                    // still counts as a send for the last-sent update.
                                    actionSent = true;
                                    writer.Flush();
                                    pipeClient.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // A tray that does not answer must not keep the notification from the other users.
                                Log.Exception(string.Format("{0}, Error sending tray notification Id = {1} to {2}", ex.Message, notification.TrayPushNotificationQueueId, notificationUser), ex);
                            }
                        }
                    }
                    else
                    {
                        notificationUser = notification.Username;
                        // The match ignores case, and the pipe name is then built from the cached
                        // spelling of the username, not from the notification's spelling.
                        var user = Cache.ActiveUsers.Values.FirstOrDefault(u => u.Equals(notificationUser, StringComparison.OrdinalIgnoreCase));
                        if (user != null) //We want to make sure that the user is Active
                        {
                            try
                            {
                                using (var pipeClient = new NamedPipeClientStream("PushTrayNotification" + user))
                                {
                                    pipeClient.Connect(5000); //would rather timeout that hang the service
                                    var writer = new StreamWriter(pipeClient);
                                    writer.WriteLine(notificationString);
                                    actionSent = true;
                                    writer.Flush();
                                    pipeClient.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Rethrown to the outer handlers, where a TimeoutException is
                                // logged with the notification id and the username.
                                throw ex;
                            }
                        }
                        else
                            Log.Warning("Could not push tray notification to user " + notificationUser + " because user is either inactive or invalid.");

                    }

                    // In the broadcast branch a single successful write is enough. If every tray
                    // fails, nothing is recorded.
                    if (updateLastSent && actionSent)
                    {
                        // Failures of this call are not handled inside it. They reach the outer
                        // catch below and are logged there, not rethrown.
                        UpdateLastSentToTray(notification.TrayPushNotificationQueueId, DateTime.UtcNow);
                    }
                }
            }
            catch (TimeoutException ex)
            {
                Log.Exception(
                string.Format(
                "{0}, Error sending tray notification Id = {1} to {2} {3}",
                ex.Message,
                notification.TrayPushNotificationQueueId,
                notificationUser, multipleUsersLoggedIn ? "ActiveUser count " + Cache.ActiveUsers.Count : ""),
                ex);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Has no error handling, so any web or stream exception goes to the caller.
        /// SendPushNotificationToTray catches it; other callers must do the same.
        /// </summary>
        public static void UpdateLastSentToTray(long trayPushNotificationQueueId, DateTime lastSentToTray)
        {
            var apiUrl = string.Format("{0}/api/TrayPushNotification/UpdateLastSentToTray/{1}", ApiHelper.GetTargetApiUrl(), trayPushNotificationQueueId);
            var request = (HttpWebRequest)WebRequest.Create(apiUrl);

            // The body is the DateTime's ToString text under the thread's current culture, written
            // as raw UTF-8 bytes.
            byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(lastSentToTray.ToString());

            // The request waits up to 10 minutes, far longer than the 10 seconds used by
            // GetTrayNotifications.
            request.Timeout = 600000;
            request.Method = "PATCH";
            request.ContentType = "application/json";
            request.Headers.Add("computerId", Reg.ComputerId);
            request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
            request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
            // ContentLength has to be set before GetRequestStream, and it must equal the bytes
            // written below.
            request.ContentLength = jsonData.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(jsonData, 0, jsonData.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
                // The response body is only echoed to the service console. It is not parsed or
                // checked.
                ServiceConsole.WriteLine("UpdateLastSentToTray: " + responseBody);
            }
        }

        /// <summary>
        /// Writes one JSON line to the elevation pipe of the user named in request.Action. If no
        /// tray listens there, Connect times out after 5 seconds and the timeout is logged with the
        /// request id.
        /// </summary>
        public static void SendElevationUACRequestToTray(RequestPermission request)
        {
            try
            {
                var requestString = JsonConvert.SerializeObject(request, Formatting.None);
                if (!string.IsNullOrEmpty(requestString))
                {
                    using (var pipeClient = new NamedPipeClientStream("ElevationUACRequest" + request.Action.username))
                    {
                        pipeClient.Connect(5000);
                        StreamWriter writer = new StreamWriter(pipeClient);
                        writer.WriteLine(requestString);
                        writer.Flush();
                        pipeClient.Dispose();
                    }
                }
            }
            catch (TimeoutException ex) 
            {
                Log.Exception(string.Format("{0}, Error sending tray elevation request - {1}", ex.Message, request.RequestID), ex);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// All members are static, so an instance carries no state.
        /// </summary>
        public TrayHelper()
        {

        }

        /// <summary>
        /// Authenticated users get read/write, so trays running under other user accounts can
        /// connect. The service's own account gets full control.
        /// </summary>
        private static PipeSecurity CreatePipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // WindowsIdentity is disposable, so it is released right after its SID is read.
                pipeSecurity.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            return pipeSecurity;
        }

        /// <summary>
        /// A message-mode pipe server open to authenticated users; where the platform has neither (Mono on Unix), a byte-mode one, which the line readers handle alike.
        /// </summary>
        private static NamedPipeServerStream CreatePipeServer(string pipeName)
        {
            try
            {
                // Up to 10 instances may exist per name. Buffers are 512 bytes each way, and the
                // security from CreatePipeSecurity is applied at creation.
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Message, PipeOptions.None, 512, 512, CreatePipeSecurity(), HandleInheritability.None);
            }
            catch (Exception ex) when (ex is NotImplementedException || ex is PlatformNotSupportedException)
            {
                // The fallback has no PipeSecurity argument, so its access rules are whatever the
                // platform defaults give.
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.None, 512, 512);
            }
        }

        /// <summary>
        /// Waits for a client on the instance made ready before, and makes the next one ready at once, so a tray that connects while this one is answered is kept (Mono's Unix pipes drop it when no instance of the name is open).
        /// </summary>
        private static NamedPipeServerStream AcceptPipeClient(string pipeName)
        {
            // The first call for a name finds no spare instance and creates one. Later calls use
            // the instance made ready by the previous call.
            var pipeServer = _nextPipeServers.TryRemove(pipeName, out var next) ? next : CreatePipeServer(pipeName);
            // Blocks this loop's thread until a client connects, so Cache.IsRunning is not checked
            // again until a client arrives.
            pipeServer.WaitForConnection();
            // The spare instance is created after the connection, so at most two instances per
            // name are open, which stays within the limit of 10.
            _nextPipeServers[pipeName] = CreatePipeServer(pipeName);
            return pipeServer;
        }

        /// <summary>
        /// Holds one ready-but-unconnected server per pipe name. All accept loops share it, each
        /// under its own name, and it is concurrent so they can do so.
        /// </summary>
        private static readonly ConcurrentDictionary<string, NamedPipeServerStream> _nextPipeServers = new ConcurrentDictionary<string, NamedPipeServerStream>();

        #region PolicyDeniedFiles

        public static void CreatePolicyNamedPipeDeniedFiles()  //Run on the Service for the Tray to receive the Policies
        {
            //While loop forever trying to create a new version of the Pipe Client or reconnect to a lost connection
            ServiceConsole.WriteLine("Starting Create Policy Named");
            while (Cache.IsRunning)
            {
                try
                {
                    // Each pass serves exactly one client connection, then closes it and goes
                    // around to accept the next.
                    var pipeServer = AcceptPipeClient("EvroRiaDeniedFiles");
                    var reader = new StreamReader(pipeServer);
                    var writer = new StreamWriter(pipeServer);
                    string line;
                    var lineCount = 0;
                    // The loop ends when the client closes its end, because ReadLine then returns
                    // null.
                    while ((line = reader.ReadLine()) != null)
                    {
                        lineCount++;
                        // Only the first line of a connection is answered. A second line ends the
                        // read loop without a reply.
                        if (lineCount > 1)
                        {
                            break;
                        }
                        if (line.Contains("DeniedFiles"))
                        {
                            var deniedItems = new Dictionary<string, EvroRiaAction>();
                            if (line.Contains("|"))
                            {
                                // The paged request looks like
                                // DeniedFiles|page|pageSize|actionType. With fewer fields the
                                // indexing throws, and the outer catch logs it and waits a second.
                                var page = line.Split('|')[1].ToSafeInt();
                                var pageSize = line.Split('|')[2].ToSafeInt();
                                var actionType = line.Split('|')[3].ToSafeString();
                                // Pages are 1-based: page 3 with pageSize 20 gives a skip of 40,
                                // that is, entries 41 to 60. Page 0 gives a negative skip, which
                                // Skip treats as zero.
                                int skipCount = (page * pageSize) - pageSize;

                                // An actionType of "any" keeps every entry. Entries are sorted
                                // newest first by datetime before paging.
                                deniedItems = Cache.DeniedItems.Where(x => actionType == "any" || x.Value.actionType == actionType).OrderByDescending(x => x.Value.datetime).Skip(skipCount).Take(pageSize)
                                        .ToDictionary(x => x.Key, x => x.Value);
                                
                            }
                            else
                            {
                                // A request without the pipe separator gets every denied item,
                                // unpaged.
                                deniedItems = Cache.DeniedItems.ToDictionary(x => x.Key, x => x.Value);
                            }
                            // The reply is one JSON object line keyed like Cache.DeniedItems, sent
                            // back on the same pipe.
                            writer.WriteLine(JsonConvert.SerializeObject(deniedItems));
                            writer.Flush();
                        }
                    }
                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Thread.Sleep(1000);
                }
            }
        }
        #endregion
        #region RequestRisk
        /// <summary>
        /// Starts at type initialization and is reset on each GetQueue request, so it tells when a
        /// tray last polled the risk queue.
        /// </summary>
        public static DateTime LastRiskCenterGetQueue { get; set; } = DateTime.UtcNow;
        public static void CreateRiskCenterNamedPipe()  //Run on the Service to be able to send RiskCenter items to the tray.
        {
            //While loop forever trying to create a new version of the Pipe Client or reconnect to a lost connection
            ServiceConsole.WriteLine("Starting Create RiskCenter Named Pipe");
            while (Cache.IsRunning)
            {
                try
                {
                    var pipeServer = AcceptPipeClient("EvroRiaGetRiskCenterQueue");

                    StreamReader reader = new StreamReader(pipeServer);
                    StreamWriter writer = new StreamWriter(pipeServer);

                    // Only one line is read. The request must contain GetQueue, and any other text
                    // closes the pipe without a reply.
                    string line = reader.ReadLine();
                    if ((line) != null && line.Contains("GetQueue"))
                    {
                            LastRiskCenterGetQueue = DateTime.UtcNow;
                            var sendlist = new List<EvroRiaAction>();
                            // The count is read once, so items enqueued during the loop stay
                            // queued for the next request. A failed TryDequeue, for example when
                            // another consumer emptied the queue, just skips that slot.
                            for (int i = 0, count = Cache.RiskCenterQueue.Count; i < count; i++)
                            {
                                EvroRiaAction item = new EvroRiaAction();
                                if (Cache.RiskCenterQueue.TryDequeue(out item))
                                {
                                    sendlist.Add(item);
                                }
                            }
                            // Dequeued items are removed from the cache before they are written,
                            // so items in a reply that fails to write are not requeued.
                            writer.WriteLine(JsonConvert.SerializeObject(sendlist));
                            writer.Flush();
                    }     

                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Thread.Sleep(1000);
                }
            }
        }
        #endregion

        #region RealtimeActions
        /// <summary>
        /// Reset on each GetRealtimeQueue request, giving the time of the tray's last realtime
        /// poll.
        /// </summary>
        public static DateTime LastRealtimeActionGetQueue { get; set; } = DateTime.UtcNow;
        public static void CreateRealtimeActionNamedPipe()  //Run on the Service to be able to send Action items to the tray.
        {
            //While loop forever trying to create a new version of the Pipe Client or reconnect to a lost connection
            ServiceConsole.WriteLine("Starting Create Realtime Action Named Pipe");
            while (Cache.IsRunning)
            {
                try
                {
                    var pipeServer = AcceptPipeClient("EvroRiaGetRealtimeActionQueue");

                    StreamReader reader = new StreamReader(pipeServer);
                    StreamWriter writer = new StreamWriter(pipeServer);

                    string line = reader.ReadLine();
                    if ((line) != null && line.Contains("GetRealtimeQueue"))
                    {
                        // Sets a Cache flag to true on every poll, and EndRealtimeQueue below sets
                        // it back to false.
                        Cache.GetRealtimeActions = true;
                        LastRealtimeActionGetQueue = DateTime.UtcNow;

                        var sendlist = new List<EvroRiaAction>();
                        // Same snapshot drain as the risk queue: at most the count seen at the
                        // start is sent, and anything added later waits for the next poll.
                        for (int i = 0, count = Cache.RealtimeActionQueue.Count; i < count; i++)
                        {
                            EvroRiaAction action = new EvroRiaAction();
                            if (Cache.RealtimeActionQueue.TryDequeue(out action))
                            {
                                sendlist.Add(action);
                            }
                        }
                        writer.WriteLine(JsonConvert.SerializeObject(sendlist));
                        writer.Flush();
                    }
                    else if ((line) != null && line.Contains("EndRealtimeQueue"))
                    {
                        // Stopping clears the flag, then drops every queued action unsent, and
                        // answers OK so the tray knows the stop was applied.
                        Cache.GetRealtimeActions = false;
                        // Keeps dequeuing until the queue is empty, so anything enqueued during
                        // the drain is discarded too.
                        while (Cache.RealtimeActionQueue.Count > 0)
                        {
                            EvroRiaAction action = new EvroRiaAction();
                            Cache.RealtimeActionQueue.TryDequeue(out action);
                        }
                        writer.WriteLine("OK");
                        writer.Flush();
                    }

                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Thread.Sleep(1000);
                }
            }
        }
        #endregion

        #region Rapid Checkin

        public static void StartRapidCheckin()
        {
            ServiceConsole.WriteLine("Starting Rapid Checkin Named Pipes");
            while (Cache.IsRunning)
            {
                try
                {
                    // The client sends lines and then closes. The deadline is set only after it
                    // disconnects, once ReadLine returns null.
                    var pipeServer = AcceptPipeClient("EvroRiaRapidCheckin");
                    string line;
                    // Five minutes is used unless the client sends a positive ConcludeAfterMinutes
                    // value.
                    int conclude = 5;
                    var reader = new StreamReader(pipeServer);
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("ConcludeAfterMinutes:"))
                        {
                            // For ConcludeAfterMinutes:15 this gives 15. If several such lines
                            // arrive, the last one wins.
                            conclude = line.Split(':')[1].ToSafeInt();
                        }
                    }
                    DateTime currentTime = DateTime.UtcNow;
                    // A value that is zero or negative after conversion falls back to 5. For
                    // example, 15 at 10:00 UTC puts the deadline at 10:15 UTC.
                    Cache.RapidCheckInDateTime = currentTime.AddMinutes(conclude > 0 ? conclude : 5);
                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Thread.Sleep(1000);
                }
            }
        }
        #endregion

        #region Notification Received

        public static void MonitorNotificationReceived()
        {
            ServiceConsole.WriteLine("Starting Monitor Notification Received Named Pipe");
            while (Cache.IsRunning)
            {
                try
                {
                    // Each line acknowledges one notification, and a connection may carry several
                    // such lines before it closes.
                    var pipeServer = AcceptPipeClient("EvroRiaNotificationReceived");
                    string line;
                    var reader = new StreamReader(pipeServer);
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("EvroRiaNotificationReceived"))
                        {
                            if (line.Contains("|"))
                            {
                                // The expected line is EvroRiaNotificationReceived|id, and ids of
                                // zero or less are ignored.
                                long trayPushNotificationQueueId = line.Split('|')[1].ToSafeLong();
                                if (trayPushNotificationQueueId > 0)
                                {
                                    // Runs synchronously with a 10-minute timeout, so a slow API
                                    // holds up later acknowledgements on this pipe. Its exceptions
                                    // reach the loop's catch.
                                    UpdateLastTrayReceived(trayPushNotificationQueueId, DateTime.UtcNow);
                                }
                            }

                        }
                    }
                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Thread.Sleep(1000);
                }
            }
        }


        /// <summary>
        /// Same PATCH shape as UpdateLastSentToTray, with the same culture-dependent time text as
        /// the body. The response is read and discarded.
        /// </summary>
        private static void UpdateLastTrayReceived(long trayPushNotificationQueueId, DateTime lastTrayReceived)
        {
            var apiUrl = string.Format("{0}/api/TrayPushNotification/UpdateLastTrayReceived/{1}", ApiHelper.GetTargetApiUrl(), trayPushNotificationQueueId);
            var request = (HttpWebRequest)WebRequest.Create(apiUrl);

            byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(lastTrayReceived.ToString());

            request.Timeout = 600000;
            request.Method = "PATCH";
            request.ContentType = "application/json";
            request.Headers.Add("computerId", Reg.ComputerId);
            request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
            request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
            request.ContentLength = jsonData.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(jsonData, 0, jsonData.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // The body is read but not used. The using block only closes the response.
                var responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        #endregion

        #region End VDI Learning

        public static void EndVDILearningNamedPipe()//Run on the Service to know when to Recycle the VDI Computer
        {
            ServiceConsole.WriteLine("Starting Monitor EndVDILearning Named Pipe");
            while (Cache.IsRunning)
            {
                try
                {
                    // The line format is EndVDILearning|maintenanceId|isDiscarded, optionally
                    // followed by |applicationId|applicationName.
                    var pipeServer = AcceptPipeClient("EvroRiaEndVDILearning");
                    string line;
                    var reader = new StreamReader(pipeServer);
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("EndVDILearning"))
                        {
                            if (line.Contains("|"))
                            {
                                var pipe = line.Split('|');

                                var maintenanceId = pipe[1].ToSafeGuid();

                                // isDiscarded is passed on as raw text in a header, without
                                // parsing.
                                var isDiscarded = pipe[2];
                                var applicationId = Guid.Empty;
                                var applicationName = "";
                                // Without the extra fields, the application id stays Guid.Empty
                                // and the name stays empty, and both are still sent as headers.
                                if (pipe.Length > 3)
                                {
                                    applicationId = pipe[3].ToSafeGuid();
                                    applicationName = pipe[4];
                                }

                                // A maintenance id that converts to the empty Guid makes the line
                                // be ignored, with no upload, no request and no tray reply.
                                if (!maintenanceId.IsEmptyGuid())
                                {
                                    // The action queue upload runs and returns before the recycle
                                    // request is built.
                                    ActionHelper.UploadActionQueue();
                                    var apiUrl = ApiHelper.GetTargetApiUrl() + "/api/VDI/Recycle?computerid=" + Reg.ComputerId;
                                    var request = (HttpWebRequest)WebRequest.Create(apiUrl);
                                    request.Timeout = 30000;
                                    request.Method = "POST";
                                    request.ContentType = "application/json";
                                    request.ContentLength = 0;
                                    request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
                                    request.Headers.Add("MaintenanceId", maintenanceId.ToString());
                                    request.Headers.Add("IsDiscarded", isDiscarded);
                                    request.Headers.Add("ApplicationId", applicationId.ToString());
                                    request.Headers.Add("ApplicationName", applicationName);
                                    request.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                                    // The response is closed once it comes, as an open one keeps its connection to the API.
                                    request.GetResponseAsync().ContinueWith(task => task.Result.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);

                                    // The tray is told that learning ended right after the recycle
                                    // request starts, without waiting for the API's answer.
                                    NotifyTrayVDILearningCompleted();
                                }
                            }
                        }
                    }
                    pipeServer.Close();
                    pipeServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Uses one fixed pipe name with no username, so it reaches whichever tray listens on that
        /// name.
        /// </summary>
        private static void NotifyTrayVDILearningCompleted()
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream("EvroRiaEndVDILearningCompleted"))
                {
                    pipeClient.Connect(5000);
                    StreamWriter writer = new StreamWriter(pipeClient);
                    writer.WriteLine("EndVDILearningCompleted");
                    writer.Flush();
                    pipeClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Exceptions whose message contains the timeout text are not logged. Any other
                // failure is logged.
                if(!ex.Message.Contains("The operation has timed out.")) Log.Exception(ex);
            }
        }
        #endregion

        #region ShutDown Tray
        /// <summary>
        /// Sends ShutDownTray to each active user's own shutdown pipe, one user after another, with
        /// a 5-second connect limit per user.
        /// </summary>
        public static void NotifyTrayShutDown()
        {
            try
            {
                // The per-user catch keeps one user's failure from stopping the loop. This outer
                // catch only covers errors from walking Cache.ActiveUsers itself.
                foreach (var user in Cache.ActiveUsers)
                {
                    try
                    {
                        using (var pipeClient = new NamedPipeClientStream("EvroRiaTrayShutDown" + user.Value))
                        {
                            pipeClient.Connect(5000);
                            StreamWriter writer = new StreamWriter(pipeClient);
                            writer.WriteLine("ShutDownTray");
                            writer.Flush();
                            pipeClient.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A tray that does not answer must not keep the other trays from closing.
                        if (!ex.Message.Contains("The operation has timed out.")) Log.Exception(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("The operation has timed out.")) Log.Exception(ex);
            }
        }
        #endregion
    }
}
