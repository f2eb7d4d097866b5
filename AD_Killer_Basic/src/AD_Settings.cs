using System;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// Edits the blocked and the allowed URL lists (one pattern a line, * as wildcard) and saves
    /// them on the service.
    /// </summary>
    public partial class AD_Settings : Form
    {
        public AD_Settings()
        {
            InitializeComponent();
            BlackListText.Lines = AD_Killer_Basic.MyConfig.BlackList.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            WhiteListText.Lines = AD_Killer_Basic.MyConfig.WhiteList.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            string PluginName = new AD_Killer_Basic().PluginName;
            RemoteConfigurationObject Server = AD_Killer_Basic.Configurator.ServerConfigurationObject;
            Server.SendCommand(PluginName, "RECV BLACK", string.Join("\r\n", BlackListText.Lines) + "\r\n");
            Server.SendCommand(PluginName, "RECV WHITE", string.Join("\r\n", WhiteListText.Lines) + "\r\n");
            Server.SendCommand(PluginName, "SAVE CONFIG", null);
        }
    }
}
