using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Logger.Models;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// A server on 127.0.0.1 that records each request and answers it with the handler's status and body.
	/// </summary>
	internal sealed class StubServer : IDisposable
	{
		internal sealed class Request
		{
			public string Method, Path, Body;
			public NameValueCollectionLite Query, Headers;
		}

		internal sealed class NameValueCollectionLite : Dictionary<string, string>
		{
			public NameValueCollectionLite(System.Collections.Specialized.NameValueCollection c) : base(StringComparer.OrdinalIgnoreCase)
			{
				foreach (string k in c.AllKeys) if (k != null) this[k] = c[k];
			}
			public string Get(string key) => TryGetValue(key, out var v) ? v : null;
		}

		private readonly HttpListener _listener = new HttpListener();
		public readonly ConcurrentQueue<Request> Requests = new ConcurrentQueue<Request>();
		public Func<Request, (int status, string body)> Handler;
		public string Url { get; }
		public string SigningKey = UtilitiesTests.PrivateKey;

		public StubServer(Func<Request, (int status, string body)> handler)
		{
			Handler = handler;
			Url = $"http://127.0.0.1:{TestServer.FreePort()}/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = _listener.GetContext(); } catch { return; }
				try
				{
					string body;
					using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
					var req = new Request
					{
						Method = ctx.Request.HttpMethod,
						Path = ctx.Request.Url.AbsolutePath,
						Body = body,
						Query = new NameValueCollectionLite(ctx.Request.QueryString),
						Headers = new NameValueCollectionLite(ctx.Request.Headers)
					};
					Requests.Enqueue(req);
					var (status, text) = Handler(req);
					var bytes = Encoding.UTF8.GetBytes(text ?? "");
					ctx.Response.StatusCode = status;
					ctx.Response.Headers["Validation"] = UtilitiesTests.Sign(text ?? "", SigningKey);
					ctx.Response.ContentLength64 = bytes.Length;
					ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
					ctx.Response.Close();
				}
				catch { }
			}
		}

		public void Dispose() => _listener.Close();
	}

	[Collection("Utilities")]
	public class UtilitiesTests : IDisposable
	{
		private const string RegPath = @"SOFTWARE\EvroRia";
		private static readonly string[] TouchedValues = { "ComputerId", "ComputerAuthKey", "ProxyURL", "ProxySetting", "APIServers", "PolicyVersion", "LastMemoryDump", "OpsExclusionPolicyVersion" };
		private readonly Dictionary<string, (object value, RegistryValueKind kind)> _savedReg = new Dictionary<string, (object, RegistryValueKind)>();
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "utiltest" + Guid.NewGuid().ToString("N"));

		public UtilitiesTests()
		{
			Directory.CreateDirectory(_dir);
			Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(_dir, "logs"), IsDebugMode = false });
			using (var key = Registry.LocalMachine.CreateSubKey(RegPath))
			{
				foreach (var name in TouchedValues)
					if (key.GetValue(name) != null) _savedReg[name] = (key.GetValue(name), key.GetValueKind(name));
				key.SetValue("ComputerId", "cid-1");
				key.SetValue("ComputerAuthKey", "auth-1");
				key.DeleteValue("ProxyURL", false);
			}
			Reg._computerId = null;
			Reg.ComputerAuthKeyCache = null;
			Reg.ProxyURLCache = null;
			WebResponseValidator.PrivateKey = PrivateKey;
		}

		public void Dispose()
		{
			using (var key = Registry.LocalMachine.CreateSubKey(RegPath))
				foreach (var name in TouchedValues)
				{
					if (_savedReg.TryGetValue(name, out var v)) key.SetValue(name, v.value, v.kind);
					else key.DeleteValue(name, false);
				}
			Reg._computerId = null;
			Reg.ComputerAuthKeyCache = null;
			Reg.ProxyURLCache = null;
			WebResponseValidator.PrivateKey = null;
			ApiHelper.APIServerList = new List<APIServer>();
			ApiHelper.UseProxyForUpload = false;
			try { Directory.Delete(_dir, true); } catch { }
		}

		internal const string PrivateKey = "private-key";

		internal static string Sign(string body, string key)
		{
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));
		}

		private static string Sha256Hex(byte[] data)
		{
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
		}

		private static void UseApiServer(StubServer server) => ApiHelper.APIServerList = new List<APIServer> { new APIServer { name = server.Url, cost = 1 } };

		private static void Eventually(Func<bool> done)
		{
			for (var i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
		}

		#region Reg
		[Fact]
		public void RegSettingsAreWrittenAndReadBack()
		{
			Reg.ProxySetting = "{\"Url\":\"http://127.0.0.1:3128\"}";
			Reg.PolicyVersion = 42;
			Reg.OpsExclusionPolicyVersion = 7L;
			var when = new DateTime(2026, 3, 4, 5, 6, 7);
			Reg.LastMemoryDump = when;

			Assert.Equal("{\"Url\":\"http://127.0.0.1:3128\"}", Reg.ProxySetting);
			Assert.Equal(42, Reg.PolicyVersion);
			Assert.Equal(7L, Reg.OpsExclusionPolicyVersion);
			Assert.Equal(when, Reg.LastMemoryDump);
			Assert.Equal("cid-1", Reg.ComputerId);
			Assert.Equal("auth-1", Reg.ComputerAuthKey);
		}
		#endregion

		#region ApiHelper
		[Fact]
		public void ApiHelperPicksTheCheapestServerAndSkipsOneMarkedOffline()
		{
			Reg.APIServers = new List<APIServer>
			{
				new APIServer { name = "http://cheap-a.test/", cost = 5 },
				new APIServer { name = "http://dear.test/", cost = 10 },
				new APIServer { name = "http://cheap-b.test/", cost = 5 }
			};
			ApiHelper.SetupURLs();

			var picked = Enumerable.Range(0, 40).Select(_ => ApiHelper.GetAPIServer()).Distinct().OrderBy(x => x).ToList();
			Assert.Equal(new[] { "http://cheap-a.test/", "http://cheap-b.test/" }, picked);

			ApiHelper.MarkAPIOffline("http://cheap-a.test/");
			Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal("http://cheap-b.test/", ApiHelper.GetAPIServer()));
			ApiHelper.MarkAPIOffline("http://cheap-b.test/");
			Assert.Equal("http://dear.test/", ApiHelper.GetTargetApiUrl(TargetApi.Api));
		}
		#endregion

		#region Rest
		[Fact]
		public void RestGetAndPostRoundTripJson()
		{
			using (var server = new StubServer(r => (200, r.Method == "POST" ? "{\"echo\":" + r.Body + "}" : "{\"Name\":\"cfg\",\"Version\":3}")))
			{
				UseApiServer(server);
				var posted = Rest.Post<Dictionary<string, Dictionary<string, int>>>(TargetApi.Api, "BaselineExclusion", new { a = 1 }, validateResponse: true);
				var got = Rest.Get<Dictionary<string, object>>(TargetApi.Api, "Configuration?page=2", validateResponse: true);

				Assert.Equal(1, posted["echo"]["a"]);
				Assert.Equal("cfg", got["Name"]);
				var requests = server.Requests.ToArray();
				Assert.Equal("/api/BaselineExclusion", requests[0].Path);
				Assert.Equal("/api/Configuration", requests[1].Path);
				Assert.Equal("cid-1", requests[1].Query.Get("computerid"));
				Assert.Equal("2", requests[1].Query.Get("page"));
				Assert.Equal("auth-1", requests[1].Headers.Get("AuthKey"));
				Assert.Equal(server.Url, requests[1].Headers.Get("TLAPIURL"));
			}
		}

		[Fact]
		public void RestReturnsTheDefaultForAResponseThatFailsValidation()
		{
			using (var server = new StubServer(r => (200, "{\"Name\":\"cfg\"}")) { SigningKey = "another-key" })
			{
				UseApiServer(server);
				var fallback = new Dictionary<string, string>();
				Assert.Same(fallback, Rest.Get(TargetApi.Api, "Configuration", defaultValue: fallback, validateResponse: true));
				Assert.Equal("cfg", Rest.Get(TargetApi.Api, "Configuration", defaultValue: fallback)["Name"]);
			}
		}
		#endregion

		#region SQLite
		[Fact]
		public void OpsDbCreatesItsDatabaseAndStoresReadsAndDeletesRows()
		{
			var policy = Guid.NewGuid();
			var dbFile = Path.Combine(SysInfo.AssemblyPath, "Ops.db");
			try
			{
				OpsDB.StartDatabase();
				Assert.True(File.Exists(dbFile));

				Assert.True(OpsDB.InsertOpsAlert(policy, 3));
				Assert.Equal(3, OpsDB.GetPolicyThreatLevel(policy));
				Assert.True(OpsDB.InsertOccurrences(policy, DateTime.UtcNow.AddHours(-2)));
				Assert.True(OpsDB.InsertOccurrences(policy, DateTime.UtcNow));
				Assert.Equal(2, OpsDB.GetOccurrences(policy.ToString()));
				Assert.True(OpsDB.DeleteExpiredOccurrences(DateTime.UtcNow.AddHours(-1)));
				Assert.Equal(1, OpsDB.GetOccurrences(policy.ToString()));

				Assert.True(OpsDB.AlterOpsExclusionsBatch(new[] { new OpsPolicyExclusion { OpsPolicyId = policy, OpsConditionId = 4, Value = "x.exe", TransactionType = 1 } }));
				Assert.Equal("x.exe", OpsDB.GetAllOpsExclusion().Single(e => e.OpsPolicyId == policy).Value);
				Assert.True(OpsDB.AlterOpsExclusionsBatch(new[] { new OpsPolicyExclusion { OpsPolicyId = policy, OpsConditionId = 4, TransactionType = 2 } }));
				Assert.Empty(OpsDB.GetAllOpsExclusion());

				Assert.True(OpsDB.ResolveOpsActions());
				Assert.Equal(0, OpsDB.GetPolicyThreatLevel(policy));
				Assert.Empty(OpsDB.GetAllOccurrences());
			}
			finally
			{
				OpsDB.CloseDatabaseConnections();
				SQLiteConnection.ClearAllPools();
				File.Delete(dbFile);
			}
		}

		[Fact]
		public void DeniedActionQueueStoresActionsAndDeletesThemOnceUploaded()
		{
			using (var server = new StubServer(r => (200, "ok")))
			{
				UseApiServer(server);
				DeniedActionQueue.DeniedActionQueueDBFullPath = Path.Combine(_dir, "DeniedActionQueue.db");
				DeniedActionQueue.DeniedActionQueueConnectionString = $"Data Source={DeniedActionQueue.DeniedActionQueueDBFullPath};Version=3;";
				DeniedActionQueue.DeniedActionQueueSQLConnection = null;
				DeniedActionQueue.DeniedActionQueueSQLInsertConnection = null;
				var exe = Path.Combine(_dir, "run.exe");
				File.WriteAllText(exe, "MZ");
				try
				{
					DeniedActionQueue.StartDeniedActionQueueDatabase();
					var action = new EvroRiaAction { actionType = ActionType.Execute.Value, actionid = 1, fullpath = exe, hash = "h1", processName = "p", username = "u" };
					DeniedActionQueue.InsertDeniedAction(action);
					DeniedActionQueue.InsertDeniedAction(action);
					DeniedActionQueue.UploadDeniedActionQueue();

					var sent = JsonConvert.DeserializeObject<List<EvroRiaItemDTO>>(server.Requests.Single().Body);
					Assert.Equal("/api/ServiceActions", server.Requests.Single().Path);
					Assert.Equal(exe, sent.Single().fullpath);
					Assert.Equal(Sha256Hex(Encoding.ASCII.GetBytes("MZ")), sent.Single().sha256);

					DeniedActionQueue.UploadDeniedActionQueue();
					Assert.Single(server.Requests);
				}
				finally
				{
					DeniedActionQueue.CloseDeniedActionQueueConnections();
					SQLiteConnection.ClearAllPools();
				}
			}
		}
		#endregion
	}
}
