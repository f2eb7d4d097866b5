namespace SharpProxyService
{
    /// <summary>
    /// Base for a hosted service loaded by the controller; it is started, stopped and configured
    /// through these members.
    /// </summary>
    public abstract class SharpProxyInnerService
    {
        //стандарт для важных обязательных для пременения стандартных свойств
        public abstract string ServiceName { get; }
        public abstract int ServiceVersion { get; }


        private object tag;

        /// <summary>
        /// Free slot for the host to attach its own data; the base class never reads it.
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        //Стартует сервис. В этом потоке обязательно запустить Host_Deamon->ProxyService->Start.
        public abstract void OnStart(string CWD);
        //Стопит сервис. В этом потоке обязательно остановить уже запущенных "потомков".
        public abstract void OnStop();
        //Дает пользователю возможность настроить сервис. Запускается модально в потоке ProxyController
        public abstract void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form);
        //Как только ProxyController запускается в режиме "конфигуратор" он передает специальный объект в это событие
        public abstract void EnterConfiguratorMode(ProxyConfigurator TheConfigurator);
        /// <summary>
        /// Receives a command addressed to this service; Reply is the remote object to answer
        /// through.
        /// </summary>
        public abstract void OnCustomCommandRecieved(string Command, object Argument, RemoteConfigurationObject Reply);
    }
}
