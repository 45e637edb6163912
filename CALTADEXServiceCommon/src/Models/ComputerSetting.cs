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
	
		public string TrayIcon { get; set; }
		public List<string> Products { get; set; } = new List<string>();
		public List<string> EnforceExecuteFlags { get; set; } = new List<string>();
		public List<MaintenanceMode> MaintenanceModes { get; set; } = new List<MaintenanceMode>();
		public NetworkControlChallenge NetworkControlChallenge { get; set; } = new NetworkControlChallenge();

		/// <summary>
		/// The SHA-256 the override file must have to take effect.
		/// </summary>
		public string ORC { get; set; }
		public string OrganizationId { get; set; }
		public List<string> OwnerObjects { get; set; } = new List<string>();
		public int PolicyRefreshIntervalSeconds { get; set; } = 300;
		public int PolicyVersion { get; set; }
		public int OpsPolicyVersion { get; set; }
		public int TWPolicyVersion { get; set; }
		public int NACPolicyVersion { get; set; }
		public int StoragePolicyVersion { get; set; }
		public bool UploadBaseFile { get; set; }
		public string Logo { get; set; }
		public string BrandName { get; set; }
		public string ProxyURL { get; set; }
		public ProxySetting ProxySetting { get; set; }
		public List<ServiceActionObject> ServiceActionObjects { get; set; } = new List<ServiceActionObject>();
		public bool ShouldRestart { get; set; }
}
}
