/*
 * Tests the update service found in InnerServices through the settings tool's remoting exchange:
 * ToolSide.Connect announces the tool, commands go out with SendCommand, and each reply is awaited
 * by receiver and command name. The class sits in the ToolSide collection because one remoting
 * endpoint serves the whole test process.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SharpProxyService.Tests
{
    [Collection("ToolSide")]
    public class UpdateServiceTests
    {
        /// <summary>
        /// Names are sorted so the check does not depend on the row order the service sends.
        /// </summary>
        static string[] Names(DataTable T) => T.Rows.Cast<DataRow>().Select(R => (string)R["NAME"]).OrderBy(N => N).ToArray();

        [Fact]
        public void InstalledListNamesTheCoreThePluginsAndItself()
        {
            using (ServiceHost Host = new ServiceHost())
            {
                ToolSide.Connect(Host).SendCommand("Update Service", "TELL DS_MY", null);
                DataSet My = (DataSet)ToolSide.WaitFor("Update Service", "RECV DS_MY");
                Assert.Equal(1, My.Tables["CORE"].Rows[0]["MAJOR"]);
                Assert.Equal(new[] { "AD Killer Basic", "Log writer basic" }, Names(My.Tables["PLUGINS"]));
                Assert.Equal(new[] { "Update Service" }, Names(My.Tables["SERVICES"]));
            }
        }

        [Fact]
        public void CheckTakesTheSitesUpdatesAndInstallUnpacksTheChosenOne()
        {
            string Zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Zip);
            File.WriteAllText(Zip + "/install.bat", "copy readme.txt %PLUGINS%\r\n");
            File.WriteAllText(Zip + "/readme.txt", "new plug-in");
            ServiceHost.Run("7z", "a -tzip plugin.zip install.bat readme.txt", Zip);
            using (OriginServer Site = new OriginServer())
            using (ServiceHost Host = new ServiceHost(Dir =>
            {
                // The archiver is copied in under the name the service runs, and updates.xml lists
                // an unreachable site before the origin, so one failure and then one success are
                // reported, in that order.
                File.Copy("/usr/bin/7z", Dir + "/7z.exe");
                File.WriteAllText(Dir + "/updates.xml", "<U><URLS><URL>http://127.0.0.1:1/</URL></URLS><URLS><URL>" + Site.Url + "/</URL></URLS></U>");
            }))
            {
                // INSTALL_x0020_COMMAND is how a DataSet writes a column name containing a space
                // in XML, so the row read back has an "INSTALL COMMAND" column. The URL is
                // relative, and the saved updates.xml is expected to hold it made absolute against
                // the site it came from.
                Site.Files["/updates.xml"] = Encoding.ASCII.GetBytes("<U><PLUGINS><NAME>Sample</NAME><VERSION>5</VERSION><URL>plugin.zip</URL>"
                    + "<INSTALL_x0020_COMMAND>install.bat</INSTALL_x0020_COMMAND></PLUGINS><URLS><URL>" + Site.Url + "/</URL></URLS></U>");
                Site.Files["/plugin.zip"] = File.ReadAllBytes(Zip + "/plugin.zip");
                RemoteConfigurationObject Service = ToolSide.Connect(Host);

                Service.SendCommand("Update Service", "UPDATE", null);
                Assert.Equal("Failed to download from http://127.0.0.1:1/", (string)ToolSide.WaitFor("CORE", "MBOX"));
                Assert.StartsWith("Downloaded from " + Site.Url + "/", (string)ToolSide.WaitFor("CORE", "MBOX"));
                Assert.Contains("<URL>" + Site.Url + "/plugin.zip</URL>", File.ReadAllText(Host.Dir + "/updates.xml"));

                Service.SendCommand("Update Service", "TELL DS", null);
                DataRow Offered = ((DataSet)ToolSide.WaitFor("Update Service", "RECV DS")).Tables["PLUGINS"].Rows[0];
                // The chosen plug-in goes over as a Hashtable with these three keys, the install
                // command renamed with an underscore.
                Hashtable Chosen = new Hashtable { ["URL"] = Offered["URL"], ["NAME"] = Offered["NAME"], ["INSTALL_COMMAND"] = Offered["INSTALL COMMAND"] };
                // The install batch file, prefixed with the service's folders, needs Windows' command
                // interpreter; here starting it fails, and the tool is told so.
                Service.SendCommand("Update Service", "UPDATE DR", Chosen);
                Assert.StartsWith("Error while installing :Sample\r\nSystem.ComponentModel.Win32Exception", (string)ToolSide.WaitFor("CORE", "MBOX"));
                // Unpacking into Update.tmp happens before the batch file is started, so the
                // readme is there even though the install fails.
                Assert.Equal("new plug-in", File.ReadAllText(Host.Dir + "/Update.tmp/readme.txt"));
                Assert.Equal("@echo off\r\nCLS\r\nSET PLUGINS=" + Host.Dir + "\\Plugins\r\nSET SERVICES=" + Host.Dir + "\\InnerServices\r\nSET CORE=" + Host.Dir + "\r\ncopy readme.txt %PLUGINS%\r\n",
                    File.ReadAllText(Host.Dir + "/Update.tmp/install.bat"));
            }
            Directory.Delete(Zip, true);
        }
    }
}
