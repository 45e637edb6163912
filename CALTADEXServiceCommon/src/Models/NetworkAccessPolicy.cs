using System.Collections.Generic;
using Newtonsoft.Json;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A network access policy: direction, protocols and the rules of its source and destination.
	/// </summary>
	public class NetworkAccessPolicy
	{
		public string NetworkAccessPolicyId { get; set; }

		/// <summary>
		/// The policy id under its other name; the same value as NetworkAccessPolicyId.
		/// </summary>
		[JsonIgnore]
		public string PolicyId { get => NetworkAccessPolicyId; set => NetworkAccessPolicyId = value; }
		public string Name { get; set; }
		public int Status { get; set; }
		public byte Direction { get; set; }
		public Protocol Protocol { get; set; }
		public int PolicyActionId { get; set; }
		public NetworkAccessType NetworkAccessType { get; set; }
		public List<NetworkAccessRule> NetworkAccessRules { get; set; } = new List<NetworkAccessRule>();

		[JsonIgnore]
		public List<NetworkAccessRule> Rules => NetworkAccessRules;
	}
}
