namespace CALTADEX.Service.Common
{
	/// <summary>
	/// How a policy sets monitor-only: from itself or from the computer.
	/// </summary>
	public enum MonitorOnlyMode
	{
		Disabled = 0,
		Monitor = 1,
		Inherit = 2
	}
}
