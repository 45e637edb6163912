using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A watched event log record, queued for the ops and configuration policies.
	/// </summary>
	public class EvroRiaEventLogAction
	{
		public int EventId { get; set; }
		public string LogName { get; set; }
		public string ProviderName { get; set; }
		public string Computer { get; set; }
		public DateTime DateTime { get; set; }
		public string Level { get; set; }
		public string TaskCategory { get; set; }
		public byte Opcode { get; set; }
		public string OpcodeDisplayName { get; set; }
		public List<string> Keywords { get; set; }
		public string Message { get; set; }
		public string Username { get; set; }
		public Dictionary<string, string> EventData { get; set; }
	}
}
