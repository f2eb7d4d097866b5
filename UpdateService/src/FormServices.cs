/*
 * Binds one grid to DS (offered updates and update sites) and another to DS_MY (installed items).
 * Each grid has a combo box that picks which table it shows. Buttons send commands to the service:
 * "UPDATE" checks for updates, "UPDATE DR" installs the selected row as a hashtable, and "RECV DS"
 * saves the whole of DS.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// Shows the updates that the update sites offer, the sites themselves (editable) and what is
    /// installed; checks for updates, installs the selected one and saves the sites on the service.
    /// </summary>
    public partial class FormServices : Form
    {
        public FormServices()
        {
            InitializeComponent();
            UpdatesGrid.DataSource = UpdateService.MyConfig.DS;
            InstalledGrid.DataSource = UpdateService.MyConfig.DS_MY;
            // Setting SelectedIndex fires SelectedIndexChanged, so each grid opens on PLUGINS.
            // This has to follow the DataSource lines, because DataMember names a table inside
            // that source.
            UpdatesTable.SelectedIndex = 0;
            InstalledTable.SelectedIndex = 0;
        }

        private void UpdatesTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdatesGrid.DataMember = (string)UpdatesTable.SelectedItem;
        }

        private void InstalledTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            InstalledGrid.DataMember = (string)InstalledTable.SelectedItem;
        }

        private void Send(string Command, object Argument)
        {
            // A fresh UpdateService is created only to read its ServiceName.
            UpdateService.Configurator.ServerConfigurationObject.SendCommand(new UpdateService().ServiceName, Command, Argument);
        }

        private void CheckButton_Click(object sender, EventArgs e)
        {
            Send("UPDATE", null);
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            // CurrentRow is null when the grid has no rows; in that case, or if the item is not a
            // DataRowView, nothing is sent.
            DataRowView Selected = UpdatesGrid.CurrentRow == null ? null : UpdatesGrid.CurrentRow.DataBoundItem as DataRowView;
            if (Selected != null)
                Send("UPDATE DR", new Config.UpdateObject(Selected.Row).ToHashTable());
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // EndEdit commits the open cell to the row, and EndCurrentEdit commits the row into
            // its DataTable; without both, the last edit would be missing from DS.
            UpdatesGrid.EndEdit();
            BindingContext[UpdatesGrid.DataSource, UpdatesGrid.DataMember].EndCurrentEdit();
            Send("RECV DS", UpdateService.MyConfig.DS);
        }
    }
}
