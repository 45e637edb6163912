using System;
using System.Collections.Generic;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An application policy: what it does (Actionid, elevation, ringfencing) for which applications, users, devices and times.
	/// </summary>
	public class ApplicationPolicy
	{
		public string PolicyId { get; set; }
		public string PolicyName { get; set; }
		public string ApplicationId { get; set; }
		public string ApplicationName { get; set; }
		public List<string> ApplicationIds { get; set; } = new List<string>();
		public string RFPath { get; set; } = string.Empty;
		public string RFHash { get; set; }
		public string RFUsers { get; set; }
		public string Users { get; set; }
		public AdvancedRingfencePolicy advRFPolicy { get; set; } = new AdvancedRingfencePolicy();
		public MonitorOnlyMode MonitorOnly { get; set; }
		public bool Elevate { get; set; }
		public bool AllowInstallers { get; set; }
		public bool HasWhoAmI { get; set; }
		public string DeviceSerialNumbers { get; set; }
		public string DeviceType { get; set; }
		public int ElevationStatus { get; set; }
		public bool IsEnabled { get; set; } = true;
		public DateTime EndDate { get; set; } = DateTime.MaxValue;
		public List<PolicySchedule> Schedule { get; set; } = new List<PolicySchedule>();
		public int Actionid { get; set; }
		public bool LogAction { get; set; }
		public bool RingFence { get; set; }
		public bool KillRunningProcess { get; set; }
	}
}
