using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The ringfence settings of an application policy: the applications it may start and what it may reach.
	/// </summary>
	public class AdvancedRingfencePolicy
	{
		public List<ApplicationPolicy> RFAssociatedApplicationPolicy { get; set; } = new List<ApplicationPolicy>();
		public bool RestrictApplicationSpawning { get; set; }
		public bool RestrictRegistryAccess { get; set; }
		public bool RestrictNetworkAccess { get; set; }
	}
}
