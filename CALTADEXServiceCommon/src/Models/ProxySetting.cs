using System;
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The web proxy stored in the registry (ProxySetting, JSON).
	/// </summary>
	public class ProxySetting
	{
		public string Url { get; set; }
		public bool BypassOnLocal { get; set; }
		public string[] BypassList { get; set; }
	
		public DateTime LastUpdated { get; set; }
}
}
