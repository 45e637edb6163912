using System;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Common
{
	public static partial class ServiceHelper
	{
		private const string ServiceName = "SolbeDor";
		private const string RemediatorServiceName = "EvroRiaRemediator";

		// service DACLs: locked leaves administrators no stop, pause or change; unlocked is the Windows default
		private const string LockedServiceSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCLCSWLOCRRC;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";
		private const string UnlockedServiceSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

		/// <summary>
		/// When the service finished its start.
		/// </summary>
		public static DateTime StartUpTime { get; set; }

		/// <summary>
		/// True when a maintenance mode of the type runs now for the computer, or, with a user named, for that user.
		/// </summary>
		public static bool IsInMaintenanceMode(MaintenanceModeType type, string username = null)
		{
			var now = DateTime.UtcNow;
			return (Cache.ComputerSettings?.MaintenanceModes ?? new System.Collections.Generic.List<Models.MaintenanceMode>()).Any(mm =>
				mm.Type == type && mm.StartDate < now && mm.EndDate > now &&
				(mm.Users.Count == 0 || (!string.IsNullOrEmpty(username) && mm.Users.Contains(username, StringComparer.OrdinalIgnoreCase))));
		}

		/// <summary>
		/// The state of a driver service as a ServiceControllerStatus number; -1 when it is not installed or can't be read.
		/// </summary>
		public static int GetDriverStatus(string driverName)
		{
			try
			{
				var driver = ServiceController.GetDevices().FirstOrDefault(d => d.ServiceName.Equals(driverName, StringComparison.OrdinalIgnoreCase));
				return driver == null ? -1 : (int)driver.Status;
			}
			catch (Exception ex)
			{
				Log.Warning($"Driver {driverName} status: {ex.Message}");
				return -1;
			}
		}

		/// <summary>
		/// Writes the registry hive short names (HKLM, HKCU) in full, as the registry paths the service compares.
		/// </summary>
		public static string FormatRegistryValueForComparison(string value)
		{
			value = Regex.Replace(value ?? string.Empty, @"^HKLM(?=\\|$)", "HKEY_LOCAL_MACHINE", RegexOptions.IgnoreCase);
			return Regex.Replace(value, @"^HKCU(?=\\|$)", "HKEY_CURRENT_USER", RegexOptions.IgnoreCase);
		}

		public static void StartStopRemediatorService(RemediatorAction action)
		{
			if (action == RemediatorAction.Start) StartService(RemediatorServiceName, 30 * 1000);
			else StopService(RemediatorServiceName, 30 * 1000);
		}

		/// <summary>
		/// Sets the service's DACL so that administrators can't stop or reconfigure it.
		/// </summary>
		public static void LockServicePermissions() => RunCommand($"sc.exe sdset {ServiceName} {LockedServiceSddl}");

		public static void FullUnlockServicePermissions() => RunCommand($"sc.exe sdset {ServiceName} {UnlockedServiceSddl}");
	}
}
