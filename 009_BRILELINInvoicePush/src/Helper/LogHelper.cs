using System;
using System.IO;

namespace BRILELIN.InvoicePush.Helper
{
    /// <summary>
    /// Appends a line to Log\InvoicePush-yyyyMMdd.log beside this library; a failed write is ignored.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object Gate = new object();

        public static void Write(string message)
        {
            // Only IO and access errors are swallowed; any other exception reaches the caller.
            try
            {
                // The log sits beside this assembly, not in the working directory.
                var folder = Path.Combine(Path.GetDirectoryName(typeof(LogHelper).Assembly.Location), "Log");
                // Serialises writers within this process so lines don't interleave.
                lock (Gate)
                {
                    Directory.CreateDirectory(folder);
                    // The file name and timestamp use local time, so a new file starts at local
                    // midnight.
                    File.AppendAllText(Path.Combine(folder, "InvoicePush-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
                }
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
