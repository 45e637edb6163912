namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The maintenance modes the server can set on the computer.
	/// </summary>
	public enum MaintenanceModeType
	{
		MonitorOnly = 1,
		Installation = 2,
		Learning = 3,
		LearningHashOnly = 4,
		Disabled = 5,
		DisableOpsAlerts = 6,
		Lockdown = 7,
		Isolation = 8
	}
}
