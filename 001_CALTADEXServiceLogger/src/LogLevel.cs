namespace CALTADEX.Service.Logger
{
	public enum LogLevel
	{
		Error,
		Warning,
		Info
	}
}
