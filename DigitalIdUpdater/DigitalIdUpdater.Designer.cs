namespace DigitalIdUpdater
{
    partial class DigitalIdUpdater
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
            this.CertificatesListView = new System.Windows.Forms.ListView();
            this.CertNameColumn = new System.Windows.Forms.ColumnHeader();
            this.ExpiryColumn = new System.Windows.Forms.ColumnHeader();
            this.StatusColumn = new System.Windows.Forms.ColumnHeader();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.ProgressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // CertificatesListView
            // 
            this.CertificatesListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.CertNameColumn,
            this.ExpiryColumn,
            this.StatusColumn});
            this.CertificatesListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.CertificatesListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.CertificatesListView.Name = "CertificatesListView";
            this.CertificatesListView.View = System.Windows.Forms.View.Details;
            // 
            // CertNameColumn
            // 
            this.CertNameColumn.Width = 300;
            // 
            // ExpiryColumn
            // 
            this.ExpiryColumn.Width = 100;
            // 
            // StatusColumn
            // 
            this.StatusColumn.Width = 120;
            // 
            // StatusLabel
            // 
            this.StatusLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Height = 24;
            // 
            // ProgressBar
            // 
            this.ProgressBar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ProgressBar.Name = "ProgressBar";
            // 
            // DigitalIdUpdater
            // 
            this.ClientSize = new System.Drawing.Size(560, 320);
            this.Controls.Add(this.CertificatesListView);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.ProgressBar);
            this.Name = "DigitalIdUpdater";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Shown += new System.EventHandler(this.DigitalIdUpdater_Shown);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListView CertificatesListView;
        private System.Windows.Forms.ColumnHeader CertNameColumn;
        private System.Windows.Forms.ColumnHeader ExpiryColumn;
        private System.Windows.Forms.ColumnHeader StatusColumn;
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.ProgressBar ProgressBar;
    }
}
