namespace TorsaZa.Common.Constants
{
    public enum NotificationType
    {
        Default,
        DisableOpsAlerts
    }
}
