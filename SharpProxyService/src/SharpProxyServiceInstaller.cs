/*
 * Registers the proxy as a manually started Windows service under LocalSystem, then sets the
 * desktop-interaction bit in an existing service registry entry.
 */
using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace SharpProxyService
{
	[RunInstaller(true)]
	public class SharpProxyServiceInstaller : Installer
	{
		public SharpProxyServiceInstaller()
		{
			ServiceProcessInstaller spi = new ServiceProcessInstaller();
			ServiceInstaller si = new ServiceInstaller();

			// LocalSystem needs no credentials, so the user name and password stay null.
			spi.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			spi.Username = null;
			spi.Password = null;

			si.DisplayName = "Sybeza's Sharp Proxy Server";
			si.StartType = ServiceStartMode.Manual;
			si.ServiceName = "Sybeza's Sharp Proxy Server";

			Installers.Add(spi);
			Installers.Add(si);

			// interact with desktop
			Microsoft.Win32.RegistryKey syskey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + si.ServiceName, true);
			// The key and its Type value exist only once the service is registered; otherwise the
			// registry stays unchanged.
			if (syskey != null && syskey.GetValue("Type") != null)
				syskey.SetValue("Type", (int)syskey.GetValue("Type") | 0x00000100);
		}
	}
}
