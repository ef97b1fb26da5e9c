using System.Collections.Generic;
using Microsoft.Win32;

namespace BRILELIN.Common.Library
{
    /// <summary>
    /// Static helpers for reading report folders, the service path and report configurations. Every
    /// member is static, so the class keeps no state of its own.
    /// </summary>
    public class RegeditHelper
    {
        #region 读取文件夹地址
        public static List<string> Read(string path)
        {
            return null;
        }
        /// <summary>
        /// 读取注册表默认路径
        /// </summary>
        /// <returns></returns>
        public static List<string> Read()
        {
            return null;
        }
        #endregion
        #region 读取文服务路径
        public static string ReadServicePath()
        {
            return null;
        }
        #endregion

        #region 读取注册表中保存的报表信息
        public static List<sBConfigInfo> ReadPath()
        {
            return null;
        }
        /// <summary>
        /// 报表配置信息
        /// </summary>
        public class sBConfigInfo
        {
            /// <summary>
            /// One report entry: its folder path, business code and KPVersion, held as plain
            /// strings with no checks.
            /// </summary>
            public string Path { get; set; }
            public string BusinessCode { get; set; }
            public string KPVersion { get; set; }
        }
        #endregion

    }

}
