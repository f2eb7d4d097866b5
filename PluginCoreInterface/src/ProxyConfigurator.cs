namespace SharpProxyService
{
    //В этот класс мы обязаны внести все передамые данные от SharpProxyService к SharpProxyConfigurator с тем чтобы иметь
    //возможность редактировать настройки из SharpProxyConfigurator
    public abstract class ProxyConfigurator
    {
        /// <summary>
        /// Remote object both sides use to exchange commands; the settings tool reaches the running
        /// server through it.
        /// </summary>
        public abstract RemoteConfigurationObject ServerConfigurationObject { get;}
        public abstract System.Windows.Forms.Form TheMDIParent_Form { get; }
    }
}
