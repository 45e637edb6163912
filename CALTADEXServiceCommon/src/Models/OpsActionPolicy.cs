using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An ops action policy as stored in Ops.db.
	/// </summary>
	public class OpsActionPolicy
	{
		public Guid PolicyId { get; set; }
		public int PolicyTypeId { get; set; }
		public bool IsEnabled { get; set; }
	
		public TLOpsPolicy TLOpsPolicy { get; set; } = new TLOpsPolicy();
}
}
