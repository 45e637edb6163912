namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's State: 0 not applied, 1 applied, -1 released.
	/// </summary>
	public enum TWPolicyStateEnum
	{
		Disabled = 0,
		Learning = 1,
		RequestingRelease = -1
	}
}
