/*
 * Appends semicolon-separated rows to a CSV log through one shared instance. Init must set the
 * path before any entry is written.
 */
using System;
using System.IO;
using System.Linq;

namespace EOLTester
{
    public sealed class Logger : IDisposable
    {
        private static readonly object singletonLockObj = new object();
        private static Logger singletonObj;
       
        private const string SEPARATOR = ";";
        
        private string _path;

        private Logger() { }

        public void Init(string logPath) {
            _path = logPath;
            if (!File.Exists(logPath))
            {
                // The header is written only when the file does not exist yet. It names the four
                // fixed columns, and the data columns follow them without headings.
                File.WriteAllLines(_path, new string[] { string.Join(SEPARATOR, "UNIX_TIMESTAMP", "DATE", "TIME", "TITLE") });
            }
        }
        public void LogEntry(double[] dataColumns, string entryTitle = null)
        {
            // Numbers are converted with the current culture's ToString.
            LogEntry(dataColumns.Select(x => x.ToString()).ToArray(), entryTitle);
        }
        public void LogEntry(string[] dataColumns, string entryTitle = null)
        {
            // Each Prepend puts its value at the front, so the row reads: Unix milliseconds, date,
            // time, title, then the data columns. A null title leaves an empty field.
            File.AppendAllLines(_path, new string[] { string.Join(SEPARATOR, dataColumns.Prepend(entryTitle).Prepend(DateTime.Now.ToLongTimeString()).Prepend(DateTime.Now.ToShortDateString()).Prepend(DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString())) }, System.Text.Encoding.GetEncoding(1252)); //windows codepage, ogv32 student versionnal kevésbé problémás
        }
        public static Logger Inst
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new Logger();
                    }
                    return singletonObj;
                }
            }
        }

        public void Dispose()
        {
        }

    }
}
