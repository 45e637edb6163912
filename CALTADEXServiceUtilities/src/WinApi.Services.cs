using System.Diagnostics;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
	public static partial class WinApi
	{
		/// <summary>
		/// Stops and deletes a Windows service (sc.exe); true when sc deleted it.
		/// </summary>
		public static bool Uninstall(string serviceName)
		{
			RunServiceControl("stop \"" + serviceName + "\"");
			return RunServiceControl("delete \"" + serviceName + "\"");
		}

		/// <summary>
		/// Runs sc.exe with the arguments; true when it exited with 0.
		/// </summary>
		public static bool RunServiceControl(string arguments)
		{
			try
			{
				using (var process = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, CreateNoWindow = true }))
				{
					process.WaitForExit();
					return process.ExitCode == 0;
				}
			}
			catch (System.Exception ex)
			{
				Log.Warning($"sc {arguments} failed: {ex.Message}");
				return false;
			}
		}
	}
}
