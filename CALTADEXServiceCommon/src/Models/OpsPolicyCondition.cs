using Newtonsoft.Json;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A condition of an ops policy: OpsConditionId names the item property (OpsConditionType), OpsOperatorId the comparison.
	/// </summary>
	public class OpsPolicyCondition
	{
		public int OpsConditionId { get; set; }
		public int OpsOperatorId { get; set; }

		/// <summary>
		/// The comparison under the name the exclusions give it; the same value as OpsOperatorId.
		/// </summary>
		[JsonIgnore]
		public int OpsConditionOperator { get => OpsOperatorId; set => OpsOperatorId = value; }
		public OpsConditionMatch OpsConditionMatch { get; set; } = OpsConditionMatch.All;
		public string Value { get; set; }
		public string Type { get; set; }
		public bool IsEnabled { get; set; } = true;
	}
}
