using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// Example settings tool: hosts the plug-ins and inner services of a running service in
    /// configurator mode, and edits the service's own settings.
    /// Arguments: service address, service settings port, own address and own port as the
    /// service should call back (defaults: 127.0.0.1, 3129, 127.0.0.1 and a free port).
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string ServiceAddress = args.Length > 0 ? args[0] : "127.0.0.1";
            int ServicePort = args.Length > 1 ? int.Parse(args[1]) : 3129;
            string OwnAddress = args.Length > 2 ? args[2] : "127.0.0.1";
            int OwnPort = args.Length > 3 ? int.Parse(args[3]) : FreePort();
            Application.Run(new MainForm(ServiceAddress, ServicePort, OwnAddress, OwnPort));
        }

        static int FreePort()
        {
            TcpListener Listener = new TcpListener(IPAddress.Any, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }
    }

    /// <summary>
    /// What the plug-ins and inner services get in configurator mode: the service's remote
    /// object and the tool's main window.
    /// </summary>
    public class ServiceConfigurator : ProxyConfigurator
    {
        private RemoteConfigurationObject Server;
        private System.Windows.Forms.Form Main;

        public ServiceConfigurator(RemoteConfigurationObject _Server, System.Windows.Forms.Form _Main)
        {
            Server = _Server;
            Main = _Main;
        }

        public override RemoteConfigurationObject ServerConfigurationObject
        {
            get { return Server; }
        }

        public override System.Windows.Forms.Form TheMDIParent_Form
        {
            get { return Main; }
        }
    }
}
