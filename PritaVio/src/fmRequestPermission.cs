using System;
using System.Drawing;
using System.Windows.Forms;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;

namespace PritaVio
{
    /// <summary>
    /// Asks the user why access is needed and queues the permission request: it is saved to the
    /// offline requests file and the main window submits it as soon as the API answers.
    /// </summary>
    public class fmRequestPermission : Form
    {
        private readonly EvroRiaAction _action;
        private readonly TextBox txtReason = new TextBox { Name = "txtReason", Multiline = true, Width = 360, Height = 60 };
        private readonly TextBox txtEmail = new TextBox { Name = "txtEmail", Width = 360 };
        private readonly Button btnSend = new Button { Name = "btnSend", Text = "Send Request", Width = 110 };
        private readonly Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Width = 80 };

        public fmRequestPermission(EvroRiaAction action)
        {
            _action = action;
            Text = RegistrySettings.BrandName + " Request Access";
            ClientSize = new Size(384, 230);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MaximizeBox = false;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
            panel.Controls.Add(new Label { Text = action.fullpath, Width = 360, Height = 32 });
            panel.Controls.Add(new Label { Text = "Why do you need access?", Width = 360 });
            panel.Controls.Add(txtReason);
            panel.Controls.Add(new Label { Text = "Your email address (optional)", Width = 360 });
            panel.Controls.Add(txtEmail);
            var buttons = new FlowLayoutPanel { Width = 360, Height = 32 };
            buttons.Controls.Add(btnSend);
            buttons.Controls.Add(btnCancel);
            panel.Controls.Add(buttons);
            Controls.Add(panel);
            AcceptButton = btnSend;
            CancelButton = btnCancel;
            btnSend.Click += btnSend_Click;
            btnCancel.Click += (sender, e) => Close();
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            var request = new RequestPermission
            {
                Action = _action,
                SendNotification = "true",
                StatusId = "1",
                RequestorReason = txtReason.Text.Trim(),
                RequestorEmailAddress = txtEmail.Text.Trim()
            };
            if (Program.AddAndSaveOfflinePermissionRequests(request))
                NotificationHelper.ShowRequestSent(new fmPushNotification(), _action, Screen.GetWorkingArea(this));
            else
                MessageBox.Show(this, "The request could not be saved.", Text);
            Close();
        }
    }
}
