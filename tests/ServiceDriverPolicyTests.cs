using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using GalteRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Configuration = CALTADEX.Service.Logger.Models.Configuration;

namespace Security.Tests
{
	/// <summary>
	/// Storage, network and elevation requests from the driver, as the service joins them: answered by their policies.
	/// </summary>
	[Collection("Service")]
	public class ServiceDriverPolicyTests : IDisposable
	{
		private const string User = "S-1-5-21-7-7-7-1002";
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "drvpol" + Guid.NewGuid().ToString("N"));
		private readonly string _input;

		public ServiceDriverPolicyTests()
		{
			Directory.CreateDirectory(_dir);
			Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(_dir, "logs"), IsDebugMode = false });
			_input = Path.Combine(_dir, "driver.jsonl");
			File.WriteAllText(_input, "");
			Environment.SetEnvironmentVariable("DRIVERAPI_INPUT", _input);
			_ = new SolbeDor.SolbeDor();
			EvroRia.BindToDriver();
		}

		public void Dispose()
		{
			EvroRia.evroRia.Close();
			try { Directory.Delete(_dir, true); } catch { }
		}

		/// <summary>Sends the driver's messages and returns the service's replies to them by message id.</summary>
		private Dictionary<int, JToken> Send(string type, params object[] messages)
		{
			foreach (var message in messages)
				File.AppendAllText(_input, JsonConvert.SerializeObject(message) + "\n");
			return TestServer.Within(() => File.ReadAllLines(_input + ".out").Select(JObject.Parse).Where(l => (string)l["Reply"] == type).ToDictionary(l => (int)l["MessageId"], l => l["Data"]), r => r.Count == messages.Length);
		}

		[Fact]
		public void WritesAreAnsweredByTheStoragePolicies()
		{
			var (saved, had) = (Cache.StoragePolicies, TLService.HasStorageControl);
			TLService.HasStorageControl = true;
			Cache.StoragePolicies = new List<StoragePolicy>
			{
				new StoragePolicy { StoragePolicyId = "locked", Paths = @"\\srv\share\locked\*", ActionId = "2", PolicyType = "write", EncryptionOption = 2 },
				new StoragePolicy { StoragePolicyId = "open", Paths = @"\\srv\share\open\*", ActionId = "1", PolicyType = "write", EncryptionOption = 2 },
			};
			try
			{
				var replies = Send("FileOperatedV24", new[] { (1, "locked"), (2, "open") }.Select(m => (object)new { Type = "FileOperatedV24", MessageId = m.Item1, OpenFilePath = $@"\Device\Mup\srv\share\{m.Item2}\a.txt", ProcessPath = @"\Device\Mup\srv\share\cmd.exe", UserSid = User, OperationFlags = 2 }).ToArray());
				Assert.Equal(1, (int)replies[1]["IsBlocked"]);
				Assert.Equal(0, (int)replies[2]["IsBlocked"]);
			}
			finally
			{
				TLService.HasStorageControl = had;
				Cache.StoragePolicies = saved;
			}
		}

		[Fact]
		public void OutboundConnectionsAreAnsweredByTheNetworkAccessPolicies()
		{
			var (saved, had) = (Cache.NetworkAccessPolicies, TLService.HasNetworkControl);
			TLService.HasNetworkControl = true;
			Cache.NetworkAccessPolicies = new List<NetworkAccessPolicy> { new NetworkAccessPolicy
			{
				NetworkAccessPolicyId = "deny", Status = 1, Direction = 2, Protocol = Protocol.TCP, PolicyActionId = 2,
				NetworkAccessRules = { new NetworkAccessRule { RuleTypeId = 1, NetworkAccessRuleLocations = { new NetworkAccessRuleLocation { Value = "10.9.9.9" } } } },
			} };
			try
			{
				var replies = Send("NetworkOperatedV24", new[] { (3, "10.9.9.9"), (4, "10.9.9.8") }.Select(m => (object)new { Type = "NetworkOperatedV24", MessageId = m.Item1, ProcessPath = @"\Device\Mup\srv\share\app.exe", UserSid = User, Protocol = 6, Direction = 2,
					Source = new { Family = 2, Ipv4 = new { Address = "10.0.0.5", Port = 50000 } }, Destination = new { Family = 2, Ipv4 = new { Address = m.Item2, Port = 443 } } }).ToArray());
				Assert.Equal(1, (int)replies[3]["IsBlocked"]);
				Assert.Equal(0, (int)replies[4]["IsBlocked"]);
			}
			finally
			{
				TLService.HasNetworkControl = had;
				Cache.NetworkAccessPolicies = saved;
			}
		}

		[Fact]
		public void AFileThatARingfencedLauncherStartsIsPermittedByItsRingfencePolicyAndDeniedFromAnotherProcess()
		{
			var had = TLService.HasRingFencing;
			TLService.HasRingFencing = Cache.GetRealtimeActions = true;
			var ringfence = new ApplicationPolicy { ApplicationId = "launcher", PolicyId = Guid.NewGuid().ToString(), RFPath = @"\\srv\share\launcher.exe" };
			ringfence.advRFPolicy.RFAssociatedApplicationPolicy.Add(new ApplicationPolicy { ApplicationId = "child" });
			EvroRia.AppFiles["launcher"] = new ApplicationFileV2 { ApplicationId = "launcher", FullPath = @"\\srv\share\launcher.exe" };
			EvroRia.AppFiles["child"] = new ApplicationFileV2 { ApplicationId = "child", FullPath = @"\\srv\share\child.exe" };
			Cache.ApplicationPolicies.Add(ringfence);
			try
			{
				var replies = Send("FileOperatedV24", new[] { (7, "launcher.exe"), (8, "cmd.exe") }.Select(m => (object)new { Type = "FileOperatedV24", MessageId = m.Item1, OpenFilePath = @"\Device\Mup\srv\share\child.exe", ProcessPath = @"\Device\Mup\srv\share\" + m.Item2, UserSid = User, OperationFlags = 4 }).ToArray());
				Assert.Equal(0, (int)replies[7]["IsBlocked"]);
				Assert.Equal(1, (int)replies[8]["IsBlocked"]);
				Assert.Contains(Cache.RealtimeActionQueue, a => a.processName == @"\\srv\share\launcher.exe" && a.policyid == ringfence.PolicyId);
			}
			finally
			{
				TLService.HasRingFencing = had;
				Cache.GetRealtimeActions = false;
				while (Cache.RealtimeActionQueue.TryDequeue(out _)) { }
				EvroRia.AppFiles.TryRemove("launcher", out _);
				EvroRia.AppFiles.TryRemove("child", out _);
				Cache.ApplicationPolicies.Remove(ringfence);
				Cache.DeniedItems.Clear();
			}
		}

		[Fact]
		public void AnAppRingfencedFromRegistryAndNetworkIsMonitoredForBoth()
		{
			var policy = new ApplicationPolicy { ApplicationId = "rfboth", PolicyId = Guid.NewGuid().ToString(), RFUsers = User };
			policy.advRFPolicy.RestrictRegistryAccess = policy.advRFPolicy.RestrictNetworkAccess = true;
			EvroRia.AppFiles["rfboth"] = new ApplicationFileV2 { ApplicationId = "rfboth", FullPath = @"\\srv\share\rfboth.exe" };
			Cache.ApplicationPolicies.Add(policy);
			try
			{
				Assert.Equal(0, (int)Send("FileOperatedV24", new { Type = "FileOperatedV24", MessageId = 9, OpenFilePath = @"\Device\Mup\srv\share\rfboth.exe", ProcessPath = @"\Device\Mup\srv\share\cmd.exe", UserSid = User, OperationFlags = 4 })[9]["IsBlocked"]);
				Func<int, bool> monitored = type => File.ReadAllLines(_input + ".out").Select(JObject.Parse).Any(l => (string)l["Send"] == "SetMonitoredProcessesV2Request" && (int)l["Data"]["MonitoringType"] == type && ((string)l["Data"]["Value"]).Contains("rfboth.exe"));
				Assert.True(TestServer.Within(() => monitored(2) && monitored(1), r => r));
			}
			finally
			{
				EvroRia.AppFiles.TryRemove("rfboth", out _);
				Cache.ApplicationPolicies.Remove(policy);
			}
		}

		[Fact]
		public void ElevationRequestsAreElevatedByAnElevatePolicyAndReportedToTheTray()
		{
			const string user = "S-1-5-21-7-7-7-1003";
			var tray = Enumerable.Range(0, 2).Select(_ => Task.Run(() =>
			{
				using (var pipe = new NamedPipeServerStream("EvroRia" + user, PipeDirection.InOut, 2, PipeTransmissionMode.Byte))
				{
					pipe.WaitForConnection();
					return JsonConvert.DeserializeObject<EvroRiaAction>(new StreamReader(pipe).ReadLine());
				}
			})).ToArray();
			EvroRia.AppFiles["elevate"] = new ApplicationFileV2 { ApplicationId = "elevate", FullPath = @"\\srv\share\setup.exe" };
			Cache.ApplicationPolicies.Add(new ApplicationPolicy { ApplicationId = "elevate", PolicyId = Guid.NewGuid().ToString(), Elevate = true });
			try
			{
				var replies = Send("ElevationConsentV25", new[] { (5, "setup.exe"), (6, "other.exe") }.Select(m => (object)new { Type = "ElevationConsentV25", MessageId = m.Item1, ProcessPath = @"\\srv\share\" + m.Item2, UserSid = user, FileSize = 10 }).ToArray());
				Assert.Equal("Allow", (string)replies[5]["Action"]);
				Assert.Equal("Default", (string)replies[6]["Action"]);

				Assert.True(Task.WaitAll(tray, 15000));
				var reports = tray.ToDictionary(t => t.Result.fullpath, t => t.Result);
				Assert.Equal(("elevate", 1), (reports[@"\\srv\share\setup.exe"].actionType, reports[@"\\srv\share\setup.exe"].actionid));
				Assert.Equal(0, reports[@"\\srv\share\other.exe"].actionid);
			}
			finally
			{
				EvroRia.AppFiles.TryRemove("elevate", out _);
				Cache.ApplicationPolicies.RemoveAll(p => p.ApplicationId == "elevate");
			}
		}
	}
}
