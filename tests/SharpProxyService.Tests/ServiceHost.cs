/*
 * Runs the proxy service as a real process for end-to-end tests and gives it a local origin server
 * to fetch from. ServiceHost copies the build output into a fresh temporary folder, writes
 * settings that bind the proxy and configurator to two free loopback ports, starts it under
 * mono-service and waits until the logs show both bindings. Tests then send requests, read logs or
 * send signals through it, and Dispose stops the process and deletes the folder. OriginServer
 * answers on its own port from a background thread and records every request it receives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SharpProxyService.Tests
{
    /// <summary>
    /// A copy of the built out/ folder in a folder of its own, with settings on free loopback
    /// ports, started under mono-service as the README starts it.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sps-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort(), ConfigPort = FreePort();
        /// <summary>
        /// Read from the mono-service lock file once the service is up; Running and Signal use it.
        /// </summary>
        public int Pid;

        public static string OutDir
        {
            get
            {
                string D = AppContext.BaseDirectory;
                // BaseDirectory ends with a separator, and GetDirectoryName of such a path returns
                // the same folder, so the trailing slash is trimmed to climb one level per pass.
                while (!File.Exists(Path.Combine(D, "out", "SharpProxyService.exe")))
                    D = Path.GetDirectoryName(D.TrimEnd('/'));
                return Path.Combine(D, "out");
            }
        }

        /// <summary>
        /// The test plug-in that caps every request's speed.
        /// </summary>
        public static string TrafficShaper => Path.Combine(Path.GetDirectoryName(OutDir), "tests", "TrafficShaper", "bin", "Debug", "TrafficShaper.dll");

        /// <summary>
        /// Copies out/ and writes proxysettings.xml; Prepare may add files before the start.
        /// </summary>
        public ServiceHost(Action<string> Prepare = null)
        {
            foreach (string F in Directory.GetFiles(OutDir, "*", SearchOption.AllDirectories))
            {
                // The build's own files only, not what a service or tool run from out/ wrote there.
                string Name = F.Substring(OutDir.Length);
                // OutDir has no trailing slash, so Name starts with "/": "/Plugins/X.dll" is
                // copied, "/Logs/a.txt" and "/Plugins/sub/X.dll" are not. 7z.exe is left out
                // because a Prepare callback may copy its own file under that name, and File.Copy
                // throws if the target already exists.
                if (!System.Text.RegularExpressions.Regex.IsMatch(Name, @"^/(Plugins/|InnerServices/|Configurator/)?[^/]+\.(dll|exe|config)$") || Name == "/7z.exe")
                    continue;
                string To = Dir + Name;
                Directory.CreateDirectory(Path.GetDirectoryName(To));
                File.Copy(F, To);
            }
            File.WriteAllText(Path.Combine(Dir, "proxysettings.xml"), "<CONFIG><SETTINGS><IP>127.0.0.1</IP><PORT>" + Port + "</PORT><CONFIGPORT>" + ConfigPort + "</CONFIGPORT><ALLOWCONFIGFROMIP>127.0.0.1</ALLOWCONFIGFROMIP></SETTINGS></CONFIG>");
            Prepare?.Invoke(Dir);
            Run("mono-service", "-l:" + Dir + "/lock " + Dir + "/SharpProxyService.exe");
            // The lock file appears once the service runs, and the two log lines show that both
            // ports are bound; without this wait, the first request could be refused.
            WaitFor(() => File.Exists(Dir + "/lock") && PluginsLog.Contains("Binded proxy to") && PluginsLog.Contains("configurator on port"));
            Pid = int.Parse(File.ReadAllText(Dir + "/lock").Trim());
        }

        public static int FreePort()
        {
            TcpListener L = new TcpListener(IPAddress.Loopback, 0);
            L.Start();
            int P = ((IPEndPoint)L.LocalEndpoint).Port;
            L.Stop();
            return P;
        }

        public static string Run(string File, string Arguments, string WorkingDirectory = null)
        {
            ProcessStartInfo PSI = new ProcessStartInfo(File, Arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = WorkingDirectory ?? "" };
            using (Process P = Process.Start(PSI))
            {
                // Standard output is read to its end before standard error, then the two are
                // joined; the exit code check makes any failing command throw with that text.
                string Output = P.StandardOutput.ReadToEnd() + P.StandardError.ReadToEnd();
                P.WaitForExit();
                if (P.ExitCode != 0)
                    throw new Exception(File + " " + Arguments + " exited with " + P.ExitCode + ": " + Output);
                return Output;
            }
        }

        public static void WaitFor(Func<bool> Condition, int Seconds = 30)
        {
            Stopwatch SW = Stopwatch.StartNew();
            // The condition is checked before any sleep, so one that is already true returns at
            // once; otherwise it is polled every 100 ms, about 300 times for the default 30 s,
            // before a TimeoutException.
            while (!Condition())
            {
                if (SW.Elapsed.TotalSeconds > Seconds)
                    throw new TimeoutException("condition not met in " + Seconds + " s");
                Thread.Sleep(100);
            }
        }

        string ReadLog(string Pattern)
        {
            string Logs = Path.Combine(Dir, "Logs");
            if (!Directory.Exists(Logs))
                return "";
            return string.Concat(Directory.GetFiles(Logs, Pattern).Select(F =>
            {
                // FileShare.ReadWrite lets a log be read while the running service still holds it
                // open for writing.
                using (FileStream FS = new FileStream(F, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(FS).ReadToEnd();
            }));
        }

        public string PluginsLog => ReadLog("*_plugins.log.txt");
        public string ErrorsLog => ReadLog("*_errors.log.txt");

        /// <summary>
        /// A folder under /proc exists only while that process id is alive, so this check works on
        /// Linux only.
        /// </summary>
        public bool Running => Directory.Exists("/proc/" + Pid);

        public void Signal(string Name) => Run("kill", "-" + Name + " " + Pid);

        /// <summary>
        /// Sends one request through the proxy and returns all it answers before closing.
        /// </summary>
        public string Request(string Text, int TimeoutMs = 20000)
        {
            // Nothing is parsed: ReadAll returns when the proxy closes, and the receive timeout
            // makes a silent proxy fail the read instead of hanging the test.
            using (TcpClient C = new TcpClient("127.0.0.1", Port))
            {
                C.ReceiveTimeout = TimeoutMs;
                byte[] B = Encoding.ASCII.GetBytes(Text);
                C.GetStream().Write(B, 0, B.Length);
                return ReadAll(C.GetStream());
            }
        }

        public static string ReadAll(Stream S)
        {
            MemoryStream M = new MemoryStream();
            S.CopyTo(M);
            return Encoding.GetEncoding("ISO-8859-1").GetString(M.ToArray());
        }

        public void Dispose()
        {
            // TERM makes mono-service stop the service; the folder is deleted only after the
            // process is gone, and a failed delete is ignored.
            if (Running)
            {
                Signal("TERM");
                WaitFor(() => !Running);
            }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// A local origin web server: answers each connection with 200 and the body it received,
    /// and keeps the requests it got.
    /// </summary>
    public class OriginServer : IDisposable
    {
        readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly System.Collections.Generic.Dictionary<string, byte[]> Files = new System.Collections.Generic.Dictionary<string, byte[]>();
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port;

        public OriginServer(string ContentType = "text/plain")
        {
            Listener.Start();
            // One connection is served at a time; when Dispose stops the listener, AcceptSocket
            // throws and the empty catch ends the thread.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (Socket S = Listener.AcceptSocket())
                        {
                            string Got = "";
                            byte[] B = new byte[65536];
                            int N, End = -1;
                            long Length = 0;
                            // Receiving stops once the head is complete and Content-Length more
                            // characters have come, or when the peer closes. Example: a
                            // 60-character head ending in "\r\n\r\n" with "Content-Length: 5" sets
                            // End to 60 and Length to 5, so reading goes on until 65 characters
                            // are in; ASCII decoding gives one character per byte.
                            while ((End < 0 || Got.Length < End + Length) && (N = S.Receive(B)) > 0)
                            {
                                Got += Encoding.ASCII.GetString(B, 0, N);
                                if (End < 0 && (End = Got.IndexOf("\r\n\r\n")) >= 0)
                                {
                                    End += 4;
                                    var M = System.Text.RegularExpressions.Regex.Match(Got, "CONTENT-LENGTH: (\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    Length = M.Success ? long.Parse(M.Groups[1].Value) : 0;
                                }
                            }
                            Requests.Enqueue(Got);
                            string Body = End < 0 ? "" : Got.Substring(End);
                            // The second space-separated token is the request target, such as
                            // "/updates.xml". A stored file is sent raw with no Content-Type;
                            // otherwise the body is echoed, or a fixed greeting when there is
                            // none. No reply has a Content-Length, so the client sees its end when
                            // the socket closes at the end of the using block.
                            if (Files.TryGetValue(Got.Split(' ')[1], out byte[] File))
                                S.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n").Concat(File).ToArray());
                            else
                                S.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: " + ContentType + "\r\n\r\n" + (Body.Length > 0 ? Body : "origin says hello")));
                        }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => Listener.Stop();
    }
}
