namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's State, for case labels: 0 not applied, 1 applied, -1 released.
	/// </summary>
	public static class TWPolicyState
	{
		public const int Success = 0;
		public const int Warning = 1;
		public const int Monitoring = -1;
	}
}
