namespace TorsaZa.Common.Models
{
    public class RequestPermission
    {
        public EvroRiaAction Action { get; set; }
        public string SendNotification { get; set; }
        public string StatusId { get; set; }
        public string RequestorReason { get; set; }
        public string RequestorEmailAddress { get; set; }
    }
}
