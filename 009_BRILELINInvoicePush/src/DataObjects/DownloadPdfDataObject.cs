namespace BRILELIN.InvoicePush.DataObjects
{
    /// <summary>
    /// One row per downloaded invoice PDF; all fields are plain auto-properties with no validation,
    /// so string fields stay null until set.
    /// </summary>
    public class DownloadPdfDataObject
    {

        /// <summary>
        /// ID, OPERATEDATE and KPRQ are value types, so an unset record reads 0 and
        /// DateTime.MinValue rather than null.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// 税库房开具发票日期
        /// </summary>
        public string BLLDATE
        {
            get;
            set;
        }

        /// <summary>
        /// 税库房开具营销年度
        /// </summary>
        public string BLLYEAR
        {
            get;
            set;
        }

        /// <summary>
        /// 税库房开具的PDF名称
        /// </summary>
        public string FILENAME
        {
            get;
            set;
        }

        /// <summary>
        /// 开票方纳税人识别号
        /// </summary>
        public string NSRSBH { get; set; }

        /// <summary>
        /// PDF的路径
        /// </summary>
        public string FILEPATH { get; set; }

        /// <summary>
        /// 操作日期
        /// </summary>
        public System.DateTime OPERATEDATE { get; set; }

        /// <summary>
        /// 票种编码
        /// </summary>
        public string PTBM { get; set; }

        /// <summary>
        /// 主管码
        /// </summary>
        public string ZCM { get; set; }

        /// <summary>
        /// 发票请求流水号
        /// </summary>
        public string FPQQLSH { get; set; }

        /// <summary>
        /// 发票代码
        /// </summary>
        public string FPDM { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        public string FPHM { get; set; }

        /// <summary>
        /// 开票日期
        /// </summary>
        public System.DateTime KPRQ { get; set; }

        /// <summary>
        /// 开票金额
        /// </summary>
        public string KPJE { get; set; }

        /// <summary>
        /// 机器编号
        /// </summary>
        public string MACHINENO { get; set; }

        /// <summary>
        /// 购货方名称
        /// </summary>
        public string GHFMC { get; set; }

        /// <summary>
        /// 购买方纳税人识别号
        /// </summary>
        public string GMFNSRSBH { get; set; }

        /// <summary>
        /// 特色票种
        /// </summary>
        public string TSPZ { get; set; }

        /// <summary>
        /// 主项目名称
        /// </summary>
        public string MainXMMC { get; set; }

        /// <summary>
        /// 开票合计金额
        /// </summary>
        public double KPHJJE { get; set; }

        /// <summary>
        /// 备用字段
        /// </summary>
        public string BYZD1 { get; set; }

        /// <summary>
        /// 备用字段
        /// </summary>
        public string BYZD2 { get; set; }

        /// <summary>
        /// 备用字段
        /// </summary>
        public string BYZD7 { get; set; }

        /// <summary>
        /// 合计税额
        /// </summary>
        public string HJSE
        {
            get;
            set;
        }

        /// <summary>
        /// 明文
        /// </summary>
        public string FPMW
        {
            get;
            set;
        }

        /// <summary>
        /// 校验码
        /// </summary>
        public string JYM
        {
            get;
            set;
        }
    }
}
