namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's progress kept in Policy{id}_Status: 0 new, 1 applying, 2 set, 3 fixed, 4 released.
	/// </summary>
	public enum EvroRiaMonitorStatus
	{
		ps_PolicyStatus_NotSet = 0,
		ps_PolicyStatus_Monitoring = 1,
		ps_PolicyStatus_Applied = 2,
		ps_PolicyStatus_ReleaseMonitor = 4
	}
}
