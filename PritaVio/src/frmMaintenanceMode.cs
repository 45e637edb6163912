/*
 * Shows a borderless, always-on-top notice listing the maintenance modes in the stored computer
 * settings that apply to the current user and may be ended early, each with a progress bar and an
 * End button. A one-second timer re-reads the settings, rebuilds the rows when the serialized mode
 * list changes, and otherwise only refreshes each row's countdown and bar. Clicking End records
 * the mode's id so later ticks skip it, and sends the end request on a background task. The static
 * mode JSON is shared between the tick, which writes it, and the end request, which reads it to
 * find the mode type and then clears it. The mouse handlers let the user drag the window by its
 * background or by any row control.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Threading.Tasks;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;
using CALTADEX.Service.Logger;

namespace PritaVio
{
    public class frmMaintenanceMode : Form
    {
        /// <summary>
        /// Ids whose End button was clicked; an id is taken out again only when ending that mode
        /// failed, so an ended mode stays hidden until the process restarts.
        /// </summary>
        private static List<string> _endedMaintenanceIds = new List<string>();
        /// <summary>
        /// Lowercased mode types whose end request waits seven seconds before it is sent.
        /// </summary>
        private static List<string> _delayModes = new List<string> { "installation", "learning", "learninghashonly" };
        /// <summary>
        /// The last mode list serialized by the tick, used both to detect changes and to look up a
        /// mode's type.
        /// </summary>
        private static string _maintenanceModeJson = "";

        private FlowLayoutPanel flowLayoutPanel1;
        private Timer timer1;
        private IContainer components = null;

        public frmMaintenanceMode()
        {
            InitializeComponent();
        }

        private bool _mouseDown;
        private Point _lastLocation;

        private void fm_MouseDown(object sender, MouseEventArgs e)
        {
            _mouseDown = true;
            // Remembers the press point in the coordinates of the control that raised the event,
            // so the move handler can shift the form by the offset from it.
            _lastLocation = e.Location;
        }

        private void fm_MouseUp(object sender, MouseEventArgs e)
        {
            _mouseDown = false;
        }

        private void fm_MouseMove(object sender, MouseEventArgs e)
        {
            if (Opacity < 100) Opacity = 100;

            if (_mouseDown)
            {
                // If the press was at (20,10) and the move is reported at (25,12), the form shifts
                // by (5,2), so the grabbed point stays under the cursor.
                this.Location = new Point(
                    (this.Location.X - _lastLocation.X) + e.X, (this.Location.Y - _lastLocation.Y) + e.Y);

                this.Update();
            }
        }
        /// <summary>
        /// Hides the caption and starts the form hidden, so it only appears once a tick finds a
        /// mode to show.
        /// </summary>
        private void MaintenanceMode_Load(object sender, EventArgs e)
        {
            ControlBox = false;
            Text = string.Empty;
            TopMost = true;
            Visible = false;
        }

        private static void EndMaintenanceMode(string maintenanceId)
        {
            // The type has to be read before the JSON is cleared, because the lookup deserializes
            // that JSON.
            var maintenanceModeType = GetMaintenanceModeType(maintenanceId);
            // Clearing the stored JSON makes the next tick see a change and rebuild the panel,
            // which drops the ended row.
            _maintenanceModeJson = "";
            if (_delayModes.Contains(maintenanceModeType))
            {
                // This blocks only the background task started by the click, not the UI thread.
                System.Threading.Thread.Sleep(7000);
            }
            try
            {
                // Sends a GET request with the computer id in the query string and the key and
                // mode id in headers; the response is read and discarded.
                var apiUrl = ApiHelper.GetTargetApiUrl(TorsaZa.Common.Constants.TargetApi.Api) + "/api/maintenancemode?computerid=" + RegistrySettings.ComputerId;
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers.Add("AuthKey", RegistrySettings.ComputerAuthKey);
                    webClient.Headers.Add("MaintenanceId", maintenanceId);
                    webClient.Headers.Add("TLAPIURL", ApiHelper.APIUrl);
                    string result = webClient.DownloadString(apiUrl);
                }
            }

            catch (Exception ex)
            {
                // The mode did not end: the next tick shows its row again, so that the user can retry.
                Log.Exception(ex);
                Console.WriteLine(ex.Message);
                _endedMaintenanceIds.Remove(maintenanceId);
                _maintenanceModeJson = "";
            }
        }

        private static string GetMaintenanceModeType(string maintenanceId)
        {
            var maintenanceModes = JsonConvert.DeserializeObject<List<MaintenanceMode>>(_maintenanceModeJson);
            // A null list or no matching id gives null, and null is not in the delay list, so no
            // wait happens.
            MaintenanceMode maintenanceMode = maintenanceModes?.Find((MaintenanceMode mm) => mm.MaintenanceId.ToString() == maintenanceId);
            return maintenanceMode?.Type.ToLower();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            // Buttons are named "btn" plus the mode id, so "btn42" gives "42".
            string str = button.Name.Substring(3);
            _endedMaintenanceIds.Add(str);
            Task.Factory.StartNew(() => EndMaintenanceMode(str));
        }

        private void rbAddToExisting_CheckChanged(object sender, EventArgs e)
        {
            // Controls are found by name anywhere in the form, and each handler returns quietly if
            // one is absent.
            if (!(this.Controls.Find("ddlExistingApplicationsVDI", true).FirstOrDefault() is ComboBox cbxVDISelect))
                return;
            cbxVDISelect.Visible = ((RadioButton)sender).Checked;
            if (!(this.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblErrorVDI))
                return;
            lblErrorVDI.Visible = false;
        }

        private void rbInstallNew_CheckChanged(object sender, EventArgs e)
        {
            if (!(this.Controls.Find("txtNewApplicationVDI", true).FirstOrDefault() is TextBox txtVDI))
                return;
            txtVDI.Visible = ((RadioButton)sender).Checked;
            if (!(this.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblErrorVDI))
                return;
            lblErrorVDI.Visible = false;
        }

        private void ddlExistingApplications_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!(this.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblErrorVDI))
                return;
            lblErrorVDI.Visible = false;
        }

        /// <summary>
        /// Runs every second on the UI thread, so the form's controls can be changed here directly.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            string strCurrentDomainAccount = Environment.UserDomainName + "\\" + Environment.UserName;

            try
            {
                var computerSetting = JsonConvert.DeserializeObject<ComputerSetting>(RegistrySettings.ComputerSettings);
                Int32 i = 0;
                var maintenanceMode = JsonConvert.SerializeObject(computerSetting.MaintenanceModes);

                // When the list is unchanged, the existing rows stay and are updated in place
                // below.
                if (maintenanceMode != _maintenanceModeJson)
                {
                    flowLayoutPanel1.Controls.Clear();
                }
                _maintenanceModeJson = maintenanceMode;

                // The arrays are sized to the full list, and i advances only for shown modes, so
                // it never goes past their end.
                Label[] n = new Label[computerSetting.MaintenanceModes.Count];
                Button[] btn = new Button[computerSetting.MaintenanceModes.Count];
                FlowLayoutPanel[] pnlL0 = new FlowLayoutPanel[computerSetting.MaintenanceModes.Count];
                ProgressBar[] pbCounter = new ProgressBar[computerSetting.MaintenanceModes.Count];
                Int32 count = 0;

                foreach (MaintenanceMode mode in computerSetting.MaintenanceModes)
                {
                    // Skips modes already ended here, modes limited to other users (an empty user
                    // list means everyone), and modes whose UTC start is still ahead.
                    if ((_endedMaintenanceIds.Contains(mode.MaintenanceId.ToString()) || mode.Users.Count > 0 && !mode.Users.Contains(strCurrentDomainAccount.ToUpper())) || mode.StartDate > DateTime.UtcNow)
                        continue;
                    // count is the number of rows shown, and it decides the form's visibility
                    // after the loop.
                    if (mode.PermitEnd)
                        count++;
                    else
                        continue;
                    // Returns the PercentComplete that drives the bar and the TimeRemaining text
                    // shown on the button.
                    var remaining = TrayHelper.CalculateRemainingPercentComplete(mode.StartDate, mode.EndDate);
                    // Rows are added directly to flowLayoutPanel1, so checking its own child
                    // collection by name is enough to find them.
                    if (!flowLayoutPanel1.Controls.ContainsKey($"pnl{mode.MaintenanceId}"))
                    {
                        pnlL0[i] = new FlowLayoutPanel();
                        pnlL0[i].Name = $"pnl{mode.MaintenanceId}";
                        pnlL0[i].Width = 250;
                        pnlL0[i].Height = 70;

                        pbCounter[i] = new ProgressBar();
                        pbCounter[i].Anchor = AnchorStyles.Left;
                        pbCounter[i].Location = new Point(0, 4);
                        pbCounter[i].Width = 120;
                        pbCounter[i].Enabled = true;
                        pbCounter[i].Style = ProgressBarStyle.Blocks;
                        pbCounter[i].Height = 18;
                        pbCounter[i].Value = remaining.PercentComplete;
                        pbCounter[i].Maximum = 100;
                        pbCounter[i].Name = $"pb{mode.MaintenanceId}";
                        // Row controls forward their mouse events to the drag handlers so the
                        // window can be dragged from anywhere on it.
                        pbCounter[i].MouseDown += new MouseEventHandler(fm_MouseDown);
                        pbCounter[i].MouseMove += new MouseEventHandler(fm_MouseMove);
                        pbCounter[i].MouseUp += new MouseEventHandler(fm_MouseUp);

                        n[i] = new Label();
                        n[i].Name = $"n{i}";
                        n[i].Font = new Font("Segoe UI", 9.5f);
                        // Only the listed types get a label text; any other type leaves the label
                        // empty.
                        if (mode.Type.ToLower() == "installation")
                            n[i].Text = RegistrySettings.BrandName + " Installation mode is temporarily enabled";
                        else if (mode.Type.ToLower() == "elevation")
                            mode.Type = n[i].Text = RegistrySettings.BrandName + " Elevation mode is temporarily enabled";
                        else if (mode.Type.ToLower() == "monitoronly")
                            mode.Type = n[i].Text = RegistrySettings.BrandName + " Monitor Only mode is temporarily enabled";
                        else if (mode.Type.ToLower() == "learning")
                            mode.Type = n[i].Text = RegistrySettings.BrandName + " Learning mode is temporarily enabled";
                        else if (mode.Type.ToLower() == "tamperoff")
                            mode.Type = n[i].Text = RegistrySettings.BrandName + " Tamper protection has been temporarily disabled";
                        else if (mode.Type.ToLower() == "disableopsalerts")
                            mode.Type = n[i].Text = RegistrySettings.BrandName + " Ops Alerts have been temporarily disabled";
                        n[i].Width = 250;
                        n[i].Height = 40;

                        n[i].MouseDown += new MouseEventHandler(fm_MouseDown);
                        n[i].MouseMove += new MouseEventHandler(fm_MouseMove);
                        n[i].MouseUp += new MouseEventHandler(fm_MouseUp);

                        btn[i] = new Button();
                        btn[i].Name = $"btn{mode.MaintenanceId}";
                        btn[i].Text = "End (" + remaining.TimeRemaining + ")";
                        btn[i].Width = 110;
                        btn[i].Height = 22;
                        // Every End button shares one handler, which reads the mode id back from
                        // the button's name.
                        btn[i].Click += new EventHandler(button1_Click);

                        flowLayoutPanel1.Controls.Add(pnlL0[i]);
                        pnlL0[i].Controls.Add(n[i]);
                        pnlL0[i].Controls.Add(pbCounter[i]);
                        pnlL0[i].Controls.Add(btn[i]);

                        // Moves the form to the bottom-right corner of the working area of its
                        // screen whenever a new row is added.
                        var workingArea = Screen.GetWorkingArea(this);
                        Location = new Point(workingArea.Right - Size.Width, workingArea.Bottom - Size.Height);
                        Visible = true;
                    }
                    else
                    {
                        // The search is recursive because the button and bar sit inside the row
                        // panel, not directly in the form.
                        var button = this.Controls.Find($"btn{mode.MaintenanceId}", true).FirstOrDefault() as Button;
                        if (button != null)
                        {
                            button.Text = "End (" + remaining.TimeRemaining + ")";
                        }

                        var progressBar = this.Controls.Find($"pb{mode.MaintenanceId}", true).FirstOrDefault() as ProgressBar;
                        if (progressBar != null)
                        {
                            progressBar.Value = remaining.PercentComplete;
                        }
                    }
                    i = i + 1;
                }
                // With no shown modes the form hides, and it reappears on a later tick if a mode
                // becomes eligible.
                if (count > 0)
                    Visible = true;
                else
                    Visible = false;

            }
            catch (Exception ex)
            {
                // Any failure, such as unreadable settings JSON, is logged, and the form keeps its
                // current state until the next tick.
                Log.Exception(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container that owns the timer, which stops its ticks.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the empty form and its top-down auto-sizing panel, and starts the one-second
        /// timer at once; the handlers are wired here so the window can be dragged from the form or
        /// the panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.timer1 = new Timer(this.components);
            this.SuspendLayout();

            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel1.BackColor = Color.Transparent;
            this.flowLayoutPanel1.Dock = DockStyle.Fill;
            this.flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            this.flowLayoutPanel1.Location = new Point(10, 7);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new Size(235, 596);
            this.flowLayoutPanel1.TabIndex = 0;
            this.flowLayoutPanel1.MouseDown += new MouseEventHandler(fm_MouseDown);
            this.flowLayoutPanel1.MouseMove += new MouseEventHandler(fm_MouseMove);
            this.flowLayoutPanel1.MouseUp += new MouseEventHandler(fm_MouseUp);

            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(timer1_Tick);

            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BackColor = Color.White;
            this.ClientSize = new Size(255, 613);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Name = "frmMaintenanceMode";
            this.Opacity = 0.9;
            this.Padding = new Padding(10, 7, 10, 10);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "MaintenanceMode";
            this.TopMost = true;
            this.Load += new EventHandler(MaintenanceMode_Load);
            this.MouseDown += new MouseEventHandler(fm_MouseDown);
            this.MouseMove += new MouseEventHandler(fm_MouseMove);
            this.MouseUp += new MouseEventHandler(fm_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
