using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Windows service control and the list of the product's files.
	/// </summary>
	public static partial class ServiceHelper
	{
		private static readonly string _assemblyPath = Path.GetDirectoryName(typeof(ServiceHelper).Assembly.Location);

		private static List<EvroRiaFile> _evroRiaFiles;

		/// <summary>
		/// The product's files in the service directory, kept by the service update. The same objects are returned on every call.
		/// </summary>
		public static IEnumerable<EvroRiaFile> EvroRiaFiles
		{
			get
			{
				return _evroRiaFiles ??= new List<EvroRiaFile>
				{
					new EvroRiaFile(_assemblyPath, "SolbeDor.exe"),
					new EvroRiaFile(_assemblyPath, "CALTADEX.Service.Common.dll"),
					new EvroRiaFile(_assemblyPath, "CALTADEX.Service.Logger.dll"),
					new EvroRiaFile(_assemblyPath, "CALTADEX.Service.Utilities.dll"),
					new EvroRiaFile(_assemblyPath, "CALTADEX.Service.ConfigurationManager.dll"),
					new EvroRiaFile(_assemblyPath, "evroriatray.exe"),
					new EvroRiaFile(_assemblyPath, "evroriaconsent.exe"),
					new EvroRiaFile(_assemblyPath, "healthservice.exe"),
					new EvroRiaFile(_assemblyPath, "evroriaremediator.exe", isRemediator: true)
				};
			}
		}

		public static bool DoesServiceExist(string serviceName)
		{
			try
			{
				return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return false;
			}
		}

		public static bool StartService(string serviceName, int timeoutMilliseconds)
		{
			try
			{
				using (var service = new ServiceController(serviceName))
				{
					if (service.Status != ServiceControllerStatus.Running)
					{
						service.Start();
						service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMilliseconds));
					}
					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Exception($"Could not start service {serviceName}", ex);
				return false;
			}
		}

		public static bool StopService(string serviceName, int timeoutMilliseconds)
		{
			try
			{
				using (var service = new ServiceController(serviceName))
				{
					if (service.Status != ServiceControllerStatus.Stopped)
					{
						service.Stop();
						service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutMilliseconds));
					}
					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Exception($"Could not stop service {serviceName}", ex);
				return false;
			}
		}

		/// <summary>
		/// Stops the service, then starts it; each step may take up to the timeout.
		/// </summary>
		public static bool RestartService(string serviceName, int timeoutMilliseconds)
		{
			return StopService(serviceName, timeoutMilliseconds) && StartService(serviceName, timeoutMilliseconds);
		}

		/// <summary>
		/// Runs a command line through the command interpreter and waits up to a minute for it.
		/// </summary>
		public static bool RunCommand(string command)
		{
			try
			{
				var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c " + command)
				{
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using (var process = Process.Start(startInfo))
				{
					if (!process.WaitForExit(60 * 1000))
					{
						Log.Error("Command timed out: " + command);
						return false;
					}
					return process.ExitCode == 0;
				}
			}
			catch (Exception ex)
			{
				Log.Exception($"Command failed: {command}", ex);
				return false;
			}
		}

		/// <summary>
		/// Removes an old service that the service named replaces: stops and deletes it, then deletes its directory.
		/// </summary>
		public static void RemoveDeprecatedHealthService(string deprecatedServiceName, string deprecatedFileDir, string serviceName)
		{
			try
			{
				if (DoesServiceExist(deprecatedServiceName))
				{
					StopService(deprecatedServiceName, 30 * 1000);
					RunCommand(Path.Combine(Environment.SystemDirectory, "sc.exe") + " delete " + deprecatedServiceName);
					Log.Info($"Removed service {deprecatedServiceName}, replaced by {serviceName}");
				}

				if (Directory.Exists(deprecatedFileDir))
					Directory.Delete(deprecatedFileDir, true);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// The account name (DOMAIN\user) of a SID, or the SID itself when it can't be translated.
		/// </summary>
		public static string GetUsernameFromSID(SecurityIdentifier sid)
		{
			if (sid == null) return string.Empty;

			try
			{
				return sid.Translate(typeof(NTAccount)).Value;
			}
			catch (Exception)
			{
				return sid.Value;
			}
		}
	}
}
