/*
 * Challenges a peer to prove which organizations it belongs to, and answers such challenges from
 * peers. ChallengeIP sends a fresh random word to a peer's challenge port, expects a JSON list of
 * hashes back, and returns the organization location IDs from the cached access policies whose
 * expected hash appears in that list. On the answering side, StartChallangeListener blocks its
 * thread in an accept loop, ChallengeListenerCallback hands each request to
 * ProcessChallengeRequest, and GetOwnerObjectsJson builds the reply from the challenge word.
 * StopChallangeListener clears the shared listening flag and closes the listener, which ends the
 * loop. Peers that could not be reached are kept in _failedChallenges and skipped for one minute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text; //this is required else data will not serialize/deserialize properly.  DO NOT CHANGE TO WINDOWS!!!!
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using Newtonsoft.Json;

namespace GalteRo
{    
    public partial class NetworkControl
    {
        //track IP's we failed to get a challenge response from how long ago
        private static ConcurrentDictionary<string, DateTime> _failedChallenges = new ConcurrentDictionary<string, DateTime>();
        //used to halt the listener from the DisableHttpListeners reg key
        private static HttpListener _challengeListener = null;

        /// <summary>
        /// Returns the matched organization IDs for the peer, or an empty list (never null) when
        /// the peer is in the failed cache, sends an empty reply, or raises an error.
        /// </summary>
        public static List<string> ChallengeIP(string ipAddress)
        {
            var results = new List<string>();

            //added this cache to prevent spamming all devices for each connection 
            if (_failedChallenges.TryGetValue(ipAddress, out var lastFailedChallengeTime))
            {
                // An entry older than one minute is dropped and the challenge goes ahead. For
                // example, a failure at 10:00:00 makes a call at 10:00:30 return an empty list at
                // once, while a call at 10:01:05 removes the entry and challenges again.
                if (lastFailedChallengeTime < DateTime.UtcNow.AddMinutes(-1))
                {
                    //remove it from the cache as its been over a minute
                    _failedChallenges.TryRemove(ipAddress, out var removedDateValue);
                }
                else
                {
                    if (Cache.TestChallengeIP)
                    {
                        Log.InfoNoCache($"ChallengeIP:: IP {ipAddress} is in the FailedChallenges cache - returning FALSE");
                    }
                    return results;
                }
            }

            var response = string.Empty;
            var challengeWord = string.Empty;            
            var url = string.Empty;
            try
            {
                // A new SHA-256 of a fresh GUID is made on every call, so the hashes the peer
                // returns are tied to this one challenge.
                challengeWord = Crypto.GenerateSha256(Guid.NewGuid().ToString());

                url = NetworkServices.IsValidIPV6(ipAddress) ? $"http://[{ipAddress}]:{Cache.ComputerSettings.NetworkControlChallenge.Port}" : $"http://{ipAddress}:{Cache.ComputerSettings.NetworkControlChallenge.Port}";

                if (Cache.TestChallengeIP)
                {
                    Log.InfoNoCache($"ChallengeIP:: Sending Challenge word {challengeWord} to {url}");
                }

                // Any exception from the request skips the matching below and is handled by the
                // catch blocks at the end of the method.
                response = NetworkServices.SendRequest(url, challengeWord, Cache.ComputerSettings.NetworkControlChallenge.TimeoutMS);

                if (response != null && response.Length > 0)
                {
                    if (Cache.TestChallengeIP)
                    {
                        Log.InfoNoCache($"ChallengeIP:: Received response back from {url} -- {response}");
                    }

                    //attempt to deserialize the response data, should be a serialized string list
                    List<string> responseData = null;
                    try
                    {
                        // A reply that is not a JSON string list is logged and not rethrown,
                        // leaving responseData null.
                        responseData = JsonConvert.DeserializeObject<List<string>>(response);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception($"{ex.Message} - Invalid Response Received: {response.Truncate(100)}...; ChallengeIP - Host: {url}", ex);
                    }

                    if (responseData == null)
                    {
                        //setup an empty list so the foreach below does not fail
                        responseData = new List<string>();
                    }

                    //no fault checking needed, responseData is always assigned, at least an empty list
                    try
                    {
                        // The candidates are the IDs of every Organization-type location in every
                        // rule of every cached policy, and locations with an empty Id are skipped.
                        // An ID that appears in two rules is checked twice and can be added to
                        // results twice.
                        foreach (var ownerObjectId in Cache.NetworkAccessPolicies
                            .SelectMany(policy => policy.Rules)
                            .SelectMany(rule => rule.Locations
                                .Where(location => location.Type == LocationType.Organization && !location.Id.IsNullOrEmpty())
                                .Select(location => location.Id.Value.ToString())))
                        {
                            // Hash the challengeWord in to a string, convert up to a string, and compare if its in the serialized response string
                            var responseHash = Crypto.GenerateSha256(challengeWord + Crypto.GenerateSha256(ownerObjectId));

                            // The expected hash is SHA-256 of the challenge word plus SHA-256 of
                            // the ID. This is the same form GetOwnerObjectsJson uses for the
                            // computer and organization IDs, so a peer whose organization ID
                            // equals the location ID matches.
                            if (responseData.Contains(responseHash))
                            {
                                if (Cache.TestChallengeIP)
                                {
                                    Log.InfoNoCache($"ChallengeIP:: OwnerObjects contained {responseHash} -- Source: {url}; Object:{ownerObjectId}");
                                }

                                results.Add(ownerObjectId);
                            }
                        }

                        // This block only logs. The results are returned below whether or not it
                        // runs.
                        if (results.Any())
                        {
                            if (Cache.TestChallengeIP)
                            {
                                Log.InfoNoCache($"ChallengeIP:: Adding matched ojects for {ipAddress} to NetworkControlObjectsCache -- {string.Join(",", results)}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                else
                {
                    // An empty reply is logged but not added to _failedChallenges, so the next
                    // call challenges the peer again.
                    if (Cache.TestChallengeIP)
                    {
                        Log.ErrorNoCache($"ChallengeIP:: The response from the challenge was empty; ChallengeIP - Host: {url}");
                    }
                    else
                    {
                        Log.Error($"The response from the challenge was empty; ChallengeIP - Host: {url}");
                    }
                }
            }
            catch (WebException e)
            {
                //check to see if this is actually a connection error, not a challenge error
                //knowing challenge errors allows us to prevent communication to that IP for a minute
                if (e.InnerException != null && e.InnerException.GetType() == typeof(System.Net.Sockets.SocketException)
                    || e.Message == "The operation has timed out")
                {
                    // The && binds tighter than ||, so only a socket-level inner error or a
                    // timeout puts the IP in the one-minute failed cache. Other web errors, such
                    // as HTTP error statuses, are logged only in test mode.
                    _failedChallenges.TryAdd(ipAddress, DateTime.UtcNow);
                    if (Cache.TestChallengeIP) Log.ErrorNoCache($"ChallengeIP:: Added to Failed Challenge - Error: {e.Message} - Host: {url}");
                }
                else if (Cache.TestChallengeIP)
                {
                    Log.ErrorNoCache($"ChallengeIP:: {e.Message} - Host: {url}");
                }
            }
            catch (Exception ex)
            {
                //don't log the exception when it's unauthorized, that event gets triggered on traffic without authentication frame
                if (!ex.Message.Contains("(401) Unauthorized"))
                {
                    // Any other error except a 401 also puts the IP in the failed cache, while a
                    // 401 is never cached.
                    Log.Exception($"Message: {ex.Message} - Host: {url}", ex);
                    _failedChallenges.TryAdd(ipAddress, DateTime.UtcNow);
                    if (Cache.TestChallengeIP) Log.ErrorNoCache($"ChallengeIP:: Added to Failed Challenge - Error: {ex.Message} - Host: {url}");
                }
                else if (Cache.TestChallengeIP)
                {
                    Log.ErrorNoCache($"ChallengeIP:: {ex.Message} - Host: {url}");
                }
            }

            return results;
        }

        /// <summary>
        /// Blocks the calling thread until the accept loop ends. The flag is set before the support
        /// check, so a second call returns at once even when the first returned early.
        /// </summary>
        public static void StartChallangeListener()
        {
            //listener should only be started once
            if (Cache.IsListeningForNetworkControlChallenge) return;

            Cache.IsListeningForNetworkControlChallenge = true;

            if (!HttpListener.IsSupported)
            {
                Log.Error("Operating System does not support Network Listener");
                return;
            }

            _challengeListener = new HttpListener();
            try
            {
                // The prefixes come from the configured challenge port, and every prefix is bound
                // to the same listener.
                var listenerPrefixes = NetworkServices.GetListenerPrefixes(Cache.ComputerSettings.NetworkControlChallenge.Port);
                foreach (var listenerPrefix in listenerPrefixes)
                {
                    ServiceConsole.WriteLine("Adding Challenge Listener for " + listenerPrefix);
                    _challengeListener.Prefixes.Add(listenerPrefix);
                }

                if (Cache.TestChallengeIP)
                {
                    Log.InfoNoCache($"ChallengeIP:: Starting Challenge Listener(s) for {string.Join(", ", listenerPrefixes)}");
                }

                ServiceConsole.WriteLine("Listening for the challenge...");
                _challengeListener.Start();
            }
            catch (HttpListenerException ex)
            {
                Log.Exception(string.Format("Can't start the listener agent, {0}; ErrorCode: {1}", ex.Message, ex.ErrorCode), ex);
                // A listener that fails to start sets DisableHttpListeners and returns without
                // entering the loop.
                Cache.DisableHttpListeners = true;
                return;
            }
            catch (Exception ex)
            {
                Log.Exception("Can't start the listener agent, " + ex.Message, ex);
                Cache.DisableHttpListeners = true;
                return;
            }

            // The three conditions are checked again after each accepted request, so clearing the
            // flag or disabling the setting ends the loop after the current wait.
            while (Cache.IsRunning && 
                Cache.IsListeningForNetworkControlChallenge && 
                Cache.ComputerSettings.NetworkControlChallenge.Enabled)
            {
                try
                {
                    // Waiting on the handle keeps one accept pending at a time. The next
                    // BeginGetContext is issued only after the previous accept completes, and the
                    // request itself is processed in ChallengeListenerCallback.
                    IAsyncResult result = _challengeListener.BeginGetContext(ChallengeListenerCallback, _challengeListener);
                    result.AsyncWaitHandle.WaitOne();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

            }

            // Resetting the flag lets a later StartChallangeListener call start a new listener.
            Cache.IsListeningForNetworkControlChallenge = false;

            // StopChallangeListener may already have set the field to null, so Stop is called only
            // when the listener still exists.
            if (_challengeListener != null)
            {
                _challengeListener.Stop();
            }
        }

        public static void StopChallangeListener() 
        {
            if (Cache.IsListeningForNetworkControlChallenge && _challengeListener != null)
            {
                // The flag is cleared before closing so that the loop exits once the pending
                // accept ends with the listener's shutdown.
                Cache.IsListeningForNetworkControlChallenge = false;
                _challengeListener.Abort();
                _challengeListener.Close();
                _challengeListener = null;
            }
        }

        /// <summary>
        /// Runs when an accept completes. Every exception is caught here, so none escapes the
        /// callback thread.
        /// </summary>
        private static void ChallengeListenerCallback(IAsyncResult result)
        {
            try
            {
                var listener = (HttpListener)result.AsyncState;
                var context = listener.EndGetContext(result);

                ProcessChallengeRequest(context);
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

        public static void ProcessChallengeRequest(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;

            var challengeKeyword = string.Empty;
            // The remote IP is used only in log messages, not in building the reply.
            var remoteIp = context.Request.RemoteEndPoint.Address.ToString();

            try
            {
                using (System.IO.Stream body = request.InputStream)
                {
                    using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                    {
                        // The whole UTF-8 body, untrimmed, becomes the challenge word, and it is
                        // hashed exactly as received.
                        challengeKeyword = reader.ReadToEnd();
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

            // An empty body gets no content, and the response is simply closed.
            if (challengeKeyword != null && challengeKeyword.Length > 0)
            {
                if (Cache.TestChallengeIP)
                {
                    Log.InfoNoCache($"ChallengeIP:: Received Challenge from {remoteIp}; challenge word {challengeKeyword}");
                }

                //return back a list of object hashes we match
                HttpListenerResponse response = context.Response;
                response.AddHeader("Content-type", "text/html");

                // The reply is built only from local IDs and the peer's word, with no check of who
                // sent the request.
                var responseData = GetOwnerObjectsJson(challengeKeyword);

                if (Cache.TestChallengeIP)
                {
                    Log.InfoNoCache($"ChallengeIP:: Responding back to {remoteIp} with Owner Objects: {responseData}");
                }

                byte[] buffer = Encoding.UTF8.GetBytes(responseData);

                response.ContentLength64 = buffer.Length;
                System.IO.Stream output = response.OutputStream;

                //this output stream may fail because we supply one mechanism to receive data
                //the Listener on the client may fail if it exists in older service with non HTTP listener. UPDATE THE SERVICE!
                try 
                {
                    output.Write(buffer, 0, buffer.Length);
                    output.Close();
                }
                catch (HttpListenerException ex)
                {
                    // A dropped connection is tolerated and logged only in test mode. Any other
                    // listener error is rethrown, and ChallengeListenerCallback logs it.
                    if (!ex.Message.Contains("An operation was attempted on a nonexistent network connection"))
                    {
                        throw;
                    }
                    else
                    {
                        //info for older clients that prevents trying to respond to a request that dropped
                        if (Cache.TestChallengeIP)
                        {
                            Log.Exception($"Message: {ex.Message} - Host: {remoteIp}", ex);                            
                        }
                    }
                }
                finally
                {
                    output.Close();
                }
            }
            else
            {
                context.Response.Close();
            }

            ServiceConsole.WriteLine(challengeKeyword);
        }

        /// <summary>
        /// Builds a JSON array with two fixed entries and one entry per owner object, so three
        /// owner objects give five hashes. The computer and organization IDs are hashed before
        /// being joined to the word, while owner object IDs are joined exactly as stored.
        /// </summary>
        private static string GetOwnerObjectsJson(string challengeKeyword)
        {
            //create challenge response, a hash of our device ID, for updated clients that respond with a list of hashes
            //start with a response object that starts with the computer ID and org ID
            var responseData = new List<string>
            {
                Crypto.GenerateSha256(challengeKeyword + Crypto.GenerateSha256(Reg.ComputerId)),
                Crypto.GenerateSha256(challengeKeyword + Crypto.GenerateSha256(Cache.ComputerSettings.OrganizationId))
            };

            // Order does not matter to the challenger, because ChallengeIP checks each expected
            // hash with Contains.
            foreach (var objectId in Cache.ComputerSettings.OwnerObjects)
            {
                responseData.Add(Crypto.GenerateSha256(challengeKeyword + objectId));
            }
                     
            return JsonConvert.SerializeObject(responseData);
        }
    }
}
