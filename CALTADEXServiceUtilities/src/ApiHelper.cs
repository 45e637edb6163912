using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
    public static class ApiHelper
    {
        #region Fields
        public static bool UseProxyForAPI = false;
        public static bool UseProxyForApps = false;
        public static bool UseProxyForCore = false;
        public static bool UseProxyForUpdates = false;
        public static bool UseProxyForCDN = false;
        public static bool UseProxyForUpload = false;

        public const string DEFAULT_API = "https://api.vendor.example/";
        public const string DEFAULT_COREAPI = "https://core.vendor.example/";
        public const string DEFAULT_APPSAPI = "https://apps.vendor.example/";
        public const string DEFAULT_DEVAPPSAPI = "https://devapps.vendor.example/";
        public const string DEFAULT_UPDATESAPI = "https://updates.vendor.example/";
        public const string DEFAULT_UPLOADAPI = "https://upload.vendor.example";
        public const string DEFAULT_LOCALHOST = "http://localhost:5888/";
        public const string CORE_CDN = "https://corecdn.vendor.example";

        public static List<APIServer> APIServerList = new List<APIServer>();
        public static List<APIServer> CoreAPIServerList = new List<APIServer>();
        public static List<APIServer> AppsAPIServerList = new List<APIServer>();

        private static ConcurrentDictionary<string, DateTime> _offlineServers = new ConcurrentDictionary<string, DateTime>();
        private static ConcurrentDictionary<string, DateTime> _coreOfflineServers = new ConcurrentDictionary<string, DateTime>();
        private static ConcurrentDictionary<string, DateTime> _appsOfflineServers = new ConcurrentDictionary<string, DateTime>();
        #endregion

        #region APIUrl
        /// <summary>
        /// Returns the selected API url.
        /// </summary>
        public static string APIUrl => GetAPIServer();
        #endregion

        #region CoreAPIUrl
        /// <summary>
        /// Returns the selected CoreAPI url.
        /// </summary>
        public static string CoreAPIUrl => GetCoreAPIServer();
        #endregion

        #region AppsAPIUrl
        /// <summary>
        /// Returns the selected App API url.
        /// </summary>
        public static string AppsAPIUrl => GetAppsAPIServer();
        #endregion

        #region UploadUrl
        /// <summary>
        /// Returns the Upload API url.
        /// </summary>
        public static string UploadUrl => DEFAULT_UPLOADAPI;
        #endregion

        #region LocalHostUrl
        /// <summary>
        /// Returns the LocalHost url.
        /// </summary>
        public static string LocalHostUrl => DEFAULT_LOCALHOST;
        #endregion

        #region DevAppsAPIUrl
        /// <summary>
        /// Returns the Dev App API url.
        /// </summary>
        public static string DevAppsAPIUrl => DEFAULT_DEVAPPSAPI;
        #endregion

        #region UpdateServer
        /// <summary>
        /// Returns the UpdateServer url.
        /// </summary>
        public static string UpdateServer => APIUrl.Contains(".vendor.example") ? DEFAULT_UPDATESAPI : APIUrl;
        #endregion

        #region VerifyProxyUseForAPICalls()
        /// <summary>
        /// Verifies Proxy use for API calls and starts monitoring task.
        /// </summary>
        public static void VerifyProxyUseForAPICalls()
        {
            VerifyProxyUseForAPI(TargetApi.EvroRiaAPI);
            VerifyProxyUseForAPI(TargetApi.UploadAPI);

            // Run task to verify Proxy usage.
            Task.Factory.StartNew(() =>
            {
                MonitorProxyUseForAPICalls();
            });
        }
        #endregion

        #region MonitorProxyUseForAPICalls()
        public static void MonitorProxyUseForAPICalls()
        {
            while (Cache.IsRunning)
            {
                // Check APIs again in a run task.
                VerifyProxyUseForAPI(TargetApi.AppsAPI);
                VerifyProxyUseForAPI(TargetApi.CoreAPI);
                VerifyProxyUseForAPI(TargetApi.UpdatesAPI);
                VerifyProxyUseForAPI(TargetApi.UploadAPI);
                VerifyProxyUseForAPI(TargetApi.EvroRiaAPI);

                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(10));
            }
        }
        #endregion

        #region MarkAPIOffline()
        /// <summary>
        /// Marks the API as offline and removes it from the API server cycle.
        /// </summary>
        /// <param name="apiServer">The API server to mark as offline.</param>
        public static void MarkAPIOffline(string apiServer)
        {
            if (!string.IsNullOrEmpty(Reg.ProxyURL))
                return;

            try
            {
                _offlineServers.TryAdd(apiServer, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        #region MarkCoreAPIOffline()
        /// <summary>
        /// Marks the Core API as offline and removes it from the API server cycle.
        /// </summary>
        /// <param name="coreApiServer">The Core API server to mark as offline.</param>
        public static void MarkCoreAPIOffline(string coreApiServer)
        {
            if (!string.IsNullOrEmpty(Reg.ProxyURL))
                return;

            try
            {
                _coreOfflineServers.TryAdd(coreApiServer, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        #region MarkAppsAPIOffline()
        /// <summary>
        /// Marks the Apps API as offline and removes it from the API server cycle.
        /// </summary>
        /// <param name="appsApiServer">The Apps API server to mark as offline.</param>
        public static void MarkAppsAPIOffline(string appsApiServer)
        {
            if (!string.IsNullOrEmpty(Reg.ProxyURL))
                return;

            try
            {
                _appsOfflineServers.TryAdd(appsApiServer, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        #region GetAPIServer()
        /// <summary>
        /// Gets the API server url from the provided list. If no valid API server is found it responds with the default API.
        /// </summary>
        public static string GetAPIServer()
        {
            try
            {
                // If no API server list is provided then use default api server
                if (APIServerList.Count < 1)
                    return DEFAULT_API;

                var apiServerList = new List<APIServer>();

                // Check if the API server is online. If not then don't use them for 5 minutes
                foreach (var api in APIServerList)
                {
                    DateTime offlineTime = DateTime.UtcNow.AddHours(-1);
                    _offlineServers.TryGetValue(api.name, out offlineTime);

                    // If the offline time is older than 5 minutes then remove it
                    if (offlineTime < DateTime.UtcNow.AddMinutes(-5))
                    {
                        _offlineServers.TryRemove(api.name, out offlineTime);

                        // Add the api to the usable list for selection
                        apiServerList.Add(api);
                    }
                }

                if (apiServerList.Count == 1)
                    return apiServerList[0].name;

                if (apiServerList.Count > 1)
                {
                    var lowestCost = apiServerList.Min(x => x.cost); // Get the lowest Cost
                    apiServerList = apiServerList.FindAll(x => x.cost == lowestCost).ToList();
                    Random seed = new Random();
                    int randomResult = seed.Next(apiServerList.Count);

                    return apiServerList[randomResult].name;
                }

                // Clear all the offline servers if none are available
                _offlineServers.Clear();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }

            return DEFAULT_API;
        }
        #endregion

        #region GetCoreAPIServer()
        /// <summary>
        /// Gets the Core API server url from the provided list. If no valid Core API server is found it responds with the default Core API.
        /// </summary>
        public static string GetCoreAPIServer()
        {
            try
            {
                // If no API server list is provided then use default api server
                if (CoreAPIServerList.Count < 1)
                    return DEFAULT_COREAPI;

                var apiServerList = new List<APIServer>();

                // Check if the API server is online. If not then don't use them for 5 minutes
                foreach (var api in CoreAPIServerList)
                {
                    DateTime offlineTime = DateTime.UtcNow.AddHours(-1);
                    _coreOfflineServers.TryGetValue(api.name, out offlineTime);

                    // If the offline time is older than 5 minutes then remove it
                    if (offlineTime < DateTime.UtcNow.AddMinutes(-5))
                    {
                        _coreOfflineServers.TryRemove(api.name, out offlineTime);

                        // Add the api to the usable list for selection
                        apiServerList.Add(api);
                    }
                }

                if (apiServerList.Count == 1)
                    return apiServerList[0].name;

                if (apiServerList.Count > 1)
                {
                    var lowestCost = apiServerList.Min(x => x.cost); // Get the lowest Cost
                    apiServerList = apiServerList.FindAll(x => x.cost == lowestCost).ToList();
                    Random seed = new Random();
                    int randomResult = seed.Next(apiServerList.Count);

                    return apiServerList[randomResult].name;
                }

                // Clear all the offline servers if none are available
                _coreOfflineServers.Clear();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }

            return DEFAULT_COREAPI;
        }
        #endregion

        #region GetAppsAPIServer()
        /// <summary>
        /// Gets the Apps API server url from the provided list. If no valid Apps API server is found it responds with the default Apps API.
        /// </summary>
        public static string GetAppsAPIServer()
        {
            try
            {
                if (AppsAPIServerList.Count < 1)
                    return DEFAULT_APPSAPI;

                var apiServerList = new List<APIServer>();

                // Check if the API server is online. If not then don't use them for 5 minutes
                foreach (var api in AppsAPIServerList)
                {
                    DateTime offlineTime = DateTime.UtcNow.AddHours(-1);
                    _appsOfflineServers.TryGetValue(api.name, out offlineTime);

                    // If the offline time is older than 5 minutes then remove it
                    if (offlineTime < DateTime.UtcNow.AddMinutes(-5))
                    {
                        _appsOfflineServers.TryRemove(api.name, out offlineTime);

                        // Add the api to the usable list for selection
                        apiServerList.Add(api);
                    }
                }

                if (apiServerList.Count == 1)
                    return apiServerList[0].name;

                if (apiServerList.Count > 1)
                {
                    var lowestCost = apiServerList.Min(x => x.cost); // Get the lowest Cost
                    apiServerList = apiServerList.FindAll(x => x.cost == lowestCost).ToList();
                    Random seed = new Random();
                    int randomResult = seed.Next(apiServerList.Count);

                    return apiServerList[randomResult].name;
                }

                // Clear all the offline servers if none are available
                _appsOfflineServers.Clear();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }

            return DEFAULT_APPSAPI;
        }
        #endregion

        #region VerifyProxyUseForAPI()
        /// <summary>
        /// Verifies Proxy usage for the specified API and sets whether the proxy is used.
        /// </summary>
        public static void VerifyProxyUseForAPI(TargetApi targetApi)
        {
            bool shouldAllowProxyUse = !string.IsNullOrEmpty(Reg.ProxyURL);

            switch (targetApi)
            {
                case TargetApi.EvroRiaAPI:
                    // Set UseProxy as true IF the Proxy can be connected to and the API cannot AND the API can be connected to with the Proxy
                    UseProxyForAPI = shouldAllowProxyUse && IsOnline(APIUrl) == false && IsOnline(APIUrl, true);
                    break;
                case TargetApi.AppsAPI:
                    UseProxyForApps = shouldAllowProxyUse && IsOnline(AppsAPIUrl) == false && IsOnline(AppsAPIUrl, true);
                    break;
                case TargetApi.CoreAPI:
                    UseProxyForCore = shouldAllowProxyUse && IsOnline(CoreAPIUrl) == false && IsOnline(CoreAPIUrl, true);
                    break;
                case TargetApi.UpdatesAPI:
                    UseProxyForUpdates = shouldAllowProxyUse && IsOnline(DEFAULT_UPDATESAPI) == false && IsOnline(DEFAULT_UPDATESAPI, true);
                    break;
                case TargetApi.UploadAPI:
                    UseProxyForUpload = shouldAllowProxyUse && IsOnline(DEFAULT_UPLOADAPI + "/") == false && IsOnline(DEFAULT_UPLOADAPI, true);
                    break;
            }
        }
        #endregion

        #region IsOnline()
        /// <summary>
        /// Verifies the API Use
        /// </summary>
        private static bool IsOnline(string url, bool useProxy = false)
        {
            bool online = false;
            if (useProxy && string.IsNullOrEmpty(Reg.ProxyURL))
                return false;

            try
            {
                WebRequest req = WebRequest.Create((useProxy ? Reg.ProxyURL : url) + "api/echo");

                req.Timeout = 10000;
                req.Method = "GET";
                req.Headers.Add("TLAPIURL", url);

                using (HttpWebResponse wr = (HttpWebResponse)req.GetResponse())
                {
                    if (wr.StatusCode == HttpStatusCode.OK)//only in HTTP-request
                    {
                        online = true;
                    }
                }
            }
            catch
            {
                online = false;
            }
            return online;
        }
        #endregion

        #region GetTargetApiUrl()
        /// <summary>
        /// Gets the Target Api Url.
        /// </summary>
        public static string GetTargetApiUrl(TargetApi targetApi = TargetApi.Api)
        {
            string serverUrl = string.Empty;

            switch (targetApi)
            {
                case TargetApi.EvroRiaAPI:
                    serverUrl = UseProxyForAPI ? Reg.ProxyURL : APIUrl;
                    break;
                case TargetApi.AppsAPI:
                    serverUrl = UseProxyForApps ? Reg.ProxyURL : AppsAPIUrl;
                    break;
                case TargetApi.CoreAPI:
                    serverUrl = UseProxyForCore ? Reg.ProxyURL : CoreAPIUrl;
                    break;
                case TargetApi.UpdatesAPI:
                    serverUrl = UseProxyForUpdates ? Reg.ProxyURL : UpdateServer;
                    break;
                case TargetApi.CoreCDN:
                    serverUrl = UseProxyForCDN ? Reg.ProxyURL : CORE_CDN;
                    break;
                case TargetApi.UploadAPI:
                    serverUrl = UseProxyForUpload ? Reg.ProxyURL : UploadUrl;
                    break;
                case TargetApi.LocalHost:
                    serverUrl = LocalHostUrl;
                    break;
                case TargetApi.DevAppsAPI:
                    serverUrl = UseProxyForUpload ? Reg.ProxyURL : DevAppsAPIUrl;
                    break;
            }

            return serverUrl;
        }
        #endregion

        #region GetWebResponseMessage()
        /// <summary>
        /// Gets the web response stream message.
        /// </summary>
        public static string GetWebResponseMessage(HttpWebResponse response)
        {
            string responseString = string.Empty;

            try
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        responseString = reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                // Ignore and return empty ResponseString
            }

            return responseString ?? string.Empty;
        }
        #endregion

        #region SetupURLs
        /// <summary>
        /// Sets up the server URLs
        /// </summary>
        public static void SetupURLs()
        {
            try
            {
                APIServerList = Reg.APIServers;
                foreach (var u in APIServerList)
                    ServiceConsole.WriteLine("API: " + u.name);

                CoreAPIServerList = Reg.CoreAPIServers;
                foreach (var u in CoreAPIServerList)
                    ServiceConsole.WriteLine("CoreAPI: " + u.name);

                AppsAPIServerList = Reg.AppsAPIServers;
                foreach (var u in AppsAPIServerList)
                    ServiceConsole.WriteLine("AppsAPI: " + u.name);
            }
            catch { }
        }
        #endregion

        #region APIUrlsUpdate
        /// <summary>
        /// Updates the server URLs from online settings.
        /// </summary>
        public static ComputerSetting APIUrlsUpdate(ComputerSetting cs)
        {
            try
            {
                if(cs.APIServers.Count < 1)
                {
                    APIServer a = new APIServer();
                    a.cost = 10;
                    a.name = DEFAULT_API;
                    cs.APIServers.Add(a);
                }

                if (!APIServerList.Any() || APIServerList.Except(cs.APIServers).Count() > 0 || cs.APIServers.Except(APIServerList).Any())
                {
                    APIServerList = cs.APIServers;
                    Reg.APIServers = APIServerList; // Write to registry incase we recieved a bad configuration next startup
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }

            try
            {
                if (cs.CoreAPIServers.Count < 1)
                {
                    APIServer a = new APIServer();
                    a.cost = 10;
                    a.name = DEFAULT_COREAPI;
                    cs.CoreAPIServers.Add(a);
                }

                if (!CoreAPIServerList.Any() || CoreAPIServerList.Except(cs.CoreAPIServers).Count() > 0 || cs.CoreAPIServers.Except(CoreAPIServerList).Any())
                {
                    CoreAPIServerList = cs.CoreAPIServers;
                    Reg.CoreAPIServers = CoreAPIServerList; // Write to registry incase we recieved a bad configuration next startup
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }

            try
            {
                if (cs.AppsAPIServers.Count < 1)
                {
                    APIServer a = new APIServer();
                    a.cost = 10;
                    a.name = DEFAULT_APPSAPI;
                    cs.AppsAPIServers.Add(a);
                }

                if (!AppsAPIServerList.Any() || AppsAPIServerList.Except(cs.AppsAPIServers).Count() > 0 || cs.AppsAPIServers.Except(AppsAPIServerList).Any())
                {
                    AppsAPIServerList = cs.AppsAPIServers;
                    Reg.AppsAPIServers = AppsAPIServerList; // Write to registry incase we recieved a bad configuration next startup
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, MethodBase.GetCurrentMethod().Name);
            }

            return cs;
        }
        #endregion
    }
}
