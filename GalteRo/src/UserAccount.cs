/*
 * The service's account checks and the token of the user signed in to a terminal session, which
 * OnSessionCreate uses to start the tray in that session.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GalteRo
{
	public static class UserAccount
	{
		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

		public static bool IsRunningAsSystem()
		{
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
				return identity.IsSystem;
		}

		/// <summary>The primary token of the session's user; throws when nobody is signed in to it.</summary>
		public static SafeFileHandle GetUserToken(int sessionId)
		{
			if (!WTSQueryUserToken(sessionId, out IntPtr token))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			return new SafeFileHandle(token, true);
		}
	}
}
