using System;
using System.Data;
using System.IO;
using System.Net;

namespace SharpProxyService
{
    /// <summary>
    /// The service's settings: one row of table "SETTINGS" in DS, kept in proxysettings.xml with
    /// its schema. The properties read DS each time, so a DataSet received by APPLY CONFIG is the
    /// one in force.
    /// </summary>
    public class Config
    {
        private string FileName;

        public DataSet DS;

        public Config(string _FileName)
        {
            this.FileName = _FileName;
            DS = new DataSet();
        }

        private DataRow Settings
        {
            get { return DS.Tables["SETTINGS"].Rows[0]; }
        }

        public IPAddress IP
        {
            get { return IPAddress.Parse((string)Settings["IP"]); }
        }

        public int Port
        {
            get { return (int)Settings["PORT"]; }
        }

        public int ConfigPort
        {
            get { return (int)Settings["CONFIGPORT"]; }
        }

        public IPAddress AllowConfigFromIP
        {
            get { return IPAddress.Parse((string)Settings["ALLOWCONFIGFROMIP"]); }
        }

        public void LoadOrSetDefaults()
        {
            // The table is built before ReadXml so its columns keep their types.
            DS = new DataSet("CONFIG");

            DataTable TB = new DataTable("SETTINGS");
            TB.Columns.Add(new DataColumn("IP", typeof(string)));
            TB.Columns.Add(new DataColumn("PORT", typeof(int)));
            TB.Columns.Add(new DataColumn("CONFIGPORT", typeof(int)));
            TB.Columns.Add(new DataColumn("ALLOWCONFIGFROMIP", typeof(string)));
            DS.Tables.Add(TB);

            if (File.Exists(FileName))
            {
                DS.ReadXml(FileName);
            }
            else
            {
                TB.Rows.Add("0.0.0.0", 3128, 3129, "127.0.0.1");
                Save();
            }
        }

        public void Save()
        {
            try
            {
                DS.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
            catch
            { }
        }
    }
}
