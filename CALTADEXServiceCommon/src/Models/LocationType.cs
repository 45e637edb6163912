using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The location types of a network access rule as the challenge reads them.
	/// </summary>
	public static class LocationType
	{
		/// <summary>
		/// A location holding an owner object of the organization (a server group).
		/// </summary>
		public const int Organization = (int)PolicyLocationType.ServerGroup;
	}
}
