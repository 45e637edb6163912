using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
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
using Configuration = CALTADEX.Service.Logger.Models.Configuration;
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
			public NameValueCollection Query, Headers;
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
						Query = ctx.Request.QueryString,
						Headers = ctx.Request.Headers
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
		private static readonly string[] TouchedValues = { "ComputerId", "ComputerAuthKey", "ProxyURL", "ProxySetting", "APIServers", "PolicyVersion", "LastMemoryDump", "OpsExclusionPolicyVersion", "CoreAPIServers", "AppsAPIServers" };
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
			ApiHelper.CoreAPIServerList = new List<APIServer>();
			ApiHelper.AppsAPIServerList = new List<APIServer>();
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

		[Fact]
		public void ApiUrlsUpdateTakesAServerAddedToTheList()
		{
			var first = new APIServer { name = "http://first.test/", cost = 10 };
			var added = new APIServer { name = "http://added.test/", cost = 1 };
			ApiHelper.APIServerList = new List<APIServer> { first };
			ApiHelper.APIUrlsUpdate(new ComputerSetting { APIServers = new List<APIServer> { new APIServer { name = first.name, cost = first.cost }, added } });
			Assert.Equal(added.name, ApiHelper.GetAPIServer());
			Assert.Contains(added, Reg.APIServers);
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
		public void OpsDbMigratesAnOlderDatabaseAndKeepsItsRows()
		{
			var policy = Guid.NewGuid();
			var dbFile = Path.Combine(SysInfo.AssemblyPath, "Ops.db");
			try
			{
				SQLiteConnection.CreateFile(dbFile);
				using (var cn = new SQLiteConnection($"Data Source={dbFile};Version=3;"))
				using (var cmd = new SQLiteCommand(@"CREATE TABLE Occurrences([OpsPolicyId] TEXT, [DateTime] TEXT);
					CREATE TABLE OpsAlert([OpsPolicyId] TEXT PRIMARY KEY, [ThreatLevel] INT, [DateTime] TEXT);
					CREATE TABLE OpsActionPolicy([OpsActionPolicyId] INTEGER PRIMARY KEY AUTOINCREMENT, [PolicyId] TEXT, [PolicyTypeId] INT, [IsEnabled] INT);
					CREATE INDEX IDX_OpsActionPolicy_PolicyId ON OpsActionPolicy([PolicyId]);
					INSERT INTO OpsAlert VALUES (@OpsPolicyId, 4, @DateTime);", cn))
				{
					cn.Open();
					cmd.Parameters.AddWithValue("@OpsPolicyId", policy.ToString());
					cmd.Parameters.AddWithValue("@DateTime", DateTime.UtcNow);
					cmd.ExecuteNonQuery();
				}

				OpsDB.StartDatabase();

				Assert.Equal(4, OpsDB.GetPolicyThreatLevel(policy));
				Assert.True(OpsDB.ValidateDatabaseV2() && OpsDB.ValidateDatabaseV3() && OpsDB.ValidateDatabaseV4() && OpsDB.ValidateDatabaseV5());
				Assert.True(OpsDB.InsertOpsTLPolicy(new TLOpsPolicy { PublishedTLOpsPolicyId = 9, OpsPolicyId = policy, OpsPolicy = new OpsPolicy { OpsPolicyId = policy, PolicyName = "p" } }));
				Assert.Equal("p", OpsDB.GetAllTLOpsPolicies().Single().PolicyName);
				Assert.True(OpsDB.DeleteOpsTLPolicy(9));
				Assert.Empty(OpsDB.GetAllTLOpsPolicies());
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
				StartDeniedActionQueue();
				var exe = Path.Combine(_dir, "run.exe");
				File.WriteAllText(exe, "MZ");
				try
				{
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
					StopDeniedActionQueue();
				}
			}
		}

		private static readonly string DefaultDeniedQueuePath = DeniedActionQueue.DeniedActionQueueDBFullPath;

		private void StartDeniedActionQueue()
		{
			DeniedActionQueue.DeniedActionQueueDBFullPath = Path.Combine(_dir, "DeniedActionQueue.db");
			DeniedActionQueue.DeniedActionQueueConnectionString = $"Data Source={DeniedActionQueue.DeniedActionQueueDBFullPath};Version=3;";
			DeniedActionQueue.DeniedActionQueueSQLConnection = null;
			DeniedActionQueue.DeniedActionQueueSQLInsertConnection = null;
			DeniedActionQueue.StartDeniedActionQueueDatabase();
		}

		private static void StopDeniedActionQueue()
		{
			DeniedActionQueue.CloseDeniedActionQueueConnections();
			SQLiteConnection.ClearAllPools();
			DeniedActionQueue.DeniedActionQueueDBFullPath = DefaultDeniedQueuePath;
			DeniedActionQueue.DeniedActionQueueConnectionString = $"Data Source={DefaultDeniedQueuePath};Version=3;";
			DeniedActionQueue.DeniedActionQueueSQLConnection = new SQLiteConnection(DeniedActionQueue.DeniedActionQueueConnectionString);
			DeniedActionQueue.DeniedActionQueueSQLInsertConnection = new SQLiteConnection(DeniedActionQueue.DeniedActionQueueConnectionString);
		}
		#endregion

		#region Upload and update
		[Fact]
		public void UploadServiceVerifiesThenUploadsAFile()
		{
			var file = Path.Combine(_dir, "dump.zip");
			var present = Path.Combine(_dir, "present.zip");
			File.WriteAllText(file, "dump-bytes");
			File.WriteAllText(present, "already-there");
			var presentSha = Sha256Hex(Encoding.ASCII.GetBytes("already-there"));
			using (var server = new StubServer(r => (200, r.Headers.Get("sha256") == presentSha ? "filepresent" : "upload")))
			{
				Reg.ProxyURL = server.Url;
				ApiHelper.UseProxyForUpload = true;

				Assert.Equal(Sha256Hex(Encoding.ASCII.GetBytes("dump-bytes")), UploadService.UploadFile(file));
				Assert.Equal(presentSha, UploadService.UploadFile(present));

				var requests = server.Requests.ToArray();
				Assert.Equal(3, requests.Length);
				Assert.EndsWith("/verify.ashx", requests[0].Path);
				Assert.Equal("cid-1", requests[0].Query.Get("computerid"));
				Assert.Equal("auth-1", requests[0].Query.Get("authkey"));
				Assert.Equal("POST", requests[1].Method);
				Assert.EndsWith("/upload.ashx", requests[1].Path);
				Assert.Contains("dump-bytes", requests[1].Body);
				Assert.EndsWith("/verify.ashx", requests[2].Path);
			}
		}

		private static StubServer UpdateServer(string listedContent, string servedContent) =>
			new StubServer(r =>
				r.Path.EndsWith("/api/GetFileListSha256") ? (200, JsonConvert.SerializeObject(new Dictionary<string, string> { { "CALTADEX.Service.Logger.dll", Sha256Hex(Encoding.UTF8.GetBytes(listedContent)) } })) :
				r.Path.EndsWith($"/repository/9.9/{SysInfo.CPU}/CALTADEX.Service.Logger.dll") ? (200, servedContent) : (404, ""));

		private void RunUpdate(StubServer server, Action<EvroRiaFile, string> check)
		{
			var tmp = Path.Combine(SysInfo.AssemblyPath, "tltmpnewCALTADEX_Service_Logger_dll.tmp");
			UseApiServer(server);
			Cache.ComputerSettings.UpdatePath = "9.9";
			try
			{
				ServiceUpdate.ProcessUpdate();
				check(ServiceHelper.EvroRiaFiles.Single(f => f.RunningFileName == "CALTADEX.Service.Logger.dll"), tmp);
			}
			finally
			{
				Cache.ComputerSettings.UpdatePath = null;
				File.Delete(tmp);
			}
		}

		[Fact]
		public void ServiceUpdateDownloadsAFileWhoseSha256DiffersAndChecksItsHash()
		{
			using (var server = UpdateServer("new logger build", "new logger build"))
				RunUpdate(server, (logger, tmp) =>
				{
					Assert.Equal("new logger build", File.ReadAllText(tmp));
					Assert.Equal(Sha256Hex(Encoding.UTF8.GetBytes("new logger build")), logger.TmpNewFileSha256);
					Assert.True(ServiceUpdate.ValidateEvroRiaFiles(true));
					Assert.Contains(server.Requests, r => r.Path.EndsWith("/api/GetFileListSha256") && r.Headers.Get("UpdatePath") == "9.9" && r.Query.Get("ComputerId") == "cid-1");
				});
		}

		[Fact]
		public void ServiceUpdateDeletesADownloadWithAnotherHashAndLogsAFailedDownload()
		{
			using (var server = UpdateServer("listed build", "tampered build"))
				RunUpdate(server, (logger, tmp) =>
				{
					Assert.False(File.Exists(tmp));
					Assert.True(string.IsNullOrEmpty(logger.TmpNewFileSha256));
					Assert.Contains("Server url: " + server.Url, LoggerTests.WaitForLog(Path.Combine(_dir, "logs"), t => t.Contains("Server url: ")));
				});
		}
		#endregion

		#region Tray pipes
		// Mono's Unix pipes drop a connection made while the previous server instance closes; the request is then asked again.
		private static string AskPipe(string name, string request, bool readReply = true)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
					{
						client.Connect(10000);
						var writer = new StreamWriter(client) { AutoFlush = true };
						writer.WriteLine(request);
						return readReply ? new StreamReader(client).ReadLine() ?? throw new IOException("no reply") : null;
					}
				}
				catch (IOException) when (attempt < 5)
				{
					Thread.Sleep(200);
				}
			}
		}

		[Fact]
		public void TrayPipeServersAnswerTheTraysRequests()
		{
			ServicePipes.Start();
			Cache.RapidCheckInDateTime = DateTime.MinValue;
			Cache.DeniedItems["old"] = new EvroRiaAction { actionType = "execute", fullpath = "old.exe", datetime = DateTime.UtcNow.AddHours(-1) };
			Cache.DeniedItems["new"] = new EvroRiaAction { actionType = "execute", fullpath = "new.exe", datetime = DateTime.UtcNow };
			Cache.DeniedItems["usb"] = new EvroRiaAction { actionType = "usb", fullpath = "E:", datetime = DateTime.UtcNow };
			Cache.RealtimeActionQueue.Enqueue(new EvroRiaAction { fullpath = "realtime.exe" });
			try
			{
				Assert.Equal(3, JsonConvert.DeserializeObject<Dictionary<string, EvroRiaAction>>(AskPipe("EvroRiaDeniedFiles", "DeniedFiles")).Count);
				Assert.Equal("old.exe", JsonConvert.DeserializeObject<Dictionary<string, EvroRiaAction>>(AskPipe("EvroRiaDeniedFiles", "DeniedFiles|2|1|execute")).Single().Value.fullpath);

				Assert.Equal("realtime.exe", JsonConvert.DeserializeObject<List<EvroRiaAction>>(AskPipe("EvroRiaGetRealtimeActionQueue", "GetRealtimeQueue")).Single().fullpath);
				Assert.True(Cache.GetRealtimeActions);
				Assert.Empty(Cache.RealtimeActionQueue);

				AskPipe("EvroRiaRapidCheckin", "ConcludeAfterMinutes:7", readReply: false);
				Eventually(() => Cache.RapidCheckInDateTime > DateTime.UtcNow.AddMinutes(6));
				Assert.InRange(Cache.RapidCheckInDateTime, DateTime.UtcNow.AddMinutes(6), DateTime.UtcNow.AddMinutes(7));
			}
			finally
			{
				Cache.DeniedItems.Clear();
				Cache.GetRealtimeActions = false;
				Cache.RapidCheckInDateTime = DateTime.MinValue;
			}
		}
		#endregion

		#region Network
		[Fact]
		public void SetProxyAppliesTheStoredProxy()
		{
			var saved = WebRequest.DefaultWebProxy;
			try
			{
				Reg.ProxySetting = JsonConvert.SerializeObject(new ProxySetting { Url = "http://127.0.0.1:3128", BypassList = new[] { @"bypassed\.test" } });
				NetworkServices.SetProxy();
				Assert.Equal(new Uri("http://127.0.0.1:3128/"), WebRequest.DefaultWebProxy.GetProxy(new Uri("http://api.example.test/")));
				Assert.True(WebRequest.DefaultWebProxy.IsBypassed(new Uri("http://bypassed.test/")));
			}
			finally
			{
				WebRequest.DefaultWebProxy = saved;
			}
		}

		[Fact]
		public void IPAddressRangeMatchesAddressesWithinItsBounds()
		{
			var range = new IPAddressRange(IPAddress.Parse("10.0.5.0"), IPAddress.Parse("10.1.0.255"));
			Assert.True(range.IsInRange(IPAddress.Parse("10.0.200.1")));
			Assert.True(range.IsInRange(IPAddress.Parse("10.1.0.255")));
			Assert.False(range.IsInRange(IPAddress.Parse("10.0.4.255")));
			Assert.False(range.IsInRange(IPAddress.Parse("10.1.1.0")));
			Assert.True(NetworkServices.IsMulticastIP(new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900), ProtocolType.Udp));
			Assert.False(NetworkServices.IsMulticastIP(new IPEndPoint(IPAddress.Parse("240.0.0.1"), 1900), ProtocolType.Udp));
		}

		[Fact]
		public void IPv6RangeWithPrefixNotAMultipleOfEightMatchesByLeadingBits()
		{
			Assert.True(NetworkServices.IsIPAddressInRange(IPAddress.Parse("2001:db8:0:5::1"), "2001:db8::/60"));
			Assert.False(NetworkServices.IsIPAddressInRange(IPAddress.Parse("2001:db8:0:10::1"), "2001:db8::/60"));
		}
		#endregion
	}
}
