namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The elevation state of an application policy.
	/// </summary>
	public enum ElevationStatus
	{
		Unchecked = 0,
		Elevate = 1,
		ElevateSilently = 2
	}
}
