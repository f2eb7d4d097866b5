/*
 * Plugs into the proxy service to log each served request through one static Config. OnPlug
 * subscribes to two request events. When a request is built, the plugin records a start timestamp.
 * When it is served, the plugin adds user, traffic, address and request details to the request's
 * ExtraLogData and passes the request to Config.WriteToLog. The same class also runs in the
 * configurator, where EnterConfiguratorMode creates a Config with no files and asks the service
 * for its settings; the two sides then trade the field table and the explored field names through
 * custom commands.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Data;


namespace SharpProxyService
{
    public class LogWriter: SharpProxyPlugin
    {
        /// <summary>
        /// Static, so the event handlers and the command handler share one instance;
        /// LoadPluginSettings and EnterConfiguratorMode each replace it.
        /// </summary>
        public static Config MyConfig;

        private LogWriterConfig TheFORM;
        
        /// <summary>
        /// Set only in configurator mode; OnCustomCommandRecieved treats null as running inside the
        /// service.
        /// </summary>
        public static ProxyConfigurator Configurator;

        public LogWriter()
        { }

        public override void EnterConfiguratorMode(ProxyConfigurator TheConfigurator)
        {
            Configurator = TheConfigurator;
            MyConfig = new Config(null,null);
            
            // The service answers with RECV CONFIG and RECV ExploredFields, which the switch below
            // handles.
            TheConfigurator.ServerConfigurationObject.SendCommand(this.PluginName,"TELL CONFIG",null);
        }

        public override void OnCustomCommandRecieved(string Command, object Argument,RemoteConfigurationObject Reply)
        {            
            switch (Command)
            {
            // Service side: sends the field table, then a copy of the explored names taken under
            // the lock, so the array cannot change while it is sent.
            case "TELL CONFIG":                

                Reply.SendCommand(this.PluginName,"RECV CONFIG",MyConfig.DS);
                string[] Explored;
                lock (MyConfig.ExploredFields)
                    Explored = MyConfig.ExploredFields.ToArray();
                Reply.SendCommand(this.PluginName, "RECV ExploredFields", Explored);
                return;
            case "RECV CONFIG":

                // Replaces the whole DataSet with the one received and rebuilds the field list
                // from its FIELDS table.
                MyConfig.DS = (DataSet)Argument;
                MyConfig.RiseFromDS();

                // Only the service saves, because the configurator's Config was built with a null
                // file name.
                if (Configurator == null)
                {
                    MyConfig.Save();
                }
                break;


            case "RECV ExploredFields":

                // Configurator side: the received names replace the current ones, and no lock is
                // taken here.
                string[] Fields = (string[])Argument;
                
                MyConfig.ExploredFields.Clear();

                foreach (string Field in Fields)
                {
                    MyConfig.ExploredFields.Add(Field);
                }
                break;
            }
        }

        public override System.Collections.Hashtable PluginSettings
        {
            get { return null; }
        }
       
        public override void LoadPluginSettings(string CWD)
        {
            // Settings live in "<CWD>/Log writer basic.xml" and logs in the service's "<CWD>/Logs/",
            // which the Config constructor creates if absent.
            MyConfig = new Config(CWD + "/"+this.PluginName+".xml", CWD + "/Logs/");
            MyConfig.LoadOrSetDefaults();
            MyConfig.ExploringMode = true;
        }

        public override int PluginVersion
        {
            get { return 3;}
        }

        private ProxyService SS;
        public override void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins, ProxyService S)
        {
            this.SS = S;
            // Both handlers use MyConfig, so LoadPluginSettings must have run before requests
            // arrive; OnUnPlug removes them.
            this.SS.Request_Builded += new ProxyService.RequestEventHandler(SS_Request_Builded);
            this.SS.Request_Served += new ProxyService.RequestEventHandler(SS_Request_Served);
        }


        void SS_Request_Served(object sender, ProxyService.RequestEventArgs e)
        {
            // Ticks count units of 100 nanoseconds, so subtracting Request BuildUp Time gives the
            // time spent; for example, a difference of 10,000,000 means one second.
            e.CurrentRequest.ExtraLogData.Add("Request Dispose Time", DateTime.Now.Ticks.ToString());
            
            // Only the first authorization entry is logged; with none, empty strings keep the
            // UserName and Domain keys present.
            if (e.CurrentRequest.AUTHORIZATION.Count > 0)
            {
                e.CurrentRequest.ExtraLogData.Add("UserName", e.CurrentRequest.AUTHORIZATION[0].UserName);
                e.CurrentRequest.ExtraLogData.Add("Domain", e.CurrentRequest.AUTHORIZATION[0].Domain);
            }
            else
            {
                e.CurrentRequest.ExtraLogData.Add("UserName", "");
                e.CurrentRequest.ExtraLogData.Add("Domain", "");
            }
            
            e.CurrentRequest.ExtraLogData.Add("BytesDownloaded", e.CurrentRequest.BytesDownloaded.ToString());
            e.CurrentRequest.ExtraLogData.Add("BytesUploaded", e.CurrentRequest.BytesUploaded.ToString());
            e.CurrentRequest.ExtraLogData.Add("ClientIP", e.CurrentRequest.ClientIP.ToString());
            e.CurrentRequest.ExtraLogData.Add("FileName",e.CurrentRequest.FileName);
            // Null text values become empty strings and the others are upper-cased so the logged
            // values do not differ by case; URL keeps its case.
            if (e.CurrentRequest.Host == null)
            {
                e.CurrentRequest.ExtraLogData.Add("Host", "");
            }
            else
            {
                e.CurrentRequest.ExtraLogData.Add("Host", e.CurrentRequest.Host.ToUpper());
            }
            
            if (e.CurrentRequest.Method == null)
            {
                e.CurrentRequest.ExtraLogData.Add("Method", "");
            }
            else
            {
                e.CurrentRequest.ExtraLogData.Add("Method", e.CurrentRequest.Method.ToUpper());
            }
            
            e.CurrentRequest.ExtraLogData.Add("Port", e.CurrentRequest.Port.ToString());
            e.CurrentRequest.ExtraLogData.Add("Proto", e.CurrentRequest.Proto.ToUpper());

            if (e.CurrentRequest.Protocol == null)
            {
                e.CurrentRequest.ExtraLogData.Add("Protocol", "");
            }
            else
            {
                e.CurrentRequest.ExtraLogData.Add("Protocol", e.CurrentRequest.Protocol.ToUpper());
            }
           
            if (e.CurrentRequest.URL == null)
            {
                e.CurrentRequest.ExtraLogData.Add("URL", "");
            }
            else
            {
                e.CurrentRequest.ExtraLogData.Add("URL", e.CurrentRequest.URL);
            }

            // Only the first served request after LoadPluginSettings is explored: the flag is
            // cleared at once, so keys that only later requests carry are never added to the list
            // offered in the configurator.
            if (MyConfig.ExploringMode)
            {
                MyConfig.ExploringMode = false;

                lock (MyConfig.ExploredFields)
                {
                    foreach (string Key in e.CurrentRequest.ExtraLogData.Keys)
                    {
                        if (!MyConfig.ExploredFields.Contains(Key))
                        {
                            MyConfig.ExploredFields.Add(Key);
                        }
                    }
                }
            }

            // Runs after all fields are added so that every chosen column can find its value.
            MyConfig.WriteToLog(e.CurrentRequest);            
        }

        /// <summary>
        /// Stores the build time as a tick string, which the served handler's log line can be
        /// compared against.
        /// </summary>
        void SS_Request_Builded(object sender, ProxyService.RequestEventArgs e)
        {            
                e.CurrentRequest.ExtraLogData.Add("Request BuildUp Time", DateTime.Now.Ticks.ToString());
        }

        public override string PluginName
        {
            get { return "Log writer basic"; }
        }
        
        /// <summary>
        /// Closes the log file and any open settings form, then unsubscribes; removing a new
        /// delegate works because delegates with the same target and method compare equal.
        /// </summary>
        public override void OnUnPlug(UnplugReason TheReason)
        {
            MyConfig.Dispose();
            if (TheFORM != null)
            {
                try
                {
                    TheFORM.Dispose();
                }
                catch
                { }
            }

            SS.Request_Builded -= new ProxyService.RequestEventHandler(SS_Request_Builded);
            SS.Request_Served -= new ProxyService.RequestEventHandler(SS_Request_Served);
        }

        private SharpProxyPlugin.PluginVoidResult DoNothing = new SharpProxyPlugin.PluginVoidResult();
      
        public override SharpProxyPlugin.PluginType TheType
        {
            get { return SharpProxyPlugin.PluginType.DATA_MINER; }
        }

        /// <summary>
        /// Disposes any earlier settings form first, so only one exists, then shows a new one
        /// maximized inside the given MDI parent.
        /// </summary>
        public override void Show_Setting_For_User_To_Edit(Form TheMDIParent_Form)
        {
            if (TheFORM != null)
            {
                try
                {
                    TheFORM.Dispose();
                }
                catch
                { }
            }
            TheFORM = new LogWriterConfig();
            TheFORM.MdiParent = TheMDIParent_Form;
            TheFORM.Visible = true;
            TheFORM.WindowState = FormWindowState.Maximized;
        }
    }
}
