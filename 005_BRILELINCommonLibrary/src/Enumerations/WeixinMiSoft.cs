namespace BRILELIN.Common.Library.Enumerations
{
    /// <summary>
    /// This class declares no members. The WeChat mini-program request, response and content types
    /// that follow are separate top-level classes in this namespace, not nested inside it, so they
    /// are referenced without a WeixinMiSoft qualifier. Every field in those types is a string,
    /// including numeric-looking values such as zipCode, encryptCode, limit, TaxAmount and the
    /// dates. Callers therefore pass and read them as text, for example "0" rather than 0 for an
    /// uncompressed zipCode, and any range or format rule stated in their summaries is not enforced
    /// by these classes.
    /// </summary>
    public class WeixinMiSoft
    {
    }

    /// <summary>
    /// 微信小程序请求体
    /// </summary>
    public class WeixinRequst
    {
        /// <summary>
        /// 压缩方式： 0:不压缩, 1: ZIP, 2: GZIP
        /// </summary>
        public string zipCode { get; set; }

        /// <summary>
        ///   加密签名方式；分为三种情况：
        ///   若传输内容不加密，则加密签为：0。
        ///   若使用自定义密钥，签名方式直接为：自定义；
        ///   若使用默认密钥，则签名方式需要通过RSA做签名，为：rsa
        /// </summary>
        public string encryptCode { get; set; }

        /// <summary>
        /// 交易唯一标识：请求返回结果需要传递此参数
        /// </summary>
        public string dataExchangeId { get; set; }

        /// <summary>
        /// 请求的交易数据
        /// </summary>
        public string content { get; set; }
    }

    /// <summary>
    /// 微信小程序返回结果体
    /// </summary>
    public class WeixinRespond
    {
        /// <summary>
        ///  压缩方式： 0:不压缩, 1: ZIP, 2: GZIP
        /// </summary>
        public string zipCode { get; set; }

        /// <summary>
        ///   加密签名方式；分为三种情况：
        ///   若传输内容不加密，则加密签为：0。
        ///   若使用自定义密钥，签名方式直接为：自定义；
        ///   若使用默认密钥，则签名方式需要通过RSA做签名，为：rsa
        /// </summary>
        public string encryptCode { get; set; }

        /// <summary>
        ///   交易唯一标识：请求返回结果需要传递此参数
        /// </summary>
        public string dataExchangeId { get; set; }

        /// <summary>
        /// 请求的交易数据
        /// </summary>
        public string content { get; set; }

        /// <summary>
        /// 返回结果信息StateInfo
        /// </summary>
        public returnSI returnStateInfo { get; set; }

    }
    /// <summary>
    /// 校验Data返回结果
    /// </summary>
    public class returnSI
    {
        /// <summary>
        /// 返回编码
        /// </summary>
        public string returnCode { get; set; }
        /// <summary>
        /// 返回信息
        /// </summary>
        public string returnMessage { get; set; }
    }

    /// <summary>
    /// 营业执照交易体
    /// </summary>
    public class GetBusinessContent
    {
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string TaxpayerId { get; set; }
        /// <summary>
        /// 纳税人名称
        /// </summary>
        public string TaxpayerName { get; set; }
    }

    /// <summary>
    /// 营业执照返回体
    /// </summary>
    public class returnBusinessContent
    {
        /// <summary>
        /// 返回值编码
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 返回值 描述信息
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 返回值对象
        /// </summary>
        public returnBusinessData data { get; set; }
    }
    /// <summary>
    /// 营业执照返回体返回值对象
    /// </summary>
    public class returnBusinessData
    {
        /// <summary>
        /// 二维码Url
        /// </summary>
        public string ewmUrl { get; set; }
    }

    /// <summary>
    /// 获取扫码用户列表交易体
    /// </summary>
    public class GetUserContent
    {
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string TaxpayerId { get; set; }
        /// <summary>
        /// 查询条数（ 0表示查询全部），最多不超过30条
        /// </summary>
        public string limit { get; set; }

    }

    /// <summary>
    /// 获取扫码用户列表返回体
    /// </summary>
    public class returnUserContent
    {
        /// <summary>
        /// 返回值编码
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 返回值 描述信息
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// 返回值对象
        /// </summary>
        public returnUserData data { get; set; }
    }
    /// <summary>
    /// 获取扫码用户列表返回体返回值对象
    /// </summary>
    public class returnUserData
    {
        /// <summary>
        /// 用户扫码列表
        /// </summary>
        public System.Collections.Generic.List<minUser> userList { get; set; }
    }
    /// <summary>
    /// 用户扫码列表用户对象
    /// </summary>
    public class minUser
    {
        /// <summary>
        /// 用户头像
        /// </summary>
        public string headImg { get; set; }

        /// <summary>
        /// 用户昵称
        /// </summary>
        public string nickName { get; set; }

        /// <summary>
        /// 微信openId
        /// </summary>
        public string openId { get; set; }

        /// <summary>
        /// 扫码编号
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// 扫码时间 （格式：YYYY-MM-DD HH:MM:SS）
        /// </summary>
        public string scanTime { get; set; }
    }

    /// <summary>
    /// 开具小票交易体
    /// </summary>
    public class PayInvoiceContent
    {
        /// <summary>
        /// 微信openId 
        /// </summary>
        public string openId { get; set; }
        /// <summary>
        /// 发票代码
        /// </summary>
        public string InvoiceCode { get; set; }
        /// <summary>
        /// 发票号码
        /// </summary>
        public string InvoiceNumber { get; set; }
        /// <summary>
        /// 校验码  机打发票后6位
        /// </summary>
        public string CheckCode { get; set; }
        /// <summary>
        /// 开票日期  格式：YYYY-MM-DD
        /// </summary>
        public string BillingDate { get; set; }
        /// <summary>
        /// 开票金额（不含税）
        /// </summary>
        public string TaxAmount { get; set; }
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string TaxpayerId { get; set; }
    }

    /// <summary>
    /// 开具小票交结果
    /// </summary>
    public class returnInvoiceContent
    {
        /// <summary>
        /// 返回值编码
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 返回值 描述信息
        /// </summary>
        public string message { get; set; }
    }
}
