/*
 * Makes the configurator's main window both a remoting server and a remoting client. The
 * constructor opens a TCP channel on the tool's own port, publishes a RemoteConfigurationObject
 * there and gets a proxy to the service's object. Once the window is shown, it sends CONNECT with
 * its own end point, and the service's commands then come back through Own_NewCommandEvent on
 * remoting threads. Commands for a named plug-in or inner service go to the loaded objects with
 * that name. CORE commands save received assemblies, load them all, or are posted to the window
 * thread. The Plugins and Services lists are filled and read on remoting threads, so each access
 * locks the list itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// The tool's MDI main window. It hosts its own RemoteConfigurationObject, connects to the
    /// service and carries out what the service sends. Commands arrive on remoting threads, and
    /// may arrive while the window's thread waits on a command of its own, so what touches the
    /// window is handed to it with BeginInvoke.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// This is the folder of the running executable. Received plug-in and service assemblies
        /// are saved to subfolders of it, and LoadAll loads them from there.
        /// </summary>
        private string Dir = Path.GetDirectoryName(Application.ExecutablePath);
        private TcpChannel Channel;
        private RemoteConfigurationObject Server;
        private ServiceConfigurator Configurator;
        private string OwnEndPoint;
        private List<SharpProxyPlugin> Plugins = new List<SharpProxyPlugin>();
        private List<SharpProxyInnerService> Services = new List<SharpProxyInnerService>();
        private ServiceSettingsForm SettingsForm;
        private ConnectionsForm Connections;
        private bool ShowingMessage, RestartAfterMessage;

        public MainForm(string ServiceAddress, int ServicePort, string OwnAddress, int OwnPort)
        {
            InitializeComponent();

            BinaryServerFormatterSinkProvider ServerProvider = new BinaryServerFormatterSinkProvider();
            ServerProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
            IDictionary Props = new Hashtable();
            // The channel listens on OwnPort so the service can call back the object published
            // below. The same channel also carries this tool's outgoing calls through the client
            // sink provider.
            Props["port"] = OwnPort;
            Channel = new TcpChannel(Props, new BinaryClientFormatterSinkProvider(), ServerProvider);
            // Restart unregisters this channel before starting a new process, which stops it
            // listening on OwnPort. When OwnPort came from the command line, the new instance asks
            // for the same port.
            ChannelServices.RegisterChannel(Channel, false);

            RemoteConfigurationObject Own = new RemoteConfigurationObject();
            // The object is published under the same object URI that the proxy below uses on the
            // service's side.
            RemotingServices.Marshal(Own, "RemoteConfigurationObject");
            Own.NewCommandEvent += new RemoteConfigurationObject.NewCommandEventHandler(Own_NewCommandEvent);

            // Activator.GetObject only builds a proxy and makes no connection. A wrong address or
            // port shows up later, as a failed Send.
            Server = (RemoteConfigurationObject)Activator.GetObject(typeof(RemoteConfigurationObject), "tcp://" + ServiceAddress + ":" + ServicePort + "/RemoteConfigurationObject");
            // Each loaded plug-in and inner service gets this object in EnterConfiguratorMode. It
            // gives them the service's object and this window as their MDI parent.
            Configurator = new ServiceConfigurator(Server, this);
            OwnEndPoint = OwnAddress + ":" + OwnPort;
            Text = "SharpProxyConfigurator - " + ServiceAddress + ":" + ServicePort;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ThreadPool.QueueUserWorkItem(delegate { Send("CORE", "CONNECT", OwnEndPoint); });
        }

        /// <summary>
        /// The menus and ServiceSettingsForm also call this. A failed remote call is not thrown to
        /// the caller; it becomes a message such as "CORE APPLY CONFIG: &lt;exception message&gt;".
        /// </summary>
        public void Send(string Reciever, string Command, object Argument)
        {
            try
            {
                Server.SendCommand(Reciever, Command, Argument);
            }
            catch (Exception E)
            {
                // The message is posted with BeginInvoke because Send often runs off the window
                // thread, for example from OnShown's pool thread.
                BeginInvoke(new MethodInvoker(delegate { ShowMessage(Reciever + " " + Command + ": " + E.Message); }));
            }
        }

        private void Own_NewCommandEvent(object sender, RemoteConfigurationObject.NewCommandEventArgs e)
        {
            // Any receiver other than CORE is taken as a plug-in or service name. The command goes
            // to every loaded object whose name equals it exactly (case-sensitive), and it is
            // dropped if none does. Server is passed along so the object can answer the service.
            if (!e.Reciever.Equals("CORE"))
            {
                // The loop runs over a copy, so LoadAll may add to the list on another remoting
                // thread meanwhile.
                foreach (SharpProxyPlugin Plugin in Snapshot(Plugins))
                    if (Plugin.PluginName.Equals(e.Reciever))
                        Plugin.OnCustomCommandRecieved(e.Command, e.Argument, Server);
                foreach (SharpProxyInnerService Service in Snapshot(Services))
                    if (Service.ServiceName.Equals(e.Reciever))
                        Service.OnCustomCommandRecieved(e.Command, e.Argument, Server);
                return;
            }

            // The file name follows the prefix, so "RECV PLUGIN:LogWriter.dll" writes the bytes to
            // Plugins/LogWriter.dll under Dir. Saving and LOAD ALL run right here on the remoting
            // thread, not on the window thread.
            if (e.Command.StartsWith("RECV PLUGIN:"))
                Save("Plugins", e.Command.Substring("RECV PLUGIN:".Length), (byte[])e.Argument);
            else if (e.Command.StartsWith("RECV SERVICE:"))
                Save("InnerServices", e.Command.Substring("RECV SERVICE:".Length), (byte[])e.Argument);
            else if (e.Command.Equals("LOAD ALL"))
                LoadAll();
            else
                BeginInvoke(new MethodInvoker(delegate { OnWindowThread(e.Command, e.Argument); }));
        }

        /// <summary>
        /// This runs on the window thread through BeginInvoke, and any command not listed here is
        /// ignored.
        /// </summary>
        private void OnWindowThread(string Command, object Argument)
        {
            switch (Command)
            {
                case "RECV CONFIG":
                    // A closed settings form is disposed, so a new one is created. An open one is
                    // reused and refilled.
                    if (SettingsForm == null || SettingsForm.IsDisposed)
                        SettingsForm = new ServiceSettingsForm(this) { MdiParent = this };
                    SettingsForm.ShowSettings((DataSet)Argument);
                    break;
                // The connections list comes as a sequence: CLEAR LIST creates or empties the
                // form, each LVI adds one row from a string array, and SHOW LIST brings the form
                // to the front.
                case "CLEAR LIST":
                    if (Connections == null || Connections.IsDisposed)
                        Connections = new ConnectionsForm() { MdiParent = this };
                    Connections.List.Items.Clear();
                    break;
                case "LVI":
                    Connections.List.Items.Add(new ListViewItem((string[])Argument));
                    break;
                case "SHOW LIST":
                    Connections.Show();
                    Connections.Activate();
                    break;
                case "MBOX":
                    ShowMessage((string)Argument);
                    break;
                case "RESTART":
                    Restart();
                    break;
            }
        }

        /// <summary>
        /// The copy is taken under the same lock LoadAll holds while adding.
        /// </summary>
        private static T[] Snapshot<T>(List<T> From)
        {
            lock (From)
                return From.ToArray();
        }

        /// <summary>
        /// The folder is created when missing, and a file of the same name is overwritten.
        /// </summary>
        private void Save(string Folder, string FileName, byte[] Bytes)
        {
            Directory.CreateDirectory(Path.Combine(Dir, Folder));
            File.WriteAllBytes(Path.Combine(Path.Combine(Dir, Folder), FileName), Bytes);
        }

        /// <summary>
        /// Creates each plug-in and inner service found in the received files and puts it in
        /// configurator mode; it is listed first, since it asks the service for its settings
        /// and the answers come back through that list.
        /// </summary>
        private void LoadAll()
        {
            // Plug-ins load before inner services. In each folder, every non-abstract type in
            // every *.dll that derives from either base is created through its parameterless
            // constructor.
            foreach (string Folder in new string[] { "Plugins", "InnerServices" })
            {
                if (!Directory.Exists(Path.Combine(Dir, Folder)))
                    continue;
                foreach (string F in Directory.GetFiles(Path.Combine(Dir, Folder), "*.dll"))
                {
                    foreach (Type T in Assembly.LoadFile(F).GetTypes())
                    {
                        if (T.IsAbstract)
                            continue;
                        if (typeof(SharpProxyPlugin).IsAssignableFrom(T))
                        {
                            SharpProxyPlugin Plugin = (SharpProxyPlugin)Activator.CreateInstance(T);
                            lock (Plugins)
                                Plugins.Add(Plugin);
                            Plugin.EnterConfiguratorMode(Configurator);
                            // The menu item opens that object's own settings dialog with this
                            // window as owner.
                            AddMenuEntry(Plugin.PluginName, delegate { Plugin.Show_Setting_For_User_To_Edit(this); });
                        }
                        else if (typeof(SharpProxyInnerService).IsAssignableFrom(T))
                        {
                            SharpProxyInnerService Service = (SharpProxyInnerService)Activator.CreateInstance(T);
                            lock (Services)
                                Services.Add(Service);
                            Service.EnterConfiguratorMode(Configurator);
                            AddMenuEntry(Service.ServiceName, delegate { Service.Show_Setting_For_User_To_Edit(this); });
                        }
                    }
                }
            }
        }

        private void AddMenuEntry(string Name, EventHandler Click)
        {
            // The item is posted to the window thread because LoadAll runs on a remoting thread.
            BeginInvoke(new MethodInvoker(delegate { PluginsMenu.DropDownItems.Add(Name, null, Click); }));
        }

        /// <summary>
        /// A restart asked for while a message is shown waits until the message is closed.
        /// </summary>
        private void ShowMessage(string Message)
        {
            ShowingMessage = true;
            // MessageBox.Show blocks here but keeps pumping messages, so other posted commands,
            // RESTART among them, can run meanwhile. That is why Restart checks ShowingMessage.
            MessageBox.Show(this, Message, "SharpProxyConfigurator");
            ShowingMessage = false;
            if (RestartAfterMessage)
                Restart();
        }

        private void Restart()
        {
            if (ShowingMessage)
            {
                RestartAfterMessage = true;
                return;
            }
            // Unregistering stops the listener on OwnPort before the new process starts.
            ChannelServices.UnregisterChannel(Channel);
            string[] Args = Environment.GetCommandLineArgs();
            Process.Start(Application.ExecutablePath, string.Join(" ", Args, 1, Args.Length - 1));
            Application.Exit();
        }

        private void SettingsMenu_Click(object sender, EventArgs e)
        {
            // The settings come back later as a RECV CONFIG command, not as the result of this
            // call.
            Send("CORE", "TELL CONFIG", null);
        }

        private void ConnectionsMenu_Click(object sender, EventArgs e)
        {
            // The service answers with CLEAR LIST, one LVI per connection and SHOW LIST, which
            // OnWindowThread handles in that order.
            Send("CORE", "SHOW CONNECTIONS", null);
        }
    }
}
