using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The settings the server gives the computer at check-in.
	/// </summary>
	public class ComputerSetting
	{
		public List<APIServer> APIServers { get; set; } = new List<APIServer>();
		public List<APIServer> CoreAPIServers { get; set; } = new List<APIServer>();
		public List<APIServer> AppsAPIServers { get; set; } = new List<APIServer>();
		public string UpdatePath { get; set; }
		public List<string> Options { get; set; } = new List<string>();
	}
}
