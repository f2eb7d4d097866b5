/*
 * Keeps update settings as two DataSets, DS and DS_MY, that are swapped between this service and a
 * remote peer through paired TELL and RECV commands. In configurator mode it starts with a Config
 * built from a null path and asks the server for both sets, and the server's RECV replies
 * overwrite the local copies. It also downloads from the URLs listed in DS and installs update
 * objects sent as hashtables.
 */
namespace SharpProxyService
{
	public class UpdateService : SharpProxyInnerService
	{
		/// <summary>
		/// A non-null value marks configurator mode, which stops RECV DS from saving settings.
		/// </summary>
		public static ProxyConfigurator Configurator;
		public static Config MyConfig;
		private FormServices TheForm;

		public override void EnterConfiguratorMode(ProxyConfigurator TheConfigurator)
		{
			Configurator = TheConfigurator;
			MyConfig = new Config(null);
			TheConfigurator.ServerConfigurationObject.SendCommand(ServiceName, "TELL DS", null);
			TheConfigurator.ServerConfigurationObject.SendCommand(ServiceName, "TELL DS_MY", null);
		}

		public override void OnCustomCommandRecieved(string Command, object Argument, RemoteConfigurationObject Reply)
		{
			switch (Command)
			{
			case "TELL DS":
				{
					Reply.SendCommand(ServiceName, "RECV DS", MyConfig.DS);
					break;
				}
			case "TELL DS_MY":
				{
					Reply.SendCommand(ServiceName, "RECV DS_MY", MyConfig.DS_MY);
					break;
				}
			case "RECV DS":
				{
					MyConfig.DS = (System.Data.DataSet)Argument;
					// Only the running service, not the configurator, saves the received DS.
					if (Configurator == null)
					{
						MyConfig.SaveSettings();
					}
					break;
				}
			case "RECV DS_MY":
				{
					MyConfig.DS_MY = (System.Data.DataSet)Argument;
					break;
				}
			case "UPDATE":
				{
					// Tries the URLS rows in order and reports each failure. The first success
					// shows a message, asks CORE to restart, and the break ends the loop, not the
					// switch. An empty table sends nothing.
					foreach (System.Data.DataRow UpdateSite in MyConfig.DS.Tables["URLS"].Rows)
					{
						if (MyConfig.UpdateBase((string)UpdateSite["URL"]))
						{
							Reply.SendCommand("CORE", "MBOX", "Downloaded from " + (string)UpdateSite["URL"] + "\r\n" + "Restart the configurator and proceed the upgrading.");
							Reply.SendCommand("CORE", "RESTART", null);
							break;
						}
						else
						{
							Reply.SendCommand("CORE", "MBOX", "Failed to download from " + (string)UpdateSite["URL"]);
						}
					}
					break;
				}
			case "UPDATE DR":
				{
					Config.UpdateObject TheUpdateObject = new Config.UpdateObject();
					// The argument must be a Hashtable, or the cast throws.
					TheUpdateObject.FromHashTable((System.Collections.Hashtable)Argument);
					if (MyConfig.UPDATE(TheUpdateObject, Reply))
					{
						Reply.SendCommand("CORE", "MBOX", "Installed " + TheUpdateObject.NAME);
					}
					break;
				}
			}
		}

		public UpdateService()
		{
		}

		public override void OnStart(string CWD)
		{
			MyConfig = new Config(CWD);
			MyConfig.LoadSettingsOrSetDefaults();
		}

		public override void OnStop()
		{
			// Exceptions from disposal are ignored, so the config is still cleared and the form
			// disposed.
			try
			{
				MyConfig.DS.Dispose();
				MyConfig.DS_MY.Dispose();
			}
			catch
			{
			}

			MyConfig = null;

			if (TheForm != null)
			{
				try
				{
					TheForm.Dispose();
				}
				catch
				{
				}
			}
		}

		public override string ServiceName
		{
			get { return "Update Service"; }
		}

		public override int ServiceVersion
		{
			get { return 4; }
		}

		public override void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form)
		{
			// Disposes any earlier form, so each call leaves only one settings window open.
			if (TheForm != null)
			{
				try
				{
					TheForm.Dispose();
				}
				catch
				{
				}
			}

			TheForm = new FormServices();
			TheForm.MdiParent = TheMDIParent_Form;
			TheForm.Visible = true;
			TheForm.WindowState = System.Windows.Forms.FormWindowState.Maximized;
		}
	}
}
