namespace RenleVik
{
    partial class Form1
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

        private void InitializeComponent()
        {
            this.listLog = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // listLog
            // 
            this.listLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listLog.Name = "listLog";
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(640, 360);
            this.Controls.Add(this.listLog);
            this.Name = "Form1";
            this.Text = "RenleVik";
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ListBox listLog;
    }
}
