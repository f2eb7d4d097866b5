namespace SharpProxyService
{
    partial class FormServices
    {
        private System.Windows.Forms.Label UpdatesLabel;
        private System.Windows.Forms.ComboBox UpdatesTable;
        private System.Windows.Forms.DataGridView UpdatesGrid;
        private System.Windows.Forms.Label InstalledLabel;
        private System.Windows.Forms.ComboBox InstalledTable;
        private System.Windows.Forms.DataGridView InstalledGrid;
        private System.Windows.Forms.Button CheckButton;
        private System.Windows.Forms.Button InstallButton;
        private System.Windows.Forms.Button SaveButton;

        private void InitializeComponent()
        {
            this.UpdatesLabel = new System.Windows.Forms.Label();
            this.UpdatesTable = new System.Windows.Forms.ComboBox();
            this.UpdatesGrid = new System.Windows.Forms.DataGridView();
            this.InstalledLabel = new System.Windows.Forms.Label();
            this.InstalledTable = new System.Windows.Forms.ComboBox();
            this.InstalledGrid = new System.Windows.Forms.DataGridView();
            this.CheckButton = new System.Windows.Forms.Button();
            this.InstallButton = new System.Windows.Forms.Button();
            this.SaveButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.UpdatesGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.InstalledGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // UpdatesLabel
            // 
            this.UpdatesLabel.AutoSize = true;
            this.UpdatesLabel.Location = new System.Drawing.Point(12, 12);
            this.UpdatesLabel.Name = "UpdatesLabel";
            this.UpdatesLabel.Text = "Updates offered and update sites:";
            // 
            // UpdatesTable
            // 
            this.UpdatesTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.UpdatesTable.Items.AddRange(new object[] { "PLUGINS", "SERVICES", "CORE", "URLS" });
            this.UpdatesTable.Location = new System.Drawing.Point(220, 9);
            this.UpdatesTable.Name = "UpdatesTable";
            this.UpdatesTable.Size = new System.Drawing.Size(140, 21);
            this.UpdatesTable.TabIndex = 0;
            this.UpdatesTable.SelectedIndexChanged += new System.EventHandler(this.UpdatesTable_SelectedIndexChanged);
            // 
            // UpdatesGrid
            // 
            this.UpdatesGrid.Location = new System.Drawing.Point(12, 36);
            this.UpdatesGrid.Name = "UpdatesGrid";
            this.UpdatesGrid.Size = new System.Drawing.Size(600, 200);
            this.UpdatesGrid.TabIndex = 1;
            // 
            // InstalledLabel
            // 
            this.InstalledLabel.AutoSize = true;
            this.InstalledLabel.Location = new System.Drawing.Point(12, 282);
            this.InstalledLabel.Name = "InstalledLabel";
            this.InstalledLabel.Text = "Installed:";
            // 
            // InstalledTable
            // 
            this.InstalledTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.InstalledTable.Items.AddRange(new object[] { "PLUGINS", "SERVICES", "CORE" });
            this.InstalledTable.Location = new System.Drawing.Point(220, 279);
            this.InstalledTable.Name = "InstalledTable";
            this.InstalledTable.Size = new System.Drawing.Size(140, 21);
            this.InstalledTable.TabIndex = 5;
            this.InstalledTable.SelectedIndexChanged += new System.EventHandler(this.InstalledTable_SelectedIndexChanged);
            // 
            // InstalledGrid
            // 
            this.InstalledGrid.Location = new System.Drawing.Point(12, 306);
            this.InstalledGrid.Name = "InstalledGrid";
            this.InstalledGrid.ReadOnly = true;
            this.InstalledGrid.Size = new System.Drawing.Size(600, 150);
            this.InstalledGrid.TabIndex = 6;
            // 
            // CheckButton
            // 
            this.CheckButton.Location = new System.Drawing.Point(12, 244);
            this.CheckButton.Name = "CheckButton";
            this.CheckButton.Size = new System.Drawing.Size(140, 25);
            this.CheckButton.TabIndex = 2;
            this.CheckButton.Text = "Check for updates";
            this.CheckButton.Click += new System.EventHandler(this.CheckButton_Click);
            // 
            // InstallButton
            // 
            this.InstallButton.Location = new System.Drawing.Point(160, 244);
            this.InstallButton.Name = "InstallButton";
            this.InstallButton.Size = new System.Drawing.Size(140, 25);
            this.InstallButton.TabIndex = 3;
            this.InstallButton.Text = "Install selected";
            this.InstallButton.Click += new System.EventHandler(this.InstallButton_Click);
            // 
            // SaveButton
            // 
            this.SaveButton.Location = new System.Drawing.Point(308, 244);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(140, 25);
            this.SaveButton.TabIndex = 4;
            this.SaveButton.Text = "Save sites";
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // FormServices
            // 
            this.ClientSize = new System.Drawing.Size(624, 468);
            this.Controls.Add(this.UpdatesLabel);
            this.Controls.Add(this.UpdatesTable);
            this.Controls.Add(this.UpdatesGrid);
            this.Controls.Add(this.CheckButton);
            this.Controls.Add(this.InstallButton);
            this.Controls.Add(this.SaveButton);
            this.Controls.Add(this.InstalledLabel);
            this.Controls.Add(this.InstalledTable);
            this.Controls.Add(this.InstalledGrid);
            this.Name = "FormServices";
            this.Text = "Update Service";
            ((System.ComponentModel.ISupportInitialize)(this.UpdatesGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.InstalledGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
