namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration manager policy as the server sends it.
	/// </summary>
	public class TWPolicy
	{
	}
}
