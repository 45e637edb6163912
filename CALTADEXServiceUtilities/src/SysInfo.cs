using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// Paths and facts of the computer the service runs on.
	/// </summary>
	public static partial class SysInfo
	{
		/// <summary>
		/// The directory the service's assemblies are in.
		/// </summary>
		public static string AssemblyPath => Path.GetDirectoryName(typeof(SysInfo).Assembly.Location);

		/// <summary>
		/// The processor architecture of the OS, as the update repository names it (x86, x64, arm64).
		/// </summary>
		public static string CPU => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

		public static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

		public static string WindowsPath
		{
			get
			{
				var path = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
				return string.IsNullOrEmpty(path) ? @"C:\Windows" : path;
			}
		}

		public static string SystemPath
		{
			get
			{
				var path = Environment.SystemDirectory;
				return string.IsNullOrEmpty(path) ? Path.Combine(WindowsPath, "System32") : path;
			}
		}
	}
}
