using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An action seen on the computer (a file run, a device used...), as the service reports it.
	/// </summary>
	public partial class EvroRiaAction
	{
		public string actionType { get; set; }
		public int actionid { get; set; }
		public string fullpath { get; set; }
		public string hash { get; set; }
		public string sha256 { get; set; }
		public string processName { get; set; }
		public string username { get; set; }
		public string deviceType { get; set; }
		public string serialNumber { get; set; }
		public string DeviceModel { get; set; }
		public string notes { get; set; }
		public DateTime datetime { get; set; }
	}
}
