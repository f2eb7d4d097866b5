/*
 * Drives the service from outside, each test in its own ServiceHost: what startup creates and
 * logs, GET and POST relayed through to an OriginServer, failed requests, mono-service's pause,
 * continue and stop signals, and the installer.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SharpProxyService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartReadsSettingsMakesFoldersAndLogsTheBinding()
        {
            using (ServiceHost Host = new ServiceHost())
            {
                foreach (string D in new[] { "Plugins", "InnerServices", "Logs" })
                    Assert.True(Directory.Exists(Path.Combine(Host.Dir, D)), D);
                Assert.Contains("Binded proxy to 127.0.0.1:" + Host.Port, Host.PluginsLog);
                Assert.Contains("Binded configurator on port " + Host.ConfigPort, Host.PluginsLog);
                Assert.Contains("Loaded with index 2:\r\nAD Killer Basic\r\n", Host.PluginsLog);
                Assert.Contains("Loaded with index 6:\r\nLog writer basic\r\n", Host.PluginsLog);
                Assert.Contains("Found service: Update Service in " + Host.Dir + "/InnerServices/UpdateService.dll", Host.PluginsLog);
                Assert.True(File.Exists(Host.Dir + "/black_url_list.txt") && File.Exists(Host.Dir + "/white_url_list.txt"));
            }
        }

        [Fact]
        public void GetAndPostAreRelayedToTheOriginServerAndBack()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost())
            {
                // The client sends Proxy-Connection; the origin is expected to receive the URL cut
                // to its path, that header dropped and a "CONNECTION: close" header added.
                string Answer = Host.Request("GET " + Origin.Url + "/page?q=1 HTTP/1.1\r\nHost: x\r\nProxy-Connection: keep-alive\r\n\r\n");
                Assert.EndsWith("\r\n\r\norigin says hello", Answer);
                Origin.Requests.TryDequeue(out string Sent);
                Assert.StartsWith("GET /page?q=1 HTTP/1.1\r\n", Sent);
                Assert.Contains("CONNECTION: close\r\n", Sent);
                Assert.DoesNotContain("PROXY-CONNECTION", Sent);

                // The body is sent in a second write, after the head, as a client may do.
                string Body = new string('b', 100000) + "end";
                // Body has 100003 characters; the head carries only the first 3, and the other
                // 100000 follow 200 ms later, so the proxy must keep reading up to Content-Length
                // instead of forwarding the first packet alone. The origin echoes the body, so
                // both the reply and the origin's record end with it.
                using (TcpClient C = new TcpClient("127.0.0.1", Host.Port))
                {
                    byte[] Head = Encoding.ASCII.GetBytes("POST " + Origin.Url + "/form HTTP/1.1\r\nContent-Length: " + Body.Length + "\r\n\r\nbbb");
                    C.GetStream().Write(Head, 0, Head.Length);
                    Thread.Sleep(200);
                    byte[] Rest = Encoding.ASCII.GetBytes(Body.Substring(3));
                    C.GetStream().Write(Rest, 0, Rest.Length);
                    Assert.EndsWith("\r\n\r\n" + Body, ServiceHost.ReadAll(C.GetStream()));
                }
                Origin.Requests.TryDequeue(out Sent);
                Assert.EndsWith("\r\n\r\n" + Body, Sent);
            }
        }

        /// <summary>
        /// Port 1 refuses the connection, the reserved .invalid name never resolves, and "BROKEN"
        /// has no URL, which leaves two spaces in the logged text.
        /// </summary>
        [Theory]
        [InlineData("GET http://127.0.0.1:1/refused HTTP/1.1\r\n\r\n", "http://127.0.0.1:1/refused failed")]
        [InlineData("GET http://no-such-host.invalid/ HTTP/1.1\r\n\r\n", "http://no-such-host.invalid/ failed")]
        [InlineData("BROKEN\r\n\r\n", "Request  failed")]
        public void FailedRequestIsLoggedAndTheClientClosed(string Request, string Logged)
        {
            using (ServiceHost Host = new ServiceHost())
            {
                // The proxy is expected to close the client with no answer at all.
                Assert.Equal("", Host.Request(Request));
                // Polled, since the service writes the log in its own process and the close gives
                // no sign of when.
                ServiceHost.WaitFor(() => Host.ErrorsLog.Contains(Logged));
                // The service goes on serving after a failed request.
                using (OriginServer Origin = new OriginServer())
                    Assert.EndsWith("origin says hello", Host.Request("GET " + Origin.Url + "/ HTTP/1.0\r\n\r\n"));
            }
        }

        [Fact]
        public void PauseHoldsNewClientsContinueServesThemAndStopEnds()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost())
            {
                // mono-service handles USR1 as pause, USR2 as continue and TERM as stop; the
                // sleeps give the service time to act on a signal and show that a paused service
                // forwards nothing.
                Host.Signal("USR1");
                Thread.Sleep(1000);
                // The connection itself still succeeds while paused, and the request written now
                // is answered only after USR2.
                using (TcpClient C = new TcpClient("127.0.0.1", Host.Port))
                {
                    byte[] Head = Encoding.ASCII.GetBytes("GET " + Origin.Url + "/ HTTP/1.0\r\n\r\n");
                    C.GetStream().Write(Head, 0, Head.Length);
                    Thread.Sleep(1000);
                    Assert.True(Origin.Requests.IsEmpty);
                    Host.Signal("USR2");
                    Assert.EndsWith("origin says hello", ServiceHost.ReadAll(C.GetStream()));
                }
                Host.Signal("TERM");
                ServiceHost.WaitFor(() => !Host.Running);
                // After stop the port no longer listens, so a new connection is refused.
                Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", Host.Port));
            }
        }

        [Fact]
        public void InstallUtilInstallsAndUninstalls()
        {
            // Mono's installutil takes an argument that starts with "/" for an option.
            string Root = Path.GetDirectoryName(ServiceHost.OutDir);
            // Run throws on a nonzero exit, so both steps must succeed, and their output must show
            // the install committed and the uninstall finished.
            Assert.Contains("OnCommitted", ServiceHost.Run("mono", "/usr/lib/mono/4.5/installutil.exe out/SharpProxyService.exe", Root));
            Assert.Contains("OnAfterUninstall", ServiceHost.Run("mono", "/usr/lib/mono/4.5/installutil.exe /u out/SharpProxyService.exe", Root));
        }
    }
}
