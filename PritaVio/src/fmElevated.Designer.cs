namespace PritaVio
{
    partial class fmElevated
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmElevated));
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnRequestPermissions = new System.Windows.Forms.Button();
            this.btnIgnore = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.txtPath = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.imgLogo = new System.Windows.Forms.PictureBox();
            this.backgroundWorker2 = new System.ComponentModel.BackgroundWorker();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.imgLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.AutoSize = true;
            this.flowLayoutPanel2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel2.Location = new System.Drawing.Point(0, 140);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            this.flowLayoutPanel2.Size = new System.Drawing.Size(524, 0);
            this.flowLayoutPanel2.TabIndex = 44;
            // 
            // btnRequestPermissions
            // 
            this.btnRequestPermissions.BackColor = System.Drawing.Color.FromArgb(0, 61, 109);
            this.btnRequestPermissions.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRequestPermissions.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.btnRequestPermissions.ForeColor = System.Drawing.Color.White;
            this.btnRequestPermissions.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnRequestPermissions.Location = new System.Drawing.Point(228, 100);
            this.btnRequestPermissions.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnRequestPermissions.Name = "btnRequestPermissions";
            this.btnRequestPermissions.Size = new System.Drawing.Size(144, 32);
            this.btnRequestPermissions.TabIndex = 1;
            this.btnRequestPermissions.Text = "Request Elevation";
            this.btnRequestPermissions.UseVisualStyleBackColor = false;
            this.btnRequestPermissions.Click += new System.EventHandler(this.btnRequestPermissions_Click);
            this.btnRequestPermissions.MouseHover += new System.EventHandler(this.fm_MouseHover);
            this.btnRequestPermissions.MouseMove += new System.Windows.Forms.MouseEventHandler(this.fm_MouseMove);
            // 
            // btnIgnore
            // 
            this.btnIgnore.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.btnIgnore.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnIgnore.Location = new System.Drawing.Point(381, 100);
            this.btnIgnore.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnIgnore.Name = "btnIgnore";
            this.btnIgnore.Size = new System.Drawing.Size(131, 33);
            this.btnIgnore.TabIndex = 2;
            this.btnIgnore.Text = "Don't show again";
            this.btnIgnore.UseVisualStyleBackColor = true;
            this.btnIgnore.Click += new System.EventHandler(this.btnIgnore_Click);
            this.btnIgnore.MouseHover += new System.EventHandler(this.fm_MouseHover);
            this.btnIgnore.MouseMove += new System.Windows.Forms.MouseEventHandler(this.fm_MouseMove);
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.button1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.button1.Location = new System.Drawing.Point(486, 9);
            this.button1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(26, 26);
            this.button1.TabIndex = 3;
            this.button1.Text = "X";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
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
            this.tableLayoutPanel3.Size = new System.Drawing.Size(524, 0);
            this.tableLayoutPanel3.TabIndex = 43;
            // 
            // txtPath
            // 
            this.txtPath.BackColor = System.Drawing.Color.Transparent;
            this.txtPath.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.txtPath.Location = new System.Drawing.Point(139, 3);
            this.txtPath.Name = "txtPath";
            this.txtPath.Padding = new System.Windows.Forms.Padding(5, 5, 0, 5);
            this.txtPath.Size = new System.Drawing.Size(350, 130);
            this.txtPath.TabIndex = 43;
            this.txtPath.Text = resources.GetString("txtPath.Text");
            this.txtPath.Click += new System.EventHandler(this.txtPath_Click);
            this.txtPath.MouseDown += new System.Windows.Forms.MouseEventHandler(this.fm_MouseDown);
            this.txtPath.MouseHover += new System.EventHandler(this.fm_MouseHover);
            this.txtPath.MouseMove += new System.Windows.Forms.MouseEventHandler(this.fm_MouseMove);
            this.txtPath.MouseUp += new System.Windows.Forms.MouseEventHandler(this.fm_MouseUp);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick_1);
            // 
            // imgLogo
            // 
            this.imgLogo.Image = ((System.Drawing.Image)(resources.GetObject("imgLogo.Image")));
            this.imgLogo.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.imgLogo.Location = new System.Drawing.Point(12, 9);
            this.imgLogo.Name = "imgLogo";
            this.imgLogo.Size = new System.Drawing.Size(120, 120);
            this.imgLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.imgLogo.TabIndex = 22;
            this.imgLogo.TabStop = false;
            this.imgLogo.MouseDown += new System.Windows.Forms.MouseEventHandler(this.fm_MouseDown);
            this.imgLogo.MouseHover += new System.EventHandler(this.fm_MouseHover);
            this.imgLogo.MouseMove += new System.Windows.Forms.MouseEventHandler(this.fm_MouseMove);
            this.imgLogo.MouseUp += new System.Windows.Forms.MouseEventHandler(this.fm_MouseUp);
            // 
            // label1
            // 
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label1.ForeColor = System.Drawing.Color.Maroon;
            this.label1.Location = new System.Drawing.Point(614, 170);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(50, 67);
            this.label1.TabIndex = 45;
            this.label1.Paint += new System.Windows.Forms.PaintEventHandler(this.label1_Paint);
            // 
            // fmElevated
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.GhostWhite;
            this.ClientSize = new System.Drawing.Size(524, 140);
            this.Controls.Add(this.btnIgnore);
            this.Controls.Add(this.btnRequestPermissions);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.txtPath);
            this.Controls.Add(this.imgLogo);
            this.Controls.Add(this.flowLayoutPanel2);
            this.Controls.Add(this.tableLayoutPanel3);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(450, 100);
            this.Name = "fmElevated";
            this.Opacity = 0.9D;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "%BrandName% Elevation";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fmElevated_FormClosing);
            this.Load += new System.EventHandler(this.EvroRiaElevated_Load);
            this.Shown += new System.EventHandler(this.fmElevated_Shown);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.fmElevated_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.fm_MouseDown);
            this.MouseHover += new System.EventHandler(this.fm_MouseHover);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.fm_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.fm_MouseUp);
            ((System.ComponentModel.ISupportInitialize)(this.imgLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.Button btnRequestPermissions;
        private System.Windows.Forms.Button btnIgnore;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.PictureBox imgLogo;
        private System.ComponentModel.BackgroundWorker backgroundWorker2;
        private System.Windows.Forms.Label txtPath;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
    }
}
