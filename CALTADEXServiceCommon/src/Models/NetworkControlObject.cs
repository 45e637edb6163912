using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The owner objects a computer on the network answered a challenge with.
	/// </summary>
	public class NetworkControlObject
	{
		public DateTime CreatedDate { get; set; }
		public List<string> Objects { get; set; } = new List<string>();
	}
}
