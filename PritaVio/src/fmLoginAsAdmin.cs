/*
 * Shows a blocked file's path, read from a JSON-serialized action, and switches the visible
 * controls between the update and new-software choices. The constructor deserializes the action
 * before Load reads its path, and UpdateRadioButton recomputes visibility whenever the radio
 * selection changes.
 */
using System;
using TorsaZa.Common.Models;
using System.Windows.Forms;
using System.Drawing;

namespace PritaVio
{
    public partial class fmLoginAsAdmin : Form
    {
        /// <summary>
        /// Static, so each new dialog overwrites the action shared by all instances.
        /// </summary>
        private static EvroRiaAction Action = new EvroRiaAction();

        public fmLoginAsAdmin(string json)
        {
            InitializeComponent();

            // Must run before Load, which reads fullpath from it; a JSON null literal yields null
            // here.
            Action = Newtonsoft.Json.JsonConvert.DeserializeObject<EvroRiaAction>(json);
        }

        private void LoginAsAdmin_Load(object sender, EventArgs e)
        {
            this.CenterToScreen();

            TorsaZa.Common.Helpers.ImageHelper.LoadIcon(value => this.Icon = value, Properties.Resources.trayicon);
            TorsaZa.Common.Helpers.ImageHelper.LoadLogo(value => this.imgLogo.Image = value);
            lblFullPath.Text = Action.fullpath;

        }

        private void flowLayoutPanel6_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Hides everything first so only the checked option's controls show; with neither option
        /// checked, all stay hidden.
        /// </summary>
        protected void UpdateRadioButton()
        {
            ddlExistingApplication.Visible = false;

            lblMatchingApplications.Visible = false;
            ddlMatchingApplications.Visible = false;
            txtApplicationName.Visible = false;

            if (btnIAmUpdatingSoftware.Checked)
            {
                ddlExistingApplication.Visible = true;
            }
            else if (rbIAmInstallingNewSoftware.Checked)
            {

                if (ddlMatchingApplications.Items.Count > 0)
                {
                    //'We have some items loaded.
                    ddlMatchingApplications.Visible = true;
                    lblMatchingApplications.Visible = true;
                }

                txtApplicationName.Visible = true;
            }


        }

        /// <summary>
        /// Both radio buttons sit in flowLayoutPanel6, so checking either one unchecks the other
        /// and fires this handler.
        /// </summary>
        private void btnIAmUpdatingSoftware_CheckedChanged(object sender, EventArgs e)
        {
            UpdateRadioButton();
        }

        private void btnLoginAsAdmin_Click(object sender, EventArgs e)
        {

        }
    }
}
