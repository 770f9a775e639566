/*
 * Every call opens, appends and closes the file, so nothing is buffered in memory. A single
 * DateTime.Now reading supplies both the file name and the line stamp, so a line written at
 * midnight lands in the file that matches its stamp.
 */
using System;
using System.IO;
using PelteTor.Common;

namespace PelteTor.Logger
{
    /// <summary>
    /// 日志：每行带时间和级别，按天追加到 程序目录/Log/yyyy-MM-dd.log，多线程共用一把锁
    /// </summary>
    public static class Log
    {
        static readonly object _lock = new object();

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }
        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }
        public static void Error(Exception ex)
        {
            // ToString includes the stack trace and any inner exceptions, not just the message.
            Write("ERROR", ex.ToString());
        }
        static void Write(string level, string msg)
        {
            try
            {
                lock (_lock)
                {
                    DateTime now = DateTime.Now;
                    string dir = mConfig.GetRootPath() + "/Log/";
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(dir + now.ToString("yyyy-MM-dd") + ".log",
                        $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}");
                }
            }
            catch
            {
                // 日志写不进去时不影响调用者
            }
        }
    }
}
