/*
 * Tests the log writer plug-in's Config. With a field list in "Log writer basic.xml", each proxied
 * request, blocked ones included, adds a tab-separated line to the current month's file under
 * Logs. The field list survives a save and reload in order, and a field with no value still gets
 * its empty column.
 */
extern alias LogW;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;
using LogConfig = LogW::SharpProxyService.Config;

namespace SharpProxyService.Tests
{
    public class LogWriterTests
    {
        static string Fields(params string[] Names)
        {
            string Xml = "<CONFIG>";
            foreach (string N in Names)
                Xml += "<FIELDS><NAME>" + N + "</NAME></FIELDS>";
            return Xml + "</CONFIG>";
        }

        /// <summary>
        /// The month is not zero-padded, so March gives "&lt;year&gt;_3.txt".
        /// </summary>
        static string MonthLog(string Dir) => Path.Combine(Dir, "Logs", DateTime.Now.Year + "_" + DateTime.Now.Month + ".txt");

        [Fact]
        public void EveryRequestAddsALineOfTheChosenFieldsBlockedOnesIncluded()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost(Dir => File.WriteAllText(Dir + "/Log writer basic.xml", Fields("URL", "Method", "NoSuchField", "Host", "BytesDownloaded", "MATHED BLACK URL LIST"))))
            {
                string Answer = Host.Request("GET " + Origin.Url + "/page HTTP/1.1\r\n\r\n");
                Host.Request("GET " + Origin.Url + "/ads/x HTTP/1.1\r\n\r\n");
                ServiceHost.WaitFor(() => File.Exists(MonthLog(Host.Dir)) && File.ReadAllText(MonthLog(Host.Dir)).Contains("/ads/x"));
                // The columns follow the field list: URL, method, empty NoSuchField, host, bytes
                // downloaded (the whole answer's length for the page, 0 for the blocked one), and
                // the matched black-list line. Each line ends with a tab before CRLF.
                Assert.Equal(Origin.Url + "/page\tGET\t\t127.0.0.1\t" + Answer.Length + "\t\t\r\n"
                    + Origin.Url + "/ads/x\tGET\t\t127.0.0.1\t0\t*/ads/*\t\r\n", File.ReadAllText(MonthLog(Host.Dir)));
            }
        }

        [Fact]
        public void FieldListIsReadBackInOrderAndAMissingFieldKeepsItsColumn()
        {
            string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            LogConfig First = new LogConfig(Dir + "/fields.xml", Dir + "/Logs/");
            First.LoadOrSetDefaults();
            First.WriteToLogVars.AddRange(new[] { "B", "Missing", "A" });
            First.Save();
            LogConfig Again = new LogConfig(Dir + "/fields.xml", Dir + "/Logs/");
            Again.LoadOrSetDefaults();
            Assert.Equal(new[] { "B", "Missing", "A" }, Again.WriteToLogVars);

            // GetUninitializedObject builds a ProxyRequest without running a constructor, and only
            // ExtraLogData is set.
            ProxyRequest PR = (ProxyRequest)FormatterServices.GetUninitializedObject(typeof(ProxyRequest));
            PR.ExtraLogData = new Hashtable { { "A", "1" }, { "B", "2" } };
            Again.WriteToLog(PR);
            // Requests that end at once each get a whole line.
            System.Threading.Tasks.Parallel.For(0, 2000, I => Again.WriteToLog(PR));
            Again.Dispose();
            // One write plus 2000 parallel ones give 2001 lines of "2\t\t1\t": B, an empty
            // Missing, then A.
            Assert.Equal(string.Concat(Enumerable.Repeat("2\t\t1\t\r\n", 2001)), File.ReadAllText(MonthLog(Dir)));
            Directory.Delete(Dir, true);
        }
    }
}
