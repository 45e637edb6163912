namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's State, for case labels: 0 not applied, 1 applied, -1 released.
	/// </summary>
	public static class TW_CM_State
	{
		public const int PolicyOff = 0;
		public const int Enable = 1;
		public const int Release = -1;
	}
}
