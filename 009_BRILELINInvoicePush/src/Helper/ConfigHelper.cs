/*
 * Reads settings from the client executable's config file, which sits in the directory of the path
 * returned by SFRZ.getBrilelinPath. The static config object is opened once, on first use of the
 * class, and serves GetXmlValue and GetConnection. GetAppSettingValue instead opens a freshly
 * mapped copy on every call. Missing keys give null rather than an exception.
 */
using System.IO;

namespace BRILELIN.InvoicePush.Helper
{
    public class ConfigHelper
    {
        /// <summary>
        /// Built by the static initializer, so the directory is looked up in the registry only once
        /// per process.
        /// </summary>
        public static System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(Path.GetDirectoryName(SFRZ.getBrilelinPath()) + "\\BRILELIN.Client.exe.Config");

        /// <summary>
        /// 根据键获取配置文件. BRILELIN.Client.exe.config
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetAppSettingValue(string key)
        {

            // Mapping the file on each call means values written to the file after startup are
            // still read here, unlike through the cached config field.
            System.Configuration.ExeConfigurationFileMap ecf = new System.Configuration.ExeConfigurationFileMap();
            ecf.ExeConfigFilename = Path.GetDirectoryName(SFRZ.getBrilelinPath()) + "\\BRILELIN.Client.exe.Config";

            System.Configuration.Configuration cfg = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(ecf, System.Configuration.ConfigurationUserLevel.None);


            // The indexer yields null for an absent key, and the method then returns null.
            if (cfg.AppSettings.Settings[key] != null)
            {
                return cfg.AppSettings.Settings[key].Value;
            }

            return null;
        }



        public static string GetXmlValue(string name)
        {
            string strReturn = string.Empty;
            if (config.AppSettings.Settings[name] != null)
            {
                strReturn = config.AppSettings.Settings[name].Value;

                return strReturn;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// 返回EIS.Client.exe.config的连接字符串部分。
        /// </summary>
        /// <param name="conKey"></param>
        /// <returns></returns>
        public static string GetConnection(string conKey)
        {
            // Null or empty keys return null before the configuration is touched.
            if (string.IsNullOrEmpty(conKey)) {
                return null;
            }

            System.Configuration.ConnectionStringSettings setting = config.ConnectionStrings.ConnectionStrings[conKey];
            if (setting == null) {
                return null;
            }

            // The password part is appended first, then string.Format fills any {0} placeholder
            // with a fixed directory. A stored string with other unmatched braces makes
            // string.Format throw.
            string constring = setting.ConnectionString + ";Password=YOUR_DB_PASSWORD";
            string str = string.Format(constring,
                "F:\\TFSNEW\\PRO-TALTERIO-BRILELIN\\SourceCode\\动态库\\Integration\\BRILELINSolution\\BRILELIN.Client\\bin\\Debug\\");
           return str;
        }

    }
}
