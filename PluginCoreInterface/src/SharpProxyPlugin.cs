using System;
using System.Collections;
using System.Collections.Generic;

namespace SharpProxyService
{
    public abstract class SharpProxyPlugin : IComparable
    {
        private object tag;

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        #region IComparable Members

        /// <summary>
        /// Compares by TheType in reverse order (the other object's type against this one's), so
        /// sorting puts higher PluginType values first, e.g. DATA_MINER before SYSTEM_PLUGIN. Any
        /// non-plugin argument throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is SharpProxyPlugin)
            {
                SharpProxyPlugin C = (SharpProxyPlugin)obj;
                //(-1) - если объект <
                //0 - если равны
                //(+1)если объект >
                return ((int)C.TheType).CompareTo((int)this.TheType);
            }
            else
                throw new Exception("What a f..?");
        }


        #endregion

        /// <summary>
        /// The numeric values decide the sort order in CompareTo, so changing them changes plugin
        /// order.
        /// </summary>
        public enum PluginType
        {
            SYSTEM_PLUGIN = 0,
            AUTHORIZATOR = 1,
            ACL = 2,
            TRAFIC_CACHER=3,
            TRAFIC_SHAPER=4,
            EXTRA_FUNCTIONS=5,
            DATA_MINER=6
        }

        //для сервера нам нужна только эта нехитрая информация
        public abstract PluginType TheType { get; }

        public enum UnplugReason
        {
            ProxyIsShuttingDown,
            ExceptionHappens,
            UserAction
        }



        public abstract string PluginName { get; }
        public abstract int PluginVersion { get; }
        

        //Данные настроек в формате [NAME,VALUE] 
        public abstract Hashtable PluginSettings { get; }

        //Как только ProxyController запускается в режиме "конфигуратор" он передает специальный объект в это событие
        public abstract void EnterConfiguratorMode(ProxyConfigurator TheConfigurator);

        //Останавливает плагин это означает что режим сервера прерван
        public abstract void OnUnPlug(UnplugReason TheReason);


        //Плагин регистрируется на пепер сервере - через этот EVENT

        public abstract void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins, ProxyService S);


        /// <summary>
        /// Receives a command addressed to this plugin; Reply is the remote object to answer
        /// through.
        /// </summary>
        public abstract void OnCustomCommandRecieved(string Command, object Argument, RemoteConfigurationObject Reply);

        //Загружаем настройки
        public abstract void LoadPluginSettings(string CWD);

        public abstract void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form);
        
        

        //Необходимо для контроля в действии плагинов
        public class PluginVoidResult
        {
            //В случае если выдан DropClient - прекращаем все и уходим
            public bool DropClient = false;
            //В лог сервера идет любое наше пожелание
            public string WriteToPluginsLog = null;
            //На клиентский сокет мы можем слать любые HTML данные минуя внутренние проверки сервера
            public string SendToClientSocket = null;
            //Прекращаем все Без ошибки
            public bool DropImmediately = false;

            /// <summary>
            /// The default result lets processing continue with nothing logged or sent.
            /// </summary>
            public PluginVoidResult()
            {
            }

            public PluginVoidResult(string WriteToLog)
            {
                WriteToPluginsLog = WriteToLog;
            }

            public PluginVoidResult(string WriteToLog,string SendToClient)
            {
                WriteToPluginsLog = WriteToLog; 
                SendToClientSocket = SendToClient;
            }

            public PluginVoidResult(bool Drop,string WriteToLog, string SendToClient)
            {
                DropClient = Drop;
                WriteToPluginsLog = WriteToLog;
                SendToClientSocket = SendToClient;
            }

        }
    }


}
