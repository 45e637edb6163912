namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's progress kept in Policy{id}_Status: 0 new, 1 applying, 2 set, 3 fixed, 4 released.
	/// </summary>
	public enum PolicyStatusStateEnum
	{
		PolicyReleased = 0,
		PolicyPartialSet = 1,
		PolicySet = 1,
		PolicyMonitorSetValidated = 2,
		PolicyAlertUnencryptedDiskAlreadyReported = 2,
		PolicyAlertUnencryptedDiskMonitorValidated = 3,
		ComputerReleaseOnlyValidated = 4
	}
}
