
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// What the value of a network access rule location names.
	/// </summary>
	public enum NetworkLocationType
	{
		Address = 0,
		TLHostname = 1
	}
}
