/*
 * Holds the settings the logger reads: server connection values, the level threshold, the
 * duplicate-suppression window, the log folder and a debug flag. Log.Configure swaps in an
 * instance, and Log.LogInternal reads LogLevel, IsDebugMode and CacheInMinutes on every call.
 */
using System;
using System.Diagnostics;
using System.IO;
using CALTADEX.Service.Logger.Helpers;

namespace CALTADEX.Service.Logger.Models
{
	public class Configuration : IEquatable<Configuration>
	{
		internal ConsoleColor DefaultForegroundColor { get; } = Console.ForegroundColor;

		internal string Version => LoggerHelper.GetVersion();

		public string TargetUrl { get; internal set; } = string.Empty;
		public string ApiUrl { get; internal set; } = string.Empty;
		public string ComputerId { get; internal set; } = string.Empty;
		public string ComputerAuthKey { get; internal set; } = string.Empty;
		
		/// <summary>
		/// Log drops any message whose level compares greater than this value.
		/// </summary>
		public LogLevel LogLevel { get; set; } = LogLevel.Info;
		/// <summary>
		/// Log empties its duplicate list once this many minutes have passed since the last clear,
		/// so with 10 a repeated key is written once per ten-minute window.
		/// </summary>
		public int CacheInMinutes { get; set; } = 10;
		public string LogsDirectoryPath { get; set; } = Path.Combine(LoggerHelper.GetAssemblyPath(), AppConstants.LogFileFolderName);
		/// <summary>
		/// When true, Log writes every message and skips the duplicate check.
		/// </summary>
		public bool IsDebugMode  { get; set; } = LoggerHelper.CheckIsDebugMode();

		internal string CurrentProcessName { get; private set; } = Process.GetCurrentProcess().ProcessName;

		internal Configuration() { }

		public Configuration(string targetUrl, string apiUrl, string computerId, string computerAuthKey, string currentProcessName = null)
		{
			TargetUrl = targetUrl;
			ApiUrl = apiUrl;
			ComputerId = computerId;
			ComputerAuthKey = computerAuthKey;
			// A null or blank name falls back to the running process name.
			CurrentProcessName = string.IsNullOrWhiteSpace(currentProcessName) ? Process.GetCurrentProcess().ProcessName : currentProcessName;
		}

		public Configuration(string targetUrl, string apiUrl, string computerId, string computerAuthKey, CallerProcess callerProcess)
		{
			TargetUrl = targetUrl;
			ApiUrl = apiUrl;
			ComputerId = computerId;
			ComputerAuthKey = computerAuthKey;
			CurrentProcessName = LoggerHelper.GetProcessName(callerProcess);
		}

		/// <summary>
		/// IsDebugMode and CurrentProcessName are not compared.
		/// </summary>
		public bool Equals(Configuration other)
		{
			if (other == null)  return false;

			return string.Equals(TargetUrl, other.TargetUrl) &&
				string.Equals(ApiUrl, other.ApiUrl) &&
				string.Equals(ComputerId, other.ComputerId) &&
				string.Equals(ComputerAuthKey, other.ComputerAuthKey) &&
				LogLevel.GetHashCode() == other.LogLevel.GetHashCode() &&
				CacheInMinutes.GetHashCode() == other.CacheInMinutes.GetHashCode() &&
				string.Equals(LogsDirectoryPath, other.LogsDirectoryPath);
		}
	}
}
