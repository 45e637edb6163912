using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A logon event reported to the server.
	/// </summary>
	public class LogonValuesModel
	{
		public Guid ComputerID { get; set; }
		public string LogonID { get; set; }
		public string SID { get; set; }
		public string Domain { get; set; }
		public string UserName { get; set; }
		public int EventTypeID { get; set; }
		public DateTime EventDate { get; set; }
		public string IPAddress { get; set; }
		public string AdditionalInfo { get; set; }
	}
}
