using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A network connection the network access policies decide: its ends, the action reported and the tags of both ends.
	/// </summary>
	public class NetworkOperation
	{
		public NetworkAddressInfo NetworkAddressInfo { get; set; } = new NetworkAddressInfo();
		public EvroRiaAction Action { get; set; }
		public List<Guid> SourceTags { get; set; } = new List<Guid>();
		public List<Guid> DestinationTags { get; set; } = new List<Guid>();
	}
}
