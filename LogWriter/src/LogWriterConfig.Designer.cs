namespace SharpProxyService
{
    partial class LogWriterConfig
    {
        private System.Windows.Forms.Label ExploredLabel;
        private System.Windows.Forms.ListBox ExploredList;
        private System.Windows.Forms.Label LoggedLabel;
        private System.Windows.Forms.ListBox LoggedList;
        private System.Windows.Forms.Button AddButton;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.Button SaveButton;

        private void InitializeComponent()
        {
            this.ExploredLabel = new System.Windows.Forms.Label();
            this.ExploredList = new System.Windows.Forms.ListBox();
            this.LoggedLabel = new System.Windows.Forms.Label();
            this.LoggedList = new System.Windows.Forms.ListBox();
            this.AddButton = new System.Windows.Forms.Button();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ExploredLabel
            // 
            this.ExploredLabel.AutoSize = true;
            this.ExploredLabel.Location = new System.Drawing.Point(12, 9);
            this.ExploredLabel.Name = "ExploredLabel";
            this.ExploredLabel.Text = "Fields seen by the service:";
            // 
            // ExploredList
            // 
            this.ExploredList.Location = new System.Drawing.Point(12, 28);
            this.ExploredList.Name = "ExploredList";
            this.ExploredList.Size = new System.Drawing.Size(220, 300);
            this.ExploredList.TabIndex = 0;
            // 
            // LoggedLabel
            // 
            this.LoggedLabel.AutoSize = true;
            this.LoggedLabel.Location = new System.Drawing.Point(300, 9);
            this.LoggedLabel.Name = "LoggedLabel";
            this.LoggedLabel.Text = "Fields written to the log, in order:";
            // 
            // LoggedList
            // 
            this.LoggedList.Location = new System.Drawing.Point(300, 28);
            this.LoggedList.Name = "LoggedList";
            this.LoggedList.Size = new System.Drawing.Size(220, 300);
            this.LoggedList.TabIndex = 3;
            // 
            // AddButton
            // 
            this.AddButton.Location = new System.Drawing.Point(240, 120);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new System.Drawing.Size(52, 25);
            this.AddButton.TabIndex = 1;
            this.AddButton.Text = ">";
            this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
            // 
            // RemoveButton
            // 
            this.RemoveButton.Location = new System.Drawing.Point(240, 160);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new System.Drawing.Size(52, 25);
            this.RemoveButton.TabIndex = 2;
            this.RemoveButton.Text = "<";
            this.RemoveButton.Click += new System.EventHandler(this.RemoveButton_Click);
            // 
            // SaveButton
            // 
            this.SaveButton.Location = new System.Drawing.Point(12, 340);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(100, 25);
            this.SaveButton.TabIndex = 4;
            this.SaveButton.Text = "Save";
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // LogWriterConfig
            // 
            this.ClientSize = new System.Drawing.Size(540, 380);
            this.Controls.Add(this.ExploredLabel);
            this.Controls.Add(this.ExploredList);
            this.Controls.Add(this.LoggedLabel);
            this.Controls.Add(this.LoggedList);
            this.Controls.Add(this.AddButton);
            this.Controls.Add(this.RemoveButton);
            this.Controls.Add(this.SaveButton);
            this.Name = "LogWriterConfig";
            this.Text = "Log writer basic";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
