/*
 * Appends timestamped lines to a per-day text file in a LogFiles folder under the application base
 * directory. The static constructor runs once before first use and deletes dated log files older
 * than a week. Write serializes writers on a shared lock. WriteAsync runs Write on a task without
 * waiting for it, so log lines may land out of call order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace SoftUpdater.Core
{
    public class SimpleLogHelper
    {
        private const string ExtendedName = ".txt";
        private const string _logPath = "LogFiles";
        private static object _logTextLocker;
        /// <summary>
        /// Cleanup happens only when the type is initialized, so a long-running process keeps older
        /// logs until it restarts.
        /// </summary>
        static SimpleLogHelper()
        {
            _logTextLocker = new object();
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _logPath);
            if(Directory.Exists(logPath))
            {
                DeleteHistoryLog(logPath);
            }
        }

        public static void WriteAsync(string content)
        {
            // Exceptions from an asynchronous write stay in the task and never reach the caller.
            Task log = new Task(() => Write(content));
            log.Start();
        }

        public static void Write(string content)
        {
            // The lock keeps concurrent callers from opening the same day file at the same time.
            lock (_logTextLocker)
            {
                try
                {
                    _writeLog(content);
                }
                finally
                {
                    Monitor.Pulse(_logTextLocker);
                }
            }
        }

        private static void DeleteHistoryLog(string logPath)
        {
            var files = Directory.GetFiles(logPath, "*" + ExtendedName);
            foreach(var file in files)
            {
                var fileInfo = new FileInfo(file);
                // Only names shaped like yyyyMMdd.txt, which are 12 characters, are considered.
                // Any other file is left alone.
                if (fileInfo.Name.Length != "yyyyMMdd.txt".Length) continue;
                DateTime filedate;
                if (!DateTime.TryParseExact(fileInfo.Name.Substring(0,8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out filedate)) continue;
                // A file dated day D is deleted from day D+8 onward, because D+7 must be strictly
                // earlier than today.
                if (filedate.AddDays(7) < DateTime.Now.Date)
                {
                    File.Delete(file);
                }
            }
        }
        
        private static void _writeLog(string msg)
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _logPath);
            if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);
            // The file name comes from the local date, so lines written after midnight go to a new
            // file.
            string path = Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd") + ExtendedName);

            // Opened in append mode, which creates the file if it is missing.
            StreamWriter writer = new StreamWriter(path, true);
            try
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ")+msg);
            }
            finally
            {
                writer.Close();
            }
        }
    }
}
