using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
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
        private Stopwatch Clock;
        private string FtpPending = "";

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
                    if (CurrentRequest.Method.ToUpper().Equals("CONNECT"))
                        ServeConnect(Rest);
                    else if (CurrentRequest.CommandsNeedToSentToFTP != null)
                        ServeFtp();
                    else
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

            // The answer goes to the client until the server closes; its head fills
            // ServerHeadersFields.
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

        /// <summary>
        /// CONNECT host:port: after the answer to the client, bytes go both ways until either
        /// side closes.
        /// </summary>
        private void ServeConnect(byte[] Rest)
        {
            ConnectServer();
            byte[] Established = Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n");
            SendToClient(Established, Established.Length);
            SendToServer(Rest, Rest.Length);

            Thread Upstream = new Thread(new ThreadStart(delegate
            {
                byte[] Up = new byte[8192];
                try
                {
                    int Count;
                    while ((Count = ClientSocket.Receive(Up)) > 0)
                    {
                        PS._Recieving_From_Client(Up, Count, CurrentRequest);
                        SendToServer(Up, Count);
                    }
                    ServerSocket.Shutdown(SocketShutdown.Both);
                }
                catch
                { }
            }));
            Upstream.IsBackground = true;
            Upstream.Start();

            int Read;
            while ((Read = ServerSocket.Receive(Buffer)) > 0)
            {
                PS._Recieving_From_Server(Buffer, Read, CurrentRequest);
                SendToClient(Buffer, Read);
            }
        }

        /// <summary>
        /// ftp:// URLs: logs in with the commands that ProxyRequest queued, then fetches the file
        /// (or the listing of a folder) over a passive data connection.
        /// </summary>
        private void ServeFtp()
        {
            ConnectServer();
            string Reply = ReadFtpReply();
            while (CurrentRequest.CommandsNeedToSentToFTP.Count > 0)
            {
                SendFtp(CurrentRequest.CommandsNeedToSentToFTP.Dequeue());
                Reply = ReadFtpReply();
            }

            Match Address = Regex.Match(Reply, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
            if (!Reply.StartsWith("227") || !Address.Success)
                throw new IOException("no passive address in the FTP reply " + Reply);
            string DataHost = Address.Groups[1] + "." + Address.Groups[2] + "." + Address.Groups[3] + "." + Address.Groups[4];
            int DataPort = int.Parse(Address.Groups[5].Value) * 256 + int.Parse(Address.Groups[6].Value);

            SendFtp("TYPE I\r\n");
            ReadFtpReply();
            using (Socket Data = new TcpClient(DataHost, DataPort).Client)
            {
                SendFtp((CurrentRequest.FileName.EndsWith("/") ? "LIST " : "RETR ") + CurrentRequest.FileName + "\r\n");
                ReadFtpReply();
                byte[] Ok = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
                SendToClient(Ok, Ok.Length);
                int Read;
                while ((Read = Data.Receive(Buffer)) > 0)
                {
                    SendToClient(Buffer, Read);
                }
            }
            ReadFtpReply();
            SendFtp("QUIT\r\n");
        }

        private void SendFtp(string Command)
        {
            ServerSocket.Send(Encoding.ASCII.GetBytes(Command));
        }

        /// <summary>
        /// Reads the control connection up to the last line of the next reply ("nnn text") and
        /// returns it; a 4xx or 5xx reply ends the request.
        /// </summary>
        private string ReadFtpReply()
        {
            while (true)
            {
                int End;
                while ((End = FtpPending.IndexOf("\r\n")) >= 0)
                {
                    string Line = FtpPending.Substring(0, End);
                    FtpPending = FtpPending.Substring(End + 2);
                    if (Line.Length > 3 && char.IsDigit(Line[0]) && Line[3] == ' ')
                    {
                        if (Line[0] == '4' || Line[0] == '5')
                            throw new IOException("the FTP server answered " + Line);
                        return Line;
                    }
                }
                int Count = ServerSocket.Receive(Buffer);
                if (Count == 0)
                    throw new IOException("the FTP server closed the connection");
                PS._Recieving_From_FTP_Server(Buffer, Count, CurrentRequest);
                FtpPending += Encoding.ASCII.GetString(Buffer, 0, Count);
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

        /// <summary>
        /// With CurrentSpeedLimit above 0, sends at most that many bytes a second, counted from
        /// the first byte sent to the client.
        /// </summary>
        private void SendToClient(byte[] Data, int Count)
        {
            PS._Sending_To_Client(Data, Count, CurrentRequest);
            if (Clock == null)
                Clock = Stopwatch.StartNew();
            int Sent = 0;
            while (Sent < Count)
            {
                long Limit = CurrentRequest.CurrentSpeedLimit;
                int Piece = Limit > 0 ? (int)Math.Min(Count - Sent, Limit) : Count - Sent;
                ClientSocket.Send(Data, Sent, Piece, SocketFlags.None);
                Sent += Piece;
                CurrentRequest.BytesDownloaded += Piece;
                if (Limit > 0)
                {
                    long Due = CurrentRequest.BytesDownloaded * 1000 / Limit - Clock.ElapsedMilliseconds;
                    if (Due > 0)
                        Thread.Sleep((int)Due);
                }
            }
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
