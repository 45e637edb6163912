namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The direction of a network connection as the driver reports it.
	/// </summary>
	public enum Direction
	{
		Unknown = 0,
		Inbound = 1,
		Outbound = 2
	}
}
