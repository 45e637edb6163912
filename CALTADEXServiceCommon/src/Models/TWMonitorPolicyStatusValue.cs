namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's progress kept in Policy{id}_Status: 0 new, 1 applying, 2 set, 3 fixed, 4 released.
	/// </summary>
	public enum TWMonitorPolicyStatusValue
	{
		Unknown = 0,
		ApplicationPending = 1,
		ApplicationCompleted = 2,
		ApplicationApplied = 3,
		ApplicationReleased = 4
	}
}
