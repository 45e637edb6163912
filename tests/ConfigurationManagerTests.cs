using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Logger.Models;
using Microsoft.Win32;
using Xunit;
using Configuration = CALTADEX.Service.Logger.Models.Configuration;

namespace Security.Tests
{
	[Collection("ConfigurationManager")]
	public class ConfigurationManagerTests
	{
		private const string StatusKey = @"SOFTWARE\EvroRia\ConfigurationManager";

		// the logger's default folder is the lower-cased assembly folder, a second bin/debug under MONO_IOMAP
		public ConfigurationManagerTests() =>
			Log.Configure(new Configuration("http://127.0.0.1:1", "api", "cid", "key") { LogsDirectoryPath = Path.Combine(Path.GetTempPath(), "cmtest" + Guid.NewGuid().ToString("N")), IsDebugMode = false });

		private static RegistryKey Machine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

		private static TWPolicy RegistryPolicy(string keyPath, int configurationId)
		{
			using (var status = Machine.CreateSubKey(StatusKey))
				status.DeleteValue($"Policy{configurationId}_Status", false);

			return new TWPolicy
			{
				TWPolicyID = 7, TWConfigurationID = configurationId, TWConfigurationTypeID = 1, State = 1, Status = 1,
				PolicyName = "Test registry " + keyPath,
				RegistryValues =
				{
					new RegistryValue { HiveName = "HKEY_LOCAL_MACHINE", KeyPath = keyPath, ValueName = "Level", ValueType = "REG_SZ", ValueData = "2", DefaultData = "0" },
					new RegistryValue { HiveName = "HKEY_LOCAL_MACHINE", KeyPath = keyPath, ValueName = "Banner", ValueType = "REG_SZ", ValueData = "hello", DefaultData = "" }
				}
			};
		}

		private static object Value(string keyPath, string name)
		{
			using (var key = Machine.OpenSubKey(keyPath))
				return key?.GetValue(name);
		}

		[Fact]
		public void RegistryPolicyIsAppliedMonitoredAndReleased()
		{
			var keyPath = @"SOFTWARE\SecurityTests\cm" + Guid.NewGuid().ToString("N");
			var policy = RegistryPolicy(keyPath, 9001);
			try
			{
				Assert.True(TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy }));
				Assert.Equal("2", Value(keyPath, "Level"));
				Assert.Equal("hello", Value(keyPath, "Banner"));
				Assert.Equal("2", Value(StatusKey, "Policy9001_Status"));

				using (var key = Machine.OpenSubKey(keyPath, true))
					key.SetValue("Banner", "changed");
				Assert.True(TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy }));
				Assert.Equal("hello", Value(keyPath, "Banner"));
				Assert.Contains(Cache.ActionQueue.ToArray(), a => a.policyName == policy.PolicyName && a.fullpath.Contains("Old Value:changed New Value:hello"));

				policy.State = -1;
				Assert.True(TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy }));
				Assert.Equal("0", Value(keyPath, "Level"));
				Assert.Null(Value(keyPath, "Banner"));
				Assert.Equal("4", Value(StatusKey, "Policy9001_Status"));
			}
			finally
			{
				Machine.DeleteSubKeyTree(keyPath, false);
			}
		}

		[Fact]
		public void RenameLocalAdminPolicyIsTakenUpButFindsNoAccountHere()
		{
			using (var status = Machine.CreateSubKey(StatusKey))
				status.DeleteValue("Policy1_Status", false);
			var policy = new TWPolicy { TWPolicyID = 8, TWConfigurationID = 1, TWConfigurationTypeID = 2, State = 1, PolicyName = "Test rename admin", Attributes = { RLAAAdminName = "site-admin", RLAAEanbleAdminAcct = true } };

			Assert.True(TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy }));
			// Mono has no System.DirectoryServices.AccountManagement: looking up the administrator throws into the policy's catch, so
			// nothing is renamed and the status stays 1 (applying), not 2 (validated)
			Assert.Equal("1", Value(StatusKey, "Policy1_Status"));
		}

		[Fact]
		public void SmartScreenPolicyWritesTheApprovalOfItsAttribute()
		{
			var keyPath = @"SOFTWARE\SecurityTests\ss" + Guid.NewGuid().ToString("N");
			using (var status = Machine.CreateSubKey(StatusKey))
				status.DeleteValue("Policy17_Status", false);
			var policy = new TWPolicy
			{
				TWPolicyID = 9, TWConfigurationID = 17, TWConfigurationTypeID = 2, State = 1, PolicyName = "Test SmartScreen",
				Attributes = { ESSRequireAdminApproval = "require administrator approval" },
				RegistryValues =
				{
					new RegistryValue { HiveName = "HKEY_LOCAL_MACHINE", KeyPath = keyPath, ValueName = "EnableSmartScreen", ValueType = "REG_DWORD", ValueData = "1", DefaultData = "" },
					new RegistryValue { HiveName = "HKEY_LOCAL_MACHINE", KeyPath = keyPath, ValueName = "SmartScreenEnabled", ValueType = "REG_SZ", ValueData = "Prompt", DefaultData = "" }
				}
			};
			try
			{
				Assert.True(TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy }));
				Assert.Equal("RequireAdmin", Value(keyPath, "SmartScreenEnabled"));
			}
			finally
			{
				Machine.DeleteSubKeyTree(keyPath, false);
			}
		}

		[Fact]
		public void FreeSpaceWipeRunsWhenItNeverRanAndNotBeforeItIsDue()
		{
			using (var key = Machine.CreateSubKey("Remove/This/Path"))
				key.DeleteValue("SFSD", false);
			using (var status = Machine.CreateSubKey(StatusKey))
				status.DeleteValue("Policy29_Status", false);
			var policy = new TWPolicy { TWPolicyID = 9, TWConfigurationID = 29, TWConfigurationTypeID = 2, State = 1, PolicyName = "Test free space wipe", Attributes = { SFSDFrequency = 1, SFSDTimeToRun = DateTime.UtcNow.AddDays(-1) } };

			// with no run recorded the wipe is started; it fails here (no cmd.exe), so no run time is stored and the status stays at 1
			TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy });
			Assert.Null(Value("Remove/This/Path", "SFSD"));
			Assert.Equal("1", Value(StatusKey, "Policy29_Status"));

			// a run recorded within the day passes the check without starting the wipe
			using (var key = Machine.CreateSubKey("Remove/This/Path"))
				key.SetValue("SFSD", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss,fff", System.Globalization.CultureInfo.InvariantCulture));
			Assert.True(TLConfigurationManager.ProcessConfiguationManagerPolicies(new List<TWPolicy> { policy }));
			Assert.Equal("2", Value(StatusKey, "Policy29_Status"));
		}

		[Fact]
		public void ActionCommandIsRecordedAsAConfigurationAction()
		{
			var start = DateTime.UtcNow.AddSeconds(-1);
			Assert.True(TLConfigurationManager.ProcessConfigurationManagerActionCommands(1));
			Assert.Contains(Cache.ActionQueue.ToArray(), a => a.actionType == ActionType.Configuration.Value && a.datetime >= start && a.logAction);
		}
	}
}
