/*
 * Severity levels; larger values are more verbose and are filtered out sooner.
 */
namespace CALTADEX.Service.Logger
{
	public enum LogLevel
	{
		None = -2,
		Exception = -1,
		Error,
		Warning,
		Info
	}
}
