/*
 * Parses one raw proxy request header block and keeps the parsed parts for later use. The
 * constructor splits the request line into Method, URL and Protocol, and collects header lines
 * into HeadersFields. From the URL it derives Proto, FileName, Host and Port, and it computes
 * HeadersLength and WholeLength. For ftp URLs it fills a queue of login commands. The Headers
 * property later rebuilds the outgoing header bytes from the same fields and recomputes both
 * lengths, so changes made to HeadersFields before reading it are carried into the result.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections;
using System.Net;

namespace SharpProxyService
{
    public class ProxyRequest
    {
        private long SpeedLimit = -1;
        public long CurrentSpeedLimit
        {
            get { return SpeedLimit; }
            set { SpeedLimit=value; }
        }

        string _Host = "";
        public string Host
        {
            get { return _Host; }
            set { _Host = value; }
        }

        int _Port = 0;
        public int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        string _Method = "";
        public string Method
        {
            get { return _Method; }
            set { _Method = value; }
        }

        string _Protocol = "";
        public string Protocol
        {
            get { return _Protocol; }
            set { _Protocol = value; }
        }

        //Общая длина клиентского запроса к серверу - для "Content-Lenght" сервера
        private long _WholeLength = 0;
        public long WholeLength
        {
            get { return _WholeLength; }
        }


        public Hashtable ServerHeadersFields = new Hashtable();

        public long BytesUploaded = 0;
        public long BytesDownloaded = 0;

        string _URL = "";
        public string URL
        {
            get { return _URL; }
            set { _URL = value; }
        }

        string _FileName = "";
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        public bool IsDisposed = false;

        public int HeadersLength = 0;

        string _Proto = "";
        public string Proto
        {
            get { return _Proto; }
            set { _Proto = value; }
        }

        //для данных находящихся между попыткиами
        public Hashtable PluginData = new Hashtable();

        /// <summary>
        /// Stays null unless the constructor finds Proto equal to "ftp".
        /// </summary>
        public Queue<string> CommandsNeedToSentToFTP = null;

        public Hashtable HeadersFields = new Hashtable();
        public Hashtable ExtraLogData = new Hashtable();

        ASCIIEncoding Encode = new ASCIIEncoding();

        public ProxyRequest(string AllHeaders, Socket _ClientSocket)
        {

            try
            {
                ClientSocket = _ClientSocket;
                ClientIP = ((IPEndPoint)ClientSocket.RemoteEndPoint).Address;


                // CRLF is first reduced to CR so that one single-character split yields the lines;
                // Lines[0] is the request line.
                string A = AllHeaders.Replace("\r\n", "\r");
                string[] Lines = A.Split(Convert.ToChar("\r"));
                string[] Method_URL_Protocol = Lines[0].Split(new char[] { });
                Method = Method_URL_Protocol[0];
                URL = Method_URL_Protocol[1];
                Protocol = Method_URL_Protocol[2];

                char[] ColonSeparate = new char[] { Convert.ToChar(":") };
                // A CONNECT target has no scheme, so Proto is forced to "http". Otherwise Proto is
                // the text before the first colon, "http" in the example above.
                if (Method.ToUpper().Equals("CONNECT"))
                    Proto = "http";
                else
                    Proto = URL.Split(ColonSeparate, 2)[0];


                char[] SpaceSeparate = new char[1];
                SpaceSeparate[0] = Convert.ToChar(" ");

                //Заполняем хедеры
                int Cnt;
                // Reading stops at the first empty line, which ends the header block, and Cnt
                // keeps that index for the copy loop further down.
                for (Cnt = 1; Cnt < Lines.GetUpperBound(0) + 1; Cnt++)
                {
                    if (Lines[Cnt].Length == 0)
                        break;

                    // Header names keep their trailing colon ("Host:" becomes "HOST:"), which is
                    // why lookups elsewhere use keys such as "CONTENT-LENGTH:".
                    string[] LineReq = Lines[Cnt].Split(SpaceSeparate, 2);
                    // A repeated header name gets its values joined by ", "; a line with no space
                    // throws on LineReq[1], which the catch below rethrows.
                    string Key = LineReq[0].ToUpper();
                    HeadersFields[Key] = HeadersFields.ContainsKey(Key) ? HeadersFields[Key] + ", " + LineReq[1] : LineReq[1];
                }

                char[] SlashSeparate = new char[1];
                SlashSeparate[0] = Convert.ToChar("/");
                string[] URL_PARTS = URL.Split(SlashSeparate, 4);
                if (URL_PARTS.GetUpperBound(0) > 2)
                    FileName = "/" + URL_PARTS[3];

                //Формируем HEADER для отправки
                StringBuilder HeadersBuilder = new StringBuilder(Method + " " + FileName + " " + Protocol + "\r\n");
                foreach (string KEY in HeadersFields.Keys)
                {
                    if (!(KEY.Equals("PROXY-CONNECTION:") || KEY.Equals("PROXY-AUTHORIZATION:")))
                        HeadersBuilder.Append(KEY + " " + (string)HeadersFields[KEY] + "\r\n");
                }
                // The length covers only the request line and the headers, without the blank line
                // or body. With ASCII, characters and bytes are equal in number.
                HeadersLength = HeadersBuilder.ToString().Length;
                this._WholeLength = HeadersLength;

                if (HeadersFields.ContainsKey("CONTENT-LENGTH:"))
                {
                    long L = 0;
                    // A Content-Length that does not parse is ignored, and WholeLength stays at
                    // the header length.
                    if (long.TryParse(HeadersFields["CONTENT-LENGTH:"].ToString(), out L))
                    {

                        this._WholeLength += L;
                    }
                }


                int Cnt_Final;
                for (Cnt_Final = Cnt; Cnt_Final < Lines.GetUpperBound(0); Cnt_Final++)
                    HeadersBuilder.Append(Lines[Cnt_Final] + "\r\n");
                HeadersBuilder.Append(Lines[Cnt_Final]);




                // Cutting at "?" keeps a colon or slash inside the query from being read as part
                // of the host.
                string HostPort = URL.Split(new char[] { Convert.ToChar("?") })[0];
                int protocolPos = HostPort.IndexOf("://");
                if (protocolPos > 0)
                {
                    // Only the text up to the path is host or host:port.
                    HostPort = HostPort.Substring(protocolPos + 3).Split(new char[] { Convert.ToChar("/") })[0];
                    // For example, "a.example:8080" gives Host "a.example" and Port 8080. Port
                    // text that does not parse leaves Port at 0, which the check further down
                    // handles.
                    if (HostPort.IndexOf(":") > 0)
                    {
                        Host = HostPort.Split(new char[] { Convert.ToChar(":") })[0];
                        int _Port_ = 80;
                        string X = HostPort.Replace(Host + ":", "");
                        if (int.TryParse(X.Split( new char[1] { Convert.ToChar("/") })[0], out _Port_))
                            Port = _Port_;
                    }
                    else
                    {
                        Host = HostPort.Split(new char[] { Convert.ToChar("/") })[0];
                        // Without an explicit port, CONNECT gets 443, ftp gets 21 and anything
                        // else gets 80.
                        if (Method.Equals("CONNECT")) Port = 443;
                        if (Proto.Equals("ftp")) Port = 21;
                        if (!Method.Equals("CONNECT") && !Proto.Equals("ftp")) Port = 80;
                    }
                }
                else
                {
                    // This is the scheme-less form a CONNECT uses, such as "mail.example:443",
                    // which gives Host "mail.example" and Port 443.
                    if (HostPort.IndexOf(":") > 0)
                    {
                        string[] HostParse = HostPort.Split(new char[] { Convert.ToChar(":") });
                        Host = HostParse[0];
                        int _Port_ = 80;
                        if (int.TryParse(HostParse[1], out _Port_))
                            Port = _Port_;
                    }
                    else
                    {
                        Host = HostPort;
                        if (Method.Equals("CONNECT")) Port = 443;
                        if (Proto.Equals("ftp")) Port = 21;
                        if (!Method.Equals("CONNECT") && !Proto.Equals("ftp")) Port = 80;
                    }
                }


                // Catches a port that failed to parse in either branch and applies the same
                // defaults.
                if (Port == 0)
                {
                    if (Method.Equals("CONNECT")) Port = 443;
                    if (Proto.Equals("ftp")) Port = 21;
                    if (!Method.Equals("CONNECT") && !Proto.Equals("ftp")) Port = 80;
                }


                if (Proto.Equals("ftp"))
                {

                    // The queue holds, in order, an anonymous login and then the passive-mode
                    // request.
                    CommandsNeedToSentToFTP = new Queue<string>();
                    CommandsNeedToSentToFTP.Enqueue("USER anonymous\r\n");
                    CommandsNeedToSentToFTP.Enqueue("PASS anonymous@ftpclient.example\r\n");
                    CommandsNeedToSentToFTP.Enqueue("PASV\r\n");
                }
            }
            catch (Exception E)
            {
                throw E;
            }
        }
        public bool IsUsingParentProxy = false;
        public IPAddress ClientIP;
        public Socket ClientSocket = null;

        /// <summary>
        /// Holds one set of credentials; fields not given by the chosen constructor stay null.
        /// </summary>
        public class Authorization
        {
            public Authorization(string _Proto, string _UserName)
            {
                UserName = _UserName;
                Proto = _Proto;
            }

            public Authorization(string _Proto, string _UserName, string _Domain)
            {
                UserName = _UserName;
                Proto = _Proto;
                Domain = _Domain;
            }

            public Authorization(string _Proto, string _UserName, string _Domain, string _Password)
            {
                UserName = _UserName;
                Proto = _Proto;
                Domain = _Domain;
                Password = _Password;
            }

            public string UserName, Domain, Proto, Password;
        }

        public List<Authorization> AUTHORIZATION = new List<Authorization>();

        /// <summary>
        /// Returns the header block to send onward, ending with the blank line, or null if building
        /// it throws.
        /// </summary>
        public byte[] Headers
        {
            get
            {
                try
                {
                    StringBuilder Temp;
                    if (IsUsingParentProxy)
                        Temp = new StringBuilder(_Method + " " + Proto + "://" + Host + ":" + Port + _FileName + " " + _Protocol + "\r\n");
                    else
                        Temp = new StringBuilder(_Method + " " + _FileName + " " + _Protocol + "\r\n");

                    foreach (string KEY in HeadersFields.Keys)
                    {
                        if (!(KEY.Equals("PROXY-CONNECTION:") || KEY.Equals("PROXY-AUTHORIZATION:")))
                            Temp.Append(KEY + " " + (string)HeadersFields[KEY] + "\r\n");
                    }

                    Temp.Append("\r\n");

                    // These assignments overwrite the constructor's values, and here the length
                    // includes the two characters of the closing blank line.
                    HeadersLength = Temp.ToString().Length;
                    this._WholeLength = HeadersLength;

                    long L = 0;
                    if (HeadersFields.ContainsKey("CONTENT-LENGTH:") && long.TryParse(HeadersFields["CONTENT-LENGTH:"].ToString(), out L))
                        this._WholeLength += L;

                    return Encode.GetBytes(Temp.ToString());
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Only sets the flag; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
            }
        }
    }
}
