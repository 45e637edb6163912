namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Who made an application.
	/// </summary>
	public enum AppOwner
	{
		Organization = 0,
		EvroRia = 1
	}
}
