/*
 * Static helpers whose values are computed on first use and cached in static fields: the installed
 * version read from the local machine registry, this assembly's folder, and a debug flag taken
 * from an environment variable. ClearCache resets the version and the debug flag so they are read
 * again, but the assembly path stays as first computed. GetProcessName maps a CallerProcess to the
 * process part of a log source.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using static System.Environment;

namespace CALTADEX.Service.Logger.Helpers
{
	internal class LoggerHelper
	{
		private static string _version = string.Empty;
		private static string _assemblyPath = string.Empty;
		private static bool? _isDebugMode = default;
		private static string _currentProcessName = Process.GetCurrentProcess().ProcessName;

		internal static string GetVersion()
		{
			try
			{
				// An empty value, or one containing Unknown or NotBound, counts as unresolved and
				// is read again on the next call, so a missing key means a registry lookup on
				// every call.
				if (string.IsNullOrEmpty(_version) || _version.Contains("Unknown") || _version.Contains("NotBound"))
				{

					// The 64-bit view is chosen on a 64-bit OS so a 32-bit process does not read
					// the redirected registry branch.
					RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

					using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
					using (var key = localKey.OpenSubKey(@"SOFTWARE\EvroRia"))
					{
						_version = key == null ? "Unknown/Unknown" : (string)key.GetValue("EvroRiaVersion", "");
					}
				}
			}
			catch (Exception)
			{
				_version = "Unknown/Unknown";
			}

			return _version;
		} 

		internal static string GetAssemblyPath()
		{
			if (string.IsNullOrEmpty(_assemblyPath))
			{
				try
				{
					var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
					// The CodeBase URI path is unescaped, cut to its folder, stripped of any
					// trailing backslash and lower-cased.
					_assemblyPath = Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path)).TrimEnd('\\').ToLower();
				}
				catch 
				{
					_assemblyPath = Path.Combine(@"c:\program files", "EvroRia");
				}
			}

			return _assemblyPath;
		}

		internal static bool CheckIsDebugMode()
		{
			if (_isDebugMode == null)
			{
				var environmentVariable = GetEnvironmentVariable(AppConstants.EvroRiaDebug);
				// Only a value that bool.TryParse reads as true, in any casing, turns debug mode
				// on; unset or unparsable values give false.
				_isDebugMode = !string.IsNullOrWhiteSpace(environmentVariable) && bool.TryParse(environmentVariable, out bool value) && value;
			}

			return _isDebugMode.GetValueOrDefault();
		}

		internal static void ClearCache()
		{
			_version = string.Empty;
			_isDebugMode = default;
		}

		internal static string GetProcessName(CallerProcess callerProcess)
		{
			switch (callerProcess)
			{
				case CallerProcess.Service:
					return AppConstants.DefaultLogSource;

				case CallerProcess.Tray:
					return AppConstants.TrayLogSource;

				case CallerProcess.Driver:
					return AppConstants.DriverLogSource;

				case CallerProcess.Remediator:
					return AppConstants.RemediatorSource;

				case CallerProcess.Default:
				default:
					// Default and any undefined value use the running process name, read once when
					// the type is first used.
					return _currentProcessName;
			}
		}
	}
}
