/*
 * Fetches configuration policies and service agent button actions, sends logon values and
 * health-center alerts, and requests a generated password from the server, all through one private
 * helper, CallServer. Each public method builds a relative path and passes it to CallServer
 * together with the computer id and auth key. CallServer appends the computer id as a query
 * parameter and sends AuthKey and TLAPIURL headers. It uses GET when there is no body and POSTs
 * JSON otherwise. Any failure is logged and becomes null, which the list fetchers turn into empty
 * lists and the senders turn into false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// The configuration manager's calls to the server.
	/// </summary>
	public partial class ConfigMgrHelper : IConfigMgrHelper
	{
		/// <summary>
		/// The server the calls go to (the API server, or the proxy in its place).
		/// </summary>
		public static string TargetURL => ApiHelper.GetTargetApiUrl(TargetApi.Api);

		/// <summary>
		/// The API server named in the TLAPIURL header.
		/// </summary>
		public static string apiURL => ApiHelper.APIUrl;

		public List<TWPolicy> FetchPolicyConfiguration(string computerId, string authKey)
		{
			return CallServer<List<TWPolicy>>(TargetURL, apiURL, "ConfigurationManager/GetConfigurationPolicies", computerId, authKey) ?? new List<TWPolicy>();
		}

		public List<TWAction> FetchServiceAgentButtonAction(string computerId, string authKey, int? actionTypeID = null)
		{
			// The query string is added only when actionTypeID has a value, e.g. 3 gives
			// "...?actionTypeId=3", so CallServer joins the computer id with "&" instead of "?".
			var path = "ConfigurationManager/GetServiceAgentButtonActions" + (actionTypeID.HasValue ? "?actionTypeId=" + actionTypeID.Value : "");
			return CallServer<List<TWAction>>(TargetURL, apiURL, path, computerId, authKey) ?? new List<TWAction>();
		}

		public bool InsertLogonValues(string computerId, string authKey, List<LogonValuesModel> logonValues)
		{
			// The reply is read as raw text and not inspected, so true means only that the call
			// raised no exception.
			return CallServer<string>(TargetURL, apiURL, "ConfigurationManager/InsertLogonValues", computerId, authKey, logonValues) != null;
		}

		public TWAPS RequestTWAPSPassword(string computerId, string authKey, int passwordLen)
		{
			// Unlike the list fetchers, this passes null straight back to the caller on failure.
			return CallServer<TWAPS>(TargetURL, apiURL, "ConfigurationManager/RequestTWAPSPassword?passwordLength=" + passwordLen, computerId, authKey);
		}

		/// <summary>
		/// The server and API urls come from the arguments here, not from the static TargetURL and
		/// apiURL.
		/// </summary>
		public bool InsertHealthCenterAlertMessage(string computerId, string authKey, string targetURL, string apiURL, IHealthCenterAlert healthCenterAlert)
		{
			return CallServer<string>(targetURL, apiURL, "HealthCenter/InsertAlert", computerId, authKey, healthCenterAlert) != null;
		}

		/// <summary>
		/// GETs (or POSTs the body as JSON to) {serverUrl}/api/{path}?computerid=..., and reads the JSON answer; null on failure.
		/// </summary>
		private static T CallServer<T>(string serverUrl, string apiUrl, string path, string computerId, string authKey, object body = null) where T : class
		{
			var url = serverUrl.TrimEnd('/') + "/api/" + path + (path.Contains("?") ? "&" : "?") + "computerid=" + Uri.EscapeDataString(computerId ?? string.Empty);
			try
			{
				using (var client = new WebClient { Encoding = Encoding.UTF8 })
				{
					client.Headers.Add("AuthKey", authKey ?? string.Empty);
					client.Headers.Add("TLAPIURL", apiUrl ?? string.Empty);
					client.Headers[HttpRequestHeader.ContentType] = "application/json";

					var response = body == null ? client.DownloadString(url) : client.UploadString(url, JsonConvert.SerializeObject(body));
					// For a string T the body is returned untouched, so replies that are not JSON
					// don't fail parsing.
					return typeof(T) == typeof(string) ? (T)(object)response : JsonConvert.DeserializeObject<T>(response);
				}
			}
			catch (Exception ex)
			{
				// Network errors, HTTP error statuses and JSON parse errors all land here.
				Log.Exception($"{ex.Message} {url}", ex);
				return null;
			}
		}
	}
}
