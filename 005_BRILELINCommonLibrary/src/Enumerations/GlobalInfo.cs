using System;

namespace BRILELIN.Common.Library.Enumerations
{
    public class GlobalInfo
    {
        public static String DefaultTimeService;
        public static String WXUrl;
        public static String TemplateUrl;
        public static String WeixinAuthUrl;
        public static String WeixinAuthPara;
        public static String WeixinUrl;

        /// <summary>
        /// Runs once, before the first use of any GlobalInfo member. After that, these values stay
        /// as set unless a field is reassigned.
        /// </summary>
        static GlobalInfo()
        {
            DefaultTimeService = GetDefaultTimeService();
            WXUrl = "";
            // Joins three setting values in the order written. Reordering them changes the
            // resulting address.
            TemplateUrl = ConfigHelper.GetAppSettingValue("") + "" + ConfigHelper.GetAppSettingValue("") + "" + ConfigHelper.GetAppSettingValue("");
            WeixinAuthUrl = ConfigHelper.GetAppSettingValue("");
            WeixinAuthPara = "";
            WeixinUrl = ConfigHelper.GetAppSettingValue("");
        }

        public static String GetDefaultTimeService()
        {
            return null;
        }
    }
}
