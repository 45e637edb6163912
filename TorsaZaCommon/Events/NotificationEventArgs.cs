using System;

namespace TorsaZa.Common.Events
{
    public class NotificationEventArgs : EventArgs
    {
        public string ExtensionHash { get; set; }
    }
}
