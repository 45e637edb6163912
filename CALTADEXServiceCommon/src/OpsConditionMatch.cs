namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Whether all or any conditions of a group must match.
	/// </summary>
	public enum OpsConditionMatch
	{
		All = 1,
		Any = 2
	}
}
