namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A notification sent to the tray of one user, or of every user when Username is empty.
	/// </summary>
	public class EvroRiaNotification
	{
		public long TrayPushNotificationQueueId { get; set; }
		public string Username { get; set; }
		public string Notification { get; set; }
		public string Payload { get; set; }
	
		public int NotificationType { get; set; }
}
}
