using System;
using System.Net.Sockets;

namespace SharpProxyService
{
    //Описываем вид события для регистрации нового пользователя (те. Socket) со списком плагинов
    //Мы тут не используем равное колчество сокетов к списку кол-ва плагинов - ибо логика
    //Работы плагинов может меняться по ходу развития этого сервера, должна осуществляться
    //Зависимость только в особых случаях от кол-ва плагинов - т.к. они могут быть динамически
    //Плагины могут регистирироваться и выходить - следовательно
    //Мы должны привязывать сокет к коллекции плагинов - если они оказались запущены
    //Плагин должен перехватывать события, а также стартовать события 

    public abstract class ProxyService
    {
        /// <summary>
        /// Events plugins subscribe to; plugins attach to the server as a whole, not per socket,
        /// since plugins may load and unload at run time.
        /// </summary>
        public abstract event ClientEventHandler Client_Connected;
        public abstract event ClientEventHandler Client_Disconnected;

        public abstract event RequestEventHandler Request_Builded;

        public abstract event RequestEventHandler Request_Served;

        /// <summary>
        /// Data events pass the buffer together with a valid byte count; only the first BytesCount
        /// bytes of BYTES are meaningful.
        /// </summary>
        public abstract event DataEventHandler Sending_To_Client;
        public abstract event DataEventHandler Sending_To_Server;

        public abstract event DataEventHandler Recieving_From_Client;
        public abstract event DataEventHandler Recieving_From_Server;
        
        public abstract event DataEventHandler Recieving_From_FTP_Server;


        public class ClientEventArgs : EventArgs
        {
            private Socket _ClientSocket;

            public Socket ClientSocket { get { return _ClientSocket; } }

            public ClientEventArgs(Socket __ClientSocket)
            {
                this._ClientSocket = __ClientSocket;
            }
        }

        public class RequestEventArgs : EventArgs
        {
            private ProxyRequest _CurrentRequest;

            public ProxyRequest CurrentRequest { get { return _CurrentRequest; } }

            public RequestEventArgs(ProxyRequest __CurrentRequest)
            {
                this._CurrentRequest = __CurrentRequest;
            }
        }

        /// <summary>
        /// The buffer is handed over as is, not copied, so a handler that changes BYTES sees the
        /// same array as the server.
        /// </summary>
        public class DataEventArgs : EventArgs
        {
            private ProxyRequest _CurrentRequest;
            private byte[] _BYTES;
            private int _BytesCount;

            public ProxyRequest CurrentRequest { get { return _CurrentRequest; } }
            public byte[] BYTES{ get { return _BYTES; } }
            public int BytesCount { get { return _BytesCount; } }

            public DataEventArgs(byte[] __BYTES, int __BytesCount, ProxyRequest __CurrentRequest)
            {
                this._CurrentRequest = __CurrentRequest;
                this._BYTES = __BYTES;
                this._BytesCount = __BytesCount;
            }
        }

        //Сигнатуру думаем  не менять - это основа для совместимости
        public delegate void ClientEventHandler(object sender, ClientEventArgs e);
        public delegate void RequestEventHandler(object sender, RequestEventArgs e);
        public delegate void DataEventHandler(object sender, DataEventArgs e);

        /// <summary>
        /// Abstract logging sinks so plugins can write to the server's error and plugin logs
        /// without knowing how they are stored.
        /// </summary>
        public abstract void MessageToErrorLog(string Message);
        public abstract void MessageToPluginsLog(string Message); 

    }
}
