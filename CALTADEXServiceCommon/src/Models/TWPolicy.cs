using System.Collections.Generic;
using Newtonsoft.Json;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration manager policy as the server sends it; sAttributes, sAttributeData and sRegistryValues hold the JSON
	/// the service reads into Attributes, AttributeData and RegistryValues.
	/// </summary>
	public class TWPolicy : ITWPolicy
	{
		public int TWPolicyID { get; set; }
		public int TWConfigurationID { get; set; }
		public int TWConfigurationTypeID { get; set; }
		public string PolicyName { get; set; }
		public string AppName { get; set; }
		public string ProcessName { get; set; }
		public int State { get; set; }
		public int Status { get; set; }
		public string sAttributes { get; set; }
		public string sAttributeData { get; set; }
		public string sRegistryValues { get; set; }
		public CMAttributes Attributes { get; set; } = new CMAttributes();
		public AttributeData AttributeData { get; set; } = new AttributeData();
		public List<RegistryValue> RegistryValues { get; set; } = new List<RegistryValue>();
		public ComputerConfiguration ComputerConfiguration { get; set; } = new ComputerConfiguration();

		[JsonIgnore] public bool IsPolicyProcessed { get; set; }
		[JsonIgnore] public bool IsMutualyExclusive { get; set; }
	}
}
