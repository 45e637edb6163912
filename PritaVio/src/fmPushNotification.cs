using System;
using System.Drawing;
using System.Windows.Forms;

namespace PritaVio
{
    /// <summary>
    /// A short always-on-top notice in the bottom-right corner that closes itself after ten
    /// seconds or when clicked.
    /// </summary>
    public class fmPushNotification : Form
    {
        private readonly Label lblMessage = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f), Padding = new Padding(10) };
        private readonly Timer timerClose = new Timer { Interval = 10000 };

        public fmPushNotification()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(300, 100);
            StartPosition = FormStartPosition.Manual;
            Controls.Add(lblMessage);
            lblMessage.Click += (sender, e) => Close();
            timerClose.Tick += (sender, e) => Close();
            FormClosed += (sender, e) => timerClose.Dispose();
        }

        public void ShowMessage(string message, Rectangle workingArea)
        {
            lblMessage.Text = message;
            Location = new Point(workingArea.Right - Width, workingArea.Bottom - Height);
            Show();
            timerClose.Start();
        }
    }
}
