using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A location of a network access rule: a tag or owner object (Id) or an address (Value).
	/// </summary>
	public class NetworkAccessRuleLocation
	{
		public int Type { get; set; }
		public Guid? Id { get; set; }
		public string Value { get; set; }
		public NetworkLocationType NetworkLocationType { get; set; }
	}
}
