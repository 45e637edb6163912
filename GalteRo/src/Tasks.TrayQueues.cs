using System;
using System.Threading;
using System.Threading.Tasks;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public partial class Tasks
    {
        public static void ProcessOfflinePermissionRequests()
        {
            ServiceConsole.WriteLine("Starting Process Offline Permission Requests");

            // Allow for the cache to be loaded.
            Thread.Sleep(TimeSpan.FromMinutes(5));

            while (Cache.IsRunning)
            {
                EvroRia.SubmitOfflinePermissionRequests();

                Thread.Sleep(TimeSpan.FromMinutes(5));
            }
        }

        private static bool _processingTrayNotifictionQueue = false;
        public static void ProcessTrayNotificationQueue()
        {
            if (_processingTrayNotifictionQueue) return;
            _processingTrayNotifictionQueue = true;
            try
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3));
                Cache.DeployPoliciesManualResetEvent.WaitOne();
                var trayNotifications = TrayHelper.GetTrayNotifications();
                foreach (var trayNotification in trayNotifications)
                {
                    var notification = new EvroRiaNotification
                    {
                        TrayPushNotificationQueueId = trayNotification.TrayPushNotificationQueueId,
                        Username = trayNotification.Username,
                        Notification = trayNotification.Notification,
                        NotificationType = trayNotification.NotificationType,
                        Payload = trayNotification.Payload
                    };
                    Task.Factory.StartNew(() => TrayHelper.SendPushNotificationToTray(notification, updateLastSent: true));
                }
            }
            finally
            {
                _processingTrayNotifictionQueue = false;
            }
        }

    }
}
