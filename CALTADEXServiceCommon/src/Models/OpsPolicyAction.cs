using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An action of an ops policy with its data fields.
	/// </summary>
	public class OpsPolicyAction
	{
		public int OpsActionId { get; set; }
		public List<OpsPolicyActionDataField> OpsPolicyActionDataFields { get; set; } = new List<OpsPolicyActionDataField>();
	}
}
