namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration manager action (a button pressed in the management console) as the server sends it.
	/// </summary>
	public class TWAction : ITWAction
	{
	}
}
