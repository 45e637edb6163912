namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The decision on an action.
	/// </summary>
	public enum ActionID
	{
		Unknown = 0,
		Permit = 1,
		Deny = 2
	}
}
