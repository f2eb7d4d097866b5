using System.Collections;
using System.Collections.Generic;

namespace SharpProxyService
{
    /// <summary>
    /// An interface ahead of the plug-in: the loaders pass over types that have no base type.
    /// </summary>
    public interface ISpeedCap { }

    /// <summary>
    /// Test plug-in: caps every request at 20000 bytes a second in Request_Builded.
    /// </summary>
    public class TrafficShaper : SharpProxyPlugin
    {
        public override PluginType TheType => PluginType.TRAFIC_SHAPER;
        public override string PluginName => "Traffic shaper";
        public override int PluginVersion => 1;
        public override Hashtable PluginSettings => null;
        public override void EnterConfiguratorMode(ProxyConfigurator TheConfigurator) { }
        public override void OnUnPlug(UnplugReason TheReason) { }
        public override void OnCustomCommandRecieved(string Command, object Argument, RemoteConfigurationObject Reply) { }
        public override void LoadPluginSettings(string CWD) { }
        public override void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form) { }

        public override void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins, ProxyService S)
        {
            S.Request_Builded += (sender, e) => e.CurrentRequest.CurrentSpeedLimit = 20000;
        }
    }
}
