namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// 系统设置（UT_SysConfig 唯一一行）：Config1 为刷新间隔秒数，Config2 为 PDF 保存目录。
    /// </summary>
    public class SysConfigDataObject : BaseDataObject
    {
        public string Config1 { get; set; }

        public string Config2 { get; set; }
    }
}
