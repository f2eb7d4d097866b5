using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Xunit;

namespace SharpProxyService.Tests
{
    /// <summary>
    /// The settings tool's side of the remoting exchange, as the service expects it: a
    /// RemoteConfigurationObject on a TcpChannel of its own; what the service sends it is kept.
    /// One for the test process, so the tests that use it run one at a time.
    /// </summary>
    public static class ToolSide
    {
        public static readonly int Port = ServiceHost.FreePort();
        static readonly BlockingCollection<RemoteConfigurationObject.NewCommandEventArgs> Received = new BlockingCollection<RemoteConfigurationObject.NewCommandEventArgs>();

        static ToolSide()
        {
            IDictionary Props = new Hashtable { ["port"] = Port, ["name"] = "tool" };
            ChannelServices.RegisterChannel(new TcpChannel(Props, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full }), false);
            RemoteConfigurationObject Own = new RemoteConfigurationObject();
            RemotingServices.Marshal(Own, "RemoteConfigurationObject");
            Own.NewCommandEvent += (sender, e) => Received.Add(e);
        }

        public static RemoteConfigurationObject Service(ServiceHost Host) =>
            (RemoteConfigurationObject)Activator.GetObject(typeof(RemoteConfigurationObject), "tcp://127.0.0.1:" + Host.ConfigPort + "/RemoteConfigurationObject");

        /// <summary>
        /// Sends CORE CONNECT from the given address with this side's port, after dropping what
        /// earlier tests left.
        /// </summary>
        public static RemoteConfigurationObject Connect(ServiceHost Host, string Address = "127.0.0.1")
        {
            while (Received.TryTake(out _)) { }
            RemoteConfigurationObject S = Service(Host);
            S.SendCommand("CORE", "CONNECT", Address + ":" + Port);
            return S;
        }

        public static object WaitFor(string Reciever, string Command)
        {
            while (Received.TryTake(out RemoteConfigurationObject.NewCommandEventArgs E, 30000))
            {
                if (E.Reciever == Reciever && E.Command == Command)
                    return E.Argument;
            }
            throw new TimeoutException(Reciever + " " + Command + " not received");
        }

        public static bool Any() => Received.TryTake(out _, 1000);
    }

    [CollectionDefinition("ToolSide", DisableParallelization = true)]
    public class ToolSideCollection { }
}
