namespace BRILELIN.Common.Library.Port
{
    /// <summary>
    /// PDFToX 导出进度回调。
    /// </summary>
    public delegate void CB_PROGRESS(int nMin, int nMax, int nCur);

    /// <summary>
    /// WSInterface 读取的程序配置项（与 BRILELIN.Common.Library.ConfigHelper 同一配置文件）。
    /// </summary>
    internal static class ConfigHelper
    {
        public static string GetAppSettingValue(string key)
        {
            return Library.ConfigHelper.GetAppSettingValue(key);
        }
    }
}
