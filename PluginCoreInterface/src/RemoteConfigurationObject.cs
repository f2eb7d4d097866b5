using System;

namespace SharpProxyService
{
    //В этом классе инкапсулирован механизм передачи сигналов между утилитой конфигурирования SharpProxy
    //и запущенным ProxyService.
    public class RemoteConfigurationObject : MarshalByRefObject
    {
        /// <summary>
        /// Carries one settings command between the settings tool and the running service; fields
        /// are set once in the constructor and exposed read-only.
        /// </summary>
        public class NewCommandEventArgs : EventArgs
        {
            private string _Command;
            public string Command { get { return _Command; } }

            private string _Reciever;
            public string Reciever { get { return _Reciever; } }

            private object _Argument;
            public object Argument { get { return _Argument; } }

          

            public NewCommandEventArgs(string The_Reciever, string The_Command, object The_Argument)
            {
                this._Reciever = The_Reciever;
                this._Command = The_Command;
                this._Argument = The_Argument;
            }
        }

        //Сигнатуру думаем  не менять - это основа для совместимости
        public delegate void NewCommandEventHandler(object sender, NewCommandEventArgs e);
        public event NewCommandEventHandler NewCommandEvent;

        /// <summary>
        /// Raises NewCommandEvent synchronously on the caller's thread; with no subscriber the
        /// command is dropped silently.
        /// </summary>
        public void SendCommand(string Reciever, string Command, object Argument)
        {
            // The null check and the invoke read the field twice, so an unsubscribe on another
            // thread in between can still throw.
            if (NewCommandEvent != null)
                NewCommandEvent(this, new NewCommandEventArgs(Reciever, Command, Argument));
        }

        //Возвращаем null - объект живет неограниченно долго, без ограничения времени аренды по умолчанию
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
