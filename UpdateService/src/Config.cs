/*
 * Config tracks two DataSets. DS is the update catalogue, read from updates.xml in CWD or seeded
 * with one default mirror URL. DS_MY lists what is installed, built from the core executable's
 * file version and the DLLs in Plugins and InnerServices. LoadSettingsOrSetDefaults must run
 * before anything touches either DataSet, because FormDataSet creates both and their tables.
 * UpdateBase replaces the catalogue from a mirror and reloads. UPDATE fetches one package,
 * extracts it into Update.tmp with 7z.exe, and runs its install script with path variables
 * prepended.
 */
using System;
using System.IO;
using System.Net;
using System.Data;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
namespace SharpProxyService
{
    public class Config
    {
        /// <summary>
        /// One catalogue entry to install: where to download it, its display name for error
        /// messages, and the script file to run from the extracted package.
        /// </summary>
        public class UpdateObject
        {
            public string URL;
            public string NAME;
            public string INSTALL_COMMAND;
            /// <summary>
            /// Reads a PLUGINS, SERVICES or CORE row, where the column is "INSTALL COMMAND" with a
            /// space; a DBNull in any of the three columns makes the string cast throw.
            /// </summary>
            public UpdateObject(DataRow DR)
            {
                URL = (string)DR["URL"];
                NAME = (string)DR["NAME"];
                INSTALL_COMMAND = (string)DR["INSTALL COMMAND"];
            }
            public UpdateObject()
            {
            }
            /// <summary>
            /// Uses the key INSTALL_COMMAND with an underscore, unlike the DataRow column;
            /// FromHashTable reads the same three keys, so the two round-trip.
            /// </summary>
            public System.Collections.Hashtable ToHashTable()
            {
                System.Collections.Hashtable ret = new System.Collections.Hashtable();
                ret.Add("URL", URL);
                ret.Add("NAME", NAME);                
                ret.Add("INSTALL_COMMAND", INSTALL_COMMAND);
                return ret;
            }
            /// <summary>
            /// A key that is absent from the Hashtable reads as null, so the matching field becomes
            /// null rather than throwing.
            /// </summary>
            public void FromHashTable(System.Collections.Hashtable From)
            {
                URL = (string)From["URL"];
                NAME = (string)From["NAME"];
                INSTALL_COMMAND = (string)From["INSTALL_COMMAND"];
            }
        }

        public string CWD;
        /// <summary>
        /// Available updates: tables PLUGINS, SERVICES, CORE and URLS, as laid out by FormDataSet.
        /// </summary>
        public System.Data.DataSet DS;

        /// <summary>
        /// Inventory of this installation: PLUGINS, SERVICES and CORE with names and versions only,
        /// never written to disk.
        /// </summary>
        public System.Data.DataSet DS_MY;
        private string FileName;

