using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SharpProxyService.Tests
{
    public class ProxyKindsTests
    {
        [Fact]
        public void ConnectTunnelsBothWaysUntilTheServerCloses()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost())
            using (TcpClient C = new TcpClient("127.0.0.1", Host.Port))
            {
                byte[] Connect = Encoding.ASCII.GetBytes("CONNECT 127.0.0.1:" + Origin.Port + " HTTP/1.1\r\n\r\n");
                C.GetStream().Write(Connect, 0, Connect.Length);
                // 39 is the exact length of "HTTP/1.0 200 Connection established\r\n\r\n". It is
                // read in a loop because one Read may return fewer bytes.
                byte[] Established = new byte[39];
                int Got = 0;
                while (Got < Established.Length)
                    Got += C.GetStream().Read(Established, Got, Established.Length - Got);
                Assert.Equal("HTTP/1.0 200 Connection established\r\n\r\n", Encoding.ASCII.GetString(Established));
                byte[] Inner = Encoding.ASCII.GetBytes("GET /inside HTTP/1.0\r\n\r\n");
                C.GetStream().Write(Inner, 0, Inner.Length);
                // Inside the tunnel, the raw request reaches the origin unchanged, as the dequeued
                // request shows.
                Assert.EndsWith("origin says hello", ServiceHost.ReadAll(C.GetStream()));
                Origin.Requests.TryDequeue(out string Sent);
                Assert.Equal("GET /inside HTTP/1.0\r\n\r\n", Sent);
            }
        }

        [Fact]
        public void FtpUrlGivesTheFileItsListingOrAnErrorLog()
        {
            string Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            byte[] File = new byte[70000];
            // A Random seeded with 1 gives the same 70000 bytes on every run.
            new Random(1).NextBytes(File);
            System.IO.File.WriteAllBytes(Path.Combine(Root, "data.bin"), File);
            int FtpPort = ServiceHost.FreePort();
            using (Process Ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + FtpPort + " -d " + Root) { UseShellExecute = false, RedirectStandardError = true }))
            using (ServiceHost Host = new ServiceHost())
            {
                try
                {
                    // The test waits until the FTP server's port accepts a TCP connection.
                    ServiceHost.WaitFor(() => { try { new TcpClient("127.0.0.1", FtpPort).Close(); return true; } catch { return false; } });
                    string Url = "ftp://127.0.0.1:" + FtpPort + "/";
                    string Head = "HTTP/1.0 200 OK\r\n\r\n";
                    // ISO-8859-1 maps each byte to one char, so the binary file compares byte for
                    // byte with the string Request returns.
                    Assert.Equal(Head + Encoding.GetEncoding("ISO-8859-1").GetString(File), Host.Request("GET " + Url + "data.bin HTTP/1.1\r\n\r\n"));
                    // A URL ending in / gives the folder listing, whose line for data.bin shows
                    // its size of 70000.
                    Assert.Matches(@"^HTTP/1.0 200 OK\r\n\r\n.*70000 .* data\.bin\r\n$", Host.Request("GET " + Url + " HTTP/1.1\r\n\r\n"));
                    // A missing file gets an empty answer, and the server's 550 reply is reported
                    // in the errors log.
                    Assert.Equal("", Host.Request("GET " + Url + "missing.bin HTTP/1.1\r\n\r\n"));
                    ServiceHost.WaitFor(() => Host.ErrorsLog.Contains(Url + "missing.bin failed: the FTP server answered 550"));
                }
                finally
                {
                    Ftp.Kill();
                    Directory.Delete(Root, true);
                }
            }
        }

        [Fact]
        public void SpeedLimitSetByAPluginHoldsTheAnswerToIt()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost(Dir => File.Copy(ServiceHost.TrafficShaper, Path.Combine(Dir, "Plugins", "TrafficShaper.dll"))))
            {
                string Body = new string('s', 40000);
                Stopwatch SW = Stopwatch.StartNew();
                Assert.EndsWith(Body, Host.Request("POST " + Origin.Url + "/ HTTP/1.0\r\nContent-Length: 40000\r\n\r\n" + Body));
                // 40000 bytes and a head at 20000 bytes a second.
                Assert.True(SW.ElapsedMilliseconds >= 2000, SW.ElapsedMilliseconds + " ms");
                // TrafficShaper.dll was copied into Plugins before the service started, and the
                // plug-ins log reports it as loaded.
                Assert.Contains("Loaded with index 4:\r\nTraffic shaper", Host.PluginsLog);
            }
        }
    }
}
