/*
 * Sends GET, POST and PATCH requests to one of several API servers and turns the reply into a
 * typed result. Each public method builds the request through CreateWebRequest, adds the fixed
 * headers and then the caller's headers, writes any body, and hands off to SendRequest.
 * SendRequest reads a 200 reply, optionally validates it and deserializes it. Errors are logged,
 * and the caller's defaultValue is returned unless throwErrors asks for the exception to be
 * rethrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Text;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.Utilities.Helpers {
    public class Rest {
        private enum HttpMethod {
            Get,
            Post,
            Patch
        }

        public static TR Post<TR>(TargetApi targetApi, string url, object data, Dictionary<string, string> headers = null, int timeout = 10000, TR defaultValue = default(TR), bool validateResponse = false, bool throwErrors = false, bool compress = false) {
            try {
                WebRequest request = CreateWebRequest(targetApi, HttpMethod.Post, url, timeout, compress);
                // The url is replaced with the full request address so the error logs below show
                // where the call actually went.
                url = request.RequestUri.ToString();

                SetDefaultHeaders(request, targetApi, compress);
                SetCustomHeaders(request, headers);

                if (data != null) {
                    // A string is sent as is rather than JSON-quoted; any other object is
                    // serialized to JSON.
                    string dataMessage = data.GetType() == typeof(string) ? data.ToString() : Newtonsoft.Json.JsonConvert.SerializeObject(data);
                    // An empty message writes no body and leaves ContentLength unset.
                    if (!string.IsNullOrEmpty(dataMessage)) {
                        byte[] byteArray = Encoding.UTF8.GetBytes(dataMessage);
                        // ContentLength has to be set before the request stream is opened.
                        request.ContentLength = byteArray.Length;
                        using (Stream dataStream = request.GetRequestStream()) {
                            dataStream.Write(byteArray, 0, byteArray.Length);
                        }
                    }
                }

                // SendRequest rethrows its exceptions, so they reach the catches below and are
                // logged a second time.
                return SendRequest<TR>(request, defaultValue, validateResponse);
            } catch (WebException ex) {
                // Error statuses raised by GetResponse as WebException arrive here.
                HandleWebException(url, ex);
                if (throwErrors) { throw; }
            } catch (Exception ex) {
                Log.Exception(ex.Message + " " + url, ex);
                if (throwErrors) { throw; }
            }

            return defaultValue;
        }

        /// <summary>
        /// Works the same as Post except that the request method is PATCH.
        /// </summary>
        public static TR Patch<TR>(TargetApi targetApi, string url, object data, Dictionary<string, string> headers = null, int timeout = 10000, TR defaultValue = default(TR), bool validateResponse = false, bool throwErrors = false, bool compress = false) {
            try {
                WebRequest request = CreateWebRequest(targetApi, HttpMethod.Patch, url, timeout, compress);
                url = request.RequestUri.ToString();

                SetDefaultHeaders(request, targetApi, compress);
                SetCustomHeaders(request, headers);

                if (data != null) {
                    string dataMessage = data.GetType() == typeof(string) ? data.ToString() : Newtonsoft.Json.JsonConvert.SerializeObject(data);
                    if (!string.IsNullOrEmpty(dataMessage)) {
                        byte[] byteArray = Encoding.UTF8.GetBytes(dataMessage);
                        request.ContentLength = byteArray.Length;
                        using (Stream dataStream = request.GetRequestStream()) {
                            dataStream.Write(byteArray, 0, byteArray.Length);
                        }
                    }
                }

                return SendRequest<TR>(request, defaultValue, validateResponse);
            } catch (WebException ex) {
                HandleWebException(url, ex);
                if (throwErrors) { throw; }
            } catch (Exception ex) {
                Log.Exception(ex.Message + " " + url, ex);
                if (throwErrors) { throw; }
            }

            return defaultValue;
        }

        public static TR Get<TR>(TargetApi targetApi, string url, Dictionary<string, string> headers = null, int timeout = 10000, TR defaultValue = default(TR), bool validateResponse = false, bool throwErrors = false, bool compress = false) {
            try {
                WebRequest request = CreateWebRequest(targetApi, HttpMethod.Get, url, timeout, compress);
                url = request.RequestUri.ToString();

                SetDefaultHeaders(request, targetApi, compress);
                SetCustomHeaders(request, headers);

                return SendRequest<TR>(request, defaultValue, validateResponse);
            } catch (WebException ex) {
                HandleWebException(url, ex);
                if (throwErrors) { throw; }
            } catch (Exception ex) {
                Log.Exception(ex.Message + " " + url, ex);
                if (throwErrors) { throw; }
            }
            return defaultValue;
        }

        /// <summary>
        /// Only a 412 reply gets its body and message logged; other statuses are not logged here.
        /// </summary>
        private static void HandleWebException(string url, WebException ex) {
            try {
                // When ex.Response is null, e.g. after a timeout, reading StatusCode throws and
                // the catch below logs just the message.
                using (HttpWebResponse response = (HttpWebResponse)ex.Response) {
                    HttpStatusCode statusCode = response.StatusCode;
                    if (statusCode == HttpStatusCode.PreconditionFailed) {
                        string responseMessage = ApiHelper.GetWebResponseMessage(response);
                        // Log exception for debugging but don't stop execution
                        Log.Exception($"{responseMessage} {ex.Message} {url}", ex);
                    }
                }
            } catch {
                Log.Exception($"{ex.Message} {url}", ex);
            }
        }

        private static WebRequest CreateWebRequest(TargetApi targetApi, HttpMethod httpMethod, string url, int timeout, bool compress) {
            string apiUrl = ApiHelper.GetTargetApiUrl(targetApi);

            if (!apiUrl.EndsWith("/")) { apiUrl += "/"; }
            if (!url.StartsWith("/")) { url = "/" + url; }
            // A trailing slash is removed before the query is split, e.g. "Devices/" becomes
            // "/Devices".
            url = url.TrimEnd('/');

            string queryString = string.Empty;
            if (url.Contains("?")) {
                queryString = "&" + url.Substring(url.IndexOf("?") + 1);
                url = url.Substring(0, url.IndexOf("?"));
            }

            string fullUrl = apiUrl + "api" + url + "?computerid=" + Reg.ComputerId + queryString;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fullUrl);
            request.ContentType = "application/json";
            request.Timeout = timeout;
        
            // This lets the client unpack gzip or deflate replies; SetDefaultHeaders also adds the
            // matching Accept-Encoding: gzip header.
            if (compress) {
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            switch (httpMethod) {
                case HttpMethod.Get:
                    request.Method = "GET";
                    break;
                case HttpMethod.Post:
                    request.Method = "POST";
                    break;
                case HttpMethod.Patch:
                    request.Method = "PATCH";
                    break;
            }

            return request;
        }

        private static TR SendRequest<TR>(WebRequest request, TR defaultValue, bool validateResponse) {
            try {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    HttpStatusCode statusCode = response.StatusCode;
                    // A non-error status other than 200, e.g. 204, skips the body and returns
                    // defaultValue.
                    if (statusCode == HttpStatusCode.OK) {
                        string responseMessage = ApiHelper.GetWebResponseMessage(response);
                        // With validation on, the body is checked against the reply's Validation
                        // header before it is deserialized.
                        if (validateResponse && !WebResponseValidator.GetIsWebResponseValid(responseMessage, response.Headers["Validation"])) {
                            Log.Error($"Response validation failure for request: {request.RequestUri}");
                            return defaultValue;
                        }

                        return DeserializeResponse<TR>(responseMessage, defaultValue);
                    } else {
                        Log.Error($"Response failure ({(int)statusCode}-{statusCode}) for request: {request.RequestUri}");
                        return defaultValue;
                    }
                }
            } catch (Exception ex) {
                // Log exception for debugging and pass it on to the caller
                Log.Exception($"Request: {request.RequestUri}.", ex);
                // The exception is rethrown so the public method's catch can decide between
                // defaultValue and throwErrors.
                throw;
            }

            return defaultValue;
        }

        private static void SetDefaultHeaders(WebRequest request, TargetApi targetApi, bool compress) {
            request.Headers.Add("AuthKey", Reg.ComputerAuthKey);
            // TLAPIURL names the target's own API address from GetApiUrl, while the request itself
            // goes to GetTargetApiUrl's address.
            request.Headers.Add("TLAPIURL", GetApiUrl(targetApi));
            request.Headers.Add("TLVersion", Reg.EvroRiaVersion);
            if (compress) { request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip"); }
        }

        /// <summary>
        /// This runs after SetDefaultHeaders, so a key that is already set, such as AuthKey, is
        /// overwritten and not duplicated.
        /// </summary>
        private static void SetCustomHeaders(WebRequest request, Dictionary<string, string> headers) {
            if (headers == null) { return; }
            foreach (KeyValuePair<string, string> row in headers) {
                if (request.Headers[row.Key] != null) {
                    request.Headers[row.Key] = row.Value;
                } else {
                    request.Headers.Add(row.Key, row.Value);
                }
            }
        }

        /// <summary>
        /// An unmapped target gives an empty string, which is sent as an empty TLAPIURL header.
        /// </summary>
        private static string GetApiUrl(TargetApi targetApi) {
            switch (targetApi) {
                case TargetApi.EvroRiaApi: return ApiHelper.APIUrl;
                case TargetApi.EvroRiaApps: return ApiHelper.AppsAPIUrl;
                case TargetApi.EvroRiaAppsTL20: return ApiHelper.CoreAPIUrl;
                case TargetApi.EvroRiaUpdates: return ApiHelper.UpdateServer;
                case TargetApi.EvroRiaUpdates20: return "https://corecdn.example";
                case TargetApi.EvroRiaUploads: return ApiHelper.UploadUrl;
                case TargetApi.Debug: return ApiHelper.LocalHostUrl;
                case TargetApi.DevApps: return ApiHelper.DevAppsAPIUrl;
                
                default:
                    return string.Empty;
            }
        }

        private static TR DeserializeResponse<TR>(string responseMessage, TR defaultValue) {
            // For a string TR the raw body is returned without JSON parsing.
            if (typeof(TR) == typeof(string)) { return (TR)(object)responseMessage; }

            TR model = Newtonsoft.Json.JsonConvert.DeserializeObject<TR>(responseMessage);

            // A body that deserializes to null, such as JSON "null", yields defaultValue.
            return (model != null) ? model : defaultValue;
        }
    }
}
