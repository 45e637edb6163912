using System;
using System.Diagnostics;
using System.IO;
using CALTADEX.Service.Logger;
using Microsoft.Win32;

namespace CALTADEX.Service.Utilities
{
	public static partial class SysInfo
	{
		public static OperatingSystem OS => Environment.OSVersion;

		public static string ProgramFilesPath => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

		/// <summary>
		/// The Windows directory in lower case, under which the old system recovery copies (repair) lie.
		/// </summary>
		public static string SystemRecoveryPath => WindowsPath.ToLower();

		/// <summary>
		/// The users' profile root in lower case (c:\users).
		/// </summary>
		public static string UsersPath => Path.Combine(Path.GetPathRoot(WindowsPath), "Users").ToLower();

		/// <summary>
		/// The global assembly cache of the .NET Framework 1-3.5 in lower case.
		/// </summary>
		public static string WindowsAssemblyPath => Path.Combine(WindowsPath, "assembly").ToLower();

		/// <summary>
		/// Whether User Account Control (EnableLUA) was on when the service started.
		/// </summary>
		public static bool LuaStateOnLoad { get; private set; }

		public static void SetLuaStateOnLoad(bool isEnabled)
		{
			LuaStateOnLoad = isEnabled;
		}

		/// <summary>
		/// The working set of the service process in MB.
		/// </summary>
		public static long GetMemoryUsage()
		{
			using (var process = Process.GetCurrentProcess())
				return process.WorkingSet64 / (1024 * 1024);
		}

		/// <summary>
		/// The .NET Framework 4 release number from the registry, or the runtime version when it can't be read.
		/// </summary>
		public static string DotNETFramework
		{
			get
			{
				try
				{
					var release = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
					if (release != null) return release.ToString();
				}
				catch (Exception ex)
				{
					Log.Warning(ex.Message);
				}
				return Environment.Version.ToString();
			}
		}

		/// <summary>
		/// True when Windows servicing or Windows Update waits for a restart.
		/// </summary>
		public static bool IsComputerRestartNeeded
		{
			get
			{
				try
				{
					using (var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
					using (var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
						return cbs != null || wu != null;
				}
				catch (Exception ex)
				{
					Log.Warning(ex.Message);
					return false;
				}
			}
		}
	}
}
