namespace PritaVio
{
    partial class fmLoginAsAdmin
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmLoginAsAdmin));
            this.backgroundWorker2 = new System.ComponentModel.BackgroundWorker();
            this.flowLayoutPanel5 = new System.Windows.Forms.FlowLayoutPanel();
            this.imgLogo = new System.Windows.Forms.PictureBox();
            this.flowLayoutPanel3 = new System.Windows.Forms.FlowLayoutPanel();
            this.lblRequestType = new System.Windows.Forms.Label();
            this.lblFullPath = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnSendRequest = new System.Windows.Forms.Button();
            this.btnLoginAsAdmin = new System.Windows.Forms.Button();
            this.btnCancelRequest = new System.Windows.Forms.Button();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.flowLayoutPanel6 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnIAmUpdatingSoftware = new System.Windows.Forms.RadioButton();
            this.ddlExistingApplication = new System.Windows.Forms.ComboBox();
            this.rbIAmInstallingNewSoftware = new System.Windows.Forms.RadioButton();
            this.lblMatchingApplications = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.rbUseMatchedApplication = new System.Windows.Forms.RadioButton();
            this.ddlMatchingApplications = new System.Windows.Forms.ComboBox();
            this.txtApplicationName = new System.Windows.Forms.TextBox();
            this.chkPermitWithRingfence = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanel5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgLogo)).BeginInit();
            this.flowLayoutPanel3.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel6.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel5
            // 
            this.flowLayoutPanel5.Controls.Add(this.imgLogo);
            this.flowLayoutPanel5.Controls.Add(this.flowLayoutPanel3);
            this.flowLayoutPanel5.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel5.Location = new System.Drawing.Point(8, 8);
            this.flowLayoutPanel5.Name = "flowLayoutPanel5";
            this.flowLayoutPanel5.Size = new System.Drawing.Size(527, 109);
            this.flowLayoutPanel5.TabIndex = 23;
            // 
            // imgLogo
            // 
            this.imgLogo.Image = ((System.Drawing.Image)(resources.GetObject("imgLogo.Image")));
            this.imgLogo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.imgLogo.Location = new System.Drawing.Point(3, 3);
            this.imgLogo.Name = "imgLogo";
            this.imgLogo.Size = new System.Drawing.Size(104, 100);
            this.imgLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.imgLogo.TabIndex = 22;
            this.imgLogo.TabStop = false;
            // 
            // flowLayoutPanel3
            // 
            this.flowLayoutPanel3.Controls.Add(this.lblRequestType);
            this.flowLayoutPanel3.Controls.Add(this.lblFullPath);
            this.flowLayoutPanel3.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel3.Location = new System.Drawing.Point(113, 3);
            this.flowLayoutPanel3.Name = "flowLayoutPanel3";
            this.flowLayoutPanel3.Size = new System.Drawing.Size(408, 97);
            this.flowLayoutPanel3.TabIndex = 23;
            // 
            // lblRequestType
            // 
            this.lblRequestType.AutoSize = true;
            this.lblRequestType.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold);
            this.lblRequestType.Location = new System.Drawing.Point(3, 0);
            this.lblRequestType.Name = "lblRequestType";
            this.lblRequestType.Size = new System.Drawing.Size(172, 30);
            this.lblRequestType.TabIndex = 0;
            this.lblRequestType.Text = "Login as Admin";
            // 
            // lblFullPath
            // 
            this.lblFullPath.AutoSize = true;
            this.lblFullPath.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.lblFullPath.Location = new System.Drawing.Point(8, 30);
            this.lblFullPath.Margin = new System.Windows.Forms.Padding(8, 0, 3, 0);
            this.lblFullPath.Name = "lblFullPath";
            this.lblFullPath.Size = new System.Drawing.Size(74, 17);
            this.lblFullPath.TabIndex = 1;
            this.lblFullPath.Text = "%FullPath%";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.btnSendRequest);
            this.flowLayoutPanel1.Controls.Add(this.btnLoginAsAdmin);
            this.flowLayoutPanel1.Controls.Add(this.btnCancelRequest);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(5, 429);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(534, 51);
            this.flowLayoutPanel1.TabIndex = 43;
            // 
            // btnSendRequest
            // 
            this.btnSendRequest.BackColor = System.Drawing.Color.FromArgb(0, 61, 109);
            this.btnSendRequest.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSendRequest.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.btnSendRequest.ForeColor = System.Drawing.Color.White;
            this.btnSendRequest.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnSendRequest.Location = new System.Drawing.Point(3, 4);
            this.btnSendRequest.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnSendRequest.Name = "btnSendRequest";
            this.btnSendRequest.Size = new System.Drawing.Size(170, 41);
            this.btnSendRequest.TabIndex = 4;
            this.btnSendRequest.Text = "Send Request";
            this.btnSendRequest.UseVisualStyleBackColor = false;
            // 
            // btnLoginAsAdmin
            // 
            this.btnLoginAsAdmin.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.btnLoginAsAdmin.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnLoginAsAdmin.Location = new System.Drawing.Point(179, 4);
            this.btnLoginAsAdmin.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnLoginAsAdmin.Name = "btnLoginAsAdmin";
            this.btnLoginAsAdmin.Size = new System.Drawing.Size(170, 41);
            this.btnLoginAsAdmin.TabIndex = 5;
            this.btnLoginAsAdmin.Text = "Login as Admin";
            this.btnLoginAsAdmin.UseVisualStyleBackColor = true;
            this.btnLoginAsAdmin.Click += new System.EventHandler(this.btnLoginAsAdmin_Click);
            // 
            // btnCancelRequest
            // 
            this.btnCancelRequest.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.btnCancelRequest.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancelRequest.Location = new System.Drawing.Point(355, 4);
            this.btnCancelRequest.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCancelRequest.Name = "btnCancelRequest";
            this.btnCancelRequest.Size = new System.Drawing.Size(170, 41);
            this.btnCancelRequest.TabIndex = 6;
            this.btnCancelRequest.Text = "Cancel";
            this.btnCancelRequest.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.AutoSize = true;
            this.flowLayoutPanel2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel2.Location = new System.Drawing.Point(0, 647);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new System.Drawing.Size(549, 0);
            this.flowLayoutPanel2.TabIndex = 50;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.AutoSize = true;
            this.tableLayoutPanel3.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel3.ColumnCount = 1;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel3.Size = new System.Drawing.Size(549, 0);
            this.tableLayoutPanel3.TabIndex = 49;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
            // 
            // flowLayoutPanel6
            // 
            this.flowLayoutPanel6.AutoSize = true;
            this.flowLayoutPanel6.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel6.BackColor = System.Drawing.Color.WhiteSmoke;
            this.flowLayoutPanel6.Controls.Add(this.flowLayoutPanel5);
            this.flowLayoutPanel6.Controls.Add(this.btnIAmUpdatingSoftware);
            this.flowLayoutPanel6.Controls.Add(this.ddlExistingApplication);
            this.flowLayoutPanel6.Controls.Add(this.rbIAmInstallingNewSoftware);
            this.flowLayoutPanel6.Controls.Add(this.lblMatchingApplications);
            this.flowLayoutPanel6.Controls.Add(this.panel1);
            this.flowLayoutPanel6.Controls.Add(this.ddlMatchingApplications);
            this.flowLayoutPanel6.Controls.Add(this.txtApplicationName);
            this.flowLayoutPanel6.Controls.Add(this.chkPermitWithRingfence);
            this.flowLayoutPanel6.Controls.Add(this.flowLayoutPanel1);
            this.flowLayoutPanel6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel6.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel6.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel6.Name = "flowLayoutPanel6";
            this.flowLayoutPanel6.Padding = new System.Windows.Forms.Padding(5);
            this.flowLayoutPanel6.Size = new System.Drawing.Size(549, 647);
            this.flowLayoutPanel6.TabIndex = 48;
            this.flowLayoutPanel6.Paint += new System.Windows.Forms.PaintEventHandler(this.flowLayoutPanel6_Paint);
            // 
            // btnIAmUpdatingSoftware
            // 
            this.btnIAmUpdatingSoftware.AutoSize = true;
            this.btnIAmUpdatingSoftware.Location = new System.Drawing.Point(8, 123);
            this.btnIAmUpdatingSoftware.Name = "btnIAmUpdatingSoftware";
            this.btnIAmUpdatingSoftware.Size = new System.Drawing.Size(272, 17);
            this.btnIAmUpdatingSoftware.TabIndex = 46;
            this.btnIAmUpdatingSoftware.TabStop = true;
            this.btnIAmUpdatingSoftware.Text = "I am updating an application that is already permitted";
            this.btnIAmUpdatingSoftware.UseVisualStyleBackColor = true;
            this.btnIAmUpdatingSoftware.CheckedChanged += new System.EventHandler(this.btnIAmUpdatingSoftware_CheckedChanged);
            // 
            // ddlExistingApplication
            // 
            this.ddlExistingApplication.FormattingEnabled = true;
            this.ddlExistingApplication.Location = new System.Drawing.Point(8, 146);
            this.ddlExistingApplication.Name = "ddlExistingApplication";
            this.ddlExistingApplication.Size = new System.Drawing.Size(527, 21);
            this.ddlExistingApplication.TabIndex = 45;
            // 
            // rbIAmInstallingNewSoftware
            // 
            this.rbIAmInstallingNewSoftware.AutoSize = true;
            this.rbIAmInstallingNewSoftware.Location = new System.Drawing.Point(8, 173);
            this.rbIAmInstallingNewSoftware.Name = "rbIAmInstallingNewSoftware";
            this.rbIAmInstallingNewSoftware.Size = new System.Drawing.Size(154, 17);
            this.rbIAmInstallingNewSoftware.TabIndex = 47;
            this.rbIAmInstallingNewSoftware.TabStop = true;
            this.rbIAmInstallingNewSoftware.Text = "I am installing new software";
            this.rbIAmInstallingNewSoftware.UseVisualStyleBackColor = true;
            // 
            // lblMatchingApplications
            // 
            this.lblMatchingApplications.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.lblMatchingApplications.Location = new System.Drawing.Point(8, 193);
            this.lblMatchingApplications.Name = "lblMatchingApplications";
            this.lblMatchingApplications.Padding = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.lblMatchingApplications.Size = new System.Drawing.Size(527, 46);
            this.lblMatchingApplications.TabIndex = 42;
            this.lblMatchingApplications.Text = "This file appears to match a known or existing application. Select the matching application or select create a new application defintion";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.rbUseMatchedApplication);
            this.panel1.Location = new System.Drawing.Point(8, 242);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(468, 100);
            this.panel1.TabIndex = 49;
            // 
            // rbUseMatchedApplication
            // 
            this.rbUseMatchedApplication.AutoSize = true;
            this.rbUseMatchedApplication.Location = new System.Drawing.Point(16, 16);
            this.rbUseMatchedApplication.Name = "rbUseMatchedApplication";
            this.rbUseMatchedApplication.Size = new System.Drawing.Size(154, 17);
            this.rbUseMatchedApplication.TabIndex = 50;
            this.rbUseMatchedApplication.TabStop = true;
            this.rbUseMatchedApplication.Text = "I am installing new software";
            this.rbUseMatchedApplication.UseVisualStyleBackColor = true;
            // 
            // ddlMatchingApplications
            // 
            this.ddlMatchingApplications.FormattingEnabled = true;
            this.ddlMatchingApplications.Location = new System.Drawing.Point(8, 348);
            this.ddlMatchingApplications.Name = "ddlMatchingApplications";
            this.ddlMatchingApplications.Size = new System.Drawing.Size(527, 21);
            this.ddlMatchingApplications.TabIndex = 48;
            // 
            // txtApplicationName
            // 
            this.txtApplicationName.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.txtApplicationName.Location = new System.Drawing.Point(8, 375);
            this.txtApplicationName.MaxLength = 255;
            this.txtApplicationName.Name = "txtApplicationName";
            this.txtApplicationName.Size = new System.Drawing.Size(527, 24);
            this.txtApplicationName.TabIndex = 2;
            this.txtApplicationName.Visible = false;
            // 
            // chkPermitWithRingfence
            // 
            this.chkPermitWithRingfence.AutoSize = true;
            this.chkPermitWithRingfence.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.chkPermitWithRingfence.Location = new System.Drawing.Point(8, 405);
            this.chkPermitWithRingfence.Name = "chkPermitWithRingfence";
            this.chkPermitWithRingfence.Size = new System.Drawing.Size(262, 21);
            this.chkPermitWithRingfence.TabIndex = 3;
            this.chkPermitWithRingfence.Text = "Attach a copy of the file with the request";
            this.chkPermitWithRingfence.UseVisualStyleBackColor = true;
            // 
            // fmLoginAsAdmin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(549, 647);
            this.Controls.Add(this.flowLayoutPanel2);
            this.Controls.Add(this.tableLayoutPanel3);
            this.Controls.Add(this.flowLayoutPanel6);
            this.Name = "fmLoginAsAdmin";
            this.Text = "LoginAsAdmin";
            this.Load += new System.EventHandler(this.LoginAsAdmin_Load);
            this.flowLayoutPanel5.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgLogo)).EndInit();
            this.flowLayoutPanel3.ResumeLayout(false);
            this.flowLayoutPanel3.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel6.ResumeLayout(false);
            this.flowLayoutPanel6.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.BackgroundWorker backgroundWorker2;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel5;
        private System.Windows.Forms.PictureBox imgLogo;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel3;
        private System.Windows.Forms.Label lblRequestType;
        private System.Windows.Forms.Label lblFullPath;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button btnSendRequest;
        private System.Windows.Forms.Button btnCancelRequest;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel6;
        private System.Windows.Forms.Button btnLoginAsAdmin;
        private System.Windows.Forms.Label lblMatchingApplications;
        private System.Windows.Forms.TextBox txtApplicationName;
        private System.Windows.Forms.CheckBox chkPermitWithRingfence;
        private System.Windows.Forms.ComboBox ddlExistingApplication;
        private System.Windows.Forms.RadioButton btnIAmUpdatingSoftware;
        private System.Windows.Forms.RadioButton rbIAmInstallingNewSoftware;
        private System.Windows.Forms.ComboBox ddlMatchingApplications;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.RadioButton rbUseMatchedApplication;
    }
}
