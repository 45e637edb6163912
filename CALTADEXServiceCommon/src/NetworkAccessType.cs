namespace CALTADEX.Service.Common
{
	/// <summary>
	/// What a network access policy is for.
	/// </summary>
	public enum NetworkAccessType
	{
		Default = 0,
		TLServer = 1
	}
}
