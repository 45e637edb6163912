namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// Registry value type names as RegistryUtil takes them.
	/// </summary>
	public static class KeyValues
	{
		public static class RegDataTypes
		{
			public const string REG_SZ = "REG_SZ";
		}
	}
}
