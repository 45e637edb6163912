namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's State: 0 not applied, 1 applied, -1 released.
	/// </summary>
	public enum PolicyStateEnum
	{
		ValidationCheck = 0,
		PolicySetting = 1,
		PolicyRelease = -1
	}
}
