/*
 * Appends titled, time-stamped entries to one log file per day, under a lock so that concurrent
 * writes through Instance do not interleave.
 */
using System;
using System.IO;

namespace Torvoza.Brineren.Commons
{
    /// <summary>
    /// 日志，按日期写到程序目录下的Log/yyyy-MM-dd.log
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();
        private readonly object _lock = new object();

        public void SaveLog(string title, string text)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Log");
            lock (_lock)
            {
                Directory.CreateDirectory(dir);
                // Each entry is the timestamp and title on one line, followed by the text; the
                // folder is created when it is missing.
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + title + Environment.NewLine + text + Environment.NewLine);
            }
        }

        public void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }
    }
}
