namespace PritaVio
{
    partial class fmEngineerAccess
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.picQRC = new System.Windows.Forms.PictureBox();
            this.lblScanQRC = new System.Windows.Forms.Label();
            this.lblNotification = new VDISupport.RichTextBoxEx();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.picQRC)).BeginInit();
            this.SuspendLayout();
            // 
            // picQRC
            // 
            this.picQRC.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picQRC.Location = new System.Drawing.Point(58, 48);
            this.picQRC.Name = "picQRC";
            this.picQRC.Size = new System.Drawing.Size(165, 165);
            this.picQRC.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picQRC.TabIndex = 0;
            this.picQRC.TabStop = false;
            // 
            // lblScanQRC
            // 
            this.lblScanQRC.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblScanQRC.Location = new System.Drawing.Point(58, 223);
            this.lblScanQRC.Name = "lblScanQRC";
            this.lblScanQRC.Size = new System.Drawing.Size(165, 19);
            this.lblScanQRC.TabIndex = 1;
            this.lblScanQRC.Text = "Please Scan QR Code";
            this.lblScanQRC.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblNotification
            // 
            this.lblNotification.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.lblNotification.BackColor = System.Drawing.SystemColors.Control;
            this.lblNotification.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lblNotification.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.lblNotification.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.lblNotification.Location = new System.Drawing.Point(12, 12);
            this.lblNotification.Name = "lblNotification";
            this.lblNotification.ReadOnly = true;
            this.lblNotification.Selectable = false;
            this.lblNotification.Size = new System.Drawing.Size(260, 19);
            this.lblNotification.TabIndex = 2;
            this.lblNotification.Text = "lblNotification";
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // fmEngineerAccess
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 299);
            this.Controls.Add(this.lblNotification);
            this.Controls.Add(this.lblScanQRC);
            this.Controls.Add(this.picQRC);
            this.DoubleBuffered = true;
            this.Name = "fmEngineerAccess";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Maintenance Mode";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.fmEngineerAccess_Load);
            this.Shown += new System.EventHandler(this.fmEngineerAccess_Shown);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.fmEngineerAccess_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.fmEngineerAccess_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.fmEngineerAccess_MouseUp);
            ((System.ComponentModel.ISupportInitialize)(this.picQRC)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.PictureBox picQRC;
        private System.Windows.Forms.Label lblScanQRC;
        private VDISupport.RichTextBoxEx lblNotification;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
    }
}
