using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;
using TorsaZa.Common;
using TorsaZa.Common.Constants;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;

namespace PritaVio
{
    /// <summary>
    /// The tray's hidden main window. It shows the tray icon and its menu, keeps the maintenance
    /// mode notice running, listens on the per-user pipes the service writes to, and on a UI timer
    /// turns what arrived into popups and submits permission requests saved while offline.
    /// </summary>
    public class fmMain : Form
    {
        /// <summary>
        /// Seconds to wait after a failed submission before offline requests are tried again.
        /// </summary>
        public static int OfflineSubmitSeconds = 300;

        /// <summary>
        /// The user as the service names it in pipe names, e.g. DOMAIN\user.
        /// </summary>
        private static readonly string UserName = Environment.UserDomainName + "\\" + Environment.UserName;

        private readonly NotifyIcon _trayIcon = new NotifyIcon();
        private readonly frmMaintenanceMode _maintenanceMode = new frmMaintenanceMode();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 500 };
        private volatile bool _shutDown;
        private volatile bool _submitting;
        private DateTime _nextSubmit = DateTime.MinValue;

        public fmMain()
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Shown += (sender, e) => Hide();

            _trayIcon.Icon = Properties.Resources.trayicon;
            _trayIcon.Text = RegistrySettings.BrandName;
            _trayIcon.ContextMenuStrip = new ContextMenuStrip();
            _trayIcon.ContextMenuStrip.Items.Add("Maintenance Mode", null, (sender, e) => new fmEngineerAccess().Show());
            _trayIcon.ContextMenuStrip.Items.Add("Active Maintenance Modes", null, (sender, e) => _maintenanceMode.Show());
            _trayIcon.ContextMenuStrip.Items.Add("Realtime Action Log", null, (sender, e) => new RealtimeActionLog().Show());
            _trayIcon.ContextMenuStrip.Items.Add("Override", null, (sender, e) => new fmOverride().Show());
            _trayIcon.Visible = true;

            Program.LoadOfflinePermissionRequests();
            Listen("EvroRia", Program.BlockedItemsQueue);
            Listen("PushTrayNotification", Program.NotificationQueue);
            Listen("ElevationUACRequest", Program.ElevationUACRequestQueue);
            Listen("EvroRiaTrayShutDown", null);

            _timer.Tick += timer_Tick;
            _timer.Start();
        }

        /// <summary>
        /// Serves the pipe name + user one client at a time and queues each line it writes; on the
        /// shutdown pipe (no queue) the line ShutDownTray closes the tray. The next instance waits
        /// before the current one closes, so a client that connects in between is not lost.
        /// </summary>
        private void Listen(string pipeName, ConcurrentQueue<string> queue)
        {
            new Thread(() =>
            {
                NamedPipeServerStream server = null;
                while (!_shutDown)
                {
                    try
                    {
                        server = server ?? new NamedPipeServerStream(pipeName + UserName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                        server.WaitForConnection();
                        var next = new NamedPipeServerStream(pipeName + UserName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                        using (var reader = new StreamReader(server))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (queue != null)
                                    queue.Enqueue(line);
                                else if (line == "ShutDownTray")
                                    _shutDown = true;
                            }
                        }
                        server = next;
                    }
                    catch (Exception ex)
                    {
                        server?.Dispose();
                        server = null;
                        Log.Exception(ex);
                        Thread.Sleep(1000);
                    }
                }
            }) { IsBackground = true, Name = pipeName }.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (_shutDown)
            {
                Close();
                return;
            }

            string json;
            while (Program.BlockedItemsQueue.TryDequeue(out json))
                ShowBlockedItem(json);
            while (Program.ElevationUACRequestQueue.TryDequeue(out json))
                ShowBlockedItem(JsonConvert.SerializeObject(JsonConvert.DeserializeObject<RequestPermission>(json)?.Action));
            while (Program.NotificationQueue.TryDequeue(out json))
                ShowNotification(json);

            if (!_submitting && Program.OfflinePermissionRequests.Any() && DateTime.UtcNow >= _nextSubmit)
            {
                _submitting = true;
                Task.Run(() =>
                {
                    if (!Program.SubmitOfflinePermissionRequests())
                        _nextSubmit = DateTime.UtcNow.AddSeconds(OfflineSubmitSeconds);
                    _submitting = false;
                });
            }
        }

        private static void ShowBlockedItem(string json)
        {
            try
            {
                var action = JsonConvert.DeserializeObject<EvroRiaAction>(json);
                if (action != null && !Base.IgnoredItems.ContainsKey(Crypto.GetIgnoredItemsKey(action)))
                    new fmElevated(json).Show();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void ShowNotification(string json)
        {
            try
            {
                var notification = JsonConvert.DeserializeObject<EvroRiaNotification>(json);
                if (notification?.NotificationType == NotificationType.DisableOpsAlerts)
                    new fmEngineerAccess(notification).Show();
                else if (!string.IsNullOrEmpty(notification?.Notification))
                    new fmPushNotification().ShowMessage(notification.Notification.Replace("%BrandName%", RegistrySettings.BrandName), Screen.GetWorkingArea(this));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _shutDown = true;
            _timer.Stop();
            _trayIcon.Dispose();
            base.OnFormClosed(e);
        }
    }
}
