using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
	public partial class ConfigMgrHelper
	{
		private const int WTSUserName = 5;
		private const int WTSDomainName = 7;

		[DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

		[DllImport("wtsapi32.dll")]
		private static extern void WTSFreeMemory(IntPtr memory);

		/// <summary>
		/// The user of a terminal session (DOMAIN\user with includeDomain); empty when it can't be read.
		/// </summary>
		public static string GetUsernameBySessionId(int sessionId, bool includeDomain)
		{
			try
			{
				var user = QuerySession(sessionId, WTSUserName);
				return includeDomain ? QuerySession(sessionId, WTSDomainName) + "\\" + user : user;
			}
			catch (Exception ex)
			{
				Log.Warning($"No user for session {sessionId}: {ex.Message}");
				return string.Empty;
			}
		}

		private static string QuerySession(int sessionId, int infoClass)
		{
			if (!WTSQuerySessionInformation(WinApi.WTS_CURRENT_SERVER_HANDLE, sessionId, infoClass, out var buffer, out _)) return string.Empty;
			try
			{
				return Marshal.PtrToStringUni(buffer);
			}
			finally
			{
				WTSFreeMemory(buffer);
			}
		}

		/// <summary>
		/// Removes from the local Administrators group the users whose configuration exception has run out.
		/// </summary>
		public static void RemoveUserFromsAdministratorsGroup()
		{
			var expired = Cache.Configurations.Where(c => !string.IsNullOrEmpty(c.Username) && c.EndDate < DateTime.UtcNow).Select(c => c.Username).ToList();
			if (expired.Count == 0) return;

			OnLocalAccounts(context =>
			{
				using (var group = GroupPrincipal.FindByIdentity(context, "Administrators"))
				{
					if (group == null) return false;
					foreach (var member in group.Members.Where(m => expired.Contains(m.SamAccountName, StringComparer.OrdinalIgnoreCase)).ToList())
					{
						group.Members.Remove(member);
						Log.Info($"Removed {member.SamAccountName} from the Administrators group");
					}
					group.Save();
					return true;
				}
			}, false);
		}
	}
}
