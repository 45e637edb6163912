namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A policy's State, for case labels: 0 not applied, 1 applied, -1 released. Reset and Restart are states no policy is sent with.
	/// </summary>
	public static class QueueState
	{
		public const int Skip = 0;
		public const int Applying = 1;
		public const int Release = -1;
		public const int Reset = 2;
		public const int Restart = 3;
	}
}
