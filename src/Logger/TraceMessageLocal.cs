using System;
using System.Diagnostics;
using System.IO;
using ROAHelper.Utils;

namespace ROAHelper.Logger
{
    /// <summary>
    /// Writes time-stamped lines to ROAHelper.log in the caller's log folder, or to Trace when the
    /// caller gives none. Logging never throws.
    /// </summary>
    public static class TraceMessageLocal
    {
        private const string LOG_FILE_NAME = "ROAHelper.log";
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Set while the log folder is asked for, because the dependencies log their own failures
        /// here; a line written meanwhile goes to Trace.
        /// </summary>
        [ThreadStatic]
        private static bool readingLogFolder;

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warning(string message)
        {
            Write("WARNING", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
            try
            {
                string logFolder = string.Empty;
                IDependencies dependencies = DRATETIAHelper.ProxyToQbInst;
                if (dependencies != null && !readingLogFolder)
                {
                    readingLogFolder = true;
                    try
                    {
                        logFolder = dependencies.GetLogFileDirectory();
                    }
                    finally
                    {
                        readingLogFolder = false;
                    }
                }

                if (string.IsNullOrEmpty(logFolder))
                {
                    Trace.WriteLine(line);
                    return;
                }

                lock (syncRoot)
                {
                    File.AppendAllText(Path.Combine(logFolder, LOG_FILE_NAME), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // A log line that cannot be written is dropped.
            }
        }
    }
}
