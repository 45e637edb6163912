using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text; //this is required else data will not serialize/deserialize properly.  DO NOT CHANGE TO WINDOWS!!!!
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class NetworkControl
    {
        private static readonly IEnumerable<string> _listenerPrefixes = NetworkServices.GetListenerPrefixes(Reg.NACServerPort);
        private static HttpListener _authKeywordListener = null;

        //if a threat actor requests an auth object and never completes it, we may have an infinitely growing collection
        //cleaning this collection in the listener loop is intended to help prevent resource issues for the quality of service
        private static BlockingCollection<NetworkAuthorization> PendingAuth = new BlockingCollection<NetworkAuthorization>();

        //we cache this to prevent lookups which are considered slow and dead resource waste
        private static ConcurrentDictionary<string, IPHostEntry> _ipv6Entries = new ConcurrentDictionary<string, IPHostEntry>();

        public static void StartAuthKeywordListener()
        {
            //listener should only be started once
            //attempting to start it again does nothing
            if (Cache.IsNACServerRunning || !Cache.IsNetworkControlServicesEnabled || !EvroRia.StartNACHTTPListener)
            {
                return;
            }

            Cache.IsNACServerRunning = true;

            if (!HttpListener.IsSupported)
            {
                Log.Error("Operating System does not support Network Listener");
                return;
            }

            _authKeywordListener = new HttpListener();

            foreach (var listenerPrefix in _listenerPrefixes)
            {
                ServiceConsole.WriteLine("Adding Authenticator Listener for " + listenerPrefix);
                _authKeywordListener.Prefixes.Add(listenerPrefix);
            }

            try
            {
                ServiceConsole.WriteLine("Listening for the authenication...");
                _authKeywordListener.Start();
            }
            catch (HttpListenerException ex)
            {
                Log.Error(string.Format("Can't start the listener agent, {0}; ErrorCode: {1}", ex.Message, ex.ErrorCode));
                Cache.DisableHttpListeners = true;
                return;
            }
            catch (Exception ex)
            {
                Log.Error("Can't start the listener agent, " + ex.Message);
                Cache.DisableHttpListeners = true;
                return;
            }

            while (Cache.IsRunning && 
                Cache.IsNetworkControlServicesEnabled &&
                Cache.NetworkAuthorizationKeys.Any())
            {
                try
                {
                    //remove any keywords that are greater than 5 minutes old since pendings were created
                    PendingAuth.Where(x => x.Datetime < DateTime.UtcNow.AddMinutes(-5))
                        .ToList()
                        .ForEach(key =>
                        {
                            PendingAuth.TryTake(out var taken);
                        });

                    IAsyncResult result = _authKeywordListener.BeginGetContext(AuthListenerCallback, _authKeywordListener);
                    result.AsyncWaitHandle.WaitOne();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

            }

            Cache.IsNACServerRunning = false;

            if (_authKeywordListener != null)
            {
                _authKeywordListener.Stop();

            }
        }

        public static void StopAuthKeywordListener() 
        {
            if (Cache.IsNACServerRunning && _authKeywordListener != null)
            {
                _authKeywordListener.Close();
                _authKeywordListener = null;
            }
        }

        private static void AuthListenerCallback(IAsyncResult result)
        {
            try
            {
                var listener = (HttpListener)result.AsyncState;
                var context = listener.EndGetContext(result);

                ProcessAuthRequest(context);
            }
            catch (HttpListenerException ex)
            {
                Log.Exception(string.Format("{0}; ErrorCode: {1}", ex.Message, ex.ErrorCode), ex);
            }
            catch (ObjectDisposedException)
            {

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        public static void ProcessAuthRequest(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            ServiceConsole.WriteLine(string.Format("Authenticator Listener Received Content from {0}", context.Request.RemoteEndPoint.Address));

            var reqKeyword = string.Empty;
            try
            {
                using (System.IO.Stream body = request.InputStream)
                {
                    using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                    {                        
                        reqKeyword = reader.ReadToEnd();
                    }
                }
            }
            catch (HttpListenerException ex)
            {
                //ignore this error by checking if error message contains "nonexistent"
                if (!ex.Message.Contains("nonexistent network connection"))
                {
                    Log.Exception(ex);
                }
            }

            if (reqKeyword != null && reqKeyword.Length > 0) 
            {
                HttpListenerResponse response = context.Response;

                if (reqKeyword == "auth")
                {
                    //create a NetworkAuthorization for who attempted authentication and when
                    var authorization = new NetworkAuthorization();
                    authorization.AuthorizationKeyword = Crypto.GenerateSha256(Guid.NewGuid().ToString());
                    authorization.Datetime = DateTime.UtcNow;
                    authorization.IPAddress = context.Request.RemoteEndPoint.Address.ToCleanIPAddress();

                    if (authorization.IPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {                       
                        //for ipv6, try to convert to their ipv4 address
                        //a lot of the client environment to cloud server architecture is translated to ipv4
                        if (!_ipv6Entries.TryGetValue(authorization.IPAddress.ToString(), out var ipHostEntry))
                        {
                            try
                            {
                                ipHostEntry = Dns.GetHostEntry(authorization.IPAddress);
                            }
                            catch (System.Net.Sockets.SocketException)
                            {
                                ipHostEntry = null;
                            }

                            if (ipHostEntry != null)
                            {
                                _ipv6Entries.TryAdd(authorization.IPAddress.ToString(), ipHostEntry);
                            }
                        }

                        if (ipHostEntry != null)
                        {
                            //look for the first ipv4 address we can find in the list
                            var ipv4 = ipHostEntry.AddressList.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                            if (ipv4 != null)
                            {
                                authorization.IPAddressIpv4 = ipv4;
                            }
                        }
                    }

                    PendingAuth.Add(authorization);

                    var authKey = authorization.AuthorizationKeyword;

                    response.AddHeader("Content-type", "text/html");
                    byte[] buffer = Encoding.UTF8.GetBytes(authKey);

                    response.ContentLength64 = buffer.Length;
                    System.IO.Stream output = response.OutputStream;
                    output.Write(buffer, 0, buffer.Length);
                    output.Close();
                }
                else
                {
                    var isAuthenticated = false;
                    var authorizedResponseData = "";
                    response.AddHeader("Content-type", "text/html");

                    foreach (var authkey in Cache.NetworkAuthorizationKeys)
                    {
                        //this service can be turned off while this object is running
                        //exit the parent loop if that occurs
                        if (!Cache.IsNetworkControlServicesEnabled)
                        {
                            //response to this should not matter given network control is not enabled
                            break;
                        }

                        //normal block from Cache.NetworkAuthorizationKeys, headers aside from the auth keyword will not matter
                        foreach (var keyword in PendingAuth.Where(
                            x=> x.Datetime >= DateTime.UtcNow.AddMinutes(-5)))
                        {
                            //hash the original keyword with the authkey and compare it to the input stream from the client
                            if (Crypto.GenerateSha256(keyword.AuthorizationKeyword + authkey) == reqKeyword)
                            {
                                var currentDate = DateTime.UtcNow;
                                var ipAddress = context.Request.RemoteEndPoint.Address.ToCleanIPAddress();

                                if (!keyword.IPAddress.Equals(ipAddress) && !ipAddress.Equals(keyword.IPAddressIpv4))
                                {
                                    continue;
                                }

                                EvroRia.UpdateAuthenicationKeys(ipAddress, authkey, currentDate);

                                //update address if address family is ipv4
                                //if ipv6 is used by the client, we should have translated it to an ipv4
                                if (keyword.IPAddress.Equals(ipAddress) && keyword.IPAddressIpv4 != null)
                                {
                                    EvroRia.UpdateAuthenicationKeys(keyword.IPAddressIpv4, authkey, currentDate);
                                }

                                authorizedResponseData = authkey;
                                isAuthenticated = true;
                                authorizedResponseData = "ok";
                            }
                        }
                    }

                    if (!isAuthenticated) response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;

                    byte[] authbuffer = Encoding.UTF8.GetBytes(authorizedResponseData);

                    response.ContentLength64 = authbuffer.Length;
                    System.IO.Stream webOutput = response.OutputStream;

                    //this output stream may fail because we supply one mechanism to receive data
                    //the Listener on the client may fail if it exists in older service with non HTTP listener. UPDATE THE SERVICE!
                    try 
                    {
                        webOutput.Write(authbuffer, 0, authbuffer.Length);
                        webOutput.Close();
                    }
                    catch (HttpListenerException ex)
                    {
                        if (!ex.Message.Contains("An operation was attempted on a nonexistent network connection"))
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        webOutput.Close();
                    }
                }
            }
            else
            {
                context.Response.Close();
            }

            ServiceConsole.WriteLine(reqKeyword);
        }

        public static void StartNACClient()
        {
            while (Cache.IsRunning)
            {
                RequestNACPreAuthorization();
                Thread.Sleep(TimeSpan.FromSeconds(55));
            }
        }

        public static void RequestNACPreAuthorization()
        {
            var response = "";
            foreach (var item in Cache.PreAuthorizationHosts)
            {
                //do not make those requests if this thing is also a listener
                if (!item.Host.ToLower().StartsWith("http:") || _listenerPrefixes.Contains(item.Host + "/")) 
                {
                    continue;
                }

                try
                {
                    ServiceConsole.WriteLine("Authorization request sent: " + item.Host);
                    response = NetworkServices.SendRequest(item.Host, "auth", 7000);

                    if (response != null && response.Length > 0)
                    {
                        try
                        {
                            ServiceConsole.WriteLine("Authorization challenge");
                            response = NetworkServices.SendRequest(item.Host, Crypto.GenerateSha256(response + item.Keyword), 7000);
                            ServiceConsole.WriteLine("Authorization response: " + response);
                        }
                        catch (Exception ex)
                        {
                            //don't log the exception when it's unauthorized, that event gets triggered on traffic without authentication frame
                            if (!ex.Message.Contains("(401) Unauthorized"))
                            {
                                Log.Exception(ex.Message + " - Host: " + item.Host, ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //don't log the exception when it's unauthorized, that event gets triggered on traffic without authentication frame
                    if (!ex.Message.Contains("(401) Unauthorized"))
                    {
                        Log.Exception(ex.Message + " - Host: " + item.Host, ex);
                    }
                }
            }
        }
    }
}
