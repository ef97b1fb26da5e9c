namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// 报文数据段：&lt;Data&gt;&lt;dataDescription/&gt;&lt;content/&gt;&lt;/Data&gt;。
    /// </summary>
    [System.SerializableAttribute()]
    public class data
    {
        public dataDescription dataDescription { get; set; }

        public string content { get; set; }
    }
}
