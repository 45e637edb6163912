using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An ops policy published by the server, with its place in the published list.
	/// </summary>
	public class TLOpsPolicy
	{
		public OpsPolicy OpsPolicy { get; set; }
		public long PublishedTLOpsPolicyId { get; set; }
		public Guid OpsPolicyId { get; set; }
		public int TransactionType { get; set; }
		public long RelatedPublishedTLOpsPolicyId { get; set; }
	
		public int OpsPolicyTLVersion { get; set; }
}
}
