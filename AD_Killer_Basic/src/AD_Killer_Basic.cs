/*
 * Acts as an ACL plugin for the proxy: a built request whose URL matches a blacklist pattern gets
 * a small placeholder HTML reply and its client socket is closed, unless a whitelist pattern
 * matches first. The lists live in the static MyConfig. On the server side LoadPluginSettings
 * fills it from disk, and the request handler reads it, so LoadPluginSettings has to run before
 * requests reach the handler. In configurator mode an empty Config is made and the server is asked
 * with TELL CONFIG; its reply arrives as RECV BLACK and RECV WHITE commands. OnUnPlug detaches the
 * handler and drops the config.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace SharpProxyService {
    public class AD_Killer_Basic : SharpProxyPlugin
    {

        /// <summary>
        /// Set only by EnterConfiguratorMode. While it stays null, SAVE CONFIG writes the lists to
        /// disk.
        /// </summary>
        public static ProxyConfigurator Configurator;
        /// <summary>
        /// Static, so every instance of the plugin shares one set of lists. LoadPluginSettings and
        /// EnterConfiguratorMode replace it, and OnUnPlug sets it to null.
        /// </summary>
        public static Config MyConfig;

        /// <summary>
        /// The complete raw HTTP response sent to a blocked client, built once in OnPlug.
        /// </summary>
        byte[] AD;

        private ProxyService SS;
        private AD_Settings TheForm;

        PluginVoidResult DoNothing = new PluginVoidResult();

        public override void EnterConfiguratorMode(ProxyConfigurator TheConfigurator)
        {


            Configurator = TheConfigurator;
            // Without a directory, this Config only holds the lists that the server sends back.
            MyConfig = new Config(null);

            // The peer answers in its own OnCustomCommandRecieved through the TELL CONFIG case,
            // which sends RECV BLACK and RECV WHITE back.
            TheConfigurator.ServerConfigurationObject.SendCommand(PluginName, "TELL CONFIG", null);

        }

        public override void OnCustomCommandRecieved(string Command, object Argument, RemoteConfigurationObject Reply)
        {
            switch (Command)
            {
                case "TELL CONFIG":
                    {
                        // Each list travels as CRLF-separated pattern text produced by the Config
                        // getters.
                        Reply.SendCommand(PluginName, "RECV BLACK", MyConfig.BlackList);
                        Reply.SendCommand(PluginName, "RECV WHITE", MyConfig.WhiteList);
                        return;
                    }// never happens within configurator, but here just because the interface
                case "RECV BLACK":
                    {
                        // The setter reparses the text and replaces the whole blacklist under its
                        // lock.
                        MyConfig.BlackList = (string)Argument;
                        return;
                    }
                case "RECV WHITE":
                    {
                        MyConfig.WhiteList = (string)Argument;
                        return;
                    }
                case "SAVE CONFIG":
                    {
                        if (Configurator == null)
                        {//save only when in server
                            MyConfig.Save();
                        }
                        return;
                    }


            }


        }

        public override void LoadPluginSettings(string CWD)
        {

            MyConfig = new Config(CWD);
            MyConfig.LoadOrSetDefaults();

        }

        public override void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins, ProxyService S)
        {
            SS = S;

            SS.Request_Builded += new ProxyService.RequestEventHandler(SS_Request_Builded);

            // This is a status line, a blank line, then a grey [AD] page. It has no
            // Content-Length, so the client sees the body end when the socket is closed after
            // sending.
            AD = new ASCIIEncoding().GetBytes("HTTP/1.0 200 OK\r\n\r\n<html><body><p><font color=\"#C0C0C0\">[AD]</font></p></body></html>");


        }

        void SS_Request_Builded(object sender, ProxyService.RequestEventArgs e)
        {

            // Requests whose client has already disconnected are skipped without any log entries.
            if (e.CurrentRequest.ClientSocket.Connected)
            {

                // Both keys are added as empty strings first, so the log carries them even when
                // nothing matched.
                e.CurrentRequest.ExtraLogData.Add("MATHED BLACK URL LIST", "");
                e.CurrentRequest.ExtraLogData.Add("MATHED WHITE URL LIST", "");

                if (e.CurrentRequest.URL != null)
                {
                    string WhiteMatch = MyConfig.WhatLineIsMatchWhiteList(e.CurrentRequest.URL);
                    if (WhiteMatch != null)
                    {
                        e.CurrentRequest.ExtraLogData["MATHED WHITE URL LIST"] = WhiteMatch;
                        return;
                    }
                    // now wasn't true, ok, try to match black
                    string BlackMatch = MyConfig.WhatLineIsMatchBlackList(e.CurrentRequest.URL);
                    if (BlackMatch != null)
                    {
                        e.CurrentRequest.ExtraLogData["MATHED BLACK URL LIST"] = BlackMatch;
                        // The client gets the placeholder instead of the requested page, and then
                        // its connection is closed.
                        e.CurrentRequest.ClientSocket.Send(AD);
                        e.CurrentRequest.ClientSocket.Close();
                    }

                }
            }
        }

        public override void OnUnPlug(UnplugReason TheReason)
        {

            // Errors while disposing the settings form are ignored so that unplugging carries on.
            if (TheForm != null)
            {
                try
                {
                    TheForm.Dispose();
                }
                catch { }
            }

            // Removing a newly created delegate works because delegate equality compares the
            // target and the method. It is detached first, so no new request meets a null config.
            SS.Request_Builded -= new ProxyService.RequestEventHandler(SS_Request_Builded);
            MyConfig = null;

        }

      

        public override string PluginName
        {
            get
            {
                return "AD Killer Basic";
            }
        }

        public override Hashtable PluginSettings
        {
            get
            {
                return null;
            }
        }

        public override int PluginVersion
        {
            get
            {
                return 3;
            }
        }

        public override void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form)
        {
            if (TheForm != null)
            {//close any currently displayed copy, we will display one ourself
                try
                {
                    TheForm.Dispose();
                }
                catch { }
            }

            // A fresh form is made on each call and shown as a maximised MDI child of the given
            // window.
            TheForm = new AD_Settings();
            TheForm.MdiParent = TheMDIParent_Form;
            TheForm.Visible = true;
            TheForm.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        }

        public override PluginType TheType
        {
            get {
                // ACL marks this plugin to the host as one that decides whether requests get
                // through.
                return PluginType.ACL;
            }
        }

    }

}
