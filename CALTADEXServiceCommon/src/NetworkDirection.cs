namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The direction a network access policy applies to.
	/// </summary>
	public enum NetworkDirection
	{
		Inbound = 1,
		Outbound = 2
	}
}
