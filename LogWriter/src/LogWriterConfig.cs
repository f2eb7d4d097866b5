/*
 * Lets the user pick which of the fields the service has seen are written to the log, and in what
 * order, then sends that choice back to the service. The right list starts from WriteToLogVars and
 * the left list from every explored field not already in it. The arrow buttons move the selected
 * entry between the lists, and Save imports the right list and sends the config dataset.
 */
using System;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// Picks, from the fields the service has seen, the ones written to the log and their order,
    /// and saves the list on the service.
    /// </summary>
    public partial class LogWriterConfig : Form
    {
        public LogWriterConfig()
        {
            InitializeComponent();
            lock (LogWriter.MyConfig.WriteToLogVars)
            {
                foreach (string Field in LogWriter.MyConfig.WriteToLogVars)
                    LoggedList.Items.Add(Field);
            }
            foreach (string Field in LogWriter.MyConfig.ExploredFields)
            {
                // Skipping fields that are already logged keeps any field from showing in both
                // lists.
                if (!LoggedList.Items.Contains(Field))
                    ExploredList.Items.Add(Field);
            }
        }

        private static void Move(ListBox From, ListBox To)
        {
            if (From.SelectedItem != null)
            {
                // The entry is added before it is removed, while SelectedItem still refers to it.
                // Because it is appended, a field moved right is logged after the ones already
                // there.
                To.Items.Add(From.SelectedItem);
                From.Items.Remove(From.SelectedItem);
            }
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            Move(ExploredList, LoggedList);
        }

        private void RemoveButton_Click(object sender, EventArgs e)
        {
            Move(LoggedList, ExploredList);
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            LogWriter.MyConfig.Import(LoggedList.Items);
            LogWriter.Configurator.ServerConfigurationObject.SendCommand(new LogWriter().PluginName, "RECV CONFIG", LogWriter.MyConfig.DS);
        }
    }
}
