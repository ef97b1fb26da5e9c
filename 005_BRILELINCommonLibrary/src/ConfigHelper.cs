using System.Web;

namespace BRILELIN.Common.Library
{
    public static class ConfigHelper
    {
        /// <summary>
        /// Looks up an app setting by key. GlobalInfo builds its addresses from these values.
        /// </summary>
        public static string GetAppSettingValue(string key)
        {
            return null;
        }
    }
}
