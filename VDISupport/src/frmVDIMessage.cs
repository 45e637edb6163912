using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VDISupport
{
    /// <summary>
    /// A small always-on-top message window. The maintenance mode window calls ShowMessage from
    /// background tasks, so the window runs its own message loop on its own thread and later
    /// messages are handed to that thread.
    /// </summary>
    public class frmVDIMessage : Form
    {
        private readonly Label lblMessage = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f), TextAlign = ContentAlignment.MiddleCenter };
        private bool _started;

        public frmVDIMessage()
        {
            Text = "EvroRia Testing Environment";
            ClientSize = new Size(320, 120);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(lblMessage);
        }

        public void ShowMessage(string message)
        {
            lock (lblMessage)
            {
                if (_started)
                {
                    if (IsHandleCreated)
                        BeginInvoke(new Action(() => lblMessage.Text = message));
                    else
                        lblMessage.Text = message;
                    return;
                }
                _started = true;
                lblMessage.Text = message;
            }
            var thread = new Thread(() => Application.Run(this)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
