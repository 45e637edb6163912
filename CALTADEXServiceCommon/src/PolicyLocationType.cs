namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The kinds of location of a network access rule.
	/// </summary>
	public enum PolicyLocationType
	{
		Tag = 1,
		IPv4,
		IPv6,
		ServerGroup,
		ChallengeIP
	}
}
