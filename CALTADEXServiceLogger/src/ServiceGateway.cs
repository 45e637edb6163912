/*
 * Posts log text to the reporting service over one shared HttpClient with a five-second timeout.
 * The first CreateInstance call builds the client and stores its configuration under a
 * double-checked lock. Later calls return the same instance and ignore their argument; only
 * Configure replaces the stored configuration, and it does so for every user. ReportErrorAsync
 * throws on any failure and leaves handling to its caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CALTADEX.Service.Logger.Helpers;
using CALTADEX.Service.Logger.Models;

namespace CALTADEX.Service.Logger
{
	internal class ServiceGateway
	{
		#region props
		private static readonly object _lock = new object();
		private static ServiceGateway _instance;
		
		private static HttpClient _httpClient;
		private static Configuration _configuration;
		#endregion

		#region constructor
		private ServiceGateway()
		{
		}

		public static ServiceGateway CreateInstance(Configuration configuration)
		{
			if (_instance == null)
			{
				lock (_lock)
				{
					if (_instance == null)
					{
						_httpClient = GetHttpClient();
						_configuration = configuration;

						_instance = new ServiceGateway();
					}
				}
			}
			return _instance;
		}
		#endregion

		#region public methods
		public void Configure(Configuration configuration) => _configuration = configuration;

		public async Task ReportErrorAsync(string message)
		{
			EnsureClientInitialized();

			// The target URL, computer id and auth key fill the query template, and the version
			// and API URL also go into headers.
			var serviceUrl = string.Format(AppConstants.ReportErrorServiceUrl, _configuration.TargetUrl, _configuration.ComputerId, _configuration.ComputerAuthKey);
			var postRequest = new HttpRequestMessage(HttpMethod.Post, serviceUrl);

			postRequest.Headers.Add(AppConstants.TlVersion, _configuration.Version);
			postRequest.Headers.Add(AppConstants.TlApiUrl, _configuration.ApiUrl);
			postRequest.Content = new StringContent(message, Encoding.UTF8, AppConstants.JsonContentHeader);

			using (var response = await _httpClient.SendAsync(postRequest))
			{
				// Non-success status codes throw here.
				response.EnsureSuccessStatusCode();
				await response.Content.ReadAsStringAsync();
			}
		}
		#endregion

		#region private methods
		private void EnsureClientInitialized()
		{
			if (_httpClient == null)
			{
				_httpClient = GetHttpClient();
			}
		}

		private static HttpClient GetHttpClient() => new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(5)
		};

		~ServiceGateway()
		{
			_httpClient?.Dispose();
		}
		#endregion
	}
}
