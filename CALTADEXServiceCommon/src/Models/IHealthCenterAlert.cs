namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An alert the service raises in the server's health center.
	/// </summary>
	public interface IHealthCenterAlert
	{
		int Severity { get; set; }
		string Summary { get; set; }
		string Detail { get; set; }
	}
}
