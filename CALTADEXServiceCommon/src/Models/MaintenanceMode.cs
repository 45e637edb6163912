using System;
using System.Collections.Generic;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A maintenance mode the server set: its type, when it runs and for which users (none: all).
	/// </summary>
	public class MaintenanceMode
	{
		public int MaintenanceId { get; set; }
		public MaintenanceModeType Type { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public List<string> Users { get; set; } = new List<string>();
	}
}
