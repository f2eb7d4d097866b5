/*
 * Keeps the ordered list of request fields that go into a tab-separated log, and writes one line
 * per request into a file for each month. The list lives in WriteToLogVars and is mirrored in the
 * FIELDS table of DS, which is read from and written to an XML file with its schema. RiseFromDS
 * copies the table into the list, and FlushToDS copies the list back into the table. WriteToLog
 * first calls OpenLog so that the right month's file is open, then builds the line from the
 * request's ExtraLogData in list order. WriteToLogVars is itself the lock for every read and
 * change of the list.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.IO;

using System.Windows.Forms;

namespace SharpProxyService
{
    public class Config
    {
        private string FileName;
        private string LogsDir;

        /// <summary>
        /// Neither of these two fields is read or changed inside this class; they are only held
        /// here as shared state.
        /// </summary>
        public bool ExploringMode = true;
        public List<string> ExploredFields = new List<string>();

        public DataSet DS;
        /// <summary>
        /// The order of this list fixes the column order of every log line, and code must lock on
        /// the list before using it.
        /// </summary>
        public List<string> WriteToLogVars = new List<string>();

        /// <summary>
        /// Stays null until OpenLog succeeds and is set back to null if opening fails; the write in
        /// WriteToLog then throws, the error is swallowed, and the line is lost.
        /// </summary>
        private FileStream FS;
        /// <summary>
        /// Taken to open and to write the log file, since requests end on threads of their own.
        /// </summary>
        private object LogLock = new object();

        /// <summary>
        /// ASCII encoding writes any non-ASCII character as a question mark.
        /// </summary>
        System.Text.ASCIIEncoding Encode = new System.Text.ASCIIEncoding();
        /// <summary>
        /// Both start at zero, so the first OpenLog call always opens a file.
        /// </summary>
        private int Month;
        private int Year;

        public void Dispose()
        {
            if (FS != null)
            {
                try
                {
                    FS.Flush();
                    FS.Close();
                }
                catch
                { }

                try
                {
                    FS.Dispose();
                }
                catch
                { }
            }
        }

        public Config(string _FileName, string _LogsDir)
        {
            this.FileName = _FileName;
            this.LogsDir = _LogsDir;

            // A null LogsDir skips directory creation, and LogsDir must end with a separator
            // because OpenLog appends the file name to it directly.
            if (this.LogsDir != null)
            {
                if (!Directory.Exists(this.LogsDir))
                { 
                    Directory.CreateDirectory(this.LogsDir);
                }
            }           

            DS = new DataSet();
        }

        private void OpenLog()
        {
            int CurrYear, CurrMonth;
            CurrYear = DateTime.Now.Year;
            CurrMonth = DateTime.Now.Month;
            // Reopens when the month changes, so each month gets its own file, for example
            // Logs/2024_3.txt; the month is not zero-padded.
            if (this.Year != CurrYear || this.Month != CurrMonth || this.FS == null)
            {
                this.Year = CurrYear;
                this.Month = CurrMonth;
                if (FS != null)
                {
                    try
                    {
                        FS.Close();
                    }
                    catch
                    { }
                }
                try
                {
                    // Append mode creates a missing file and keeps earlier lines, and
                    // FileShare.Read lets other programs read the log while it is open.
                    this.FS = File.Open(LogsDir + this.Year.ToString() + "_" + this.Month.ToString()+".txt", FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch
                {
                    this.FS = null;
                }
            }
        }

        /// <summary>
        /// Builds a FIELDS table with one string column before reading, so the XML rows load into
        /// that shape. If the file is missing, only the empty schema is written and WriteToLogVars
        /// is left as it was.
        /// </summary>
        public void LoadOrSetDefaults()
        {
            DS = new DataSet("CONFIG");

            DataTable TB = new DataTable("FIELDS");
            TB.Columns.Add(new DataColumn("NAME", "".GetType()));

            DS.Tables.Add(TB);

            if (File.Exists(FileName))
            {
                DS.ReadXml(FileName);

                lock (WriteToLogVars)
                {
                    WriteToLogVars.Clear();

                    foreach (DataRow Row in DS.Tables["FIELDS"].Rows)
                    {
                        WriteToLogVars.Add((string)Row[0]);
                    }
                }
            }
            else
            {
                try
                {
                    DS.WriteXml(FileName, XmlWriteMode.WriteSchema);
                }
                catch
                { }
            }
        }

        public void RiseFromDS()
        {
            lock (WriteToLogVars)
            {
                WriteToLogVars.Clear();

                foreach (DataRow Row in DS.Tables["FIELDS"].Rows)
                {
                    WriteToLogVars.Add((string)Row[0]);
                }
            }
        }

        /// <summary>
        /// Replaces every FIELDS row with the list entries in order, the reverse of RiseFromDS.
        /// </summary>
        public void FlushToDS()
        {
            lock (WriteToLogVars)
            {
                DS.Tables["FIELDS"].Rows.Clear();

                foreach (string Entry in WriteToLogVars)
                {
                    DataRow Row = DS.Tables["FIELDS"].NewRow();
                    Row[0] = Entry;

                    DS.Tables["FIELDS"].Rows.Add(Row);
                }
            }
        }

        /// <summary>
        /// Write errors are swallowed, so a failed save keeps the old file and gives no sign.
        /// </summary>
        public void Save()
        {
            FlushToDS();
            
            try
            {
                DS.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
            catch
            { }
        }

        /// <summary>
        /// Every list box item must be a string; the items become the new field list, which is
        /// saved at once.
        /// </summary>
        public void Import(ListBox.ObjectCollection OS)
        {
            lock (WriteToLogVars)
            {
                WriteToLogVars.Clear();
                foreach (object oItem in OS)
                {
                    WriteToLogVars.Add((string)oItem);
                }
            }
            Save();
        }

        /// <summary>
        /// Each chosen field adds its value and a tab, and a missing field adds only a tab, so the
        /// columns stay aligned. For example, with fields A, B and C where only A=x and C=z are
        /// present, the line is x, tab, tab, z, tab, then CRLF.
        /// </summary>
        public void WriteToLog(ProxyRequest PR)
        {
            lock (LogLock)
                OpenLog();

            StringBuilder SB = new StringBuilder();

            lock (WriteToLogVars)
            {
                foreach (string Entry in WriteToLogVars)
                {
                    if (PR.ExtraLogData.ContainsKey(Entry))
                    {
                        SB.Append((string)PR.ExtraLogData[Entry] + "\t");
                    }
                    else
                    {
                        SB.Append("\t");
                    }
                }
            }

            SB.Append("\r\n");

            byte[] Buffer = Encode.GetBytes(SB.ToString());

            try
            {
                // OpenLog and the write use the same lock, so a month change on another thread
                // cannot swap the stream in the middle of a write.
                lock (LogLock)
                {
                    FS.Write(Buffer, 0, Buffer.Length);
                    FS.Flush();
                }
            }
            catch
            { }

        }
    }
}
