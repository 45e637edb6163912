namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The action of a storage policy.
	/// </summary>
	public enum ActionTypeEnum
	{
		Allow = 1,
		Block = 2
	}
}
