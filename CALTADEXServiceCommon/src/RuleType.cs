namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Which end of a connection a network access rule applies to.
	/// </summary>
	public enum RuleType
	{
		ApplyToDestination = 1,
		ApplyToSource = 2
	}
}
