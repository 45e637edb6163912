namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An alert the service raises in the server's health center.
	/// </summary>
	public interface IHealthCenterAlert
	{
	}
}
