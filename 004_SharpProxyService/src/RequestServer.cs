using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SharpProxyService
{
    /// <summary>
    /// Serves one client connection on a thread of its own: one request, relayed to the origin
    /// server and back, raising the events of SharpProxyService.PS on the way.
    /// </summary>
    public class RequestServer
    {
        public ProxyRequest CurrentRequest = null;
        public bool Disposed = false;

        private Socket ClientSocket;
        private Socket ServerSocket;
        private Proxy PS = SharpProxyService.PS;
        private byte[] Buffer = new byte[8192];

        public RequestServer(Socket _ClientSocket)
        {
            ClientSocket = _ClientSocket;
            Thread Worker = new Thread(new ThreadStart(Serve));
            Worker.IsBackground = true;
            Worker.Start();
        }

        private void Serve()
        {
            try
            {
                byte[] Rest = ReadHead();
                PS._Request_Builded(CurrentRequest);

                // A plug-in that closed the client socket has answered the request itself.
                if (CurrentRequest.ClientSocket.Connected)
                {
                    ServeHttp(Rest);
                }
                PS._Request_Served(CurrentRequest);
            }
            catch (Exception E)
            {
                PS.MessageToErrorLog("Request " + (CurrentRequest == null ? "" : CurrentRequest.URL) + " failed: " + E.Message + "\r\n");
            }
            finally
            {
                CloseSockets();
                PS._Client_Disconnected(ClientSocket);
                Dispose();
            }
        }

        /// <summary>
        /// Reads until the blank line that ends the head, builds CurrentRequest from it and returns
        /// the bytes read past the head.
        /// </summary>
        private byte[] ReadHead()
        {
            MemoryStream Head = new MemoryStream();
            int End = -1;
            while (End < 0)
            {
                int Count = ClientSocket.Receive(Buffer);
                if (Count == 0)
                    throw new IOException("the client closed before the end of the head");
                PS._Recieving_From_Client(Buffer, Count, CurrentRequest);
                Head.Write(Buffer, 0, Count);
                End = HeadEnd(Head.GetBuffer(), (int)Head.Length);
            }
            CurrentRequest = new ProxyRequest(Encoding.ASCII.GetString(Head.GetBuffer(), 0, End), ClientSocket);
            byte[] Rest = new byte[Head.Length - End];
            Array.Copy(Head.GetBuffer(), End, Rest, 0, Rest.Length);
            return Rest;
        }

        /// <summary>
        /// The position just past the first blank line ("\r\n\r\n"), or -1 while there is none.
        /// </summary>
        private static int HeadEnd(byte[] Data, int Length)
        {
            for (int i = 3; i < Length; i++)
            {
                if (Data[i] == '\n' && Data[i - 1] == '\r' && Data[i - 2] == '\n' && Data[i - 3] == '\r')
                    return i + 1;
            }
            return -1;
        }

        private void ServeHttp(byte[] Rest)
        {
            ConnectServer();

            // One request for each client connection: the server closes when it has answered.
            CurrentRequest.HeadersFields["CONNECTION:"] = "close";
            byte[] Head = CurrentRequest.Headers;
            SendToServer(Head, Head.Length);
            SendToServer(Rest, Rest.Length);
            while (CurrentRequest.BytesUploaded < CurrentRequest.WholeLength)
            {
                int Count = ClientSocket.Receive(Buffer);
                if (Count == 0)
                    break;
                PS._Recieving_From_Client(Buffer, Count, CurrentRequest);
                SendToServer(Buffer, Count);
            }

            MemoryStream ServerHead = new MemoryStream();
            int Read;
            while ((Read = ServerSocket.Receive(Buffer)) > 0)
            {
                PS._Recieving_From_Server(Buffer, Read, CurrentRequest);
                if (ServerHead != null)
                {
                    ServerHead.Write(Buffer, 0, Read);
                    int End = HeadEnd(ServerHead.GetBuffer(), (int)ServerHead.Length);
                    if (End > 0)
                    {
                        ParseServerHead(Encoding.ASCII.GetString(ServerHead.GetBuffer(), 0, End));
                        ServerHead = null;
                    }
                }
                SendToClient(Buffer, Read);
            }
        }

        private void ConnectServer()
        {
            ServerSocket = new TcpClient(CurrentRequest.Host, CurrentRequest.Port).Client;
        }

        /// <summary>
        /// Fills ServerHeadersFields as ProxyRequest fills HeadersFields: the upper-case name
        /// with its colon, then the value after the first space.
        /// </summary>
        private void ParseServerHead(string Head)
        {
            string[] Lines = Head.Replace("\r\n", "\r").Split('\r');
            for (int i = 1; i < Lines.Length && Lines[i].Length > 0; i++)
            {
                string[] NameValue = Lines[i].Split(new char[] { ' ' }, 2);
                if (NameValue.Length == 2)
                    CurrentRequest.ServerHeadersFields[NameValue[0].ToUpper()] = NameValue[1];
            }
        }

        private void SendToServer(byte[] Data, int Count)
        {
            if (Count == 0)
                return;
            PS._Sending_To_Server(Data, Count, CurrentRequest);
            ServerSocket.Send(Data, 0, Count, SocketFlags.None);
            CurrentRequest.BytesUploaded += Count;
        }

        private void SendToClient(byte[] Data, int Count)
        {
            PS._Sending_To_Client(Data, Count, CurrentRequest);
            ClientSocket.Send(Data, 0, Count, SocketFlags.None);
            CurrentRequest.BytesDownloaded += Count;
        }

        private void CloseSockets()
        {
            foreach (Socket S in new Socket[] { ClientSocket, ServerSocket })
            {
                try
                {
                    if (S != null)
                        S.Close();
                }
                catch
                { }
            }
        }

        public void Dispose()
        {
            CloseSockets();
            if (CurrentRequest != null)
                CurrentRequest.Dispose();
            Disposed = true;
        }
    }
}
