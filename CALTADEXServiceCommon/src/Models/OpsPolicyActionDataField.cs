
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A data field of an ops policy action (OpsActionDataFieldType).
	/// </summary>
	public class OpsPolicyActionDataField
	{
		public int OpsActionDataFieldId { get; set; }
		public string Value { get; set; }
	}
}
