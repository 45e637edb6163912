/*
 * Fixed strings shared by the logger: file names, the service URL template, log sources, format
 * strings, environment variable names and HTTP header names.
 */
namespace CALTADEX.Service.Logger.Helpers
{
	internal static class AppConstants
	{
		internal const string LogFileNameTemplate = "log_{0}.txt";
		internal const string CrashedLogsFileName = "log_crashes.txt";
		internal const string LogFileFolderName = "logs";

		internal const string JsonContentHeader = "application/json";
		internal const string ReportErrorServiceUrl = "{0}/reporterrorjson.ashx?computerid={1}&authkey={2}";


		internal const string DefaultLogSource = "SolbeDor";
		internal const string TrayLogSource = "EvroRiaTray";
		internal const string DriverLogSource = "EvroRiaDriver";
		internal const string RemediatorSource = "EvroRiaRemediator";

		internal const string LogFileNameDefaultDateFormat = "yyyyMMdd";
		/// <summary>
		/// Six tab-separated fields: timestamp, version, bracketed level, user, then source and
		/// message separated by a colon and a tab.
		/// </summary>
		internal const string LogTemplate = "{0}\t{1}\t[{2}]\t{3}\t{4}:\t{5}";
		/// <summary>
		/// Process name, file name, member and line, joined by dots.
		/// </summary>
		internal const string SourceTemplate = "{0}.{1}.{2}.{3}";
		internal const string LogTimestampFormat = "MM/dd/yyyy HH:mm:ss";
		internal const string EvroRiaDebug = "EvroRiaDebug";
		internal const string EvroRia = "EvroRia";
		internal const string System = "system";

		internal const string TlVersion = "tlversion";
		internal const string TlApiUrl = "TLAPIURL";
	}
}
