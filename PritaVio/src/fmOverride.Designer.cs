namespace PritaVio
{
    partial class fmOverride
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmOverride));
            this.txtOverrideCode = new System.Windows.Forms.TextBox();
            this.lblEnterOverrideCode = new System.Windows.Forms.Label();
            this.btnOverride = new System.Windows.Forms.Button();
            this.btnStopOverride = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtOverrideCode
            // 
            this.txtOverrideCode.Location = new System.Drawing.Point(15, 67);
            this.txtOverrideCode.Name = "txtOverrideCode";
            this.txtOverrideCode.PasswordChar = '*';
            this.txtOverrideCode.Size = new System.Drawing.Size(395, 20);
            this.txtOverrideCode.TabIndex = 0;
            // 
            // lblEnterOverrideCode
            // 
            this.lblEnterOverrideCode.Location = new System.Drawing.Point(12, 9);
            this.lblEnterOverrideCode.Name = "lblEnterOverrideCode";
            this.lblEnterOverrideCode.Size = new System.Drawing.Size(410, 56);
            this.lblEnterOverrideCode.TabIndex = 1;
            this.lblEnterOverrideCode.Text = "\nEnter your override code to disable blocking. Changes to the system will not be learned, and this should only be used when you are unable to approve using normal methods. \n";
            // 
            // btnOverride
            // 
            this.btnOverride.Location = new System.Drawing.Point(323, 96);
            this.btnOverride.Name = "btnOverride";
            this.btnOverride.Size = new System.Drawing.Size(87, 37);
            this.btnOverride.TabIndex = 2;
            this.btnOverride.Text = "Start Override";
            this.btnOverride.UseVisualStyleBackColor = true;
            this.btnOverride.Click += new System.EventHandler(this.btnOverride_Click);
            // 
            // btnStopOverride
            // 
            this.btnStopOverride.Location = new System.Drawing.Point(323, 96);
            this.btnStopOverride.Name = "btnStopOverride";
            this.btnStopOverride.Size = new System.Drawing.Size(87, 37);
            this.btnStopOverride.TabIndex = 3;
            this.btnStopOverride.Text = "Stop Override";
            this.btnStopOverride.UseVisualStyleBackColor = true;
            this.btnStopOverride.Click += new System.EventHandler(this.btnStopOverride_Click);
            // 
            // fmOverride
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(424, 141);
            this.Controls.Add(this.btnOverride);
            this.Controls.Add(this.lblEnterOverrideCode);
            this.Controls.Add(this.txtOverrideCode);
            this.Controls.Add(this.btnStopOverride);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "fmOverride";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Override Code";
            this.Load += new System.EventHandler(this.fmOverride_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox txtOverrideCode;
        private System.Windows.Forms.Label lblEnterOverrideCode;
        private System.Windows.Forms.Button btnOverride;
        private System.Windows.Forms.Button btnStopOverride;
    }
}
