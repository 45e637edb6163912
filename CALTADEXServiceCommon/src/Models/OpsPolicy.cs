using System.Collections.Generic;
using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An ops policy, stored whole as JSON in Ops.db.
	/// </summary>
	public class OpsPolicy
	{
		public Guid OpsPolicyId { get; set; }
		public string PolicyName { get; set; }
		public bool Enabled { get; set; }
	
		public List<OpsPolicyCondition> OpsPolicyConditions { get; set; } = new List<OpsPolicyCondition>();
		public List<OpsPolicyAction> OpsPolicyActions { get; set; } = new List<OpsPolicyAction>();
}
}
