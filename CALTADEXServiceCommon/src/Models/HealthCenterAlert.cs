namespace CALTADEX.Service.Common.Models
{
	public class HealthCenterAlert : IHealthCenterAlert
	{
		public int Severity { get; set; }
		public string Summary { get; set; }
		public string Detail { get; set; }
	}
}
