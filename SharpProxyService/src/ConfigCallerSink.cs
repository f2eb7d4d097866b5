/*
 * Checks the source address of messages on the settings channel. The provider wraps the sink built
 * by the next provider, so the check runs before the formatter reads the request. The sink takes
 * the IP transport header and throws RemotingException unless it equals AllowConfigFromIP or
 * 127.0.0.1. It then stores the address in CallerIP and passes the request on unchanged. Only
 * synchronous processing is handled.
 */
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace SharpProxyService
{
    /// <summary>
    /// Puts ConfigCallerSink before the formatter of the settings channel.
    /// </summary>
    class ConfigCallerSinkProvider : IServerChannelSinkProvider
    {
        private IServerChannelSinkProvider _Next;
        public IServerChannelSinkProvider Next
        {
            get { return _Next; }
            set { _Next = value; }
        }

        public IServerChannelSink CreateSink(IChannelReceiver Channel)
        {
            // _Next must already be set by the channel; the rest of the chain is built first and
            // then wrapped.
            return new ConfigCallerSink(_Next.CreateSink(Channel));
        }

        public void GetChannelData(IChannelDataStore ChannelData)
        {
        }
    }

    /// <summary>
    /// A message from an address other than AllowConfigFromIP or 127.0.0.1 is refused before it is
    /// read; for the others, CallerIP holds the address while the command is carried out.
    /// </summary>
    class ConfigCallerSink : IServerChannelSink
    {
        /// <summary>
        /// Thread-static, so each remoting thread sees the address of the message it is carrying
        /// out. Nothing clears it, so it keeps that value until the same thread accepts another
        /// message.
        /// </summary>
        [System.ThreadStatic]
        public static string CallerIP;

        private IServerChannelSink Next;

        public ConfigCallerSink(IServerChannelSink _Next)
        {
            Next = _Next;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return Next; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack SinkStack, IMessage RequestMsg, ITransportHeaders RequestHeaders, Stream RequestStream, out IMessage ResponseMsg, out ITransportHeaders ResponseHeaders, out Stream ResponseStream)
        {
            string IP = RequestHeaders[CommonTransportKeys.IPAddress].ToString();
            if (!IP.Equals(SharpProxyService.MyConfig.AllowConfigFromIP.ToString()) && !IP.Equals("127.0.0.1"))
                throw new RemotingException("Settings are not taken from " + IP);
            // It is set only after the check, so code reading CallerIP sees an accepted address.
            CallerIP = IP;
            return Next.ProcessMessage(SinkStack, RequestMsg, RequestHeaders, RequestStream, out ResponseMsg, out ResponseHeaders, out ResponseStream);
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack SinkStack, object State, IMessage Msg, ITransportHeaders Headers, Stream Stream)
        {
            // A response through this sink is never completed asynchronously; reaching here
            // throws.
            throw new System.NotSupportedException();
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack SinkStack, object State, IMessage Msg, ITransportHeaders Headers)
        {
            return null;
        }
    }
}
