using TorsaZa.Common.Constants;

namespace TorsaZa.Common.Models
{
    public class EvroRiaNotification
    {
        public long TrayPushNotificationQueueId { get; set; }
        public NotificationType? NotificationType { get; set; }
        public string Notification { get; set; }
    }
}
