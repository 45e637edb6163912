using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using TorsaZa.Common.Constants;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;
using CALTADEX.Service.Logger;

namespace PritaVio
{
    public partial class fmEngineerAccess : Form
    {
        bool _mouseDown;
        Point _lastLocation;
        EvroRiaNotification _pushNotification = new EvroRiaNotification();

        public fmEngineerAccess()
        {
            InitializeComponent();
            lblNotification.Text = string.Empty;
        }

        public fmEngineerAccess(EvroRiaNotification notification) : this()
        {
            _pushNotification = notification;
        }

        private void fmEngineerAccess_Load(object sender, EventArgs e)
        {
            ImageHelper.LoadIcon(value => this.Icon = value, Properties.Resources.trayicon);

            ShowIcon = false;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;

            var rc = Screen.GetWorkingArea(this);
            this.Location = new Point(rc.Right - Size.Width, rc.Bottom - Size.Height);
            GeneratePushMessage();
            GenerateQRCode("Q");

            StartRapidCheckin();
        }

        /// http://stackoverflow.com/questions/2241538/only-have-form-displayed-if-when-its-decided-that-another-form-isnt-needed
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.BringToFront();
        }

        private void GeneratePushMessage()
        {
            if (_pushNotification?.NotificationType != null && _pushNotification.NotificationType == NotificationType.DisableOpsAlerts && !string.IsNullOrEmpty(_pushNotification.Notification))
            {
                var notification = _pushNotification.Notification;

                if (notification.StartsWith(@"{\rtf1\ansi"))
                {
                    lblNotification.Rtf = notification;
                }
                else
                {
                    notification = notification.Replace("<br />", Environment.NewLine).Replace("<br/>", Environment.NewLine).Replace(@"\r\n", Environment.NewLine).Replace("%BrandName%", RegistrySettings.BrandName);
                    lblNotification.Text = notification;
                }

                lblNotification.Height = lblNotification.Height * 3;//adjust height for text allowance
                var offset = lblNotification.Bottom - picQRC.Top + 5;
                picQRC.Top = picQRC.Top + offset;
                lblScanQRC.Top = lblScanQRC.Top + offset;
            }
        }

        private void GenerateQRCode(string level = "Q")
        {
            QRCoder.QRCodeGenerator.ECCLevel correctionLevel = ((level == "L") ? QRCoder.QRCodeGenerator.ECCLevel.L : (level == "M") ? QRCoder.QRCodeGenerator.ECCLevel.M : (level == "Q") ? QRCoder.QRCodeGenerator.ECCLevel.Q : QRCoder.QRCodeGenerator.ECCLevel.H);

            using (QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator())
            {
                var qrCodeString = "https://portal.vendor.example/mobile/qr.aspx?computerId=" + RegistrySettings.ComputerId;
                if (_pushNotification?.NotificationType != null && _pushNotification.NotificationType == NotificationType.DisableOpsAlerts)
                {
                    qrCodeString += "&showDisableOpsMode=true";
                }

                using (QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrCodeString, correctionLevel))
                {
                    using (QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData))
                    {
                        picQRC.Image = qrCode.GetGraphic(4);
                    }
                }
            }
        }

        private void StartRapidCheckin()
        {
            if (_pushNotification?.NotificationType != null && _pushNotification.NotificationType == NotificationType.DisableOpsAlerts)
            {
                Program.StartRapidCheckin(15);
            }
        }
        private void fmEngineerAccess_MouseDown(object sender, MouseEventArgs e)
        {
            _mouseDown = true;
            _lastLocation = e.Location;
        }

        private void fmEngineerAccess_MouseUp(object sender, MouseEventArgs e)
        {
            _mouseDown = false;
        }

        private void fmEngineerAccess_MouseMove(object sender, MouseEventArgs e)
        {
            if (_mouseDown)
            {
                this.Location = new Point(
                    (this.Location.X - _lastLocation.X) + e.X, (this.Location.Y - _lastLocation.Y) + e.Y);

                this.Update();
            }
        }

        private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                using (var pipeClient = new System.IO.Pipes.NamedPipeClientStream("EvroRiaNotificationReceived"))
                {
                    pipeClient.Connect(5000);
                    StreamWriter writer = new StreamWriter(pipeClient);
                    writer.WriteLine(string.Format("EvroRiaNotificationReceived|{0}", _pushNotification.TrayPushNotificationQueueId));
                    writer.Flush();
                    pipeClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void fmEngineerAccess_Shown(object sender, EventArgs e)
        {
            if (_pushNotification?.NotificationType != null && _pushNotification.NotificationType == NotificationType.DisableOpsAlerts && !string.IsNullOrEmpty(_pushNotification.Notification))
            {
                backgroundWorker1.RunWorkerAsync();
            }
        }
    }
}
