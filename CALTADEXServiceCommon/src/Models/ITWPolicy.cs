using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration manager policy as the policy classes read it. State: 0 not applied, 1 applied, -1 released.
	/// </summary>
	public interface ITWPolicy
	{
		int TWPolicyID { get; set; }
		int TWConfigurationID { get; set; }
		int TWConfigurationTypeID { get; set; }
		string PolicyName { get; set; }
		string AppName { get; set; }
		string ProcessName { get; set; }
		int State { get; set; }
		CMAttributes Attributes { get; set; }
		AttributeData AttributeData { get; set; }
		List<RegistryValue> RegistryValues { get; set; }
		ComputerConfiguration ComputerConfiguration { get; set; }
	}
}
