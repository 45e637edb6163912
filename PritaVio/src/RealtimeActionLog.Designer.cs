namespace PritaVio
{
    partial class RealtimeActionLog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.dgvRealtimeActionLog = new System.Windows.Forms.DataGridView();
            this.timerActionLog = new System.Windows.Forms.Timer(this.components);
            this.bwServiceReader = new System.ComponentModel.BackgroundWorker();
            this.cbxActiveScrolling = new System.Windows.Forms.CheckBox();
            this.lblItemsCaptured = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvRealtimeActionLog)).BeginInit();
            this.SuspendLayout();
            // 
            // dgvRealtimeActionLog
            // 
            this.dgvRealtimeActionLog.AllowUserToAddRows = false;
            this.dgvRealtimeActionLog.AllowUserToDeleteRows = false;
            this.dgvRealtimeActionLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvRealtimeActionLog.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvRealtimeActionLog.Location = new System.Drawing.Point(10, 34);
            this.dgvRealtimeActionLog.Name = "dgvRealtimeActionLog";
            this.dgvRealtimeActionLog.ReadOnly = true;
            this.dgvRealtimeActionLog.Size = new System.Drawing.Size(1162, 722);
            this.dgvRealtimeActionLog.TabIndex = 0;
            this.dgvRealtimeActionLog.RowsAdded += new System.Windows.Forms.DataGridViewRowsAddedEventHandler(this.dgvRealtimeActionLog_RowsAdded);
            this.dgvRealtimeActionLog.SizeChanged += new System.EventHandler(this.dgvRealtimeActionLog_SizeChanged);
            // 
            // timerActionLog
            // 
            this.timerActionLog.Tick += new System.EventHandler(this.timerActionLog_Tick);
            // 
            // bwServiceReader
            // 
            this.bwServiceReader.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwServiceReader_DoWork);
            // 
            // cbxActiveScrolling
            // 
            this.cbxActiveScrolling.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbxActiveScrolling.AutoSize = true;
            this.cbxActiveScrolling.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbxActiveScrolling.Location = new System.Drawing.Point(1062, 11);
            this.cbxActiveScrolling.Name = "cbxActiveScrolling";
            this.cbxActiveScrolling.Size = new System.Drawing.Size(115, 17);
            this.cbxActiveScrolling.TabIndex = 1;
            this.cbxActiveScrolling.Text = "Active Scrolling";
            this.cbxActiveScrolling.UseVisualStyleBackColor = true;
            this.cbxActiveScrolling.CheckedChanged += new System.EventHandler(this.cbxActiveScrolling_CheckedChanged);
            // 
            // lblItemsCaptured
            // 
            this.lblItemsCaptured.AutoSize = true;
            this.lblItemsCaptured.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblItemsCaptured.Location = new System.Drawing.Point(12, 11);
            this.lblItemsCaptured.Name = "lblItemsCaptured";
            this.lblItemsCaptured.Size = new System.Drawing.Size(100, 13);
            this.lblItemsCaptured.TabIndex = 2;
            this.lblItemsCaptured.Text = "Items Captured: ";
            // 
            // RealtimeActionLog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.ClientSize = new System.Drawing.Size(1184, 766);
            this.Controls.Add(this.lblItemsCaptured);
            this.Controls.Add(this.cbxActiveScrolling);
            this.Controls.Add(this.dgvRealtimeActionLog);
            this.Name = "RealtimeActionLog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Realtime Unified Audit";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RealtimeActionLog_FormClosing);
            this.Load += new System.EventHandler(this.RealtimeActionLog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgvRealtimeActionLog)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.DataGridView dgvRealtimeActionLog;
        private System.Windows.Forms.Timer timerActionLog;
        private System.ComponentModel.BackgroundWorker bwServiceReader;
        private System.Windows.Forms.CheckBox cbxActiveScrolling;
        private System.Windows.Forms.Label lblItemsCaptured;
    }
}
