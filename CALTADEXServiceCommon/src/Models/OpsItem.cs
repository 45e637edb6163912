using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An action as the ops policies see it: the conditions read its properties by name (OpsConditionType).
	/// </summary>
	public class OpsItem
	{
		public int ActionType { get; set; }
		public string Application { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationPolicy { get; set; }
		public string CMDLineParameters { get; set; }
		public List<EvroRiaCert> Certificates { get; set; } = new List<EvroRiaCert>();
		public List<string> CreatedByProcess { get; set; } = new List<string>();
		public int CurrentThreatLevel { get; set; }
		public DateTime DateTime { get; set; } = DateTime.UtcNow;
		public string DestinationDomain { get; set; }
		public string DestinationIPAddress { get; set; }
		public int DestinationPort { get; set; }
		public string DeviceSerialNumber { get; set; }
		public string DeviceType { get; set; }
		public string DiskSerialNumber { get; set; }
		public int EncryptionStatus { get; set; } = -1;
		public string EventLogDescription { get; set; }
		public int EventLogID { get; set; }
		public string EvroRiaHash { get; set; }
		public long FileSize { get; set; }
		public string FullPath { get; set; }
		public string FullPathWithCmdLine { get; set; }
		public string Hostname { get; set; }
		public List<string> Keywords { get; set; } = new List<string>();
		public bool KillRunningProcess { get; set; }
		public string Level { get; set; }
		public string LogName { get; set; }
		public int MaintenanceModeId { get; set; }
		public string Message { get; set; }
		public bool MonitorOnly { get; set; }
		public int NetworkDirection { get; set; }
		public string Notes { get; set; }
		public int Occurrences { get; set; }
		public string OpcodeDisplayName { get; set; }
		public int PolicyAction { get; set; }
		public string PolicyName { get; set; }
		public int ProcessID { get; set; }
		public string ProcessPath { get; set; }
		public bool RemotePresence { get; set; }
		public bool Ringfenced { get; set; }
		public string SHA256 { get; set; }
		public string SourceIPAddress { get; set; }
		public string TaskCategory { get; set; }
		public string Username { get; set; }
		public int ElevationStatus { get; set; }
	}
}
