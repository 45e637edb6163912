using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An exclusion of an ops policy condition; TransactionType 1 inserts it, 2 deletes it.
	/// </summary>
	public class OpsPolicyExclusion
	{
		public long OpsPolicyExclusionId { get; set; }
		public Guid OpsPolicyId { get; set; }
		public int OpsConditionId { get; set; }
		public string Value { get; set; }
		public int TransactionType { get; set; }
		public long RelatedOpsPolicyExclusionId { get; set; }
	}
}
