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
        }
    }
}
