using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using GalteRo;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The rules the service's decisions rest on: ops policy conditions, maintenance modes and the server key.
	/// </summary>
	public class ServiceRulesTests
	{
		private static OpsPolicyCondition Condition(OpsConditionType type, int op, string value) =>
			new OpsPolicyCondition { OpsConditionId = (int)type, OpsOperatorId = op, Value = value };

		[Fact]
		public void OpsConditionsCompareTheItemPropertyTheirIdNames()
		{
			var item = new OpsItem { FullPath = @"c:\tools\a.exe", ActionType = (int)ActionType.Execute, FileSize = 50 };
			var wildcardPath = Condition(OpsConditionType.FullPath, 1, @"c:\tools\*.exe");
			var execute = Condition(OpsConditionType.ActionType, 1, ActionType.Execute.Id.ToString());
			var bigFile = Condition(OpsConditionType.FileSize, 10, "100");

			Assert.True(ConditionBuilder.ProcessCondition(OpsConditionMatch.All, item, new List<OpsPolicyCondition> { wildcardPath, execute }));
			Assert.False(ConditionBuilder.ProcessCondition(OpsConditionMatch.All, item, new List<OpsPolicyCondition> { wildcardPath, bigFile }));
			Assert.True(ConditionBuilder.ProcessCondition(OpsConditionMatch.Any, item, new List<OpsPolicyCondition> { bigFile, execute }));
			Assert.True(ConditionBuilder.ProcessCondition(OpsConditionMatch.Any, item, new List<OpsPolicyCondition> { Condition(OpsConditionType.Message, 7, "x"), execute }));

			// an exclusion's operator, given under its other name, is the comparison the condition makes
			var exclusion = new OpsPolicyCondition { OpsConditionId = (int)OpsConditionType.FullPath, OpsConditionOperator = new OpsPolicyExclusion().OpsConditionOperator, Value = @"C:\TOOLS\A.EXE" };
			Assert.True(ConditionBuilder.ProcessCondition(OpsConditionMatch.Any, item, new List<OpsPolicyCondition> { exclusion }));
		}

		[Fact]
		public void MaintenanceModeAppliesToItsUsersOnlyWhileItRuns()
		{
			var saved = Cache.ComputerSettings;
			try
			{
				Cache.ComputerSettings = new ComputerSetting
				{
					MaintenanceModes = new List<MaintenanceMode>
					{
						new MaintenanceMode { Type = MaintenanceModeType.Learning, StartDate = DateTime.UtcNow.AddHours(-1), EndDate = DateTime.UtcNow.AddHours(1), Users = new List<string> { @"DOM\alice" } },
						new MaintenanceMode { Type = MaintenanceModeType.Lockdown, StartDate = DateTime.UtcNow.AddHours(-2), EndDate = DateTime.UtcNow.AddHours(-1) }
					}
				};

				Assert.True(ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.Learning, @"dom\ALICE"));
				Assert.False(ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.Learning, @"DOM\bob"));
				Assert.False(ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.Learning));
				Assert.False(ServiceHelper.IsInMaintenanceMode(MaintenanceModeType.Lockdown));
			}
			finally
			{
				Cache.ComputerSettings = saved;
			}
		}

		[Fact]
		public void ServerKeyKeptAtRegistrationValidatesResponsesAfterARestart()
		{
			const string key = "registration-key";
			const string body = "{\"PolicyVersion\":3}";
			string signature;
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
				signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(body)));

			try
			{
				Assert.True(WebResponseValidator.SavePrivateKey(key));
				WebResponseValidator.PrivateKey = null;
				WebResponseValidator.LoadPrivateKey();

				Assert.True(WebResponseValidator.GetIsWebResponseValid(body, signature));
				Assert.False(WebResponseValidator.GetIsWebResponseValid(body + " ", signature));
			}
			finally
			{
				WebResponseValidator.PrivateKey = null;
				using (var evroRia = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", true))
					evroRia?.DeleteValue("PrivateKey", false);
			}
		}
	}
}
