/*
 * Plays the tool's side of the service's configuration exchange. ToolSide.Connect sends CONNECT,
 * and each WaitFor gives the argument of a command the service pushed back. The tests cover the
 * connect sequence (settings, assembly files, LOAD ALL), applying and re-reading settings, the
 * connections list, the real example tool, refused connects, and per-plug-in settings commands.
 * All tests share the static ToolSide, so they sit in one xUnit collection and do not run in
 * parallel with each other.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SharpProxyService.Tests
{
    [Collection("ToolSide")]
    public class ConfiguratorExchangeTests
    {
        [Fact]
        public void ConnectGetsSettingsAndFilesThenApplyAndShowConnectionsWork()
        {
            using (OriginServer Origin = new OriginServer("text/slow"))
            using (ServiceHost Host = new ServiceHost(Dir => File.Copy(ServiceHost.TrafficShaper, Dir + "/Plugins/TrafficShaper.dll")))
            {
                RemoteConfigurationObject Service = ToolSide.Connect(Host);
                DataSet Settings = (DataSet)ToolSide.WaitFor("CORE", "RECV CONFIG");
                // The settings table's first row carries the proxy port the host was started with.
                Assert.Equal(Host.Port, Settings.Tables["SETTINGS"].Rows[0]["PORT"]);
                // The pushed bytes must equal the service's own plug-in file, and likewise for the
                // inner service below.
                Assert.Equal(File.ReadAllBytes(Host.Dir + "/Plugins/AD_Killer_Basic.dll"), (byte[])ToolSide.WaitFor("CORE", "RECV PLUGIN:AD_Killer_Basic.dll"));
                ToolSide.WaitFor("CORE", "RECV PLUGIN:LogWriter.dll");
                Assert.Equal(File.ReadAllBytes(Host.Dir + "/InnerServices/UpdateService.dll"), (byte[])ToolSide.WaitFor("CORE", "RECV SERVICE:UpdateService.dll"));
                // LOAD ALL closes the connect sequence; on it, MainForm loads the files it saved.
                ToolSide.WaitFor("CORE", "LOAD ALL");

                Settings.Tables["SETTINGS"].Rows[0]["PORT"] = 1234;
                Service.SendCommand("CORE", "APPLY CONFIG", Settings);
                // APPLY CONFIG writes the settings to proxysettings.xml, and TELL CONFIG then
                // reads 1234 back from it.
                Assert.Contains("<PORT>1234</PORT>", File.ReadAllText(Host.Dir + "/proxysettings.xml"));
                Service.SendCommand("CORE", "TELL CONFIG", null);
                Assert.Equal(1234, ((DataSet)ToolSide.WaitFor("CORE", "RECV CONFIG")).Tables["SETTINGS"].Rows[0]["PORT"]);

                // A capped answer keeps its request running while the connections are listed.
                using (TcpClient C = new TcpClient("127.0.0.1", Host.Port))
                {
                    // With TrafficShaper copied in, the answer to this 60000-byte POST is capped.
                    // After its first 100 bytes are read, the request is still running when SHOW
                    // CONNECTIONS is sent.
                    byte[] Request = Encoding.ASCII.GetBytes("POST " + Origin.Url + "/long HTTP/1.0\r\nContent-Length: 60000\r\n\r\n" + new string('x', 60000));
                    C.GetStream().Write(Request, 0, Request.Length);
                    C.GetStream().Read(new byte[100], 0, 100);
                    Thread.Sleep(500);
                    Service.SendCommand("CORE", "SHOW CONNECTIONS", null);
                    ToolSide.WaitFor("CORE", "CLEAR LIST");
                    string[] Line = (string[])ToolSide.WaitFor("CORE", "LVI");
                    // Only columns 0 to 3, 6 and 7 of the row are checked. The 20000 is the same
                    // figure as the 20000 bytes a second in ProxyKindsTests.
                    Assert.Equal(new[] { "127.0.0.1", "null", "POST", Origin.Url + "/long", "20000", "text/slow" },
                        new[] { Line[0], Line[1], Line[2], Line[3], Line[6], Line[7] });
                    ToolSide.WaitFor("CORE", "SHOW LIST");
                }
            }
        }

        [Fact]
        public void ExampleToolConnectsAndReceivesThePluginsAndServices()
        {
            using (ServiceHost Host = new ServiceHost())
            using (Process Tool = Process.Start(new ProcessStartInfo("xvfb-run", "-a mono " + Host.Dir + "/Configurator/SharpProxyConfigurator.exe 127.0.0.1 " + Host.ConfigPort) { UseShellExecute = false }))
            {
                try
                {
                    // The test waits for the inner service file, received after the plug-ins in
                    // the connect sequence above.
                    ServiceHost.WaitFor(() => File.Exists(Host.Dir + "/Configurator/InnerServices/UpdateService.dll"));
                    Assert.Equal(File.ReadAllBytes(Host.Dir + "/Plugins/LogWriter.dll"), File.ReadAllBytes(Host.Dir + "/Configurator/Plugins/LogWriter.dll"));
                    Assert.Contains("ACCEPED CONFIG CONNECTION FROM 127.0.0.1:", Host.PluginsLog);
                }
                finally
                {
                    // pkill -f matches the pattern against whole command lines, so it kills the
                    // mono process running the tool from this host's folder. xvfb-run then exits,
                    // and Tool.WaitForExit returns.
                    Process.Start("pkill", "-f \"^mono " + Host.Dir + "\"").WaitForExit();
                    Tool.WaitForExit();
                }
            }
        }

        [Fact]
        public void ConnectFromAnAddressNotAllowedIsRefused()
        {
            using (ServiceHost Host = new ServiceHost())
            {
                ToolSide.Connect(Host, "127.0.0.2");
                Assert.False(ToolSide.Any());
                ServiceHost.WaitFor(() => Host.PluginsLog.Contains("DROPED CONFIG CONNECTION FROM 127.0.0.2:" + ToolSide.Port));
            }
        }

        [Fact]
        public void ConnectClaimingAnotherAllowedAddressIsRefusedAndApplyNeedsAnAcceptedConnect()
        {
            using (ServiceHost Host = new ServiceHost(Dir => File.WriteAllText(Dir + "/proxysettings.xml", File.ReadAllText(Dir + "/proxysettings.xml").Replace("127.0.0.1</ALLOW", "127.0.0.2</ALLOW"))))
            {
                // 127.0.0.2 is allowed, but the command comes from 127.0.0.1.
                RemoteConfigurationObject Service = ToolSide.Connect(Host, "127.0.0.2");
                Assert.False(ToolSide.Any());
                DataSet Settings = new DataSet();
                Settings.ReadXml(Host.Dir + "/proxysettings.xml");
                Settings.Tables["SETTINGS"].Rows[0]["PORT"] = 1234;
                // No CONNECT was accepted, so APPLY CONFIG leaves the port in the file unchanged.
                Service.SendCommand("CORE", "APPLY CONFIG", Settings);
                Assert.DoesNotContain("<PORT>1234</PORT>", File.ReadAllText(Host.Dir + "/proxysettings.xml"));
            }
        }

        [Fact]
        public void PluginAndServiceSettingsAreToldAndSavedOnTheService()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost())
            {
                // One request goes through the proxy before connecting, so the plug-ins have
                // handled a request before their settings are asked for.
                Host.Request("GET " + Origin.Url + "/ HTTP/1.0\r\n\r\n");
                RemoteConfigurationObject Service = ToolSide.Connect(Host);

                // Each plug-in or service is addressed by its name and answers under it. The AD
                // killer uses string lists, the log writer a FIELDS table saved to "Log writer
                // basic.xml", and the update service a URLS table saved to updates.xml.
                Service.SendCommand("AD Killer Basic", "TELL CONFIG", null);
                Assert.StartsWith("*/ad/*\r\n", (string)ToolSide.WaitFor("AD Killer Basic", "RECV BLACK"));
                Service.SendCommand("AD Killer Basic", "RECV WHITE", "*/ok/*\r\n");
                Service.SendCommand("AD Killer Basic", "SAVE CONFIG", null);
                Assert.Equal("*/ok/*\r\n", File.ReadAllText(Host.Dir + "/white_url_list.txt"));

                Service.SendCommand("Log writer basic", "TELL CONFIG", null);
                DataSet Fields = (DataSet)ToolSide.WaitFor("Log writer basic", "RECV CONFIG");
                Assert.Contains("MATHED BLACK URL LIST", (string[])ToolSide.WaitFor("Log writer basic", "RECV ExploredFields"));
                Fields.Tables["FIELDS"].Rows.Add("URL");
                Service.SendCommand("Log writer basic", "RECV CONFIG", Fields);
                Assert.Contains("<NAME>URL</NAME>", File.ReadAllText(Host.Dir + "/Log writer basic.xml"));

                Service.SendCommand("Update Service", "TELL DS", null);
                DataSet Updates = (DataSet)ToolSide.WaitFor("Update Service", "RECV DS");
                Updates.Tables["URLS"].Rows[0]["URL"] = "http://127.0.0.1:9/";
                Service.SendCommand("Update Service", "RECV DS", Updates);
                Assert.Contains("<URL>http://127.0.0.1:9/</URL>", File.ReadAllText(Host.Dir + "/updates.xml"));
            }
        }
    }
}
