/*
 * Carries out each log call handed over by the static front end: a line is appended to a daily
 * file and the message is posted to the reporting service on background tasks, while debug mode
 * also echoes it to the console in a colour for its level. File writes from every instance are
 * serialized through one static semaphore and retried on I/O errors. Failures are routed to
 * HandleLogException, which writes a separate crash file in debug mode only. Configuration is held
 * per instance, but the service gateway is one shared object, so Configure also retargets it for
 * everyone. Event log entries and old-file cleanup are separate entry points.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Logger.Cleanup;
using CALTADEX.Service.Logger.Helpers;
using CALTADEX.Service.Logger.Models;

namespace CALTADEX.Service.Logger
{
	internal class LoggerInternal
	{
		#region props
		/// <summary>
		/// Held while the colour is set and a line is written, so lines from parallel callers don't
		/// interleave or take another line's colour.
		/// </summary>
		private static readonly object _consoleLock = new object();
		/// <summary>
		/// Static with a count of one, so only one file write at a time runs across all instances
		/// in the process, whichever file it targets.
		/// </summary>
		private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Stack frames containing this name are dropped from captured traces, leaving the caller's
		/// frames.
		/// </summary>
		private readonly string _assemblyName = typeof(LoggerInternal).Assembly.GetName().Name;
		private readonly ServiceGateway _serviceGateway;
        private LoggerCleanup _loggerCleanup;

        private Configuration _configuration;

		/// <summary>
		/// Exception messages of failed API sends that were already echoed. The collection is
		/// shared by all instances and emptied once ten minutes have passed since the last
		/// clearing, so each distinct failure is echoed at most once per window.
		/// </summary>
		private readonly static ConcurrentStack<string> _unableToConnectLoggedErrors = new ConcurrentStack<string>();
		private static DateTime _unableToConnectLastClearedError = DateTime.UtcNow;
		#endregion

		#region constructor
		public LoggerInternal(Configuration configuration)
		{
			_configuration = configuration;
			// Returns the shared gateway; if it already exists, this configuration is not applied
			// to it here.
			_serviceGateway = ServiceGateway.CreateInstance(configuration);
            _loggerCleanup = new LoggerCleanup(_configuration);
        }
		#endregion

		#region public methods
		public void Configure(Configuration configuration)
		{
			// Nothing is rebuilt when the new configuration is null or Equals the current one.
			if (configuration != null && !configuration.Equals(_configuration))
			{
				_configuration = configuration;
				_serviceGateway.Configure(configuration);
				_loggerCleanup = new LoggerCleanup(configuration);
			}
		}

		/// <summary>
		/// Writes the and send log.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="logLevel">The log level.</param>
		/// <param name="source">The source.</param>
		/// <param name="stackTrace">The stack trace.</param>
		public void WriteAndSendLog(string message, string source, LogLevel logLevel = LogLevel.Error, string stackTrace = null, bool saveSTForNonException = false)
		{
			// The trace is captured here on the caller's thread, before the hand-off below, so it
			// shows the logging call site; a trace already passed in, such as an exception's, is
			// kept.
			if (string.IsNullOrEmpty(stackTrace) & saveSTForNonException) stackTrace = GetSanitizedStackTrace();

			// The file write and the API post run on the thread pool and are not awaited, so the
			// caller returns at once and their failures surface only through HandleLogException.
			_ = Task.Run(() => WriteAndSendLogAsync(message, source, logLevel, stackTrace));

			// Console output stays synchronous and prints only in debug mode.
			WriteToConsole(message, source, logLevel, stackTrace);
		}

		/// <summary>
		/// Deletes the logs older than the specified interval
		/// </summary>
		/// <param name="timeInterval">The time interval.</param>
		/// <param name="deleteBy">The date used to decide the age of a log.</param>
		public void CleanupLogs(TimeSpan timeInterval, DeleteBy deleteBy)
		{
            var filesAmount = _loggerCleanup.CleanupLogs(timeInterval, deleteBy);

            string filesAmountMessage = filesAmount == 1 ? "file was" : "files were";
            // The count appears only on the console, so only in debug mode; for example, 1 prints
            // "'1' file was deleted".
            WriteToConsole(string.Format("'{0}' {1} deleted", filesAmount, filesAmountMessage), string.Empty, LogLevel.Info, string.Empty);
        }

		/// <summary>
		/// Log to Event Log
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="details">The details.</param>
		/// <param name="logLevel">The log type.</param>
		public void LogEvent(string details, string source, LogLevel logLevel)
		{
			_ = Task.Factory.StartNew(
				() =>
				{
					EventLogEntryType logEventType;
					// Error and Warning map directly; Info, Exception and None fall to
					// Information.
					switch (logLevel)
					{
						case LogLevel.Error:
							logEventType = EventLogEntryType.Error;
							break;

						case LogLevel.Warning:
							logEventType = EventLogEntryType.Warning;
							break;

						case LogLevel.Info:
						default:
							logEventType = EventLogEntryType.Information;
							break;
					}

					try
					{
						// The configured process name is tried as the event source first.
						WriteEventEntry(details, source, _configuration.CurrentProcessName, logEventType);
					}
					catch (System.Security.SecurityException ex) when (ex.Message.StartsWith("The source was not found"))
					{
						// If that source is not registered, the write is retried once under the
						// default service source; any other error stays inside the discarded task.
						WriteEventEntry(details, source, AppConstants.DefaultLogSource, logEventType);
					}
				},
				TaskCreationOptions.PreferFairness);
		}
		#endregion

		#region private methods
		private string GetSanitizedStackTrace()
		{
			var stringBuilder = new StringBuilder();
			// Environment.StackTrace includes frames of this logger and of the trace call itself,
			// which are filtered out line by line.
			var stackLines = Environment.StackTrace.Split(new[] { '\n' });
			foreach (var stackLine in stackLines)
			{
				if (!HasMatchWithInternalAssemblies(stackLine))
				{
					stringBuilder.AppendLine(stackLine);
				}
			}

			return stringBuilder.ToString();
		}

		private bool HasMatchWithInternalAssemblies(string stackLine)
		{
			return stackLine.Contains(_assemblyName) || stackLine.Contains("System.Environment.GetStackTrace") || stackLine.Contains("System.Environment.get_StackTrace");
		}

		private void WriteEventEntry(string details, string logSource, string eventSource, EventLogEntryType eventLogEntryType)
		{
			using (EventLog eventLog = new EventLog(""))
			{
				eventLog.Source = eventSource;
				// The entry text is the log source, a semicolon, then the details.
				eventLog.WriteEntry(logSource + ";" + details, eventLogEntryType);
			}
		}

		/// <summary>
		/// Writes to console.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="logType">Type of the log.</param>
		/// <param name="source">The source.</param>
		private void WriteToConsole(string message, string source, LogLevel logType, string stackTrace)
		{
			lock (_consoleLock)
			{
				// Checked inside the lock, so outside debug mode nothing happens, not even a
				// colour change.
				if (!_configuration.IsDebugMode) return;

				Console.ForegroundColor = _configuration.DefaultForegroundColor;

				var color = Console.ForegroundColor;
				// Error prints red and Warning yellow; Info, Exception and None use the configured
				// default colour.
				switch (logType)
				{
					case LogLevel.Error:
						color = ConsoleColor.Red;
						break;

					case LogLevel.Warning:
						color = ConsoleColor.Yellow;
						break;

					case LogLevel.Info:
					default:
						color = _configuration.DefaultForegroundColor;
						break;
				}

				var textToWrite = new StringBuilder();
				// UtcNow is appended in the current culture's default format, unlike the fixed
				// format used in the file.
				textToWrite.Append(DateTime.UtcNow);
                textToWrite.Append('\t');
                textToWrite.Append(message);

                // Source and trace are each added after "; " only when non-empty, so the cleanup
                // summary, which has an empty source, prints just time and message.
                if (!string.IsNullOrEmpty(source))
				{
					textToWrite.AppendFormat("; {0}", source);
				}

				if (!string.IsNullOrEmpty(stackTrace))
				{
					textToWrite.AppendFormat("; {0}", stackTrace);
				}

				WriteToConsole(textToWrite.ToString(), color);
				// Reset afterwards so later console output keeps the default colour.
				Console.ForegroundColor = _configuration.DefaultForegroundColor;
			}
		}

		private void WriteToConsole(string message, ConsoleColor consoleColor)
		{
			Console.ForegroundColor = _configuration.DefaultForegroundColor;
			Console.ForegroundColor = consoleColor;

			Console.WriteLine(message);
			Console.ForegroundColor = _configuration.DefaultForegroundColor;
		}

		private static string GetCurrentUserName()
		{
			using (var identity = WindowsIdentity.GetCurrent())
			{
				return identity.Name;
			}
		}

		private async Task WriteAndSendLogAsync(string message, string source, LogLevel logLevel = LogLevel.Error, string stackTrace = null)
		{
			var user = GetCurrentUserName();
			// A stack trace has its CRLF pairs removed and is appended after a space, so the file
			// entry stays on one line.
			var messageSuffix = string.IsNullOrEmpty(stackTrace) ? message : $"{message} {stackTrace.Replace("\r\n", string.Empty).Trim()}";
			var log = string.Format(AppConstants.LogTemplate, DateTime.UtcNow.ToString(AppConstants.LogTimestampFormat), _configuration.Version, logLevel, user, source, messageSuffix);
			// One file per UTC day, named from the date at write time, so an entry written just
			// after midnight UTC starts the next day's file.
			var logFileName = string.Format(AppConstants.LogFileNameTemplate, DateTime.UtcNow.Date.ToString(AppConstants.LogFileNameDefaultDateFormat));

			// The file write completes before the API send starts.
			await WriteToLogAsync(log, logFileName);

			// The API text gets " - user" appended unless the process runs as the system account
			// (any casing), and it never carries the stack trace; source S, user U and message M
			// give "S - U: M".
			user = Environment.UserName.Equals(AppConstants.System, StringComparison.OrdinalIgnoreCase) ? string.Empty : $" - {GetCurrentUserName()}";
			await SendLogToApiAsync(source + user + ": " + message);
		}

		/// <summary>
		/// Handles the log exception.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="ex">The ex.</param>
		/// <param name="apiError">if set to <c>true</c> indicates that an error occured when sending the log to the service API.</param>
		private async Task HandleLogException(string message, Exception ex, bool apiError)
		{
			if (apiError)
			{
				// The window is a fixed ten minutes, independent of the configured cache interval.
				if (_unableToConnectLastClearedError < DateTime.UtcNow.AddMinutes(-10))
				{
					_unableToConnectLoggedErrors.Clear();
					_unableToConnectLastClearedError = DateTime.UtcNow;
				}

				// Keyed on the exception message alone, so the same failure for different log
				// messages is echoed only once per window.
				if (!_unableToConnectLoggedErrors.Contains(ex.Message))
				{
					WriteToConsole("=========Sending log to API error:=========" + ex.Message + "=========", source: null, LogLevel.Error, stackTrace: null);
					_unableToConnectLoggedErrors.Push(ex.Message);

					//Attempt to log the error to the crash file
					await LogCrashAsync("Error: " + ex.Message + ". Message was not sent to API: " + message);
				}
			}
			else //Or log it to the crash file, but only if this is in debug mode
			{
				// Reached for file-write failures; LogCrashAsync writes only in debug mode, so
				// otherwise the failure is dropped.
				await LogCrashAsync("Log Error: " + ex.Message + ". Message was not logged: " + message);
			}
		}

		private async Task LogCrashAsync(string details)
		{
			if (_configuration.IsDebugMode)
			{
				string logFileName = AppConstants.CrashedLogsFileName;
				// Crash lines have four tab-separated fields: timestamp, version, user and
				// details.
				string log = string.Format("{0}\t{1}\t{2}\t{3}", DateTime.UtcNow.ToString(AppConstants.LogTimestampFormat), _configuration.Version, GetCurrentUserName(), details);

				// Uses the same semaphore and retry loop, but WriteToLogAsync never reports
				// failures of this file back here, so no recursion arises.
				await WriteToLogAsync(log, logFileName);
			}
		}

		/// <summary>
		/// StartNew with an async lambda yields a task that completes once the lambda first yields,
		/// so awaiting it does not wait for the HTTP request to finish.
		/// </summary>
		private Task SendLogToApiAsync(string message) => Task.Factory.StartNew(
			async () =>
			{
				try
				{
					// Any failure, including a non-success status or a timeout, is caught here and
					// handed on, so none escapes the background task.
					await _serviceGateway.ReportErrorAsync(message);
				}
				catch (Exception ex)
				{
					await HandleLogException(message, ex, apiError: true);
				}
			},
			TaskCreationOptions.PreferFairness);

		private async Task WriteToLogAsync(string data, string logFileName)
		{
			// Up to three attempts; a successful write leaves the loop through the break.
			for (var i = 0; i < 3; i++)
			{
				Exception writeException = null;
				try
				{
					// Released in finally after every attempt, including failed ones, so a thrown
					// write does not leave other writers blocked.
					await _semaphore.WaitAsync();

					// Only the byte count is used, as the stream buffer size.
					var initialBytes = new UTF8Encoding().GetBytes(data);

					using (var fileStream = CreateAndGetFileStream(initialBytes, logFileName))
					using (var writer = new StreamWriter(fileStream))
					{
						await writer.WriteLineAsync(data);
						break;
					}
				}
				catch (IOException) when (i + 1 <= 3)
				{
					// An I/O error waits 500 ms and then tries again; the sleep runs before the
					// finally, so other writers stay blocked during it.
					Thread.Sleep(500);
				}
				catch (UnauthorizedAccessException)
				{
					// Access denied is neither retried nor reported.
					break;
				}
				catch (Exception ex)
				{
					// Other exceptions are kept and reported after the semaphore is released, and
					// the loop then tries again, so one entry can report up to three failures.
					writeException = ex;
				}
				finally
				{
					_semaphore.Release();
				}

				// Failures writing the crash file itself are not reported, which keeps
				// HandleLogException from calling back into this method.
				if (writeException != null && logFileName != AppConstants.CrashedLogsFileName)
				{
					await HandleLogException(data, writeException, apiError: false);
				}
			}
		}

		private FileStream CreateAndGetFileStream(byte[] initialBytes, string logFileName)
		{
			var logDir = _configuration.LogsDirectoryPath;

			if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);

			string logFilePath = Path.Combine(logDir, logFileName);

			// An existing file is opened for append with FileShare.None, so another process
			// holding it makes the open throw IOException, which the retry loop handles; a new
			// file is created with write-through.
			return File.Exists(logFilePath) 
				? new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.None, initialBytes.Length, useAsync: true) 
				: File.Create(logFilePath, initialBytes.Length, FileOptions.WriteThrough);
		}
		#endregion
	}
}
