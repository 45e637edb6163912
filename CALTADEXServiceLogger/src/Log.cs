using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using CALTADEX.Service.Logger.Cleanup;
using CALTADEX.Service.Logger.Helpers;

namespace CALTADEX.Service.Logger
{
	public class Log
	{
		#region props
		private static LoggerInternal _internalLogger;

		public static DateTime LastLogReported { get; internal set; } = DateTime.UtcNow.AddDays(-1);
		public static DateTime LastErrorReported { get; internal set; } = DateTime.UtcNow.AddDays(-1);
		public static Models.Configuration Configuration { get; internal set; }

		private static DateTime _lastClearedError = DateTime.UtcNow;
		private readonly static ConcurrentStack<string> _loggedErrors = new ConcurrentStack<string>();
		#endregion

		#region constructor
		static Log()
		{
			Configuration = new Models.Configuration();
			_internalLogger = new LoggerInternal(Configuration);
		}
		#endregion

		#region public methods
		public static void Configure(Models.Configuration configuration)
		{
			Configuration = configuration;
			if (_internalLogger == null) _internalLogger = new LoggerInternal(configuration);
			else
			{
				LoggerHelper.ClearCache();
				_internalLogger.Configure(configuration);
			}
		}

		public static void Warning(string message, bool saveSTForNonException = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), LogLevel.Warning, caching: true, saveSTForNonException: saveSTForNonException);

		public static void Info(string message, bool saveSTForNonException = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), LogLevel.Info, caching: true, saveSTForNonException: saveSTForNonException);

		public static void Error(string message, bool saveSTForNonException = false, CallerProcess process = CallerProcess.Default, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath, process), LogLevel.Error, caching: true, saveSTForNonException: saveSTForNonException);

		public static void Error(string message, CallerProcess subProcess, string functionLocationOverride, int lineNoOverride, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(functionLocationOverride, lineNoOverride, filePath, subProcess), LogLevel.Error);

		public static void Exception(Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(ex.Message, GetSource(memberName, lineNumber, filePath), LogLevel.Error, ex.StackTrace);

		/// <summary>
		/// Send an error to the service API and write it to the log file
		/// </summary>
		/// <param name="message">The error message.</param>
		/// <param name="ex">The exception.</param>
		/// <param name="memberName">Name of the member.</param>
		/// <param name="lineNumber">The line number.</param>
		/// <param name="filePath">The file path.</param>
		public static void Exception(string message, Exception ex, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), LogLevel.Error, ex.StackTrace);

		/// <summary>
		/// Send a warning to the service API and write it to the log file without caching
		/// </summary>
		/// <param name="message">The warning message.</param>
		/// <param name="saveSTForNonException">if set to <c>true</c> the current stack trace is saved.</param>
		/// <param name="memberName">Name of the member.</param>
		/// <param name="lineNumber">The line number.</param>
		/// <param name="filePath">The file path.</param>
		public static void WarningNoCache(string message, bool saveSTForNonException = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), LogLevel.Warning, caching: false, saveSTForNonException: saveSTForNonException);

		public static void InfoNoCache(string message, bool saveSTForNonException = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), LogLevel.Info, caching: false, saveSTForNonException: saveSTForNonException);

		public static void ErrorNoCache(string message, bool saveSTForNonException = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), LogLevel.Error, caching: false, saveSTForNonException: saveSTForNonException);

		/// <summary>
		/// Send a message to the service API and write it to the log file with the selected log level
		/// </summary>
		public static void Custom(LogLevel logLevel, string message, bool caching = true, CacheType cacheType = CacheType.Source, bool saveSTForNonException = false, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => LogInternal(message, GetSource(memberName, lineNumber, filePath), logLevel, caching: caching, cacheType: cacheType, saveSTForNonException: saveSTForNonException);

		/// <summary>
		/// Delete logs older than the specified interval
		/// </summary>
		public static void CleanupLogs(TimeSpan timeInterval, DeleteBy deleteBy = DeleteBy.CreationDate)
		{
			if (timeInterval <= TimeSpan.Zero) return;
			_internalLogger.CleanupLogs(timeInterval, deleteBy);
		}

		/// <summary>
		/// Log to Event Log
		/// </summary>
		/// <param name="logLevel">The log level.</param>
		/// <param name="message">The message.</param>
		/// <param name="memberName">Name of the member.</param>
		/// <param name="lineNumber">The line number.</param>
		/// <param name="filePath">The file path.</param>
		public static void LogEvent(LogLevel logLevel, string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = -1, [CallerFilePath] string filePath = "") => _internalLogger.LogEvent(message, $"{memberName}.{lineNumber}", logLevel);
		#endregion

		#region private methods
		/// <summary>
		/// Logs the internal.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="source">The source.</param>
		/// <param name="logLevel">The log type.</param>
		/// <param name="stackTrace">The stack trace.</param>
		private static void LogInternal(string message, string source, LogLevel logLevel, string stackTrace = null, bool caching = true, CacheType cacheType = CacheType.Source, bool saveSTForNonException = false)
		{
			if (!GetLogPermitted(logLevel)) return;

			if (Configuration.IsDebugMode || !caching)
			{
				_internalLogger.WriteAndSendLog(message, source, logLevel, stackTrace, saveSTForNonException);
				LastReportedLogDateUpdate(logLevel);
			}
			else
			{
				bool shouldLog;
				lock (_loggedErrors)
				{
					if (_lastClearedError < DateTime.UtcNow.AddMinutes(-Configuration.CacheInMinutes))
					{
						_loggedErrors.Clear();
						_lastClearedError = DateTime.UtcNow;
					}

					var isSource = cacheType == CacheType.Source;
					shouldLog = !_loggedErrors.Contains(isSource ? source : message);
					if (shouldLog) _loggedErrors.Push(isSource ? source : message);
				}
				if (shouldLog)
				{
					_internalLogger.WriteAndSendLog(message, source, logLevel, stackTrace, saveSTForNonException);
					LastReportedLogDateUpdate(logLevel);
				}
			}
		}

		private static void LastReportedLogDateUpdate(LogLevel logType)
		{
			LastLogReported = DateTime.UtcNow;
			if (logType == LogLevel.Error) LastErrorReported = DateTime.UtcNow;
		}

		private static string GetSource(string memberName, int lineNumber, string filePath, CallerProcess process = CallerProcess.Default)
		{
			filePath = filePath.Substring(filePath.LastIndexOf('\\') + 1).Replace(".cs", string.Empty).Replace('.', '_');
			return string.Format(AppConstants.SourceTemplate, LoggerHelper.GetProcessName(process), filePath, memberName, lineNumber);
		}

		private static bool GetLogPermitted(LogLevel logLevel)
		{
			if (logLevel > Configuration.LogLevel)
			{
				return false;
			}
			return true;
		}
		#endregion
	}
}
