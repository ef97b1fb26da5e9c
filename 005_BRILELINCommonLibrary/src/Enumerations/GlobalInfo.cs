/*
 * Holds process-wide addresses and the refresh interval in static fields. The static constructor
 * fills them once, from the settings row and from application settings read through ConfigHelper.
 */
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
        /// Runs once, before the first use of any GlobalInfo member, so every field is set before
        /// callers read it. An exception here surfaces as a TypeInitializationException.
        /// </summary>
        static GlobalInfo()
        {
            DefaultTimeService = GetDefaultTimeService();
            WXUrl = "";
            TemplateUrl = ConfigHelper.GetAppSettingValue("") + "" + ConfigHelper.GetAppSettingValue("") + "" + ConfigHelper.GetAppSettingValue("");
            WeixinAuthUrl = ConfigHelper.GetAppSettingValue("");
            WeixinAuthPara = "";
            WeixinUrl = ConfigHelper.GetAppSettingValue("");
        }

        /// <summary>
        /// The refresh interval in seconds: Config1 of the settings row, else 30.
        /// </summary>
        public static String GetDefaultTimeService()
        {
            try
            {
                var settings = new BRILELIN.Application.Implementations.SysConfigImpl().Get();
                // A missing row or a blank Config1, for example "  ", gives the default "30".
                return settings == null || string.IsNullOrWhiteSpace(settings.Config1) ? "30" : settings.Config1;
            }
            catch (System.Data.SQLite.SQLiteException)
            {
                // Only SQLite errors fall back to "30"; any other exception propagates to the
                // caller.
                return "30";
            }
        }
    }
}
