using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using GalteRo;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Configuration = CALTADEX.Service.Logger.Models.Configuration;

namespace Security.Tests
{
	/// <summary>
	/// Application control as the service joins it: driver requests decided by the policies, the tray's pipes.
	/// </summary>
	[Collection("Service")]
	public class ServiceAppControlTests : IDisposable
	{
		private static readonly string[] TouchedValues = { "ComputerId", "ComputerAuthKey", "APIServers", "CoreAPIServers", "AppsAPIServers" };
		private readonly Dictionary<string, object> _savedReg = new Dictionary<string, object>();
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "appctl" + Guid.NewGuid().ToString("N"));

		public ServiceAppControlTests()
		{
			Directory.CreateDirectory(_dir);
			Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(_dir, "logs"), IsDebugMode = false });
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
				foreach (var name in TouchedValues)
					_savedReg[name] = key.GetValue(name);
		}

		public void Dispose()
		{
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
				foreach (var name in TouchedValues)
					if (_savedReg[name] == null) key.DeleteValue(name, false); else key.SetValue(name, _savedReg[name]);
			Reg._computerId = null;
			Reg.ComputerAuthKeyCache = null;
			WebResponseValidator.PrivateKey = null;
			ApiHelper.SetupURLs();
			try { Directory.Delete(_dir, true); } catch { }
		}

		private static void UseApi(ApiStandIn api)
		{
			var servers = JsonConvert.SerializeObject(new[] { new { name = api.Url, cost = 10 } });
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
			{
				foreach (var name in new[] { "APIServers", "CoreAPIServers", "AppsAPIServers" }) key.SetValue(name, servers);
				key.SetValue("ComputerId", "4f1c2a7e-0b6d-4c3e-9a58-2d7e1b0c9f31");
				key.SetValue("ComputerAuthKey", "local-auth-key");
			}
			Reg._computerId = null;
			Reg.ComputerAuthKeyCache = null;
			WebResponseValidator.PrivateKey = "local-private-key";
			ApiHelper.SetupURLs();
		}

		[Fact]
		public void ExecuteRequestsAreAnsweredByTheApplicationPoliciesAndADenialReachesTrayAndServer()
		{
			var input = Path.Combine(_dir, "driver.jsonl");
			File.WriteAllText(input, "");
			Environment.SetEnvironmentVariable("DRIVERAPI_INPUT", input);
			using (var api = new ApiStandIn())
			{
				UseApi(api);
				_ = new SolbeDor.SolbeDor();
				EvroRia.BindToDriver();
				try
				{
					const string user = "S-1-5-21-7-7-7-1001";
					var tray = TrayLine("EvroRia" + user);
					EvroRia.AppFiles["appctl"] = new ApplicationFileV2 { ApplicationId = "appctl", FullPath = @"\\srv\share\allowed.exe" };
					Cache.ApplicationPolicies.Add(new ApplicationPolicy { ApplicationId = "appctl", PolicyId = Guid.NewGuid().ToString(), RFUsers = user });
					foreach (var (id, file) in new[] { (7, "tool.exe"), (8, "allowed.exe") })
						File.AppendAllText(input, JsonConvert.SerializeObject(new { Type = "FileOperatedV24", MessageId = id, OpenFilePath = @"\Device\Mup\srv\share\" + file, ProcessPath = @"\Device\Mup\srv\share\cmd.exe", UserSid = user, OperationFlags = 4, FileSize = 10 }) + "\n");

					var replies = TestServer.Within(() => File.ReadAllLines(input + ".out").Select(JObject.Parse).Where(l => (string)l["Reply"] == "FileOperatedV24").ToDictionary(l => (int)l["MessageId"], l => (int)l["Data"]["IsBlocked"]), r => r.Count == 2);
					Assert.Equal(1, replies[7]);
					Assert.Equal(0, replies[8]);

					Assert.True(tray.Wait(15000));
					Assert.Equal(@"\\srv\share\tool.exe", JsonConvert.DeserializeObject<EvroRiaAction>(tray.Result).fullpath);
					Assert.Single(Cache.ActionQueue, a => a.fullpath == @"\\srv\share\tool.exe");
					Assert.DoesNotContain(Cache.ActionQueue, a => a.fullpath == @"\\srv\share\allowed.exe");

					ActionHelper.UploadActionQueue();
					Assert.Contains("tool.exe", api.Received("api/ServiceActions"));
					Assert.DoesNotContain(Cache.ActionQueue, a => a.fullpath == @"\\srv\share\tool.exe");
				}
				finally
				{
					EvroRia.evroRia.Close();
					Cache.DeniedItems.Clear();
					EvroRia.AppFiles.TryRemove("appctl", out _);
					Cache.ApplicationPolicies.RemoveAll(p => p.ApplicationId == "appctl");
				}
			}
		}

		[Fact]
		public void ADenialRunsMonitoredUnderARunningMaintenanceModeOrTheOverrideAndIsBlockedOnceEitherIsGone()
		{
			var input = Path.Combine(_dir, "driver.jsonl");
			File.WriteAllText(input, "");
			Environment.SetEnvironmentVariable("DRIVERAPI_INPUT", input);
			var mode = new MaintenanceMode { MaintenanceId = 77, Type = MaintenanceModeType.Installation, StartDate = DateTime.UtcNow.AddMinutes(-5), EndDate = DateTime.UtcNow.AddHours(1) };
			using (var api = new ApiStandIn())
			{
				UseApi(api);
				_ = new SolbeDor.SolbeDor();
				EvroRia.BindToDriver();
				var id = 100;
				EvroRiaAction Execute(int blocked)
				{
					File.AppendAllText(input, JsonConvert.SerializeObject(new { Type = "FileOperatedV24", MessageId = ++id, OpenFilePath = @"\Device\Mup\srv\setup\installer-4.2.exe", ProcessPath = @"\Device\Mup\srv\setup\cmd.exe", UserSid = "S-1-5-21-7-7-7-1002", OperationFlags = 4, FileSize = 10 }) + "\n");
					var reply = TestServer.Within(() => File.ReadAllLines(input + ".out").Select(JObject.Parse).FirstOrDefault(l => (int?)l["MessageId"] == id), r => r != null);
					Assert.Equal(blocked, (int)reply["Data"]["IsBlocked"]);
					return Cache.ActionQueue.Last(a => a.fullpath == @"\\srv\setup\installer-4.2.exe");
				}
				try
				{
					Cache.ComputerSettings.MaintenanceModes.Add(mode);
					var monitored = Execute(0);
					Assert.Equal(("Installation Mode", 77, true), (monitored.notes, monitored.maintenanceModeId, monitored.monitorOnly));
					mode.EndDate = DateTime.UtcNow.AddMinutes(-1);
					EvroRia.EvroRiaOverride = true;
					Assert.Equal("Override", Execute(0).notes);
					Assert.Empty(Cache.DeniedItems);
					EvroRia.EvroRiaOverride = false;
					Assert.False(Execute(1).monitorOnly);
					ActionHelper.UploadActionQueue();
					Assert.Contains("\"notes\":\"Installation Mode\",\"monitorOnly\":true,\"maintenanceModeId\":77", api.Received("api/ServiceActions"));
					var logs = Directory.CreateDirectory(Path.Combine(_dir, "logs")).GetFiles();
					Assert.DoesNotContain("GetEvroRiaCerts", string.Concat(logs.Select(f => File.ReadAllText(f.FullName))));
				}
				finally
				{
					EvroRia.evroRia.Close();
					EvroRia.EvroRiaOverride = false;
					Cache.ComputerSettings.MaintenanceModes.Remove(mode);
					Cache.DeniedItems.Clear();
				}
			}
		}

		/// <summary>Listens on a pipe as a tray does and gives the first line it is sent.</summary>
		private static Task<string> TrayLine(string pipeName) => Task.Run(() =>
		{
			using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
			{
				pipe.WaitForConnection();
				return new StreamReader(pipe).ReadLine();
			}
		});

		/// <summary>Sends a line as the tray does and reads the reply line when one is awaited.</summary>
		private static string Ask(string pipeName, string line, bool readReply)
		{
			using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
			{
				client.Connect(10000);
				new StreamWriter(client) { AutoFlush = true }.WriteLine(line);
				return readReply ? new StreamReader(client).ReadLine() : null;
			}
		}

		[Fact]
		public void TrayPipesHandOverTheRiskCenterQueueAndPassReceivedNotificationsToTheServer()
		{
			ServicePipes.Start();
			using (var api = new ApiStandIn())
			{
				UseApi(api);
				Cache.RiskCenterQueue.Enqueue(new EvroRiaAction { fullpath = "risk.exe" });
				Assert.Equal("risk.exe", JsonConvert.DeserializeObject<List<EvroRiaAction>>(Ask("EvroRiaGetRiskCenterQueue", "GetQueue", true)).Single().fullpath);
				Assert.Empty(Cache.RiskCenterQueue);

				Ask("EvroRiaNotificationReceived", "EvroRiaNotificationReceived|42", false);
				Assert.Contains("PATCH", TestServer.Within(() => api.Received("api/TrayPushNotification/UpdateLastTrayReceived/42"), r => r.Length > 0));
			}
		}

		[Fact]
		public void EachEndOfVdiLearningAsksTheServerToRecycle()
		{
			ServicePipes.Start();
			using (var api = new ApiStandIn())
			{
				UseApi(api);
				for (var i = 0; i < 3; i++)
					Ask("EvroRiaEndVDILearning", "EndVDILearning|" + Guid.NewGuid() + "|True", false);
				Assert.Equal(3, TestServer.Within(() => api.Received("api/VDI/Recycle").Split(new[] { "MaintenanceId" }, StringSplitOptions.None).Length - 1, n => n == 3));
			}
		}

		[Fact]
		public void TheTrayQueueAndTheShutDownReachEveryListeningTrayPastATrayThatDoesNotListenAndAfterAFailedFetch()
		{
			var users = Cache.ActiveUsers;
			using (var api = new ApiStandIn())
			{
				UseApi(api);
				var queue = Path.Combine(api.DataDir, "api", "TrayPushNotification", "GetTrayQueue", "4f1c2a7e-0b6d-4c3e-9a58-2d7e1b0c9f31.json");
				Directory.CreateDirectory(Path.GetDirectoryName(queue));
				try
				{
					File.WriteAllText(queue, "null");
					Record.Exception(() => Tasks.ProcessTrayNotificationQueue());

					File.WriteAllText(queue, "[{\"TrayPushNotificationQueueId\":5,\"NotificationType\":1,\"Notification\":\"to all\"}]");
					Cache.ActiveUsers = new Dictionary<int, string> { { 1, "absent-user" }, { 2, "tray-user" } };
					var tray = TrayLine("PushTrayNotificationtray-user");
					Tasks.ProcessTrayNotificationQueue();
					Assert.True(tray.Wait(TimeSpan.FromSeconds(15)), "no notification reached the listening tray");
					Assert.Equal("to all", JsonConvert.DeserializeObject<EvroRiaNotification>(tray.Result).Notification);
					Assert.Contains("PATCH", TestServer.Within(() => api.Received("api/TrayPushNotification/UpdateLastSentToTray/5"), r => r.Length > 0));

					tray = TrayLine("EvroRiaTrayShutDowntray-user");
					TrayHelper.NotifyTrayShutDown();
					Assert.True(tray.Wait(TimeSpan.FromSeconds(5)), "the listening tray was not told to shut down");
					Assert.Equal("ShutDownTray", tray.Result);
				}
				finally
				{
					Cache.ActiveUsers = users;
				}
			}
		}
	}
}
