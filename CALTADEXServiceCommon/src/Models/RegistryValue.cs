namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A registry value of a policy (sRegistryValues). ValueType is the REG_ type name; HiveName the HKEY_ name.
	/// </summary>
	public class RegistryValue : IRegistryValue
	{
		public string HiveName { get; set; }
		public string KeyPath { get; set; }
		public string ValueName { get; set; }
		public string ValueType { get; set; }
		public string ValueData { get; set; }
		public string DefaultData { get; set; }
		public string CurrentValueData { get; set; }
		public string DesiredValueData { get; set; }
	}
}
