namespace SharpProxyService
{
    partial class ServiceSettingsForm
    {
        private System.Windows.Forms.DataGridView Grid;
        private System.Windows.Forms.Button ApplyButton;
        private System.Windows.Forms.Button ReloadButton;

        private void InitializeComponent()
        {
            this.Grid = new System.Windows.Forms.DataGridView();
            this.ApplyButton = new System.Windows.Forms.Button();
            this.ReloadButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.Grid)).BeginInit();
            this.SuspendLayout();
            // 
            // Grid
            // 
            this.Grid.Location = new System.Drawing.Point(12, 12);
            this.Grid.Name = "Grid";
            this.Grid.Size = new System.Drawing.Size(560, 120);
            this.Grid.TabIndex = 0;
            // 
            // ApplyButton
            // 
            this.ApplyButton.Location = new System.Drawing.Point(12, 140);
            this.ApplyButton.Name = "ApplyButton";
            this.ApplyButton.Size = new System.Drawing.Size(100, 25);
            this.ApplyButton.TabIndex = 1;
            this.ApplyButton.Text = "Apply";
            this.ApplyButton.Click += new System.EventHandler(this.ApplyButton_Click);
            // 
            // ReloadButton
            // 
            this.ReloadButton.Location = new System.Drawing.Point(120, 140);
            this.ReloadButton.Name = "ReloadButton";
            this.ReloadButton.Size = new System.Drawing.Size(100, 25);
            this.ReloadButton.TabIndex = 2;
            this.ReloadButton.Text = "Reload";
            this.ReloadButton.Click += new System.EventHandler(this.ReloadButton_Click);
            // 
            // ServiceSettingsForm
            // 
            this.ClientSize = new System.Drawing.Size(584, 176);
            this.Controls.Add(this.Grid);
            this.Controls.Add(this.ApplyButton);
            this.Controls.Add(this.ReloadButton);
            this.Name = "ServiceSettingsForm";
            this.Text = "Service settings";
            ((System.ComponentModel.ISupportInitialize)(this.Grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
