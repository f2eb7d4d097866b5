namespace SharpProxyService
{
    partial class MainForm
    {
        private System.Windows.Forms.MenuStrip Menu;
        private System.Windows.Forms.ToolStripMenuItem SettingsMenu;
        private System.Windows.Forms.ToolStripMenuItem PluginsMenu;
        private System.Windows.Forms.ToolStripMenuItem ConnectionsMenu;

        private void InitializeComponent()
        {
            this.Menu = new System.Windows.Forms.MenuStrip();
            this.SettingsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.PluginsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.ConnectionsMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // Menu
            // 
            this.Menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.SettingsMenu, this.PluginsMenu, this.ConnectionsMenu });
            this.Menu.Location = new System.Drawing.Point(0, 0);
            this.Menu.Name = "Menu";
            this.Menu.Size = new System.Drawing.Size(800, 24);
            // 
            // SettingsMenu
            // 
            this.SettingsMenu.Name = "SettingsMenu";
            this.SettingsMenu.Text = "Service settings";
            this.SettingsMenu.Click += new System.EventHandler(this.SettingsMenu_Click);
            // 
            // PluginsMenu
            // 
            this.PluginsMenu.Name = "PluginsMenu";
            this.PluginsMenu.Text = "Plug-ins and services";
            // 
            // ConnectionsMenu
            // 
            this.ConnectionsMenu.Name = "ConnectionsMenu";
            this.ConnectionsMenu.Text = "Connections";
            this.ConnectionsMenu.Click += new System.EventHandler(this.ConnectionsMenu_Click);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.Menu);
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.Menu;
            this.Name = "MainForm";
            this.Text = "SharpProxyConfigurator";
            this.Menu.ResumeLayout(false);
            this.Menu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
