using System.Diagnostics;
using System.Linq;

namespace BRILELIN.Client.Library
{
    /// <summary>
    /// 程序运行相关方法
    /// </summary>
    public static class AppLibrary
    {
        /// <summary>
        /// True when another process of this program (same process name and same executable) is
        /// running; instance is that process.
        /// </summary>
        public static bool ExistRunningInstance(ref Process instance)
        {
            var current = Process.GetCurrentProcess();
            var location = current.MainModule.FileName;
            instance = Process.GetProcessesByName(current.ProcessName)
                .Where(process => process.Id != current.Id)
                .FirstOrDefault(process => SameExecutable(process, location));
            return instance != null;
        }

        private static bool SameExecutable(Process process, string location)
        {
            try
            {
                return string.Equals(process.MainModule.FileName, location, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
    }
}
