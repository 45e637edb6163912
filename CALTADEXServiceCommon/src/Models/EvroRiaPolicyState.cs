namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's State: 0 not applied, 1 applied, -1 released.
	/// </summary>
	public enum EvroRiaPolicyState
	{
		Assigned = 0,
		Monitor = 1,
		Release = -1
	}
}
