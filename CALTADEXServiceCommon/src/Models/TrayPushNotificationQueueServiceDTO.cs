namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A notification the server has queued for the tray.
	/// </summary>
	public class TrayPushNotificationQueueServiceDTO
	{
		public long TrayPushNotificationQueueId { get; set; }
		public string Username { get; set; }
		public string Notification { get; set; }
		public string Payload { get; set; }
	
		public int NotificationType { get; set; }
}
}