        /// <summary>
        /// Only sets paths; both DataSets stay null until LoadSettingsOrSetDefaults is called.
        /// </summary>
        public Config(string _CWD)
        {
            CWD = _CWD;
            this.FileName = CWD + "/updates.xml";
        }
        /// <summary>
        /// Adds one SERVICES row per matching type in each InnerServices DLL. Errors in one
        /// assembly or type are swallowed so the scan goes on, but a missing InnerServices folder
        /// makes GetFiles throw out of this method.
        /// </summary>
        public void Fill_Services()
        {
            string[] Plugins = System.IO.Directory.GetFiles(CWD + "/InnerServices", "*.dll");
            //Внутренние сервисы
            foreach (string Plugin in Plugins)
            {
                try
                {
                    Assembly Asm = Assembly.LoadFile(Plugin);
                    foreach (Type T in Asm.GetTypes())
                    {
                        // Compares the base type by full name, so only direct subclasses match; a
                        // type deriving through an intermediate class is skipped.
                        if (T.BaseType != null && T.BaseType.ToString().Equals("SharpProxyService.SharpProxyInnerService"))
                        {
                            try
                            {
                                // Needs a public parameterless constructor. If creation or reading
                                // the properties fails, the inner catch drops just this type.
                                SharpProxyInnerService P = (SharpProxyInnerService)Asm.CreateInstance(T.ToString());
                                DataRow R = this.DS_MY.Tables["SERVICES"].NewRow();
                                R["NAME"] = P.ServiceName;
                                R["VERSION"] = P.ServiceVersion;
                                DS_MY.Tables["SERVICES"].Rows.Add(R);
                            }
                            catch (Exception)
                            {
                            }
                            
                        }
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Adds one CORE row per call from the file version of SharpProxyService.exe in CWD, so
        /// calling it twice leaves two rows; a missing executable throws.
        /// </summary>
        public void Fill_Core()
        {
            DataRow R = DS_MY.Tables["CORE"].NewRow();
            R["MAJOR"] = FileVersionInfo.GetVersionInfo(CWD + "/SharpProxyService.exe").FileMajorPart;
            R["MINOR"] = FileVersionInfo.GetVersionInfo(CWD + "/SharpProxyService.exe").FileMinorPart;
            DS_MY.Tables["CORE"].Rows.Add(R);
        }
        /// <summary>
        /// Same scan as Fill_Services over the Plugins folder, also recording the plugin's TheType
        /// as text.
        /// </summary>
        public void Fill_Plugins()
        {
            string[] Plugins = System.IO.Directory.GetFiles(CWD + "/Plugins", "*.dll");
            //Плагины
            foreach (string Plugin in Plugins)
            {
                try
                {
                    Assembly Asm = Assembly.LoadFile(Plugin);
                    foreach (Type T in Asm.GetTypes())
                    {
                        if (T.BaseType != null && T.BaseType.ToString().Equals("SharpProxyService.SharpProxyPlugin"))
                        {
                            try
                            {
                                SharpProxyPlugin P = (SharpProxyPlugin)Asm.CreateInstance(T.ToString());
                                DataRow R = this.DS_MY.Tables["PLUGINS"].NewRow();
                                R["NAME"] = P.PluginName;
                                R["VERSION"] = P.PluginVersion;
                                R["TYPE"] = P.TheType.ToString();
                                DS_MY.Tables["PLUGINS"].Rows.Add(R);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Creates both DataSets with empty tables, so calling it again discards all earlier rows.
        /// The table and column names here are the ones every other method indexes by string.
        /// </summary>
        private void FormDataSet()
        {
            DS = new System.Data.DataSet("UPDATES INFORMATION");
            
            
            DataTable Plugins = new DataTable("PLUGINS");
            Plugins.Columns.Add(new DataColumn("NAME", "".GetType()));
            Plugins.Columns.Add(new DataColumn("VERSION", typeof(int)));
            Plugins.Columns.Add(new DataColumn("URL", "".GetType()));
            Plugins.Columns.Add(new DataColumn("COMMENT", "".GetType()));
            Plugins.Columns.Add(new DataColumn("INSTALL COMMAND", "".GetType()));
            DS.Tables.Add(Plugins);
            DataTable Services = new DataTable("SERVICES");
            Services.Columns.Add(new DataColumn("NAME", "".GetType()));
            Services.Columns.Add(new DataColumn("VERSION", typeof(int)));
            Services.Columns.Add(new DataColumn("URL", "".GetType()));
            Services.Columns.Add(new DataColumn("COMMENT", "".GetType()));
            Services.Columns.Add(new DataColumn("INSTALL COMMAND", "".GetType()));
            DS.Tables.Add(Services);
            DataTable Core = new DataTable("CORE");
            Core.Columns.Add(new DataColumn("MAJOR", typeof(int)));
            Core.Columns.Add(new DataColumn("MINOR", typeof(int)));
            Core.Columns.Add(new DataColumn("URL", "".GetType()));
            Core.Columns.Add(new DataColumn("COMMENT", "".GetType()));
            Core.Columns.Add(new DataColumn("INSTALL COMMAND", "".GetType()));
            DS.Tables.Add(Core);
            DataTable URLS = new DataTable("URLS");
            URLS.Columns.Add(new DataColumn("URL", "".GetType()));
            DS.Tables.Add(URLS);

            DS_MY = new System.Data.DataSet("ON MY SYSTEM");

            DataTable PluginsMy = new DataTable("PLUGINS");
            PluginsMy.Columns.Add(new DataColumn("NAME", "".GetType()));
            PluginsMy.Columns.Add(new DataColumn("VERSION", typeof(int)));
            PluginsMy.Columns.Add(new DataColumn("TYPE", "".GetType()));
            DS_MY.Tables.Add(PluginsMy);

            DataTable ServicesMy = new DataTable("SERVICES");
            ServicesMy.Columns.Add(new DataColumn("NAME", "".GetType()));
            ServicesMy.Columns.Add(new DataColumn("VERSION", typeof(int)));
            DS_MY.Tables.Add(ServicesMy);

            DataTable CoreMy = new DataTable("CORE");
            CoreMy.Columns.Add(new DataColumn("MAJOR", typeof(int)));
            CoreMy.Columns.Add(new DataColumn("MINOR", typeof(int)));
            DS_MY.Tables.Add(CoreMy);
        }
        public void LoadSettingsOrSetDefaults()
        {
            // Builds the schema first so ReadXml has the tables to fill and the Fill methods find
            // DS_MY.
            FormDataSet();
            if (File.Exists(FileName))
            {
                try
                {
                    // Same path as FileName.
                    DS.ReadXml(CWD + "/updates.xml");
                }
                catch
                {
                    // A catalogue that fails to parse is replaced: fresh tables drop any half-read
                    // rows, one mirror URL is seeded, and the file is overwritten; this write is
                    // unguarded, so its failure propagates.
                    this.FormDataSet();
                    DataRow D = DS.Tables["URLS"].NewRow();
                    D[0] = "http://updatemirror.example/updates/";
                    DS.Tables["URLS"].Rows.Add(D);
                    DS.WriteXml(FileName);
                }
                
            }
            else
            {
                // With no file yet, the same default is built, but a failed write is ignored and
                // the defaults stay in memory only.
                this.FormDataSet();
                DataRow D = DS.Tables["URLS"].NewRow();
                D[0] = "http://updatemirror.example/updates/";
                DS.Tables["URLS"].Rows.Add(D);
                try
                {
                    DS.WriteXml(FileName);
                }
                catch
                {
                }
                
            }
            // Filled last: both branches above may form the DataSets anew.
            Fill_Core();
            Fill_Plugins();
            Fill_Services();
        }
        /// <summary>
        /// Writes only DS; any write error turns into false.
        /// </summary>
        public bool SaveSettings()
        {
            try
            {
                this.DS.WriteXml(FileName);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses UpdateService.MyConfig.CWD for every path rather than this instance's CWD. Any
        /// exception, including the path check below, is reported through Reply and gives false.
        /// </summary>
        public bool UPDATE(UpdateObject UO, RemoteConfigurationObject Reply)
        {
            try
            {
                WebClient DownWeb = new WebClient();
                DownWeb.Proxy = WebRequest.DefaultWebProxy;
                // Update.tmp is emptied on every run so files from an earlier package can't mix
                // in; the File.Copy of 7z.exe below would also throw if the file were still there.
                if (!Directory.Exists(UpdateService.MyConfig.CWD + "/Update.tmp"))
                {
                    Directory.CreateDirectory(UpdateService.MyConfig.CWD + "/Update.tmp");
                }
                else
                {
                    Directory.Delete(UpdateService.MyConfig.CWD + "/Update.tmp",true);
                    Directory.CreateDirectory(UpdateService.MyConfig.CWD + "/Update.tmp");
                }
                // The download is always saved as install.zip, whatever the URL names, because the
                // 7z command line below expects that name.
                DownWeb.DownloadFile(UO.URL, UpdateService.MyConfig.CWD + "/Update.tmp/install.zip");
                File.Copy(UpdateService.MyConfig.CWD + "/7z.exe", UpdateService.MyConfig.CWD + "/Update.tmp/7z.exe");
                Process Un7z = new Process();
                Un7z.StartInfo.FileName = UpdateService.MyConfig.CWD + "/Update.tmp/7z.exe";
                Un7z.StartInfo.Arguments = "x install.zip";
                Un7z.StartInfo.WorkingDirectory = UpdateService.MyConfig.CWD + "/Update.tmp";
                Un7z.Start();
                // Polls every 100 ms until 7z exits; its exit code isn't read, so a failed
                // extraction only surfaces when the script can't be read.
                while (!Un7z.HasExited)
                {
                    Thread.Sleep(100);
                }
                Un7z.Close();
                // The install command names a file that the update brought into Update.tmp.
                string BATFile = Path.GetFullPath(UpdateService.MyConfig.CWD + "/Update.tmp/" + UO.INSTALL_COMMAND);
                // GetFullPath resolves "..", so an INSTALL_COMMAND of ..\run.bat lands outside and
                // is rejected. Adding the separator stops a sibling folder such as Update.tmpX
                // from passing the prefix test.
                if (!BATFile.StartsWith(Path.GetFullPath(UpdateService.MyConfig.CWD + "/Update.tmp") + Path.DirectorySeparatorChar))
                    throw new IOException(UO.INSTALL_COMMAND + " is not in Update.tmp");
                string CONTENT = File.ReadAllText(BATFile);
                // Rewrites the script with a header that turns off echo, clears the screen and
                // sets PLUGINS, SERVICES and CORE to the install folders, followed by the script's
                // own text.
                File.WriteAllText(BATFile, "@echo off\r\nCLS\r\nSET PLUGINS="+UpdateService.MyConfig.CWD+"\\Plugins\r\nSET SERVICES="+UpdateService.MyConfig.CWD+"\\InnerServices\r\nSET CORE="+UpdateService.MyConfig.CWD+"\r\n"+CONTENT);
                Process Exec = new Process();
                Exec.StartInfo.FileName = BATFile;
                Exec.StartInfo.WorkingDirectory = UpdateService.MyConfig.CWD + "/Update.tmp";
                Exec.Start();
                // Blocks until the script ends; success is reported whatever the script did.
                while (!Exec.HasExited)
                {
                    Thread.Sleep(100);
                }
                Exec.Close();
                return true;
            }
            catch (Exception e)
            {
                // Sends the failure as a CORE MBOX command naming the entry and the full exception
                // text.
                Reply.SendCommand("CORE","MBOX","Error while installing :" + UO.NAME + "\r\n"+e.ToString());
                return false;
            }
            
        }
        /// <summary>
        /// URL must end with a separator, since file names are appended directly: a base ending in
        /// / plus updates.xml, and each row URL such as a.zip becomes base plus a.zip.
        /// </summary>
        public bool UpdateBase(string URL)
        {
            try
            {

                System.Net.WebClient NEWDownloader = new WebClient();
                NEWDownloader.Proxy = System.Net.WebRequest.DefaultWebProxy;
                // Overwrites updates.xml on disk; if the download fails, nothing in memory has
                // changed yet.
                NEWDownloader.DownloadFile(URL+"updates.xml", CWD + "/updates.xml");
            }
            catch
            {
                return false;
            }
            // Reloads both DataSets and rescans installed items; a downloaded file that doesn't
            // parse is replaced by the default catalogue.
            LoadSettingsOrSetDefaults();
            // Row URLs in the mirror's catalogue are relative, so each gets the mirror base in
            // front before the catalogue is saved.
            foreach (DataRow D in DS.Tables["PLUGINS"].Rows)
            {
                D["URL"] = URL + (string)D["URL"];
            }
            foreach (DataRow D in DS.Tables["SERVICES"].Rows)
            {
                D["URL"] = URL + (string)D["URL"];
            }
            foreach (DataRow D in DS.Tables["CORE"].Rows)
            {
                D["URL"] = URL + (string)D["URL"];
            }
            
            // The result reflects only whether the rewritten catalogue could be saved.
            return SaveSettings();
        }

    }
}
