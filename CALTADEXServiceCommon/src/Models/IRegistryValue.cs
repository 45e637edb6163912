namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A registry value a policy sets (ValueData) and restores on release (DefaultData).
	/// </summary>
	public interface IRegistryValue
	{
		string KeyPath { get; set; }
		string ValueName { get; set; }
		string ValueType { get; set; }
		string ValueData { get; set; }
		string DefaultData { get; set; }
	}
}
