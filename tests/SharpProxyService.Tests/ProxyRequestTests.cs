/*
 * Checks how ProxyRequest parses a raw request head handed to it together with the server side of
 * a real loopback connection, and what bytes it would forward. Each test instance opens its own
 * listener and socket pair, and Dispose closes them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SharpProxyService.Tests
{
    public class ProxyRequestTests : IDisposable
    {
        readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Socket Client, Accepted;

        /// <summary>
        /// Port 0 lets the system pick a free port. Connect returns once the listener's queue holds
        /// the connection, so one thread can connect first and accept afterwards.
        /// </summary>
        public ProxyRequestTests()
        {
            Listener.Start();
            Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Client.Connect((IPEndPoint)Listener.LocalEndpoint);
            Accepted = Listener.AcceptSocket();
        }

        public void Dispose()
        {
            Client.Close();
            Accepted.Close();
            Listener.Stop();
        }

        ProxyRequest Parse(string Head) => new ProxyRequest(Head, Accepted);

        /// <summary>
        /// The cases cover the default ports (80 for http, 21 for ftp, 443 for CONNECT with no
        /// port), a port that is not a number falling back to 80, and colons in the path or query
        /// that must not be read as a port. CONNECT yields an empty path and "http".
        /// </summary>
        [Theory]
        [InlineData("GET http://example.test:8080/a/b?x=1:2 HTTP/1.1\r\n\r\n", "example.test", 8080, "/a/b?x=1:2", "http")]
        [InlineData("GET http://example.test/index.html HTTP/1.0\r\n\r\n", "example.test", 80, "/index.html", "http")]
        [InlineData("GET ftp://files.test/pub/ HTTP/1.0\r\n\r\n", "files.test", 21, "/pub/", "ftp")]
        [InlineData("CONNECT secure.test:8443 HTTP/1.1\r\n\r\n", "secure.test", 8443, "", "http")]
        [InlineData("CONNECT secure.test HTTP/1.1\r\n\r\n", "secure.test", 443, "", "http")]
        [InlineData("GET http://example.test:port/ HTTP/1.1\r\n\r\n", "example.test", 80, "/", "http")]
        [InlineData("GET http://example.test/a:b HTTP/1.1\r\n\r\n", "example.test", 80, "/a:b", "http")]
        public void RequestLineGivesHostPortPathAndScheme(string Head, string Host, int Port, string FileName, string Proto)
        {
            ProxyRequest PR = Parse(Head);
            Assert.Equal(Host, PR.Host);
            Assert.Equal(Port, PR.Port);
            Assert.Equal(FileName, PR.FileName);
            Assert.Equal(Proto, PR.Proto);
            // The head carries no address, so ClientIP is expected to come from the accepted
            // socket, whose remote end is the loopback client.
            Assert.Equal(IPAddress.Loopback, PR.ClientIP);
        }

        [Fact]
        public void HeadersAreKeyedUpperCaseAndProxyHeadersAreNotForwarded()
        {
            ProxyRequest PR = Parse("POST http://example.test/form HTTP/1.1\r\nHost: example.test\r\nProxy-Connection: keep-alive\r\nContent-Length: 5\r\n\r\nhello");
            Assert.Equal("example.test", PR.HeadersFields["HOST:"]);
            string Sent = Encoding.ASCII.GetString(PR.Headers);
            // The absolute URL is cut to its path in the forwarded request line, header names come
            // out upper-cased, and Proxy-Connection is dropped.
            Assert.StartsWith("POST /form HTTP/1.1\r\n", Sent);
            Assert.EndsWith("\r\n\r\n", Sent);
            Assert.DoesNotContain("PROXY-CONNECTION", Sent);
            Assert.Contains("CONTENT-LENGTH: 5\r\n", Sent);
            Assert.Equal(Sent.Length, PR.HeadersLength);
            Assert.Equal(Sent.Length + 5, PR.WholeLength);
            Assert.Null(PR.CommandsNeedToSentToFTP);

            // Through a parent proxy the request line keeps the absolute URL with its port.
            PR = Parse("GET http://example.test:8080/a HTTP/1.1\r\n\r\n");
            // The flag is set after parsing, so Headers is expected to be built from it when read
            // rather than fixed in the constructor.
            PR.IsUsingParentProxy = true;
            Assert.StartsWith("GET http://example.test:8080/a HTTP/1.1\r\n", Encoding.ASCII.GetString(PR.Headers));
        }

        [Fact]
        public void FtpRequestQueuesAnonymousLoginAndPassiveMode()
        {
            ProxyRequest PR = Parse("GET ftp://files.test:2121/a.bin HTTP/1.1\r\n\r\n");
            Assert.Equal(new[] { "USER anonymous\r\n", "PASS anonymous@ftpclient.example\r\n", "PASV\r\n" }, PR.CommandsNeedToSentToFTP.ToArray());
        }

        /// <summary>
        /// The first head has only two parts in its request line, the second a header line with no
        /// space; any exception type passes.
        /// </summary>
        [Theory]
        [InlineData("GET /only-two-parts\r\n\r\n")]
        [InlineData("GET http://example.test/ HTTP/1.1\r\nNoSpaceHeader\r\n\r\n")]
        public void MalformedHeadIsRejected(string Head)
        {
            Assert.ThrowsAny<Exception>(() => Parse(Head));
        }
    }
}
