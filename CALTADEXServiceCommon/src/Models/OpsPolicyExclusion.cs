using Newtonsoft.Json;
using System.Collections.Generic;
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
	
		public long OpsTLPolicyExclusionVersion { get; set; }

		/// <summary>
		/// The comparison of the exclusion; 1 (equal to) unless the server gives another.
		/// </summary>
		public int OpsConditionOperator { get; set; } = 1;

		[JsonIgnore]
		public string ExclusionTarget => Value;

		/// <summary>
		/// The ops policies the exclusion applies to; empty for all.
		/// </summary>
		[JsonIgnore]
		public List<Guid> OpsPolicyIdList => OpsPolicyId == Guid.Empty ? new List<Guid>() : new List<Guid> { OpsPolicyId };
}
}
