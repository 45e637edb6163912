namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The decisions a storage exclusion can carry.
	/// </summary>
	public enum ComputerActionCodes
	{
		AllowAlwaysApproval = 1,
		BlockPermanently = 2,
		AllowAlwaysDenial = 3
	}
}
