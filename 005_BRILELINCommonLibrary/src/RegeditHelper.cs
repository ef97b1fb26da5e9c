using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Registry key of the invoicing program's report settings: one subkey per report with the
        /// values Path (export folder), BusinessCode (taxpayer number) and KPVersion, and the value
        /// ServicePath on the key itself.
        /// </summary>
        public const string ReportKey = @"Software\BRILELIN\SBConfig";

        /// <summary>
        /// The export folders registered for one taxpayer number.
        /// </summary>
        public static List<string> Read(string path)
        {
            return ReadPath().Where(item => item.BusinessCode == path && !string.IsNullOrEmpty(item.Path)).Select(item => item.Path).ToList();
        }
        /// <summary>
        /// 读取注册表默认路径
        /// </summary>
        /// <returns></returns>
        public static List<string> Read()
        {
            return ReadPath().Select(item => item.BusinessCode).Where(code => !string.IsNullOrEmpty(code)).Distinct().ToList();
        }
        #endregion
        #region 读取文服务路径
        public static string ReadServicePath()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ReportKey))
            {
                return key == null ? null : key.GetValue("ServicePath") as string;
            }
        }
        #endregion

        #region 读取注册表中保存的报表信息
        public static List<sBConfigInfo> ReadPath()
        {
            var list = new List<sBConfigInfo>();
            using (var key = Registry.CurrentUser.OpenSubKey(ReportKey))
            {
                if (key == null) return list;
                foreach (var name in key.GetSubKeyNames())
                {
                    using (var report = key.OpenSubKey(name))
                    {
                        list.Add(new sBConfigInfo { Path = report.GetValue("Path") as string, BusinessCode = report.GetValue("BusinessCode") as string, KPVersion = report.GetValue("KPVersion") as string });
                    }
                }
            }
            return list;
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
