namespace LaunchAPSClientMonitor
{
    partial class LaunchAPSClientMonitor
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
            this.CheckRegStatus = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // CheckRegStatus
            // 
            this.CheckRegStatus.Enabled = true;
            this.CheckRegStatus.Interval = 60000;
            this.CheckRegStatus.Tick += new System.EventHandler(this.CheckRegStatus_Tick);
            // 
            // LaunchAPSClientMonitor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Name = "LaunchAPSClientMonitor";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.LaunchAPSClientMonitor_Load);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Timer CheckRegStatus;
    }
}
