using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The server answer on the risk of an item.
	/// </summary>
	public class RiskApplication
	{
		public List<Guid> MatchingApplicationIds { get; set; } = new List<Guid>();
		public List<int> RiskTypeIds { get; set; } = new List<int>();
		public ResearchApplication ResearchApplication { get; set; }
	}
}
