using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Management;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using Microsoft.Win32;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// What the configuration manager policies do on the computer: local accounts, commands (net, auditpol, cipher,
	/// manage-bde), the app block (Safer code identifier path rules) and the machine's location.
	/// </summary>
	public partial class ConfigMgrHelper
	{
		#region Commands

		public enum CommandSets
		{
			AuditCommands_Poll_All = DOSType.AuditPol_Get_All,
			AuditCommands_Set_Success = DOSType.AuditPol_Set_Success,
			AuditCommands_Set_Failure = DOSType.AuditPol_Set_Failure,
			AuditCommands_Set_All = DOSType.AuditPol_Set_All,
			AuditCommands_Set_None = DOSType.AuditPol_Set_None
		}

		public static class ExecutionType
		{
			public const int FREE_SPACE_CMD = (int)DOSType.Cipher_FreeSpace;
		}

		// program and arguments of each DOSType; {0} is the first argument given
		private static readonly Dictionary<DOSType, string[]> DOSCommands = new Dictionary<DOSType, string[]>
		{
			{ DOSType.USER_GroupMembership_Audit, new[] { "auditpol.exe", "/get /subcategory:\"{0}\"" } },
			{ DOSType.USER_GroupMembership_Audit_Update, new[] { "auditpol.exe", "/set /subcategory:\"{0}\" /success:enable /failure:enable" } },
			{ DOSType.NetAccounts_Get, new[] { "net.exe", "accounts" } },
			{ DOSType.NetAccounts_MinPwLen, new[] { "net.exe", "accounts /minpwlen:{0}" } },
			{ DOSType.NetAccounts_MaxPwAge, new[] { "net.exe", "accounts /maxpwage:{0}" } },
			{ DOSType.AuditPol_Get_All, new[] { "auditpol.exe", "/get /category:* /r" } },
			{ DOSType.AuditPol_Set_Success, new[] { "auditpol.exe", "/set /subcategory:\"{0}\" /success:enable /failure:disable" } },
			{ DOSType.AuditPol_Set_Failure, new[] { "auditpol.exe", "/set /subcategory:\"{0}\" /success:disable /failure:enable" } },
			{ DOSType.AuditPol_Set_All, new[] { "auditpol.exe", "/set /subcategory:\"{0}\" /success:enable /failure:enable" } },
			{ DOSType.AuditPol_Set_None, new[] { "auditpol.exe", "/set /subcategory:\"{0}\" /success:disable /failure:disable" } },
			{ DOSType.Cipher_FreeSpace, new[] { "cmd.exe", "/c start cipher /w:{0}" } },
			{ DOSType.ManageBde_Status, new[] { "manage-bde.exe", "-status {0}" } },
			{ DOSType.SecEdit_Export, new[] { "secedit.exe", "/export /cfg \"{0}\" /areas SECURITYPOLICY" } },
			{ DOSType.SecEdit_Configure, new[] { "secedit.exe", "/configure /db \"{0}\" /cfg \"{1}\" /areas SECURITYPOLICY" } }
		};

		/// <summary>
		/// Runs the command of a DOSType with the arguments and gives its output; true when it ran and exited with 0.
		/// </summary>
		public static bool ExecuteDOSCommand(int commandType, List<string> args, out string output, out string error)
		{
			output = string.Empty;
			error = string.Empty;
			try
			{
				if (!DOSCommands.TryGetValue((DOSType)commandType, out var command))
				{
					error = "Unknown command " + commandType;
					return false;
				}

				var info = new ProcessStartInfo(command[0], string.Format(command[1], (args ?? new List<string>()).Cast<object>().DefaultIfEmpty(string.Empty).ToArray()))
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true
				};
				using (var process = Process.Start(info))
				{
					var stdErr = process.StandardError.ReadToEndAsync();
					output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					error = stdErr.Result;
					return process.ExitCode == 0;
				}
			}
			catch (Exception ex)
			{
				error = ex.Message;
				Log.Warning($"Command {commandType} failed: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// The text after the pattern on the first line that holds it; empty when no line does.
		/// </summary>
		public static string GetValueFromLine(string text, string pattern, bool trim)
		{
			var line = (text ?? string.Empty).Split('\n').FirstOrDefault(l => l.Contains(pattern));
			if (line == null) return string.Empty;

			var value = line.Substring(line.IndexOf(pattern, StringComparison.Ordinal) + pattern.Length).TrimEnd('\r');
			return trim ? value.Trim() : value;
		}

		#endregion

		#region Local accounts

		/// <summary>
		/// The name of the built-in local account: "Guest" (RID 501), else the administrator (RID 500); empty when not found.
		/// </summary>
		public static string GetBuiltInAccountName(string account)
		{
			var rid = string.Equals(account, "Guest", StringComparison.OrdinalIgnoreCase) ? "-501" : "-500";
			return OnLocalAccounts(context =>
			{
				using (var searcher = new PrincipalSearcher(new UserPrincipal(context)))
					return searcher.FindAll().FirstOrDefault(p => p.Sid.Value.EndsWith(rid))?.SamAccountName ?? string.Empty;
			}, string.Empty);
		}

		public static bool UserIsEnabled(string userName)
		{
			return OnLocalAccounts(context => UserPrincipal.FindByIdentity(context, userName)?.Enabled == true, false);
		}

		/// <summary>
		/// Enables or disables a local account: 1 done, 2 refused by the password policy, 0 failed.
		/// </summary>
		public static int UpdateUserAccount(string userName, bool enable)
		{
			return OnLocalAccounts(context =>
			{
				var user = UserPrincipal.FindByIdentity(context, userName);
				if (user == null) return 0;
				try
				{
					user.Enabled = enable;
					user.Save();
					return 1;
				}
				catch (PasswordException ex)
				{
					Log.Warning($"Account {userName} not changed: {ex.Message}");
					return 2;
				}
			}, 0);
		}

		/// <summary>
		/// Renames a local account (the WinNT object under the account); false when not found or not renamed.
		/// </summary>
		public static bool RenameUserAccount(string userName, string newName)
		{
			return OnLocalAccounts(context =>
			{
				var user = UserPrincipal.FindByIdentity(context, userName);
				if (user == null) return false;
				((DirectoryEntry)user.GetUnderlyingObject()).Rename(newName);
				return true;
			}, false);
		}

		public static bool PassMatch(string userName, string password)
		{
			return OnLocalAccounts(context => context.ValidateCredentials(userName, password), false);
		}

		public static bool PassChange(string userName, string password)
		{
			return OnLocalAccounts(context =>
			{
				var user = UserPrincipal.FindByIdentity(context, userName);
				if (user == null) return false;
				user.SetPassword(password);
				user.Save();
				return true;
			}, false);
		}

		public static bool CheckUserInGroup(string userName, string groupName)
		{
			var sid = SIDHelper.GetSidFromUsername(userName);
			if (string.IsNullOrEmpty(sid)) return false;

			return OnLocalAccounts(context =>
			{
				var group = GroupPrincipal.FindByIdentity(context, groupName);
				return group != null && group.GetMembers(true).Any(m => m.Sid?.Value == sid);
			}, false);
		}

		private static T OnLocalAccounts<T>(Func<PrincipalContext, T> work, T failed)
		{
			try
			{
				using (var context = new PrincipalContext(ContextType.Machine))
					return work(context);
			}
			catch (Exception ex)
			{
				Log.Warning($"Local accounts: {ex.Message}");
				return failed;
			}
		}

		/// <summary>
		/// The users (DOMAIN\name) with a desktop (explorer.exe) running.
		/// </summary>
		public static List<string> ListActiveUsers()
		{
			var users = new List<string>();
			try
			{
				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE Name = 'explorer.exe'"))
				{
					foreach (ManagementObject process in searcher.Get())
					{
						var owner = new object[2];
						if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
							users.Add(owner[1] + "\\" + owner[0]);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warning($"No active users: {ex.Message}");
			}
			return users.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}

		#endregion

		#region App block

		private const string SaferKey = @"SOFTWARE\Policies\Microsoft\Windows\Safer\CodeIdentifiers";
		private const string SaferDisallowedPaths = SaferKey + @"\0\Paths\";
		private const int SaferUnrestricted = 0x40000;

		/// <summary>
		/// Turns the Safer path rules on: unrestricted by default, enforced (TransparentEnabled); with skipAdministrators
		/// the rules leave local administrators alone (PolicyScope 1).
		/// </summary>
		public static void SetAppIBlockCodeIdentifiersKeyValues(bool skipAdministrators = false)
		{
			try
			{
				using (var key = OpenMachine().CreateSubKey(SaferKey))
				{
					key.SetValue("DefaultLevel", SaferUnrestricted, RegistryValueKind.DWord);
					key.SetValue("TransparentEnabled", 1, RegistryValueKind.DWord);
					key.SetValue("PolicyScope", skipAdministrators ? 1 : 0, RegistryValueKind.DWord);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		public static bool IsAppBlockKeyValueSet()
		{
			return SaferValue("DefaultLevel") == SaferUnrestricted;
		}

		public static bool IsAppBlockForSaferFlagsSet()
		{
			return SaferValue("TransparentEnabled") == 1;
		}

		/// <summary>
		/// True when the disallowed path rule {guid} stands.
		/// </summary>
		public static bool AppIsBlocked(string ruleGuid)
		{
			try
			{
				using (var key = OpenMachine().OpenSubKey(SaferDisallowedPaths + ruleGuid))
					return key != null;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return false;
			}
		}

		/// <summary>
		/// Sets the disallowed path rule {guid}; forUser with a SID sets it in that user's policies only.
		/// </summary>
		public static bool AddToAppBlock(string ruleGuid, bool forUser = false, string sid = null)
		{
			try
			{
				var root = forUser && !string.IsNullOrEmpty(sid) ? RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).CreateSubKey(sid) : OpenMachine();
				using (var key = root.CreateSubKey(SaferDisallowedPaths + ruleGuid))
				{
					key.SetValue("SaferFlags", 0, RegistryValueKind.DWord);
					key.SetValue("LastModified", DateTime.UtcNow.ToFileTimeUtc(), RegistryValueKind.QWord);
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return false;
			}
		}

		/// <summary>
		/// Removes the disallowed path rule {guid}; fromUsers also from every loaded user's policies.
		/// </summary>
		public static bool RemoveFromBlockAppExclusions(string ruleGuid, bool fromUsers = false)
		{
			try
			{
				OpenMachine().DeleteSubKeyTree(SaferDisallowedPaths + ruleGuid, false);
				if (fromUsers)
				{
					var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
					foreach (var sid in users.GetSubKeyNames())
						users.OpenSubKey(sid, true)?.DeleteSubKeyTree(SaferDisallowedPaths + ruleGuid, false);
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return false;
			}
		}

		private static RegistryKey OpenMachine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

		private static int SaferValue(string name)
		{
			try
			{
				using (var key = OpenMachine().OpenSubKey(SaferKey))
					return Convert.ToInt32(key?.GetValue(name) ?? -1);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return -1;
			}
		}

		#endregion

		/// <summary>
		/// The computer's country in the form geoType names (CommonEnums.CountryEnum.GeoType: 4 ISO2, 5 ISO3).
		/// </summary>
		public static string GetMachineCurrentLocation(int geoType)
		{
			var region = RegionInfo.CurrentRegion;
			return geoType == 5 ? region.ThreeLetterISORegionName : region.TwoLetterISORegionName;
		}
	}
}
