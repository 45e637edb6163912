using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// One time an ops policy matched.
	/// </summary>
	public class OpsPolicyOccurences
	{
		public Guid OpsPolicyID { get; set; }
		public DateTime DateTime { get; set; }
	}
}
