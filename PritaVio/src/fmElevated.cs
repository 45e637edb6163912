/*
 * Shows a small always-on-top popup for one policy event, which is read from JSON in the
 * constructor, with the wording, buttons and lifetime chosen by the event's action type and
 * result. Load pins the popup to the bottom-right of the working area, applies defaults in
 * SetupRequest, and then lets SetupControls override them, so that order matters. The static
 * ExpireForm deadline is shared by all code paths: hover and move handlers push it back, and a 30
 * ms timer fades the popup and closes it once the deadline passes. Extension names that arrive
 * after the popup opens replace the message through SetMessage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CALTADEX.Service.Logger;
using TorsaZa.Common;
using TorsaZa.Common.Constants;
using TorsaZa.Common.Events;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PritaVio
{
    public partial class fmElevated : Form
    {
        /// <summary>
        /// True between a mouse press and release on the form, the text label or the logo, which
        /// share these handlers; moves drag the window only while it is set.
        /// </summary>
        private bool mouseDown;
        private Point lastLocation;
        /// <summary>
        /// Captured at construction and passed on when the request-sent notice replaces this popup.
        /// </summary>
        private readonly Rectangle _workingArea;

        /// <summary>
        /// Static, so every instance reads and writes one deadline; the initializer only matters
        /// until SetupRequest and SetupControls set it per popup.
        /// </summary>
        public static DateTime ExpireForm = DateTime.UtcNow.AddSeconds(15);

        EvroRiaAction Action = new EvroRiaAction();
        public bool UploadFile = false;

        /// <summary>
        /// Set by SetMessage when an extension name has been written, so the final assignment in
        /// SetupControls does not overwrite it.
        /// </summary>
        private bool _isPathAlreadySet = false;

        public fmElevated(string json)
        {
            InitializeComponent();
            _workingArea  = Screen.GetWorkingArea(this);
            this.DoubleBuffered = true;
            // Replaces the field-initializer instance, so every later member reads the
            // deserialized event.
            Action = JsonConvert.DeserializeObject<EvroRiaAction>(json);
        }

        private void EvroRiaElevated_Load(object sender, EventArgs e)
        {
            ImageHelper.LoadIcon(value => Icon = value, Properties.Resources.trayicon);
            ImageHelper.LoadLogo(value => imgLogo.Image = value);
            ControlBox = false;
            Text = string.Empty;
            TopMost = true;
            var r = Screen.GetWorkingArea(this);
            // Aligns the window's bottom-right corner with the working area's, for example just
            // above a bottom taskbar.
            Location = new Point(r.Right - Size.Width, r.Bottom - Size.Height);
            AcceptButton = btnRequestPermissions;
            // Defaults first: 20 seconds and all controls visible; SetupControls then narrows them
            // per action type.
            SetupRequest();
            SetupControls();
            // At 30 ms per tick and 0.06 opacity per tick, a fully opaque popup fades out in about
            // 17 ticks, roughly half a second.
            timer1.Interval = 30;
            timer1.Enabled = true;
        }
        
        private void fm_MouseDown(object sender, MouseEventArgs e)
        {
            mouseDown = true;
            lastLocation = e.Location;
        }

        private void fm_MouseUp(object sender, MouseEventArgs e)
        {
            mouseDown = false;
        }

        private void fm_MouseMove(object sender, MouseEventArgs e)
        {
            // With more than a minute left, as in the 120-second elevate case, each event adds 5
            // seconds; otherwise the deadline resets to 5 seconds for a permitted action and 15
            // for others. A move with 90 seconds left therefore pushes the deadline to 95.
            if (ExpireForm > DateTime.UtcNow.AddMinutes(1)) ExpireForm = ExpireForm.AddSeconds(5);
            else if (Action.actionid == PolicyAction.Permit.Id) ExpireForm = DateTime.UtcNow.AddSeconds(5);
            else ExpireForm = DateTime.UtcNow.AddSeconds(15);
            if (Opacity < 1) Opacity = 1;

            if (mouseDown)
            {
                // Adds the pointer's movement since the press to the window position, so the
                // grabbed point stays under the cursor. Press and move coordinates come from the
                // same control, so the difference holds for the label and the logo as well.
                Location = new Point(
                    (Location.X - lastLocation.X) + e.X,
                    (Location.Y - lastLocation.Y) + e.Y);

                Update();
            }
        }

        private void SetupControls()
        {
            Opacity = 1;
            string folderPath = Action.fullpath;

            try
            {
                // Shows only the file name, so "C:\Tools\app.exe" becomes "app.exe"; on an
                // exception the full path is kept.
                folderPath = Path.GetFileName(Action.fullpath);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Covers paths that end in a separator, where GetFileName returns an empty string.
            if (string.IsNullOrEmpty(folderPath))
                folderPath = Action.fullpath;

            var txt = string.Empty;

            // Reset before the branches because the extension path may call SetMessage
            // synchronously when the name is already cached.
            _isPathAlreadySet = false;

            // An elevated permit only informs, so both buttons are hidden and the popup lasts 10
            // seconds.
            if (Action.actionType == "elevate" && Action.actionid == PolicyAction.Permit.Id)
            {
                txt = "For your convenience, %BrandName% has elevated %FullPath% to run as a local administrator.";
                ExpireForm = DateTime.UtcNow.AddSeconds(10);
                btnRequestPermissions.Visible = false;
                btnIgnore.Visible = false;
            }
            else if (Action.actionType == "elevate" && Action.actionid == PolicyAction.None.Id)
            {
                txt = "%FullPath% needs to run as a local administrator. Unfortunately, your account is not a local administrator. %BrandName% can help you request permission to run this program as a local administrator.";
                ExpireForm = DateTime.UtcNow.AddSeconds(120);

                // Button visibility comes from the event's request details and replaces the
                // defaults from SetupRequest.
                btnRequestPermissions.Visible = Action.requestDetails.RequestPermission;
                btnIgnore.Visible = Action.requestDetails.IngoreNotifications;

                var elevateTranslations = TrayHelper.GetTrayText(Action.actionType);

                if (elevateTranslations != null)
                {
                    // A translated value replaces the default only when its key exists and is not
                    // blank.
                    if (elevateTranslations.ContainsKey(ContentKey.PopupMessage) && !String.IsNullOrWhiteSpace(elevateTranslations[ContentKey.PopupMessage])) txt = elevateTranslations[ContentKey.PopupMessage];
                    if (elevateTranslations.ContainsKey(ContentKey.PopupRequestButton) && !String.IsNullOrWhiteSpace(elevateTranslations[ContentKey.PopupRequestButton])) btnRequestPermissions.Text = elevateTranslations[ContentKey.PopupRequestButton];
                    if (elevateTranslations.ContainsKey(ContentKey.PopupHideButton) && !String.IsNullOrWhiteSpace(elevateTranslations[ContentKey.PopupHideButton])) btnIgnore.Text = elevateTranslations[ContentKey.PopupHideButton];
                }
            }
            else if (Action.actionType == "execute")
            {
                bool isExtension = false;
                UpdateMessageResearchInformationAsynchronously(Action);

                // Treats a path as a browser extension when it contains "\extensions\" followed by
                // 32 lowercase letters.
                if (Regex.IsMatch(Action.fullpath, "\\\\extensions\\\\[a-z]{32}"))
                {
                    isExtension = true;
                    txt = "To protect you from cybersecurity threats, a browser extension has been blocked. If you want to run this extension, you can Request Access.";
                    UpdateMessageExtensionNameAsynchronously();
                }
                else
                {
                    txt = "To protect you from cybersecurity threats, %FullPath% has been blocked from executing. If you want to run this application, you can Request Access to the application.";
                }
                   
                btnRequestPermissions.Text = "Request Access";
                ExpireForm = DateTime.UtcNow.AddSeconds(20);
                btnRequestPermissions.Visible = Action.requestDetails.RequestPermission;
                btnIgnore.Visible = Action.requestDetails.IngoreNotifications;

                // Policy-specific wording is only looked up when policyid parses to a non-empty
                // GUID.
                if (Action.policyid.ToSafeGuid() != Guid.Empty)
                {
                    var executeTranslations = TrayHelper.GetTrayText(Action.policyid, Action.actionType);
                    if (executeTranslations != null)
                    {
                        // Extensions keep their own message; only the button captions are
                        // translated.
                        if (!isExtension && executeTranslations.ContainsKey(ContentKey.PopupMessage) && !String.IsNullOrWhiteSpace(executeTranslations[ContentKey.PopupMessage])) txt = executeTranslations[ContentKey.PopupMessage];
                        if (executeTranslations.ContainsKey(ContentKey.PopupRequestButton) && !String.IsNullOrWhiteSpace(executeTranslations[ContentKey.PopupRequestButton])) btnRequestPermissions.Text = executeTranslations[ContentKey.PopupRequestButton];
                        if (executeTranslations.ContainsKey(ContentKey.PopupHideButton) && !String.IsNullOrWhiteSpace(executeTranslations[ContentKey.PopupHideButton])) btnIgnore.Text = executeTranslations[ContentKey.PopupHideButton];
                    }
                }
            }
            else if (Action.actionType != "message")
            {
                // Every type other than "elevate", "execute" and "message" uses this wording and a
                // 5-second lifetime. A "message" event matches no branch, so it keeps the defaults
                // and leaves the label empty.
                txt = "Access to %FullPath% has been blocked by a storage policy. If you require access, please select Request Access.";
                btnRequestPermissions.Text = "Request Access";
                ExpireForm = DateTime.UtcNow.AddSeconds(5);

                btnRequestPermissions.Visible = Action.requestDetails.RequestPermission;
                btnIgnore.Visible = Action.requestDetails.IngoreNotifications;


                var executeTranslations = TrayHelper.GetTrayText(Action.policyid, Action.actionType);
                if (executeTranslations != null)
                {
                    if (executeTranslations.ContainsKey(ContentKey.PopupMessage) && !String.IsNullOrWhiteSpace(executeTranslations[ContentKey.PopupMessage])) txt = executeTranslations[ContentKey.PopupMessage];
                    if (executeTranslations.ContainsKey(ContentKey.PopupRequestButton) && !String.IsNullOrWhiteSpace(executeTranslations[ContentKey.PopupRequestButton])) btnRequestPermissions.Text = executeTranslations[ContentKey.PopupRequestButton];
                    if (executeTranslations.ContainsKey(ContentKey.PopupHideButton) && !String.IsNullOrWhiteSpace(executeTranslations[ContentKey.PopupHideButton])) btnIgnore.Text = executeTranslations[ContentKey.PopupHideButton];
                }
            }

            // Tokens are substituted after translation, so translated text can use the same
            // placeholders.
            txt = txt.Replace("%FullPath%", folderPath);
            txt = txt.Replace("%ProcessPath%", Action.processName);
            txt = txt.Replace("%Username%", Action.username);
            txt = txt.Replace("%DateTime%", Action.datetime.ToString());
            txt = txt.Replace("%BrandName%", RegistrySettings.BrandName);

            // Skips this assignment when an extension name has already been written to the label.
            if (!_isPathAlreadySet)
            {
                txtPath.Text = txt;
            }

        }

        private void UpdateMessageExtensionNameAsynchronously()
        {
            // Uses a name that is already known right away; otherwise it starts a lookup and waits
            // for ExtensionNameAdded.
            var extensionName = TrayHelper.CheckExtensionNames(Action.hash);
            
            if(!String.IsNullOrEmpty(extensionName))
            {
                SetMessage(extensionName);
            }
            else
            {
                TrayHelper.GetExtensionName(Action.hash);
                TrayHelper.ExtensionNameAdded += ExtensionNameAddedHandler;
            }
        }

        private void UpdateMessageResearchInformationAsynchronously(EvroRiaAction action)
        {
            // A new research request is only started when CheckResearchInformationRequests has
            // nothing for this path.
            var researchInformation = TrayHelper.CheckResearchInformationRequests(action.fullpath);
            if(researchInformation != null)
            {

            }
            else
            {
                var pendingEntry = new EvroRiaItemDTO(action);
                TrayHelper.GetResearchApplication(pendingEntry, action.fullpath);
            }

        }

        private void fmElevated_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Detaches from the TrayHelper event so that names arriving later no longer reach
                // this closed popup.
                TrayHelper.ExtensionNameAdded -= ExtensionNameAddedHandler;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }
        private void ExtensionNameAddedHandler(NotificationEventArgs e)
        {
            // Looks up the name for the hash carried by the event; an empty hash is ignored.
            if (!String.IsNullOrEmpty(e.ExtensionHash) && e.ExtensionHash == Action.hash)
            {
                var extensionName = TrayHelper.CheckExtensionNames(e.ExtensionHash);
                SetMessage(extensionName);
            }
        }

        private void SetMessage(string name)
        {
            try
            {
                // An empty or null name leaves the current text unchanged.
                if (!String.IsNullOrEmpty(name))
                {
                    Invoke(new Action(() =>
                    {
                        // Marks the label as set before writing it, so a pass of SetupControls
                        // still in progress keeps this text.
                        _isPathAlreadySet = true;
                        txtPath.Text = $"To protect you from cybersecurity threats, '{name}' has been blocked. If you want to run this extension, you can Request Access.";
                    }));
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void timer1_Tick_1(object sender, EventArgs e)
        {
            // Fades only after the deadline; hover and move handlers restore full opacity and move
            // the deadline, so a fade can be stopped midway.
            if (ExpireForm < DateTime.UtcNow)
            {
                Opacity -= 0.06;
                // Form opacity does not go below zero, so after the last subtraction this check
                // closes the form.
                if (Opacity <= 0)
                    Close();
            }
        }

        private void fm_MouseHover(object sender, EventArgs e)
        {
            // Uses the same extension rules as the move handler: 5 more seconds when over a minute
            // remains, otherwise 5 or 15 seconds from now.
            if (ExpireForm > DateTime.UtcNow.AddMinutes(1)) ExpireForm = ExpireForm.AddSeconds(5);
            else if (Action.actionid == PolicyAction.Permit.Id) ExpireForm = DateTime.UtcNow.AddSeconds(5);
            else ExpireForm = DateTime.UtcNow.AddSeconds(15);
            if (Opacity < 1) Opacity = 1;
        }

        private void SetupRequest()
        {
            ExpireForm = DateTime.UtcNow.AddSeconds(20);
            txtPath.Visible = true;
            btnRequestPermissions.Visible = true;
            btnIgnore.Visible = true;
        }

        private void btnRequestPermissions_Click(object sender, EventArgs e)
        {
            // An offline request stored under the ignored-items key, or a pending approval, shows
            // the request-sent notice instead of opening a new request form.
            if (Program.OfflinePermissionRequests.ContainsKey(Crypto.GetIgnoredItemsKey(Action)) ||
                NotificationHelper.HasPendingApproval(Action))
            {
                var frm = new fmPushNotification();
                NotificationHelper.ShowRequestSent(frm, Action, _workingArea);
            }
            else
            {
                var frm = new fmRequestPermission(Action);
                frm.Show();
            }

            // The popup closes on either path, after the follow-up form has been shown.
            CloseForm();
        }

        private void CloseForm()
        {
            Close();
        }

        private void AddIgnoredItem(EvroRiaAction action)
        {
            // TryAdd leaves an existing key unchanged, so repeated clicks store one entry; the set
            // is saved straight away.
            Base.IgnoredItems.TryAdd(Crypto.GetIgnoredItemsKey(action), true);
            Base.SaveIgnoredBlocks();
        }

        private void btnIgnore_Click(object sender, EventArgs e)
        {
            try
            {
                // Closes only when adding and saving succeed; on an exception it is logged and the
                // popup stays open.
                AddIgnoredItem(Action);
                CloseForm();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            CloseForm();
        }

        private void txtPath_Click(object sender, EventArgs e)
        {

        }

        private void label1_Paint(object sender, PaintEventArgs e)
        {

        }

        private void fmElevated_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawRectangle(Pens.Red, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private void fmElevated_Shown(object sender, EventArgs e)
        {
            // Processes pending window messages as soon as the popup first appears.
            Application.DoEvents();
        }
    }
}
