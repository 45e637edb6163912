namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's progress kept in Policy{id}_Status: 0 new, 1 applying, 2 set, 3 fixed, 4 released.
	/// </summary>
	public enum TW_CM_Status
	{
		NewPolicy = 0,
		Applying = 1,
		PolicyApplied = 2,
		PolicyFixed = 3,
		Released = 4
	}
}
