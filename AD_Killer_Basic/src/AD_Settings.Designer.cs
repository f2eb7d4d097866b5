namespace SharpProxyService
{
    partial class AD_Settings
    {
        private System.Windows.Forms.Label BlackListLabel;
        private System.Windows.Forms.TextBox BlackListText;
        private System.Windows.Forms.Label WhiteListLabel;
        private System.Windows.Forms.TextBox WhiteListText;
        private System.Windows.Forms.Button SaveButton;

        private void InitializeComponent()
        {
            this.BlackListLabel = new System.Windows.Forms.Label();
            this.BlackListText = new System.Windows.Forms.TextBox();
            this.WhiteListLabel = new System.Windows.Forms.Label();
            this.WhiteListText = new System.Windows.Forms.TextBox();
            this.SaveButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // BlackListLabel
            // 
            this.BlackListLabel.AutoSize = true;
            this.BlackListLabel.Location = new System.Drawing.Point(12, 9);
            this.BlackListLabel.Name = "BlackListLabel";
            this.BlackListLabel.Text = "Blocked URLs (one a line, * as wildcard):";
            // 
            // BlackListText
            // 
            this.BlackListText.Location = new System.Drawing.Point(12, 28);
            this.BlackListText.Multiline = true;
            this.BlackListText.Name = "BlackListText";
            this.BlackListText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.BlackListText.Size = new System.Drawing.Size(280, 300);
            this.BlackListText.TabIndex = 0;
            // 
            // WhiteListLabel
            // 
            this.WhiteListLabel.AutoSize = true;
            this.WhiteListLabel.Location = new System.Drawing.Point(304, 9);
            this.WhiteListLabel.Name = "WhiteListLabel";
            this.WhiteListLabel.Text = "Allowed URLs (win over the blocked ones):";
            // 
            // WhiteListText
            // 
            this.WhiteListText.Location = new System.Drawing.Point(304, 28);
            this.WhiteListText.Multiline = true;
            this.WhiteListText.Name = "WhiteListText";
            this.WhiteListText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.WhiteListText.Size = new System.Drawing.Size(280, 300);
            this.WhiteListText.TabIndex = 1;
            // 
            // SaveButton
            // 
            this.SaveButton.Location = new System.Drawing.Point(12, 340);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(100, 25);
            this.SaveButton.TabIndex = 2;
            this.SaveButton.Text = "Save";
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // AD_Settings
            // 
            this.ClientSize = new System.Drawing.Size(600, 380);
            this.Controls.Add(this.BlackListLabel);
            this.Controls.Add(this.BlackListText);
            this.Controls.Add(this.WhiteListLabel);
            this.Controls.Add(this.WhiteListText);
            this.Controls.Add(this.SaveButton);
            this.Name = "AD_Settings";
            this.Text = "AD Killer Basic";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
