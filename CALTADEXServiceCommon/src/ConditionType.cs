namespace CALTADEX.Service.Common
{
	/// <summary>
	/// How an ops condition compares its value to the item.
	/// </summary>
	public enum ConditionType
	{
		Int,
		Long,
		Bool,
		String,
		StringOrTag,
		CreatedByList,
		CertList,
		RegistryChange,
		Category,
		Country,
		Risk,
		Application,
		PolicyAction,
		IPAddress
	}
}
