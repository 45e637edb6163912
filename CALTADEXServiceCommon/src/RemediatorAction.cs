namespace CALTADEX.Service.Common
{
	/// <summary>
	/// What to do with the remediator service.
	/// </summary>
	public enum RemediatorAction
	{
		Start,
		Stop
	}
}
