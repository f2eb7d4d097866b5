/*
 * Runs as a Windows service that hosts a TCP proxy, loads plugin and inner-service assemblies from
 * folders beside the executable, and publishes a remoting object through which a configuration
 * tool can fetch and replace settings. OnStart finds the executable's directory and stores it in
 * the static CWD. It then loads Config, creates the folders and loads plugins, then starts the
 * worker threads. LogWriter drains the two static log queues to monthly files, DropDisposed prunes
 * finished RequestServer entries from Clients, and ServerStart accepts sockets. Tool commands
 * arrive as events and go either to the core handler or to a plugin or inner service chosen by
 * name. All workers block on the shared NotPaused event while paused, and OnStop tears everything
 * down in turn.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SharpProxyService
{
    /// <summary>
    /// Shared state is kept in public statics, so other types can reach the logs, plugin list,
    /// client list and config without holding the service instance.
    /// </summary>
    class SharpProxyService:ServiceBase
    {
        private Thread ServerStartThread;
        private Thread DropDisposedThread;
        private Thread LogWriterThread;
        /// <summary>
        /// Starts signalled, so workers run at once; OnPause resets it and every worker then blocks
        /// at its next WaitOne until OnContinue sets it again.
        /// </summary>
        private ManualResetEvent NotPaused = new ManualResetEvent(true);
        
        /// <summary>
        /// Kept so OnStop can stop listening on the configuration port.
        /// </summary>
        private System.Runtime.Remoting.Channels.Tcp.TcpChannel Channel;

        /// <summary>
        /// Not thread-safe on its own, so every producer and LogWriter must lock the queue object
        /// itself before touching it.
        /// </summary>
        public static Queue<string> PLUGINS_LOG = new Queue<string>();
        public static Queue<string> ERRORS_LOG = new Queue<string>();
        /// <summary>
        /// Filled by LoadPlugins in ascending TheType order, and set to null by OnStop.
        /// </summary>
        public static List<SharpProxyPlugin> Plugins = new List<SharpProxyPlugin>();
        public static List<SharpProxyInnerService> InnerServices = new List<SharpProxyInnerService>();

        /// <summary>
        /// Listening socket; ServerStart creates it, and both OnStop and ServerStart's finally
        /// close it.
        /// </summary>
        private Socket Proxy;
        public static Proxy PS = new Proxy();

        /// <summary>
        /// Executable directory with forward slashes and no trailing slash; every path is built as
        /// CWD + "/...".
        /// </summary>
        public static string CWD = "";

        /// <summary>
        /// ServerStart replaces this with a fresh list when it starts. Readers and writers all lock
        /// whichever list is current.
        /// </summary>
        public static List<RequestServer> Clients = new List<RequestServer>();

        public static Config MyConfig;

        UTF8Encoding Encode=new UTF8Encoding();

        /// <summary>
        /// Proxy to the tool's own object, set only after an accepted CONNECT; every later reply
        /// goes through it.
        /// </summary>
        RemoteConfigurationObject RCO_C;
        /// <summary>
        /// Local object published to remote callers; its NewCommandEvent drives
        /// RCO_S_NewCommandEvent.
        /// </summary>
        RemoteConfigurationObject RCO_S;

        /// <summary>
        /// The flags tell the service control manager which requests this service accepts;
        /// ServiceBase then routes each request to the matching override below.
        /// </summary>
        public SharpProxyService()
        {
            ServiceName = "Sybeza's Sharp Proxy Server"; // Windows Service Name
            EventLog.Log = "Application"; // EventLog (use event viewer to see our logs)

            // flags
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;
        }

        private static void Main()
        { 
            // Blocks for the life of the process while ServiceBase dispatches start, stop and
            // other control requests.
            ServiceBase.Run(new SharpProxyService());
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// The order matters: CWD must exist before Config and the folders, and plugins are loaded
        /// before ServerStart begins accepting. The remoting channel comes last, so a failure there
        /// stops a service that is otherwise fully running.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // be sure to tell system that we are running
            base.OnStart(args);

            string CurrentCommand = typeof(SharpProxyService).Assembly.Location;

            // Get the directory of the executable
            string[] PathParts = CurrentCommand.Split(Path.DirectorySeparatorChar);
            // GetUpperBound(0) is the last index, so the loop drops the final part, the file name.
            // For example, C:\Svc\proxy.exe splits into "C:", "Svc", "proxy.exe", builds
            // "C:/Svc/", and the Substring below trims it to "C:/Svc".
            for (int i = 0; i < PathParts.GetUpperBound(0); i++)
            {
                CWD += PathParts[i] + "/";
            }
            CWD = CWD.Substring(0, CWD.Length - 1);

            // ServerStart reads MyConfig.IP and MyConfig.Port, so the config must be loaded before
            // that thread starts.
            MyConfig = new Config(CWD+"/proxysettings.xml");
            MyConfig.LoadOrSetDefaults();

            // Ensures the folders exist, so the Directory.GetFiles calls in LoadPlugins and in
            // CONNECT do not throw DirectoryNotFoundException.
            if (!Directory.Exists(CWD + "/InnerServices"))
                Directory.CreateDirectory(CWD + "/InnerServices");

            if (!Directory.Exists(CWD + "/Plugins"))
                Directory.CreateDirectory(CWD + "/Plugins");

            if (!Directory.Exists(CWD + "/Logs"))
                Directory.CreateDirectory(CWD + "/Logs");

            // Runs synchronously, so every plugin's OnPlug and every inner service's OnStart
            // happen before the listener exists.
            LoadPlugins();

            // New threads are foreground by default, so they keep the process alive until OnStop
            // aborts them.
            LogWriterThread = new Thread(new ThreadStart(LogWriter));
            LogWriterThread.Start();

            DropDisposedThread = new Thread(new ThreadStart(DropDisposed));
            DropDisposedThread.Start();

            ServerStartThread = new Thread(new ThreadStart(ServerStart));
            ServerStartThread.Start();

            DropDisposedThread = new Thread(new ThreadStart(DropDisposed));
            DropDisposedThread.Start();

            lock (PLUGINS_LOG)
            {
                PLUGINS_LOG.Enqueue("Trying to bind configurator on port " + MyConfig.ConfigPort.ToString() + "\r\n");
            }
            try
            {
                // The caller sink is placed ahead of the binary formatter, so it sees each request
                // with its transport headers before deserialization. The Low filter level limits
                // which types incoming messages may carry.
                System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider ServerProvider = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
                ServerProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
                ConfigCallerSinkProvider CallerProvider = new ConfigCallerSinkProvider();
                CallerProvider.Next = ServerProvider;

                System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider ClientProvider = new System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider();

                System.Collections.IDictionary props = new System.Collections.Hashtable();
                // The "port" key sets the listening port of the channel.
                props["port"] = MyConfig.ConfigPort;
                // One channel does both jobs: it serves incoming calls and carries the outgoing
                // calls that Activator.GetObject makes back to the tool.
                Channel = new System.Runtime.Remoting.Channels.Tcp.TcpChannel(props, ClientProvider, CallerProvider);

                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(Channel);

                // Subscribed here, not through the channel, which takes no delegates at the Low level.
                RCO_S = new RemoteConfigurationObject();
                // Marshal publishes this single instance under the URI, so every remote caller
                // talks to the same RCO_S, and its events fire in this process.
                System.Runtime.Remoting.RemotingServices.Marshal(RCO_S, "RemoteConfigurationObject");

                RCO_S.NewCommandEvent += new RemoteConfigurationObject.NewCommandEventHandler(RCO_S_NewCommandEvent);
            }
            catch (Exception e)
            {
                lock (PLUGINS_LOG)
                {
                    PLUGINS_LOG.Enqueue("Failed to bind configurator on port " + MyConfig.ConfigPort.ToString() + "\r\n"+e.ToString()+"\r\n");
                    PLUGINS_LOG.Enqueue("Exit\r\n");
                }
                // Stop asks the service control manager to stop the service, which runs OnStop;
                // the return skips the success message.
                Stop();
                return;
            }
            lock (PLUGINS_LOG)
            {
                PLUGINS_LOG.Enqueue("Binded configurator on port " + MyConfig.ConfigPort.ToString() + "\r\n");
            }
        }

        /// <summary>
        /// Runs on a remoting thread, alongside the workers. Commands addressed to "CORE" are
        /// handled here. Any other receiver name goes to the first plugin with that PluginName, or
        /// else to the first inner service with that ServiceName. Commands that match no name are
        /// ignored.
        /// </summary>
        private void RCO_S_NewCommandEvent(object sender, RemoteConfigurationObject.NewCommandEventArgs e)
        {
            if (e.Reciever.Equals("CORE"))
            {
                switch (e.Command)
                {
                    case "CONNECT":
                        try
                        {
                            string[] IPPort = e.Argument.ToString().Split(Convert.ToChar(":"));
                            bool accepted = false;

                            lock (PLUGINS_LOG)
                            {
                                PLUGINS_LOG.Enqueue("INCOMING CONFIG CONNECTION " + e.Argument.ToString() + "\r\n");
                            }

                            if (MyConfig.AllowConfigFromIP.ToString().Equals(IPPort[0]))
                            {
                                accepted = true;
                            }
                            
                            if (!accepted && IPPort[0].Equals("127.0.0.1"))
                            {
                                accepted = true;
                            }

                            // The tool is called back only at the address the command came from.
                            if (!IPPort[0].Equals(ConfigCallerSink.CallerIP))
                            {
                                accepted = false;
                            }

                            if (accepted)
                            {
                                lock (PLUGINS_LOG)
                                {
                                    PLUGINS_LOG.Enqueue("ACCEPED CONFIG CONNECTION FROM " + e.Argument.ToString() + "\r\n");
                                }
                                // This replaces any earlier RCO_C, so only the most recently
                                // accepted tool receives later replies.
                                RCO_C = (RemoteConfigurationObject)Activator.GetObject(typeof(RemoteConfigurationObject), "tcp://" + e.Argument.ToString() + "/RemoteConfigurationObject");
                                // The tool receives, in order: the config DataSet, the bytes of
                                // every file in Plugins and then in InnerServices, and finally
                                // LOAD ALL. Unlike LoadPlugins, this sends every file, not only
                                // *.dll, and strips the folder prefix wherever it matches.
                                RCO_C.SendCommand("CORE", "RECV CONFIG", MyConfig.DS);

                                foreach (string f in Directory.GetFiles(CWD + "/Plugins"))
                                {
                                    RCO_C.SendCommand("CORE", "RECV PLUGIN:" + f.Replace(CWD + "/Plugins/", ""), File.ReadAllBytes(f));
                                }


                                foreach (string f in Directory.GetFiles(CWD + "/InnerServices"))
                                {
                                    RCO_C.SendCommand("CORE", "RECV SERVICE:" + f.Replace(CWD + "/InnerServices/", ""), File.ReadAllBytes(f));
                                }

                                RCO_C.SendCommand("CORE", "LOAD ALL", null);
                            }
                            else
                            {
                                lock (PLUGINS_LOG)
                                {
                                    PLUGINS_LOG.Enqueue("DROPED CONFIG CONNECTION FROM " + e.Argument.ToString() + "\r\n");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is logged; the connection attempt then
                            // simply ends.
                            lock (ERRORS_LOG)
                            {
                                ERRORS_LOG.Enqueue("Config connection " + e.Argument + " failed: " + ex.Message + "\r\n");
                            }
                        }
                        break;
                    case "TELL CONFIG":
                        // Sends the current DataSet back to the tool connected through RCO_C.
                        RCO_C.SendCommand("CORE", "RECV CONFIG", MyConfig.DS);
                        break;
                    case "APPLY CONFIG":
                        // Only after a CONNECT was accepted.
                        if (RCO_C == null)
                            break;
                        // Replaces the whole DataSet and saves it. The proxy socket stays bound to
                        // the endpoint read when ServerStart began.
                        MyConfig.DS = (DataSet)e.Argument;
                        MyConfig.Save();
                        break;
                    case "SHOW CONNECTIONS":

                        // The tool receives CLEAR LIST, then one LVI per client, then SHOW LIST.
                        // The lock on Clients is held across these remote calls, so ServerStart
                        // and DropDisposed wait for every round trip.
                        RCO_C.SendCommand("CORE", "CLEAR LIST", null);

                        lock (Clients)
                        {
                            foreach (RequestServer c in Clients)
                            {
                                try
                                {
                                    // Slots: 0 client IP, 1 first user name or "null", 2 method, 3
                                    // URL, 4 bytes up, 5 bytes down, 6 speed limit, 7 content
                                    // type. Each of slots 2 to 7 has its own try, so a failure
                                    // leaves that slot null; a failure in slot 0 or 1 skips the
                                    // client entirely.
                                    string[] sent = new string[8];
                                    sent[0] = c.CurrentRequest.ClientIP.ToString();
                                    sent[1] = c.CurrentRequest.AUTHORIZATION.Count>0?c.CurrentRequest.AUTHORIZATION[0].UserName:"null";
                                    try { sent[2] = c.CurrentRequest.Method; } catch { }
                                    try { sent[3] = c.CurrentRequest.URL; } catch { }
                                    try { sent[4] = c.CurrentRequest.BytesUploaded.ToString(); } catch { }
                                    try { sent[5] = c.CurrentRequest.BytesDownloaded.ToString(); } catch { }
                                    try { sent[6] = c.CurrentRequest.CurrentSpeedLimit.ToString(); } catch { }
                                    try
                                    {
                                        if (c.CurrentRequest.ServerHeadersFields.Count > 0)
                                        {
                                            // Header fields are looked up by the upper-case name
                                            // with its trailing colon.
                                            sent[7] = (string)c.CurrentRequest.ServerHeadersFields["CONTENT-TYPE:"];
                                        }
                                    }
                                    catch { }
                                    RCO_C.SendCommand("CORE", "LVI", sent);                                    
                                }catch
                                {}
                            }
                        }

                        RCO_C.SendCommand("CORE", "SHOW LIST", null);
                        
                        break;
                    default:
                        break;
                }
            }
            else
            {

                lock (Plugins)
                {
                    // A plugin is matched before any inner service with the same name, and only
                    // the first match runs. RCO_C is null here if no CONNECT has been accepted
                    // yet.
                    foreach (SharpProxyPlugin plugin in Plugins)
                    {
                        if (plugin.PluginName.Equals(e.Reciever))
                        {
                            plugin.OnCustomCommandRecieved(e.Command, e.Argument, RCO_C);
                            return;
                        }
                    }
                }

                lock (InnerServices)
                {
                    foreach (SharpProxyInnerService service in InnerServices)
                    {
                        if (service.ServiceName.Equals(e.Reciever))
                        {
                            service.OnCustomCommandRecieved(e.Command, e.Argument, RCO_C);
                            return;
                        }
                    }
                }
            }
        }

        private void LoadPlugins()
        {
            List<SharpProxyPlugin> ToPlug = new List<SharpProxyPlugin>();

            foreach (string f in Directory.GetFiles(CWD + "/Plugins","*.dll"))
            {
                try
                {
                    System.Reflection.Assembly asl=System.Reflection.Assembly.LoadFile(f);
                    foreach (Type t in asl.GetTypes())
                    {
                        // Matches on the direct base type's full name, so a class that derives
                        // through an intermediate class is not picked up.
                        if (t.BaseType != null && t.BaseType.ToString().Equals("SharpProxyService.SharpProxyPlugin"))
                        {
                            try
                            {
                                // CreateInstance with the full type name calls the type's public
                                // parameterless constructor.
                                SharpProxyPlugin spp = (SharpProxyPlugin)asl.CreateInstance(t.ToString());
                                ToPlug.Add(spp);

                                lock (PLUGINS_LOG)
                                {
                                    PLUGINS_LOG.Enqueue("Found: " + spp.PluginName + " in " + f + "\r\n");
                                }
                            }
                            catch (Exception e)
                            {
                                
                                lock (PLUGINS_LOG)
                                {
                                    PLUGINS_LOG.Enqueue("Error on loading plugin: " + t.ToString() + " from file: " + f + " error message: " + e.ToString() + "\r\n");
                                }
                            }
                        }
                    }
                }catch(Exception e)
                {
                    lock (PLUGINS_LOG)
                    {
                        PLUGINS_LOG.Enqueue("Error on loading  from file: " + f + " error message: " + e.ToString() + "\r\n");
                    }
                }
            }

            try
            {
                string LoadedPlugins="";
                // Plugins are sorted into buckets by TheType from 0 to 6, keeping discovery order
                // inside each bucket. For example, plugins found with TheType 2, 0, 2 load as the
                // 0 first, then both 2s. A TheType outside 0 to 6 is never added.
                for (int i = 0; i < 7; i++)
                {
                    LoadedPlugins += "Loaded with index " + i.ToString() + ":\r\n";
                    foreach (SharpProxyPlugin p in ToPlug)
                    {
                        if ((int)p.TheType == i)
                        {
                            SharpProxyService.Plugins.Add(p);
                            LoadedPlugins += p.PluginName + "\r\n";
                        }
                    }
                }
                lock (PLUGINS_LOG)
                {
                    PLUGINS_LOG.Enqueue(LoadedPlugins + "\r\n");
                }

                // Every plugin's settings are loaded before any OnPlug call, and each OnPlug
                // receives the complete ordered list. An exception anywhere in this block skips
                // the remaining calls, but inner services still load.
                foreach (SharpProxyPlugin p in SharpProxyService.Plugins)
                {
                    p.LoadPluginSettings(CWD);
                }

                foreach (SharpProxyPlugin p in SharpProxyService.Plugins)
                {
                    p.OnPlug(SharpProxyService.Plugins, PS);
                }
            }
            catch (Exception e)
            {
                lock (PLUGINS_LOG)
                {
                    PLUGINS_LOG.Enqueue("Error on start " + e.ToString() + "\r\n");
                }
            }

            foreach (string f in Directory.GetFiles(CWD + "/InnerServices", "*.dll"))
            {
                try
                {
                    System.Reflection.Assembly asl = System.Reflection.Assembly.LoadFile(f);
                    foreach (Type t in asl.GetTypes())
                    {
                        if (t.BaseType != null && t.BaseType.ToString().Equals("SharpProxyService.SharpProxyInnerService"))
                        {
                            try
                            {
                                SharpProxyInnerService spp = (SharpProxyInnerService)asl.CreateInstance(t.ToString());
                                lock (InnerServices)
                                {
                                    InnerServices.Add(spp);
                                }

                                lock (PLUGINS_LOG)
                                {
                                    PLUGINS_LOG.Enqueue("Found service: " + spp.ServiceName + " in " + f + "\r\n");
                                }
                            }
                            catch (Exception e)
                            {

                                lock (PLUGINS_LOG)
                                {
                                    PLUGINS_LOG.Enqueue("Error on loading service: " + t.ToString() + " from file: " + f + " error message: " + e.ToString() + "\r\n");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    lock (PLUGINS_LOG)
                    {
                        PLUGINS_LOG.Enqueue("Error on loading service from file: " + f + " error message: " + e.ToString() + "\r\n");
                    }
                }
            }

            // An exception from a service's OnStart is not caught here; it leaves LoadPlugins and
            // OnStart with it.
            lock (InnerServices)
            {
                foreach (SharpProxyInnerService p in InnerServices)
                {
                    p.OnStart(CWD);
                }
            }
        }        

        /// <summary>
        /// Shutdown order: stop the pruning and accept threads, close the listener, dispose every
        /// live client, stop the inner services, unplug the plugins, then stop the log writer and
        /// the remoting channel. Each step swallows its own failures, so the later steps still run.
        /// </summary>
        protected override void OnStop()
        {
            // be sure to tell system that we are stopping

            try
            {
                // Abort raises ThreadAbortException inside the target thread, which ends its loop
                // through its catch and finally blocks.
                DropDisposedThread.Abort();
            }
            catch
            {}
            try
            {
                ServerStartThread.Abort();
            }
            catch
            {}

            // Closing the socket also releases the listening port.
            if (Proxy != null)
            {
                try
                {
                    Proxy.Close();
                }
                catch
                { }
                Proxy = null;
            }
            if (Clients != null)
            {
                lock (Clients)
                {
                    foreach (RequestServer c in Clients)
                    {
                        // Skips clients that are already disposed, so none is disposed twice.
                        if (c != null && !c.Disposed)
                        {
                            c.Dispose();
                        }
                    }
                    Clients.Clear();                
                }
            }
            Clients = null;            

            lock (InnerServices)
            {
                foreach (SharpProxyInnerService pg in InnerServices)
                {
                    try
                    {
                        pg.OnStop();
                    }
                    catch 
                    {}
                }
                InnerServices.Clear();
            }

            if (Plugins != null)
            {
                lock (Plugins)
                {
                    foreach (SharpProxyPlugin pg in Plugins)
                    {
                        try
                        {
                            // Plugins are told the reason for unplugging; one plugin that throws
                            // does not keep the others from being called.
                            pg.OnUnPlug(SharpProxyPlugin.UnplugReason.ProxyIsShuttingDown);
                        }
                        catch
                        {}
                    }
                }
            }
            Plugins = null;                
            
            try
            {
                LogWriterThread.Abort();
            }
            catch
            {}

            RCO_C = null;
            RCO_S = null;
            try
            {
                // Frees the configuration port so a later start can bind it again.
                Channel.StopListening(null);
                Channel = null;
            }
            catch
            {
            }

            base.OnStop();
            GC.Collect();
        }
        #region Supported Services
        /// <summary>
        /// Only the worker threads pause; a thread that is already past WaitOne finishes its
        /// current pass first.
        /// </summary>
        protected override void OnPause()
        {
            // be sure to tell system that we are pausing
            base.OnPause();
            // inform thread to pause itself, where it holds no lock
            NotPaused.Reset();
        }

        protected override void OnContinue()
        {
            // be sure to tell system that we are resuming
            base.OnContinue();
            // inform thread to continue processing
            NotPaused.Set();
        }

        /// <summary>
        /// A system shutdown runs the same teardown as a normal stop.
        /// </summary>
        protected override void OnShutdown()
        {
            OnStop();
        }

        /// <summary>
        /// These pass-through overrides keep the base behaviour for the events the constructor's
        /// flags allow.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command); // good idea to call base
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnSessionChange(
         SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }
        #endregion

        #region Thread Functions
        /// <summary>
        /// Appends to two files named by year and month, such as Year_3_plugins.log.txt, where the
        /// month is not zero-padded. About every 100 ms it reopens both files if the month has
        /// changed. It then drains the errors queue and the plugins queue, in that order, prefixing
        /// each entry with a timestamp. Any exception ends the loop, and the finally block closes
        /// the files.
        /// </summary>
        private void LogWriter()
        {
            FileStream fserr = null;
            FileStream fspls = null;
            if (!Directory.Exists(CWD + "/Logs"))
            {
                Directory.CreateDirectory(CWD + "/Logs");
            }
            int Year=DateTime.Now.Year;
            int Mon=DateTime.Now.Month;

            try
            {
                // FileShare.Read lets other processes read the logs while this thread keeps them
                // open for writing.
                fspls=File.Open(CWD + "/Logs/" + Year + "_" + Mon + "_"+"plugins.log.txt", FileMode.Append, FileAccess.Write, FileShare.Read);
                
                fserr = File.Open(CWD + "/Logs/"+Year+"_"+Mon+"_"+"errors.log.txt", FileMode.Append, FileAccess.Write, FileShare.Read);
                
                while (true)
                {
                    Thread.Sleep(100);
                    NotPaused.WaitOne();
                    if (Year != DateTime.Now.Year || Mon != DateTime.Now.Month)
                    {
                        Year = DateTime.Now.Year;
                        Mon = DateTime.Now.Month;
                        fspls.Close();
                        fserr.Close();
                        fspls = File.Open(CWD + "/Logs/" + Year + "_" + Mon + "_" + "plugins.log.txt", FileMode.Append, FileAccess.Write, FileShare.Read);
                        fserr = File.Open(CWD + "/Logs/" + Year + "_" + Mon + "_" + "errors.log.txt", FileMode.Append, FileAccess.Write, FileShare.Read);
                    }

                    // The lock is held across the disk writes and the flush, so producers block
                    // until the queue has been fully drained.
                    lock (ERRORS_LOG)
                    {
                        while (ERRORS_LOG.Count > 0)
                        {
                            byte[] msg = Encode.GetBytes("[" + DateTime.Now.ToString() + "] " + ERRORS_LOG.Dequeue());
                            fserr.Write(msg, 0, msg.Length);
                        }
                        fserr.Flush();
                    }

                    lock (PLUGINS_LOG)
                    {
                        while (PLUGINS_LOG.Count > 0)
                        {
                            byte[] msg = Encode.GetBytes("[" + DateTime.Now.ToString() + "] " + PLUGINS_LOG.Dequeue());
                            fspls.Write(msg, 0, msg.Length);
                        }
                        fspls.Flush();
                    }
                }
            }
            catch
            {}
            finally
            {

                if (fserr != null)
                {
                    try
                    {
                        fserr.Close();
                    }
                    catch
                    {
                        
                    }
                }
                
                if (fspls != null)
                {
                    try
                    {
                        fspls.Close();
                    }
                    catch
                    {

                    }
                }
                fserr = null;
                fspls = null;
            }
        }

        /// <summary>
        /// Runs once a second. Disposed clients are collected in one pass and removed in a second,
        /// because removing items from the list while a foreach walks it would throw
        /// InvalidOperationException. Once OnStop sets Clients to null, the lock throws and the
        /// thread ends through its catch.
        /// </summary>
        private void DropDisposed()
        {
            Queue<RequestServer> Dropq = new Queue<RequestServer>();
            try
            {
                while(true)
                {
                    NotPaused.WaitOne();
                    lock (Clients)
                    {
                        foreach (RequestServer c in Clients)
                        {
                            
                            if (c.Disposed)
                            {
                                Dropq.Enqueue(c);
                            }                            
                        }
                    }
                    if (Dropq.Count > 0)
                    {
                        lock (Clients)
                        {
                            while (Dropq.Count != 0)
                            {
                                Clients.Remove(Dropq.Dequeue());
                            }
                        }
                    }
                    Thread.Sleep(1000);
                }
            }
            catch{}
            finally
            {
                Dropq = null;
            }
        }

        /// <summary>
        /// Binds an IPv4 listener with a backlog of 10 and accepts connections until it is aborted.
        /// Each accepted socket goes first to PS._Client_Connected; if the socket is still
        /// connected afterwards, it is wrapped in a RequestServer and added to Clients, and
        /// otherwise it is closed. If binding fails, the error is logged and the thread waits a
        /// second before ending through the finally block; it does not retry.
        /// </summary>
        private void ServerStart()
        {
            try
            {
                // A new list replaces the one built by the field initializer; any client list from
                // before is discarded.
                Clients = new List<RequestServer>();
                if (Proxy != null)
                {
                    try
                    {
                        Proxy.Close();
                    }
                    catch
                    { }
                }
                lock (PLUGINS_LOG)
                {
                    PLUGINS_LOG.Enqueue("Trying to bind proxy to " + MyConfig.IP + ":" + MyConfig.Port + "\r\n");
                }
                try
                {
                    Proxy = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    Proxy.Bind(new IPEndPoint(MyConfig.IP, MyConfig.Port));
                    Proxy.Listen(10);
                }
                catch (Exception e)
                {
                    lock (ERRORS_LOG)
                    {
                        ERRORS_LOG.Enqueue("Failed to bind proxy to " + MyConfig.IP + ":" + MyConfig.Port + "\r\n");
                    }
                    Thread.Sleep(1000);
                    throw e;
                }
                lock (PLUGINS_LOG)
                {
                    PLUGINS_LOG.Enqueue("Binded proxy to " + MyConfig.IP + ":" + MyConfig.Port + "\r\n");
                }

                Socket bcs;

                while (true) {
                    try
                    {
                        //wait for connection
                        bcs = Proxy.Accept();
                        // While the service is paused, a just-accepted socket waits here, and
                        // further connections queue in the backlog.
                        NotPaused.WaitOne();
                        PS._Client_Connected(bcs);

                        // PS may close the connection, for example to refuse it; a socket that is
                        // no longer connected is released here rather than served.
                        if (bcs.Connected == false)
                        {
                            try
                            {
                                bcs.Close();
                            }
                            catch
                            { }
                            bcs = null;
                        }
                        else
                        {
                            lock (Clients)
                            {
                                // Both locks are held while each RequestServer is built. Any code
                                // that takes both locks must take Clients before Plugins.
                                lock (Plugins)
                                {
                                    Clients.Add(new RequestServer(bcs));
                                }
                            }
                        }
                    }
                    catch
                    { }
                }
            }
            catch
            {}
            finally
            {

                // Runs when the thread leaves through the bind failure or an abort, so the socket
                // is always closed.
                if (Proxy != null)
                {
                    try
                    {
                        Proxy.Close();
                    }
                    catch
                    {

                    }
                    Proxy = null;
                }
            }
        }        
        #endregion
    }
}
