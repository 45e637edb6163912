namespace CALTADEX.Service.Common.Models
{
	public enum Protocol
	{
		None,
		TCP,
		UDP
	}
}
