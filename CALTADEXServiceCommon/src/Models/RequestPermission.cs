namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An elevation request sent to the tray of the user who made it.
	/// </summary>
	public class RequestPermission
	{
		public string RequestID { get; set; }
		public EvroRiaAction Action { get; set; }
		public bool SendNotification { get; set; }
		public int StatusId { get; set; }
		public string RequestorReason { get; set; }
		public string RequestorEmailAddress { get; set; }
	}
}
