/*
 * Watches the terminal sessions and raises onSessionCreate for each active user session it has not
 * seen active before; the first scan after Start reports the sessions already signed in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
	public class TerminalSessionWatcher
	{
		public event Action<int> onSessionCreate;

		private HashSet<int> _activeSessions = new HashSet<int>();
		private Thread _thread;

		public void Start()
		{
			if (_thread != null)
				return;
			_thread = new Thread(Watch) { IsBackground = true, Name = "TerminalSessionWatcher" };
			_thread.Start();
		}

		private void Watch()
		{
			try
			{
				while (Cache.IsRunning)
				{
					HashSet<int> sessions = GetActiveSessions();
					foreach (int sessionId in sessions)
					{
						if (!_activeSessions.Contains(sessionId))
							onSessionCreate?.Invoke(sessionId);
					}
					_activeSessions = sessions;
					Thread.Sleep(5000);
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			_thread = null;
		}

		private static HashSet<int> GetActiveSessions()
		{
			var sessions = new HashSet<int>();
			WinApi.WTSEnumerateSessions(WinApi.WTS_CURRENT_SERVER_HANDLE, 0, 1, out IntPtr pSessions, out int count);
			int size = Marshal.SizeOf(typeof(WinApi.WTS_SESSION_INFO));
			for (int i = 0; i < count; i++)
			{
				WinApi.WTS_SESSION_INFO session = Marshal.PtrToStructure<WinApi.WTS_SESSION_INFO>(pSessions + i * size);
				if (session.SessionID != 0 && session.State == WinApi.WTS_CONNECTSTATE_CLASS.WTSActive)
					sessions.Add(session.SessionID);
			}
			if (pSessions != IntPtr.Zero)
				WTSFreeMemory(pSessions);
			return sessions;
		}

		[DllImport("wtsapi32.dll")]
		private static extern void WTSFreeMemory(IntPtr pMemory);
	}
}
