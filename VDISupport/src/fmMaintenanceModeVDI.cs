/*
 * Polls the stored computer settings once a second. For each maintenance mode the current user may
 * end, it builds a panel with a time progress bar, a choice between an existing application and a
 * new name, and end and discard buttons. The click handlers check that choice, record the
 * maintenance id as ended, and start EndMaintenanceMode on a background task, which calls the web
 * API, writes one line to a named pipe, then listens on a second pipe for the completion notice.
 * Static fields carry state between the timer and the handlers. Controls are looked up by name, so
 * the names given when a panel is built must match the names the handlers search for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using TorsaZa.Common;
using TorsaZa.Common.Constants;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Interfaces;
using TorsaZa.Common.Models;
using CALTADEX.Service.Logger;

namespace VDISupport
{
    public partial class fmMaintenanceModeVDI : Form, IMaintenanceMode
    {
        /// <summary>
        /// Set while a mouse button is held over the form or one of the child controls wired to the
        /// drag handlers; fm_MouseMove moves the window only while this is true.
        /// </summary>
        bool _mouseDown;
        /// <summary>
        /// Cursor position at the moment of the press, relative to the control that received it;
        /// used as the drag offset.
        /// </summary>
        Point _lastLocation;
        /// <summary>
        /// Maintenance ids already ended from this window; the timer skips them so their panel is
        /// not rebuilt. Static; an id is taken out again only when ending that mode failed.
        /// </summary>
        static List<string> _endedMaintenanceIds = new List<string>();
        /// <summary>
        /// Serialized MaintenanceModes from the previous tick; a different value on the next tick
        /// clears and rebuilds the panel. Handlers reset it to empty so the following tick always
        /// compares unequal.
        /// </summary>
        static string _maintenanceModeJson = "";
        /// <summary>
        /// Options for the existing-applications list, set by FillApplicationList and copied into
        /// the combo box by the timer.
        /// </summary>
        static fmMaintenanceModeVDI.ApplicationOption[] _applicationOptions;
        /// <summary>
        /// Message window shown while a session is ending; reused for the completion text.
        /// </summary>
        static frmVDIMessage _vdiMessage = null;
        /// <summary>
        /// True once _applicationOptions have been copied into the combo box; reset whenever a new
        /// panel is built, so the next tick fills the fresh combo box.
        /// </summary>
        static bool _applicationsAdded = false;
        /// <summary>
        /// Set to 1 once a task has started listening for the completion notice.
        /// </summary>
        static int _completionListenerStarted = 0;

        /// <summary>
        /// Item type for the combo box, whose DisplayMember and ValueMember point at Name and
        /// Value.
        /// </summary>
        public class ApplicationOption
        {
            public string Name { get; set; }
            public string Value { get; set; }

        }
        /// <summary>
        /// Default application id sent when files are discarded, used in place of a fresh Guid
        /// unless an existing application is selected.
        /// </summary>
        private readonly Guid UnassignedId = Guid.Parse("99999999-9999-9999-9999-999999999999");
        public fmMaintenanceModeVDI()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Turns each ApplicationList into a name plus the id as a string; the timer copies these
        /// into the combo box on a later tick.
        /// </summary>
        public void FillApplicationList(List<ApplicationList> applicationList)
        {
            _applicationOptions = applicationList.Select(a => new ApplicationOption() { Name = a.Name, Value = a.ApplicationId.ToString() }).ToArray();
        }
        /// <summary>
        /// Drag handlers shared by the form, the layout panel and the generated labels and progress
        /// bars.
        /// </summary>
        private void fm_MouseDown(object sender, MouseEventArgs e)
        {
            _mouseDown = true;
            _lastLocation = e.Location;
        }

        private void fm_MouseUp(object sender, MouseEventArgs e)
        {
            _mouseDown = false;
        }

        /// <summary>
        /// Moves the window by the cursor's travel since the press: new X = old X - press X +
        /// current X. Pressing at (20,5) and moving to (30,8) shifts the form by (10,3).
        /// </summary>
        private void fm_MouseMove(object sender, MouseEventArgs e)
        {
            if (Opacity < 100)
                Opacity = 100;
            if (_mouseDown)
            {
                this.Location = new Point(this.Location.X - _lastLocation.X + e.X, this.Location.Y - _lastLocation.Y + e.Y);

                this.Update();
            }
        }

        /// <summary>
        /// Starts hidden with no caption or control box; the timer shows it only while a mode the
        /// user may end is active.
        /// </summary>
        private void MaintenanceMode_Load(object sender, EventArgs e)
        {
            this.ControlBox = false;
            this.Text = String.Empty;
            this.TopMost = true;
            this.Visible = false;
        }
       
        /// <summary>
        /// Runs on a background task started by the click handlers. Shows a wait message and pauses
        /// seven seconds. Then it calls the maintenance mode API with the auth key, maintenance id
        /// and API URL in headers; the response is not read. Next it sends one pipe line and waits
        /// for completion. Any exception before the listening loop is logged, shown in the message
        /// and ends the method, with the mode's panel built again on the next tick.
        /// </summary>
        static void EndMaintenanceMode(string maintenanceId, string applicationId = "", string applicationName = "",
            bool isDiscarded = false)
        {
            _vdiMessage = new frmVDIMessage();
            _vdiMessage.ShowMessage("Please wait while we finish collecting data...");
            string requestUrl = "";
            Thread.Sleep(7000);
            try
            {
                requestUrl = ApiHelper.GetTargetApiUrl(TargetApi.Api) + "/api/maintenancemode?computerid=" +
                             RegistrySettings.ComputerId;
                using (var client = new WebClient())
                {                   
                    client.Headers.Add("AuthKey",
                        RegistrySettings.ComputerAuthKey);
                    client.Headers.Add("MaintenanceId", maintenanceId);                    
                    client.Headers.Add("TLAPIURL", ApiHelper.APIUrl);                  
                    var response = client.DownloadString(requestUrl);                                  
                }               
            
                // Connects with a 45 second timeout. The written line is pipe-delimited: a
                // command, the id, the discard flag as True or False, the application id and the
                // name. A discard with the placeholder selected sends True, UnassignedId and an
                // empty name.
                using (var pipe = new NamedPipeClientStream("EvroRiaEndVDILearning"))
                {                    
                    pipe.Connect(45000);
                   
                    using (var sw = new StreamWriter(pipe) { AutoFlush = true })
                    {                       
                        sw.WriteLine($"EndVDILearning|{maintenanceId}|{isDiscarded}|{applicationId}|{applicationName}");
                    }
                }
                // The first call listens on a second pipe, one client connection at a time, reading each to end
                // of stream. Any line containing the completion marker switches the message to the
                // session-ended text. Errors are logged and retried after a second, and the loop
                // has no exit, so the task keeps listening.
                if (Interlocked.Exchange(ref _completionListenerStarted, 1) == 1)
                    return;
                while (true)
                {
                    try
                    {
                        var serverPipeStream = new NamedPipeServerStream("EvroRiaEndVDILearningCompleted");
                        serverPipeStream.WaitForConnection();
                        var streamReader = new StreamReader(serverPipeStream);
                        string line;
                        while ((line = streamReader.ReadLine()) != null)
                        {
                            if (line.Contains("EndVDILearningCompleted"))
                            {
                                if (_vdiMessage == null)
                                {
                                    _vdiMessage = new frmVDIMessage();
                                }
                                _vdiMessage.ShowMessage(
                                    "The session has ended." + Environment.NewLine + Environment.NewLine +
                                    "Please close this window.");
                                Application.DoEvents();
                            }
                        }
                        serverPipeStream.Close();
                        serverPipeStream.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        Thread.Sleep(1000);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                Console.WriteLine(ex.Message);
                // The mode did not end: the next tick builds its panel again, so that the user can retry.
                _endedMaintenanceIds.Remove(maintenanceId);
                _maintenanceModeJson = "";
                _vdiMessage.ShowMessage("The session could not be ended. Please try again.");
            }
        }
        /// <summary>
        /// Handler for buttons named btn plus the id; Substring(3) strips that prefix. Ends the
        /// mode with no application and without discarding.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            var maintenanceId = button.Name.Substring(3);

            // Recording the id makes the next tick skip this mode, and clearing the json forces
            // that tick to rebuild the panel without it.
            _endedMaintenanceIds.Add(maintenanceId);
            _maintenanceModeJson = "";

            Task.Factory.StartNew(() => EndMaintenanceMode(maintenanceId));
        }
        /// <summary>
        /// Button names are btnMerge_ plus the id, so Substring(9) leaves just the id.
        /// </summary>
        private void btnMerge_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            var maintenanceId = button.Name.Substring(9);

            CloseTestingEnvironment(maintenanceId, false);
        }
        private void btnDiscard_Click(object sender, EventArgs e)
        {
            var button = sender as Button;
            // btnDiscard_ is eleven characters, leaving the maintenance id.
            var maintenanceId = button.Name.Substring(11);

            CloseTestingEnvironment(maintenanceId, true);
        }
        /// <summary>
        /// Reads the radio buttons, combo box and text box by name within the panel of the
        /// maintenance id. The defaults are a new Guid when capturing,
        /// UnassignedId when discarding, and an empty name. Choosing an existing application puts
        /// the selected Value in as the id. The placeholder's Value is empty, so capturing with it
        /// shows an error while discarding keeps the default. Choosing a new application sends the
        /// trimmed text as the name with the fresh Guid as the id.
        /// </summary>
        private void CloseTestingEnvironment(string maintenanceId, bool isDiscarded)
        {
            var error = string.Empty;
            var applicationId = isDiscarded ? UnassignedId.ToString() : Guid.NewGuid().ToString();
            var applicationName = string.Empty;
            var panel = Controls.Find(String.Format("pnl{0}", maintenanceId), true).FirstOrDefault() ?? this;

            // existing appliction selected
            if (panel.Controls.Find("rbAddToExistingVDI", true).FirstOrDefault() is RadioButton rbAddToExisting &&
                rbAddToExisting.Checked)
            {
                var ddlExistingApplications = panel.Controls.Find("ddlExistingApplicationsVDI", true).FirstOrDefault() as ComboBox;
                var selectedApplication = (ApplicationOption)ddlExistingApplications.SelectedItem;
                if (ddlExistingApplications != null && selectedApplication != null &&
                    !string.IsNullOrEmpty(selectedApplication.Value))
                {
                    applicationId = selectedApplication.Value;
                }
                else if (!isDiscarded)
                {
                    ddlExistingApplications.Focus();
                    error = "Please select an installed application";
                }
            }
            // new application selected
            else if (panel.Controls.Find("rbInstallNewVDI", true).FirstOrDefault() is RadioButton rbInstallNew &&
                     rbInstallNew.Checked)
            {
                var txtNewApplication = panel.Controls.Find("txtNewApplicationVDI", true).FirstOrDefault() as TextBox;
                if (txtNewApplication != null && !string.IsNullOrWhiteSpace(txtNewApplication.Text))
                {
                    applicationName = txtNewApplication.Text.Trim();
                }
                else if (!isDiscarded)
                {
                    txtNewApplication.Focus();
                    error = "Please enter a name for a new application";
                }
            }
            // if error message, show label
            if (!string.IsNullOrEmpty(error))
            {
                if (panel.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblError)
                {
                    lblError.Visible = true;
                    lblError.Text = error;
                }
            }
            // if selection, proceed
            else
            {
                _endedMaintenanceIds.Add(maintenanceId);
                _maintenanceModeJson = "";

                Task.Factory.StartNew(() => EndMaintenanceMode(maintenanceId, applicationId, applicationName, isDiscarded));
            }
        }
        /// <summary>
        /// Shows the combo box only while its radio button is checked and hides any earlier error;
        /// the paired handler below does the same for the text box.
        /// </summary>
        private void rbAddToExisting_CheckChanged(object sender, EventArgs e)
        {
            if (!(sender is RadioButton rbAddToExisting))
            {
                return;
            }
            if (!(rbAddToExisting.Parent.Controls.Find("ddlExistingApplicationsVDI", true).FirstOrDefault() is ComboBox ddlExistingApplications))
            {
                return;
            }
            ddlExistingApplications.Visible = rbAddToExisting.Checked;

            if (rbAddToExisting.Parent.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblError)
            {
                lblError.Visible = false;
            }
        }
        private void rbInstallNew_CheckChanged(object sender, EventArgs e)
        {
            if (!(sender is RadioButton rbInstallNew))
            {
                return;
            }
            if (!(rbInstallNew.Parent.Controls.Find("txtNewApplicationVDI", true).FirstOrDefault() is TextBox txtNewApplication))
            {
                return;
            }
            txtNewApplication.Visible = rbInstallNew.Checked;

            if (rbInstallNew.Parent.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblError)
            {
                lblError.Visible = false;
            }

        }
        /// <summary>
        /// Changing the selection hides the error shown by CloseTestingEnvironment.
        /// </summary>
        private void ddlExistingApplications_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (((Control)sender).Parent?.Controls.Find("lblErrorVDI", true).FirstOrDefault() is Label lblError)
            {
                lblError.Visible = false;
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            string userName = Environment.UserDomainName + "\\" + Environment.UserName;
            try
            {
                var computerSettings =
                    JsonConvert.DeserializeObject<ComputerSetting>(
                        RegistrySettings.ComputerSettings);
                int ii = 0;
                var json = JsonConvert.SerializeObject(computerSettings.MaintenanceModes);
                // Rebuilding only on change keeps the user's input between ticks. Any change to
                // the modes, including one forced by this form's handlers, discards it.
                if (json != _maintenanceModeJson)
                {
                    var oldPanels = flowLayoutPanel1.Controls.Cast<Control>().ToList();
                    flowLayoutPanel1.Controls.Clear();
                    oldPanels.ForEach(c => c.Dispose());
                }

                _maintenanceModeJson = json;

                // Sized for all modes but indexed by ii, which counts only the modes that pass the
                // filters.
                Label[] myLabel0 = new Label[computerSettings.MaintenanceModes.Count];
                Button[] myButton = new Button[computerSettings.MaintenanceModes.Count];
                FlowLayoutPanel[] myFlowLayoutPanel = new FlowLayoutPanel[computerSettings.MaintenanceModes.Count];
                ProgressBar[] myProgressBar = new ProgressBar[computerSettings.MaintenanceModes.Count];
                var maintenanceModeActive = 0;
                var isLearning = false;
                foreach (var maintenanceMode in computerSettings.MaintenanceModes)
                {
                    // Reset for each mode; copied to the shared LearningModeActive flag only when
                    // a panel is built.
                    isLearning = false;
                    if (maintenanceMode.Type.ToLower() == "learning")
                    {
                        isLearning = true;
                    }
                    if (_endedMaintenanceIds.Contains(maintenanceMode.MaintenanceId.ToString()))
                        continue;

                    if (maintenanceMode.Users.Count > 0 && !maintenanceMode.Users.Contains(userName.ToUpper()))
                        continue;

                    // Only modes that allow ending count toward visibility and get a panel.
                    if (maintenanceMode.PermitEnd)
                        maintenanceModeActive++;
                    else
                        continue;
                    // Supplies PercentComplete for the progress bar and TimeRemaining for the
                    // button captions.
                    var timeRemainingCountDown =
                        TrayHelper.CalculateRemainingPercentComplete(maintenanceMode.StartDate, maintenanceMode.EndDate);
                    // The panel name, pnl plus the id, decides between building a panel and
                    // refreshing it.
                    if (!this.flowLayoutPanel1.Controls.ContainsKey(String.Format("pnl{0}", maintenanceMode.MaintenanceId)))
                    {
                        myFlowLayoutPanel[ii] = new FlowLayoutPanel();
                        myFlowLayoutPanel[ii].Name = String.Format("pnl{0}", maintenanceMode.MaintenanceId);
                        myFlowLayoutPanel[ii].Width = 250;
                        myFlowLayoutPanel[ii].Height = 70;
                        myProgressBar[ii] = new ProgressBar();
                        myProgressBar[ii].Anchor = AnchorStyles.Left;
                        myProgressBar[ii].Location = new Point(0, 4);
                        myProgressBar[ii].Width = 120;
                        myProgressBar[ii].Enabled = true;
                        myProgressBar[ii].Style = ProgressBarStyle.Blocks;
                        myProgressBar[ii].Height = 18;
                        myProgressBar[ii].Value = timeRemainingCountDown.PercentComplete;
                        myProgressBar[ii].Maximum = 100;
                        myProgressBar[ii].Name = String.Format("pb{0}", maintenanceMode.MaintenanceId);
                        myProgressBar[ii].MouseDown += fm_MouseDown;
                        myProgressBar[ii].MouseMove += fm_MouseMove;
                        myProgressBar[ii].MouseUp += fm_MouseUp;
                        myLabel0[ii] = new Label();
                        myLabel0[ii].Name = String.Format("n{0}", ii);
                        myLabel0[ii].Font = new Font("Segoe UI", 9.5f);
                        if (maintenanceMode.Type.ToLower() == "installation")
                        {
                            myLabel0[ii].Text = $"{RegistrySettings.BrandName} Installation mode is temporarily enabled";
                        }
                        else if (maintenanceMode.Type.ToLower() == "elevation")
                        {
                            maintenanceMode.Type =
                                myLabel0[ii].Text = $"{RegistrySettings.BrandName} Elevation mode is temporarily enabled";
                        }
                        else if (maintenanceMode.Type.ToLower() == "monitoronly")
                        {
                            maintenanceMode.Type =
                                myLabel0[ii].Text = $"{RegistrySettings.BrandName} Monitor Only mode is temporarily enabled";
                        }
                        else if (maintenanceMode.Type.ToLower() == "learning")
                        {
                            maintenanceMode.Type =
                                myLabel0[ii].Text = $"{RegistrySettings.BrandName} Learning mode is temporarily enabled";
                        }
                        else if (maintenanceMode.Type.ToLower() == "tamperoff")
                        {
                            maintenanceMode.Type =
                                myLabel0[ii].Text = $"{RegistrySettings.BrandName} Tamper protection has been temporarily disabled";
                        }
                        myLabel0[ii].Width = 250;
                        myLabel0[ii].Height = 40;
                        myLabel0[ii].MouseDown += fm_MouseDown;
                        myLabel0[ii].MouseMove += fm_MouseMove;
                        myLabel0[ii].MouseUp += fm_MouseUp;
                        myButton[ii] = new Button();
                        myButton[ii].Name = String.Format("btn{0}", maintenanceMode.MaintenanceId);
                        myButton[ii].Text = "End (" + timeRemainingCountDown.TimeRemaining + ")";
                        myButton[ii].Width = 110;
                        myButton[ii].Height = 22;
                        myButton[ii].Click += button1_Click;


                        this.flowLayoutPanel1.Controls.Add(myFlowLayoutPanel[ii]);
                        // Records on the shared base flag whether the mode being built is a
                        // learning mode.
                        TorsaZa.Common.Base.LearningModeActive = isLearning;

                        // Enlarged after it is added, to hold the caption, text, choices, buttons
                        // and progress bar added below.
                        myFlowLayoutPanel[ii].Height = 250;

                        var lblCaption = new Label() { Text = "EvroRia Testing Environment" };
                        lblCaption.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                        lblCaption.Width = 250;
                        lblCaption.Height = 30;
                        lblCaption.MouseDown += fm_MouseDown;
                        lblCaption.MouseMove += fm_MouseMove;
                        lblCaption.MouseUp += fm_MouseUp;
                        myFlowLayoutPanel[ii].Controls.Add(lblCaption);

                        myLabel0[ii].Text = "Prior to closing the EvroRia Testing Environment, choose where to catalog the captured files in your own environment.";
                        myLabel0[ii].Font = new Font("Segoe UI", 8);
                        myFlowLayoutPanel[ii].Controls.Add(myLabel0[ii]);

                        myProgressBar[ii].Width = 235;
                        RadioButton rbAddToExisting = new RadioButton();
                        rbAddToExisting.Name = "rbAddToExistingVDI";
                        rbAddToExisting.Text = "Add to an existing application";
                        rbAddToExisting.Height = 22;
                        rbAddToExisting.Width = 235;
                        // Existing application is the default choice, which is why the combo box
                        // starts visible and the text box hidden.
                        rbAddToExisting.Checked = true;
                        rbAddToExisting.CheckedChanged += rbAddToExisting_CheckChanged;
                        myFlowLayoutPanel[ii].Controls.Add(rbAddToExisting);

                        ComboBox ddlExistingApplications = new ComboBox();
                        ddlExistingApplications.Name = "ddlExistingApplicationsVDI";
                        ddlExistingApplications.Height = 22;
                        ddlExistingApplications.Width = 235;
                        ddlExistingApplications.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                        ddlExistingApplications.AutoCompleteSource = AutoCompleteSource.ListItems;
                        ddlExistingApplications.DropDownStyle = ComboBoxStyle.DropDownList;
                        ddlExistingApplications.DisplayMember = "Name";
                        ddlExistingApplications.ValueMember = "Value";
                        // Placeholder until the timer loads the real list; its empty Value is what
                        // CloseTestingEnvironment rejects when capturing.
                        ddlExistingApplications.Items.Add(new ApplicationOption() { Name = "Loading applications...", Value = "" });
                        ddlExistingApplications.SelectedIndex = 0;
                        ddlExistingApplications.SelectedIndexChanged += ddlExistingApplications_SelectedIndexChanged;
                        _applicationsAdded = false;
                        myFlowLayoutPanel[ii].Controls.Add(ddlExistingApplications);

                        RadioButton rbInstallNew = new RadioButton();
                        rbInstallNew.Name = "rbInstallNewVDI";
                        rbInstallNew.Text = "Install application for the first time";
                        rbInstallNew.Height = 22;
                        rbInstallNew.Width = 235;
                        rbInstallNew.CheckedChanged += rbInstallNew_CheckChanged;
                        myFlowLayoutPanel[ii].Controls.Add(rbInstallNew);

                        TextBox txtNewApplication = new TextBox();
                        txtNewApplication.Name = "txtNewApplicationVDI";
                        txtNewApplication.Height = 22;
                        txtNewApplication.Width = 235;
                        txtNewApplication.MaxLength = 50;
                        txtNewApplication.Visible = false;
                        myFlowLayoutPanel[ii].Controls.Add(txtNewApplication);

                        var lblError = new Label();
                        lblError.Name = "lblErrorVDI";
                        lblError.Text = "";
                        lblError.Font = new Font("Segoe UI", 8, FontStyle.Bold);
                        lblError.ForeColor = Color.Red;
                        lblError.Width = 250;
                        lblError.Height = 22;
                        lblError.MouseDown += fm_MouseDown;
                        lblError.MouseMove += fm_MouseMove;
                        lblError.MouseUp += fm_MouseUp;
                        lblError.Visible = false;
                        myFlowLayoutPanel[ii].Controls.Add(lblError);

                        myButton[ii] = new Button();
                        // Named btnMerge_ plus the id so btnMerge_Click can cut the id back out
                        // and the refresh branch can update the caption.
                        myButton[ii].Name = String.Format("btnMerge_{0}", maintenanceMode.MaintenanceId);
                        myButton[ii].Text = "End and Capture (" + timeRemainingCountDown.TimeRemaining + ")";
                        myButton[ii].Width = 150;
                        myButton[ii].Height = 22;
                        myButton[ii].Click += btnMerge_Click;
                        myFlowLayoutPanel[ii].Controls.Add(myButton[ii]);

                        //  Button Discard
                        var btnMerge = new Button();
                        // Named btnDiscard_ plus the id, which btnDiscard_Click parses.
                        btnMerge.Name = String.Format("btnDiscard_{0}", maintenanceMode.MaintenanceId);
                        btnMerge.Text = "Discard";
                        btnMerge.Width = 80;
                        btnMerge.Height = 22;
                        btnMerge.Click += btnDiscard_Click;
                        myFlowLayoutPanel[ii].Controls.Add(btnMerge);

                        myFlowLayoutPanel[ii].Controls.Add(myProgressBar[ii]);

                        // Places the form in the bottom-right corner of the working area of the
                        // screen it is on.
                        Rectangle workingArea = Screen.GetWorkingArea(this);
                        this.Location = new Point(workingArea.Right - Size.Width, workingArea.Bottom - Size.Height);
                        this.Visible = true;
                    }
                    else
                    {
                        // Existing panels are only refreshed, so the user's choice and typed name
                        // survive from tick to tick.
                        if (Controls.Find(String.Format("pb{0}", maintenanceMode.MaintenanceId), true).FirstOrDefault() is ProgressBar pbProgress)
                        {
                            pbProgress.Value = timeRemainingCountDown.PercentComplete;
                        }
                        if (Controls.Find(String.Format("btnMerge_{0}", maintenanceMode.MaintenanceId), true).FirstOrDefault() is Button btnMerge)
                        {
                            btnMerge.Text = "End and Capture (" + timeRemainingCountDown.TimeRemaining + ")";
                        }

                        // Fills the combo box once after options arrive: a prompt with an empty
                        // Value, then every option, with the prompt selected. Doing this only once
                        // keeps later ticks from resetting the user's selection.
                        if (flowLayoutPanel1.Controls[String.Format("pnl{0}", maintenanceMode.MaintenanceId)].Controls.Find("ddlExistingApplicationsVDI", true).FirstOrDefault() is ComboBox ddlExistingApplications &&
                            _applicationOptions != null && _applicationOptions.Any() && ddlExistingApplications.Items.Count == 1)
                        {
                            ddlExistingApplications.Items.Clear();
                            ddlExistingApplications.Items.Add(new ApplicationOption() { Name = "-- Choose an existing application --", Value = "" });
                            ddlExistingApplications.Items.AddRange(_applicationOptions);
                            ddlExistingApplications.SelectedIndex = 0;
                            _applicationsAdded = true;
                        }
                    }
                    // Reached only by modes that passed the filters, so array slots stay packed
                    // from zero.
                    ii++;
                }


                // Hides the form when no endable mode remains, for example after the last one is
                // ended and then skipped.
                if (maintenanceModeActive > 0)
                    this.Visible = true;
                else
                    this.Visible = false;
            }
            catch (Exception ex)
            {
                // A failure in one tick is only logged; the timer fires again a second later and
                // retries from the stored settings.
                Log.Exception(ex);
            }
       
        }
    }
}
