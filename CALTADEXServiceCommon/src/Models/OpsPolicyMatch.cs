using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An ops policy that matched an item, as posted to the server (PolicyMatches).
	/// </summary>
	public class OpsPolicyMatch
	{
		public Guid? PolicyId { get; set; }
		public Guid OrganizationId { get; set; }
		public Guid OpsPolicyId { get; set; }
		public string OpsPolicyName { get; set; }
		public bool IsTLPolicy { get; set; }
		public int Occurrences { get; set; }
		public int ComputerThreatLevel { get; set; }
		public DateTime DateTime { get; set; }
		public List<OpsPolicyAction> Actions { get; set; } = new List<OpsPolicyAction>();
		public EvroRiaItemDTO ItemDTO { get; set; }
	}
}
