using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The research information of an application: lists of values keyed by the kind of information.
	/// </summary>
	public class ResearchApplication
	{
		public Dictionary<Guid, List<string>> ResearchInformation { get; set; } = new Dictionary<Guid, List<string>>();
	}
}
