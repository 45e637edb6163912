using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// State the service shares between its parts while it runs.
	/// </summary>
	public static partial class Cache
	{
		#region Service state
		public static bool IsRunning { get; set; } = true;
		public static bool HasServiceCheckedIn { get; set; }
		public static ComputerSetting ComputerSettings { get; set; } = new ComputerSetting();
		public static string CurrentUserName { get; set; }

		/// <summary>
		/// Session id to user name of the users logged on.
		/// </summary>
		public static Dictionary<int, string> ActiveUsers { get; set; } = new Dictionary<int, string>();

		/// <summary>
		/// Keys are the file hashes used by the driver, values the file SHA-256.
		/// </summary>
		public static ConcurrentDictionary<string, string> Sha256Mappings { get; set; } = new ConcurrentDictionary<string, string>();
		#endregion

		#region Tray
		public static ConcurrentDictionary<string, EvroRiaAction> DeniedItems { get; set; } = new ConcurrentDictionary<string, EvroRiaAction>();
		public static ConcurrentQueue<EvroRiaAction> RiskCenterQueue { get; set; } = new ConcurrentQueue<EvroRiaAction>();
		public static ConcurrentQueue<EvroRiaAction> RealtimeActionQueue { get; set; } = new ConcurrentQueue<EvroRiaAction>();
		public static bool GetRealtimeActions { get; set; }
		public static DateTime RapidCheckInDateTime { get; set; } = DateTime.MinValue;
		#endregion

		#region Actions
		public static ConcurrentQueue<EvroRiaAction> ActionQueue { get; set; } = new ConcurrentQueue<EvroRiaAction>();
		public static ConcurrentQueue<EvroRiaEventLogAction> ConfigurationQueue { get; set; } = new ConcurrentQueue<EvroRiaEventLogAction>();
		#endregion

		#region Event log
		public static List<string> OpsEventLogName { get; set; } = new List<string>();
		public static List<int> OpsConditionEventIds { get; set; } = new List<int>();
		public static List<int> ConfigExculsionEventIds { get; set; } = new List<int>();
		public static ConcurrentQueue<EventRecordWrittenEventArgs> EventLogQueue { get => EventLogState.Queue; set => EventLogState.Queue = value; }

		// Held apart so that Cache loads where the event log types are missing (Mono); only EventLogQueue's users need them.
		private static class EventLogState
		{
			public static ConcurrentQueue<EventRecordWrittenEventArgs> Queue = new ConcurrentQueue<EventRecordWrittenEventArgs>();
		}
		#endregion

		#region Ops
		public static List<OpsActionPolicy> OpsActionPolicies { get; set; } = new List<OpsActionPolicy>();
		public static HashSet<string> OpsConditionMatch { get; set; } = new HashSet<string>();
		#endregion
	}
}
