namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The kind of policy an ops policy acts on.
	/// </summary>
	public enum OpsPolicyType
	{
		Application = 1,
		Storage = 2,
		Network = 3
	}
}
