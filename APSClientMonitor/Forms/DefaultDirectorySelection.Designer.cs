namespace APSClientMonitor.Forms
{
    partial class DefaultDirectorySelection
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
            this.lblDefaultPdfDirectory = new System.Windows.Forms.Label();
            this.txtDefaultPdfDirectory = new System.Windows.Forms.TextBox();
            this.lblWarning = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblDefaultPdfDirectory
            // 
            this.lblDefaultPdfDirectory.Location = new System.Drawing.Point(12, 12);
            this.lblDefaultPdfDirectory.Name = "lblDefaultPdfDirectory";
            this.lblDefaultPdfDirectory.Size = new System.Drawing.Size(360, 20);
            this.lblDefaultPdfDirectory.TabIndex = 0;
            this.lblDefaultPdfDirectory.Text = "Default PDF directory:";
            // 
            // txtDefaultPdfDirectory
            // 
            this.txtDefaultPdfDirectory.Location = new System.Drawing.Point(12, 32);
            this.txtDefaultPdfDirectory.Name = "txtDefaultPdfDirectory";
            this.txtDefaultPdfDirectory.Size = new System.Drawing.Size(360, 20);
            this.txtDefaultPdfDirectory.TabIndex = 1;
            // 
            // lblWarning
            // 
            this.lblWarning.Location = new System.Drawing.Point(12, 60);
            this.lblWarning.Name = "lblWarning";
            this.lblWarning.Size = new System.Drawing.Size(360, 32);
            this.lblWarning.TabIndex = 2;
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(297, 96);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 3;
            this.btnSave.Text = "Save";
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // DefaultDirectorySelection
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 130);
            this.Controls.Add(this.lblDefaultPdfDirectory);
            this.Controls.Add(this.txtDefaultPdfDirectory);
            this.Controls.Add(this.lblWarning);
            this.Controls.Add(this.btnSave);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "DefaultDirectorySelection";
            this.Text = "Change Default PDF Directory";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DefaultDirectorySelection_FormClosed);
            this.Load += new System.EventHandler(this.DefaultDirectorySelection_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblDefaultPdfDirectory;
        private System.Windows.Forms.TextBox txtDefaultPdfDirectory;
        private System.Windows.Forms.Label lblWarning;
        private System.Windows.Forms.Button btnSave;
    }
}
