/*
 * Shows the service's settings DataSet, received with RECV CONFIG, in a grid bound to its first
 * table. Apply commits pending edits and sends the whole DataSet back with APPLY CONFIG. Reload
 * sends TELL CONFIG, whose answer calls ShowSettings again.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// The service's settings in a grid: Apply sends them to the service, Reload asks for them.
    /// </summary>
    public partial class ServiceSettingsForm : Form
    {
        private MainForm Main;
        private DataSet Settings;

        public ServiceSettingsForm(MainForm _Main)
        {
            InitializeComponent();
            Main = _Main;
        }

        public void ShowSettings(DataSet _Settings)
        {
            Settings = _Settings;
            Grid.DataSource = Settings;
            Grid.DataMember = Settings.Tables[0].TableName;
            Show();
            Activate();
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            Grid.EndEdit();
            // Grid.EndEdit alone can leave the current row's edit open in the binding. Without
            // this call, the last change could be missing from Settings.
            BindingContext[Grid.DataSource, Grid.DataMember].EndCurrentEdit();
            Main.Send("CORE", "APPLY CONFIG", Settings);
        }

        private void ReloadButton_Click(object sender, EventArgs e)
        {
            Main.Send("CORE", "TELL CONFIG", null);
        }
    }
}
