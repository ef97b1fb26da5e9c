/*
 * Appends timestamped lines to MutationPipeError.log in the application base directory, opening
 * and closing the file on each call, with a lock so concurrent callers in this process don't
 * collide on the file.
 */
using System.IO;

namespace MutationPipeBRILELIN.Common
{
    public sealed class WriteLog
    {


        static StreamWriter streamWriter = null;
        private static readonly object _lockSync = new object();
        
        /// <summary>
        /// 记录异常日志
        /// </summary>
        /// <param name="message"></param>
        public static void WriteError(string message)
        {
            // The lock also guards the static writer field that every call reassigns; only
            // IOException is swallowed, so other errors still reach the caller.
            lock (_lockSync)
            {
                try
                {
                    var path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MutationPipeError.log");
                    using (streamWriter = new StreamWriter(path, true))
                    {
                        streamWriter.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
