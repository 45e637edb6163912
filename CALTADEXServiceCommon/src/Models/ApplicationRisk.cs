using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The risk of an item: the applications it matched, its risk types, categories and countries.
	/// </summary>
	public class ApplicationRisk
	{
		public List<Guid> MatchingApplicationIds { get; set; } = new List<Guid>();
		public List<int> RiskTypeIds { get; set; } = new List<int>();
		public List<string> Categories { get; set; } = new List<string>();
		public List<string> CountryCodes { get; set; } = new List<string>();
	}
}
