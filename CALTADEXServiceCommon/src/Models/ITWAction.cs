namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A configuration manager action command.
	/// </summary>
	public interface ITWAction
	{
	}
}
