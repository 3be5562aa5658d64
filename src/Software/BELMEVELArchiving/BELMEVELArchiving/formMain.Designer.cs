namespace BraviVel {
    partial class formMain {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(formMain));
            this.appNotify = new System.Windows.Forms.NotifyIcon(this.components);
            this.appNotifyMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuDetails = new System.Windows.Forms.ToolStripMenuItem();
            this.lblBatch = new System.Windows.Forms.Label();
            this.lblDocType = new System.Windows.Forms.Label();
            this.txtDocType = new System.Windows.Forms.TextBox();
            this.txtBatch = new System.Windows.Forms.TextBox();
            this.btnStop = new System.Windows.Forms.Button();
            this.appNotifyMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // appNotify
            // 
            this.appNotify.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.appNotify.BalloonTipText = "BELMEVEL Document Printing Archiving in progress";
            this.appNotify.BalloonTipTitle = "BELMEVEL Document Archiving";
            this.appNotify.ContextMenuStrip = this.appNotifyMenu;
            this.appNotify.Icon = ((System.Drawing.Icon)(resources.GetObject("appNotify.Icon")));
            this.appNotify.Text = "BELMEVEL Document Archiving";
            this.appNotify.Visible = true;
            // 
            // appNotifyMenu
            // 
            this.appNotifyMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuDetails});
            this.appNotifyMenu.Name = "appNotifyMenu";
            this.appNotifyMenu.Size = new System.Drawing.Size(110, 26);
            // 
            // mnuDetails
            // 
            this.mnuDetails.Name = "mnuDetails";
            this.mnuDetails.Size = new System.Drawing.Size(109, 22);
            this.mnuDetails.Text = "Details";
            // 
            // lblBatch
            // 
            this.lblBatch.AutoSize = true;
            this.lblBatch.Location = new System.Drawing.Point(29, 63);
            this.lblBatch.Name = "lblBatch";
            this.lblBatch.Size = new System.Drawing.Size(140, 13);
            this.lblBatch.TabIndex = 2;
            this.lblBatch.Text = "Current pending archive key";
            // 
            // lblDocType
            // 
            this.lblDocType.AutoSize = true;
            this.lblDocType.Location = new System.Drawing.Point(29, 27);
            this.lblDocType.Name = "lblDocType";
            this.lblDocType.Size = new System.Drawing.Size(120, 13);
            this.lblDocType.TabIndex = 0;
            this.lblDocType.Text = "Current Document Type";
            // 
            // txtDocType
            // 
            this.txtDocType.Location = new System.Drawing.Point(246, 24);
            this.txtDocType.Name = "txtDocType";
            this.txtDocType.ReadOnly = true;
            this.txtDocType.Size = new System.Drawing.Size(245, 20);
            this.txtDocType.TabIndex = 1;
            this.txtDocType.Text = "AR Statement Print";
            // 
            // txtBatch
            // 
            this.txtBatch.Location = new System.Drawing.Point(246, 60);
            this.txtBatch.Name = "txtBatch";
            this.txtBatch.ReadOnly = true;
            this.txtBatch.Size = new System.Drawing.Size(245, 20);
            this.txtBatch.TabIndex = 3;
            this.txtBatch.Text = "{16dfde3e-d62f-4bf9-b2e4-3513658a087b}";
            // 
            // btnStop
            // 
            this.btnStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnStop.AutoSize = true;
            this.btnStop.Location = new System.Drawing.Point(328, 96);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(163, 23);
            this.btnStop.TabIndex = 4;
            this.btnStop.Text = "Stop SRS Document Archiving";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // formMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(503, 130);
            this.Controls.Add(this.lblDocType);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.lblBatch);
            this.Controls.Add(this.txtDocType);
            this.Controls.Add(this.txtBatch);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "formMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BELMEVEL SRS Document Archiving";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.formMain_FormClosed);
            this.Load += new System.EventHandler(this.formMain_Load);
            this.appNotifyMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.NotifyIcon appNotify;
        private System.Windows.Forms.ContextMenuStrip appNotifyMenu;
        private System.Windows.Forms.ToolStripMenuItem mnuDetails;
        private System.Windows.Forms.Label lblBatch;
        private System.Windows.Forms.Label lblDocType;
        private System.Windows.Forms.TextBox txtDocType;
        private System.Windows.Forms.TextBox txtBatch;
        private System.Windows.Forms.Button btnStop;
    }
}
