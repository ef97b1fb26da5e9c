using System;
using System.IO;

namespace BRILELIN.Core.Logging
{
    /// <summary>
    /// 文本日志：写入程序目录下 Log\yyyy-MM-dd.log，每行带时间。写日志失败不影响调用方。
    /// </summary>
    public static class LogHelper
    {
        private static readonly object SyncRoot = new object();

        public static string LogDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"); }
        }

        public static void Write(string message)
        {
            // The date is taken at the moment of writing, so entries after midnight go to the next
            // day's file.
            Append(DateTime.Now.ToString("yyyy-MM-dd") + ".log", message);
        }

        /// <summary>
        /// 操作日志，写入 Log\Operation-yyyy-MM-dd.log。
        /// </summary>
        public static void InsertOperationLog(string message)
        {
            Append("Operation-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", message);
        }

        private static void Append(string fileName, string message)
        {
            // One lock serves both files, so writers in this process never interleave lines.
            lock (SyncRoot)
            {
                // Only IO and access errors are swallowed. Other exceptions still reach the
                // caller.
                try
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(Path.Combine(LogDirectory, fileName), DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
