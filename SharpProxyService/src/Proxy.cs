/*
 * Adapts the abstract proxy service into a concrete event source. Each overridden event is paired
 * with a public raiser method that the proxying code can call when a client connects or
 * disconnects, when bytes move between client and server, or when a request is built or served.
 * Each raiser does nothing when no handler is subscribed. Any exception thrown by a handler is
 * written to the error log instead of reaching the caller. Both log methods push text onto shared
 * static queues, locking each queue, so raisers running on different socket threads can log at the
 * same time.
 */
using System;

using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceProcess;



namespace SharpProxyService 
{
    public class Proxy : ProxyService
    {

        public Proxy() : base()
        {

        }



        /// <summary>
        /// The base class declares these events abstract or virtual, and this class supplies
        /// field-like implementations. Only code inside Proxy can invoke a field-like event, which
        /// is why each event has a public raiser beside it.
        /// </summary>
        public override event ProxyService.ClientEventHandler Client_Connected;

        public void _Client_Connected(Socket ClientSocket)
        {
            if (Client_Connected != null) {
                // Handlers run in subscription order on the caller's thread. If one throws, the
                // remaining handlers of the same event are skipped. Only the exception text, plus
                // a CRLF to end the entry, is queued for the error log.
                try {
                    Client_Connected(this, new ProxyService.ClientEventArgs(ClientSocket));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.ClientEventHandler Client_Disconnected;

        public void _Client_Disconnected(Socket ClientSocket)
        {
            if (Client_Disconnected != null) {
                try {
                    Client_Disconnected(this, new ProxyService.ClientEventArgs(ClientSocket));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.DataEventHandler Recieving_From_Client;

        /// <summary>
        /// The array and BytesCount are passed through untouched, wrapped together with PR in one
        /// DataEventArgs. The five data raisers below share this shape and differ only in which
        /// event they fire.
        /// </summary>
        public void _Recieving_From_Client(Byte[] BYTES, Int32 BytesCount, ProxyRequest PR)
        {
            if (Recieving_From_Client != null) {
                try {
                    Recieving_From_Client(this, new ProxyService.DataEventArgs(BYTES, BytesCount, PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.DataEventHandler Recieving_From_FTP_Server;

        public void _Recieving_From_FTP_Server(Byte[] BYTES, Int32 BytesCount, ProxyRequest PR)
        {
            if (Recieving_From_FTP_Server != null) {
                try {
                    Recieving_From_FTP_Server(this, new ProxyService.DataEventArgs(BYTES, BytesCount, PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.DataEventHandler Recieving_From_Server;

        public void _Recieving_From_Server(Byte[] BYTES, Int32 BytesCount, ProxyRequest PR)
        {
            if (Recieving_From_Server != null) {
                try {
                    Recieving_From_Server(this, new ProxyService.DataEventArgs(BYTES, BytesCount, PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.DataEventHandler Sending_To_Client;

        public void _Sending_To_Client(Byte[] BYTES, Int32 BytesCount, ProxyRequest PR)
        {
            if (Sending_To_Client != null) {
                try {
                    Sending_To_Client(this, new ProxyService.DataEventArgs(BYTES, BytesCount, PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.DataEventHandler Sending_To_Server;

        public void _Sending_To_Server(Byte[] BYTES, Int32 BytesCount, ProxyRequest PR)
        {
            if (Sending_To_Server != null) {
                try {
                    Sending_To_Server(this, new ProxyService.DataEventArgs(BYTES, BytesCount, PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.RequestEventHandler Request_Builded;

        /// <summary>
        /// RequestEventArgs carries only the request and no byte data; both request events use this
        /// shape.
        /// </summary>
        public void _Request_Builded(ProxyRequest PR)
        {
            if (Request_Builded != null) {
                try {
                    Request_Builded(this, new ProxyService.RequestEventArgs(PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override event ProxyService.RequestEventHandler Request_Served;

        public void _Request_Served(ProxyRequest PR)
        {
            if (Request_Served != null) {
                try {
                    Request_Served(this, new ProxyService.RequestEventArgs(PR));
                } catch (Exception ex) {
                    MessageToErrorLog(ex.ToString() + "\r\n");
                }
            }
        }



        public override void MessageToErrorLog(string Message)
        {
            // The lock is taken on the queue object itself, so any reader draining ERRORS_LOG must
            // take the same lock to be serialized against this enqueue.
            lock (SharpProxyService.ERRORS_LOG) {
                SharpProxyService.ERRORS_LOG.Enqueue(Message);
            }
        }

        public override void MessageToPluginsLog(string Message)
        {
            // Plugin messages go to a separate queue with its own lock, so plugin logging never
            // waits on error logging. Unlike the raisers' error entries, no CRLF is appended here.
            lock (SharpProxyService.PLUGINS_LOG) {
                SharpProxyService.PLUGINS_LOG.Enqueue(Message);
            }
        }

    }
}
