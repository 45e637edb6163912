using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A rule of a network access policy: the locations and ports of one end of the connection.
	/// </summary>
	public class NetworkAccessRule
	{
		public int RuleTypeId { get; set; }
		public List<NetworkAccessRuleLocation> NetworkAccessRuleLocations { get; set; } = new List<NetworkAccessRuleLocation>();

		[JsonIgnore]
		public List<NetworkAccessRuleLocation> Locations => NetworkAccessRuleLocations;
		public List<PortRange> PortRanges { get; set; } = new List<PortRange>();
	}
}
