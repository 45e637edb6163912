using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
	/// The service's policy features as its start and check-in join them: ThreatOps, configuration manager, network control.
	/// </summary>
	[Collection("Service")]
	public class ServiceOpsTests : IDisposable
	{
		private const string EvroRiaKey = @"SOFTWARE\EvroRia";
		private readonly ApiStandIn _api = new ApiStandIn();
		private readonly Dictionary<string, object> _saved = new Dictionary<string, object>();
		private readonly string _driverInput = Path.GetTempFileName();

		public ServiceOpsTests()
		{
			Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(Path.GetTempPath(), "opstest" + Guid.NewGuid().ToString("N")), IsDebugMode = false });
			using (var key = Registry.LocalMachine.CreateSubKey(EvroRiaKey))
			{
				foreach (var name in key.GetValueNames()) _saved[name] = key.GetValue(name);
				var servers = $"[{{\"name\":\"{_api.Url}\",\"cost\":10}}]";
				foreach (var name in new[] { "APIServers", "CoreAPIServers", "AppsAPIServers" }) key.SetValue(name, servers);
			}
			WebResponseValidator.SavePrivateKey("local-private-key");
			WebResponseValidator.LoadPrivateKey();
			Cache.IsRunning = true;
			File.WriteAllText(_driverInput, string.Empty);
			Environment.SetEnvironmentVariable("DRIVERAPI_INPUT", _driverInput);
			new SolbeDor.SolbeDor();
			ApiHelper.SetupURLs();
			EvroRia.BindToDriver();
			Reg.EvroRiaVersion = Tasks.TLVersion; // a new version reconfigures the logger to its default folder
		}

		public void Dispose()
		{
			EvroRia.evroRia.Close();
			_api.Dispose();
			using (var key = Registry.LocalMachine.CreateSubKey(EvroRiaKey))
			{
				foreach (var name in key.GetValueNames().Where(n => !_saved.ContainsKey(n))) key.DeleteValue(name, false);
				foreach (var value in _saved) key.SetValue(value.Key, value.Value);
			}
			WebResponseValidator.PrivateKey = null;
			ApiHelper.SetupURLs();
			TLService.SetProducts(null);
			foreach (var file in new[] { "opspolicies.txt", "configurationmanagerpolicies.txt", "networkaccesspolicies.txt" })
				File.Delete(Path.Combine(SysInfo.AssemblyPath, file));
			File.Delete(_driverInput);
			File.Delete(_driverInput + ".out");
			Cache.IsRunning = true;
		}

		private void Serve(string path, object content) =>
			File.WriteAllText(Path.Combine(_api.DataDir, path), JsonConvert.SerializeObject(content));

		/// <summary>A check-in whose computer settings name the products and raise one policy version.</summary>
		private void CheckIn(string product, string policyVersion)
		{
			var file = Path.Combine(_api.DataDir, "api", "ServiceCheckin.json");
			var settings = JObject.Parse(File.ReadAllText(file));
			settings["Products"] = new JArray(product);
			settings[policyVersion] = 1;
			File.WriteAllText(file, settings.ToString());
			Tasks.ServiceCheckin(true);
		}

		private static bool WaitFor(Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);
			return condition();
		}

		[Fact]
		public void EventRecordMeetingAnOpsPolicyIsCountedRaisesTheThreatLevelAndIsPosted()
		{
			var policyId = Guid.NewGuid();
			Directory.CreateDirectory(Path.Combine(_api.DataDir, "api", "ServiceOps"));
			Serve(@"api/ServiceOps/GetPolicies.json", new[]
			{
				new OpsPolicy
				{
					OpsPolicyId = policyId, PolicyName = "Failed logons", Enabled = true,
					OpsPolicyConditions = { new OpsPolicyCondition { OpsConditionId = (int)OpsConditionType.EventLogID, OpsOperatorId = 1, Value = "4625", Type = "Windows Event ID" } },
					OpsPolicyActions = { new OpsPolicyAction { OpsActionId = (int)ActionOptions.Discreet, OpsPolicyActionDataFields = { new OpsPolicyActionDataField { OpsActionDataFieldId = (int)ActionDataFields.Function, Value = "5" } } } }
				}
			});
			Reg.OpsPolicyVersion = 0;
			OpsDB.StartDatabase();
			CheckIn("ThreatOps", "OpsPolicyVersion");
			var opsLoop = Task.Factory.StartNew(() => EvroRia.ProcessOpsQueue());
			try
			{
				EventLogHelper.AddToEventActionQueue(new EvroRiaEventLogAction { EventId = 4624, LogName = "Security", DateTime = DateTime.UtcNow });
				EventLogHelper.AddToEventActionQueue(new EvroRiaEventLogAction { EventId = 4625, LogName = "Security", DateTime = DateTime.UtcNow });

				Assert.True(WaitFor(() => _api.Received("api/ServiceOps/PolicyMatches").Contains(policyId.ToString())));
				Assert.Single(Cache.OpsOccurrences.ToList(), o => o.OpsPolicyID == policyId);
				Assert.Equal(5, Cache.OpsThreatLevels[policyId]);
			}
			finally
			{
				Cache.IsRunning = false;
				opsLoop.Wait(TimeSpan.FromSeconds(5));
			}
		}

		[Fact]
		public void ConfigurationManagerPolicyFromCheckInTakesEffectInTheRegistry()
		{
			var keyPath = @"SOFTWARE\SecurityTests\ops" + Guid.NewGuid().ToString("N");
			var values = new[] { new RegistryValue { HiveName = "HKEY_LOCAL_MACHINE", KeyPath = keyPath, ValueName = "Level", ValueType = "REG_SZ", ValueData = "2", DefaultData = "0" } };
			Directory.CreateDirectory(Path.Combine(_api.DataDir, "api", "ConfigurationManager"));
			Serve(@"api/ConfigurationManager/GetConfigurationPolicies.json", new[]
			{
				new TWPolicy { TWPolicyID = 8, TWConfigurationID = 9002, TWConfigurationTypeID = 1, State = 1, Status = 1, PolicyName = "Test registry", sRegistryValues = JsonConvert.SerializeObject(values) }
			});
			using (var status = Registry.LocalMachine.CreateSubKey(EvroRiaKey + @"\ConfigurationManager"))
				status.DeleteValue("Policy9002_Status", false);
			Reg.TWPolicyVersion = 0;
			try
			{
				CheckIn("ConfigurationManagement", "TWPolicyVersion");

				Assert.True(WaitFor(() => { using (var key = Registry.LocalMachine.OpenSubKey(keyPath)) return key?.GetValue("Level") as string == "2"; }));
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
			}
		}

		[Fact]
		public void NetworkPoliciesAndPreAuthorizationHostsStoredAtCheckInLoadAtTheNextStart()
		{
			var policyId = Guid.NewGuid().ToString();
			Directory.CreateDirectory(Path.Combine(_api.DataDir, "api", "networkaccesspolicy"));
			Serve(@"api/networkaccesspolicy.json", new[]
			{
				new NetworkAccessPolicy
				{
					NetworkAccessPolicyId = policyId, Name = "Licensed hosts", Status = 1,
					NetworkAccessRules = { new NetworkAccessRule { NetworkAccessRuleLocations = { new NetworkAccessRuleLocation { NetworkLocationType = NetworkLocationType.TLHostname, Value = "licence.test" } } } }
				}
			});
			Serve(@"api/networkaccesspolicy/getauthorizationhosts.json", new[] { new AuthorizationHost("auth.test", "keyword") });
			Reg.NACPolicyVersion = 0;
			EvroRia.StartNACDatabase();
			CheckIn("NetworkControl", "NACPolicyVersion");

			// the next start, as StartupWorker makes it
			Cache.NetworkAccessPolicies = new List<NetworkAccessPolicy>();
			Cache.PreAuthorizationHosts = new ConcurrentBag<AuthorizationHost>();
			TLService.SetProducts(null);
			EvroRia.LoadComputerSettings();
			EvroRia.StartNACDatabase();
			if (TLService.HasNetworkControl)
			{
				EvroRia.LoadNetworkAccessPoliciesFromDisk();
				EvroRia.LoadPreAuthorizationHosts();
			}

			Assert.Contains(Cache.NetworkAccessPolicies, p => p.NetworkAccessPolicyId == policyId);
			Assert.Contains("licence.test", Cache.NetworkAuthorizationKeys);
			Assert.Contains(Cache.PreAuthorizationHosts, h => h.Host == "auth.test" && h.Keyword == "keyword");
		}
	}
}
