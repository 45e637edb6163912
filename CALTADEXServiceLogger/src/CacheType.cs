namespace CALTADEX.Service.Logger
{
	/// <summary>
	/// The type to use for the caching mechanism
	/// If cache by source, only one message per source per cache interval will be logged, regardless of the message
	/// If cache by message, only one message per message content per cache interval will be logged, regardless of the source
	/// </summary>
	public enum CacheType
	{
		Source,
		Message,
		None
	}
}
