using System.Web;

namespace BRILELIN.Common.Library
{
    public static class ConfigHelper
    {
        private static string configFilePath;

        /// <summary>
        /// The client's configuration file, BRILELIN.Client.exe.config in the program folder unless
        /// set otherwise; when it does not exist, the running program's own configuration is used.
        /// </summary>
        public static string ConfigFilePath
        {
            get { return configFilePath ?? System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BRILELIN.Client.exe.config"); }
            set { configFilePath = value; }
        }

        /// <summary>
        /// Looks up an app setting by key; null when the key is absent. GlobalInfo builds its
        /// addresses from these values.
        /// </summary>
        public static string GetAppSettingValue(string key)
        {
            var setting = OpenConfiguration().AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }

        /// <summary>
        /// The upgrade-service address and other settings the network screen shows, read from
        /// appSettings like GetAppSettingValue.
        /// </summary>
        public static string GetXmlValue(string key)
        {
            return GetAppSettingValue(key);
        }

        /// <summary>
        /// Stores the upgrade-service address (增值税电子普通发票软件_UpgradeSvc_UpgradeService) in the
        /// configuration file.
        /// </summary>
        public static void SetXmlValue(string value)
        {
            const string key = "增值税电子普通发票软件_UpgradeSvc_UpgradeService";
            var configuration = OpenConfiguration();
            if (configuration.AppSettings.Settings[key] == null)
            {
                configuration.AppSettings.Settings.Add(key, value);
            }
            else
            {
                configuration.AppSettings.Settings[key].Value = value;
            }
            configuration.Save(System.Configuration.ConfigurationSaveMode.Modified);
        }

        private static System.Configuration.Configuration OpenConfiguration()
        {
            if (!System.IO.File.Exists(ConfigFilePath))
            {
                return System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            }
            return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
                new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = ConfigFilePath }, System.Configuration.ConfigurationUserLevel.None);
        }
    }
}
