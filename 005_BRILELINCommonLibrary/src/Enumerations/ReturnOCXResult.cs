using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BRILELIN.Common.Library.Enumerations
{
    /// <summary>
    /// OCX返回错误代码类
    /// </summary>
    public class ReturnOCXResult
    {
        /// <summary>
        /// 0000--通用的成功返回
        /// </summary>
        public static readonly MyKeyValue Result0000 = new MyKeyValue("0000", "成功.");
        /// <summary>
        /// 6200--X填写益民票购票参数线上数据导入非空、格式错误
        /// </summary>
        public static readonly MyKeyValue Result6200 = new MyKeyValue("6200", "X填写益民票购票参数线上数据导入非空、格式错误");
        /// <summary>
        /// 6201--益民票购票参数线上数据导入验签错误
        /// </summary>
        public static readonly MyKeyValue Result6201 = new MyKeyValue("6201", "益民票购票参数线上数据导入验签错误");
        /// <summary>
        /// 6202--益民票购票参数线上数据导入发票超额
        /// </summary>
        public static readonly MyKeyValue Result6202 = new MyKeyValue("6202", "益民票购票参数线上数据导入发票超额");
        /// <summary>
        /// 7204--网络连接异常
        /// </summary>
        public static readonly MyKeyValue Result7204 = new MyKeyValue("7204", "网络连接异常");
        /// <summary>
        /// 7205--入参错误
        /// </summary>
        public static readonly MyKeyValue Result7205 = new MyKeyValue("7205", "入参错误");
        /// <summary>
        /// 7206--非空参数校验未通过
        /// </summary>
        public static readonly MyKeyValue Result7206 = new MyKeyValue("7206", "非空参数校验未通过");
        /// <summary>
        /// 7207--文件名未通过
        /// </summary>
        public static readonly MyKeyValue Result7207 = new MyKeyValue("7207", "文件名未通过");
        /// <summary>
        /// 7208--文件路径未通过
        /// </summary>
        public static readonly MyKeyValue Result7208 = new MyKeyValue("7208", "文件路径未通过");
        /// <summary>
        /// 7209--接口唯一编号未通过
        /// </summary>
        public static readonly MyKeyValue Result7209 = new MyKeyValue("7209", "接口唯一编号未通过");
        /// <summary>
        /// 7210--消息编号未通过
        /// </summary>
        public static readonly MyKeyValue Result7210 = new MyKeyValue("7210", "消息编号未通过");
        /// <summary>
        /// 7211--签名秘钥未通过
        /// </summary>
        public static readonly MyKeyValue Result7211 = new MyKeyValue("7211", "签名秘钥未通过");
        /// <summary>
        /// 7212--系统编号未通过
        /// </summary>
        public static readonly MyKeyValue Result7212 = new MyKeyValue("7212", "系统编号未通过");
        /// <summary>
        /// 7213--系统流水号未通过
        /// </summary>
        public static readonly MyKeyValue Result7213 = new MyKeyValue("7213", "系统流水号未通过");
        /// <summary>
        /// 7214--纳税人识别号未通过
        /// </summary>
        public static readonly MyKeyValue Result7214 = new MyKeyValue("7214", "纳税人识别号未通过");
        /// <summary>
        /// 7215--纳税人识别号未通过
        /// </summary>
        public static readonly MyKeyValue Result7215 = new MyKeyValue("7215", "纳税人识别号未通过");
        /// <summary>
        /// 7300--监控服务器打印证书不存在
        /// </summary>
        public static readonly MyKeyValue Result7300 = new MyKeyValue("7300", "监控服务器打印证书不存在");
        /// <summary>
        /// 7301--无法打印,终端机打印服务器设置为是定长打印
        /// </summary>
        public static readonly MyKeyValue Result7301 = new MyKeyValue("7301", "无法打印,终端机打印服务器设置为是定长打印");
        /// <summary>
        /// 7302--无法打印,请使用263或者268格式的发票池
        /// </summary>
        public static readonly MyKeyValue Result7302 = new MyKeyValue("7302", "无法打印,请使用263或者268格式的发票池");
        /// <summary>
        /// 7303--表格式无法打印,请至电子税务局回退离线导出的税票
        /// </summary>
        public static readonly MyKeyValue Result7303 = new MyKeyValue("7303", "表格式无法打印,请至电子税务局回退离线导出的税票");
        /// <summary>
        /// 7304--开票票面有误不能打印,该发票重开,重开页面地址：征收系统->国有土地使用权出让金征收管理->国有土地使用权出让金征收管理->开票退票(出让金)
        /// </summary>
        public static readonly MyKeyValue Result7304 = new MyKeyValue("7304", "开票票面有误不能打印,该发票重开,重开页面地址：征收系统->国有土地使用权出让金征收管理->国有土地使用权出让金征收管理->开票退票(出让金)");
        /// <summary>
        /// 7305--无法打印,请清除部分表格模式发票
        /// </summary>
        public static readonly MyKeyValue Result7305 = new MyKeyValue("7305", "无法打印,请清除部分表格模式发票");
        /// <summary>
        /// 7306--增值税电专票打印信息更改,请至电子税务系统重新离线下载PDF
        /// </summary>
        public static readonly MyKeyValue Result7306 = new MyKeyValue("7306", "增值税电专票打印信息更改,请至电子税务系统重新离线下载PDF");
        /// <summary>
        /// 7307--出让金证明类无法打印，请改用必征系统、土地出让金证明类打印功能
        /// </summary>
        public static readonly MyKeyValue Result7307 = new MyKeyValue("7307", "出让金证明类无法打印，请改用必征系统、土地出让金证明类打印功能");
        /// <summary>
        /// 7308--非法调用接口
        /// </summary>
        public static readonly MyKeyValue Result7308 = new MyKeyValue("7308", "非法调用接口");
        /// <summary>
        /// 7309--打印异常
        /// </summary>
        public static readonly MyKeyValue Result7309 = new MyKeyValue("7309", "打印异常");
        /// <summary>
        /// 7310--请连续开出三票相同信息机动车销售统一发票 再进行打印
        /// </summary>
        public static readonly MyKeyValue Result7310 = new MyKeyValue("7310", "请连续开出三票相同信息机动车销售统一发票 再进行打印");
        /// <summary>
        /// 7311--请连续开出五票相同信息二手车销售统一发票 再进行打印
        /// </summary>
        public static readonly MyKeyValue Result7311 = new MyKeyValue("7311", "请连续开出五票相同信息二手车销售统一发票 再进行打印");
        /// <summary>
        /// 7312--支持二手车销统打印
        /// </summary>
        public static readonly MyKeyValue Result7312 = new MyKeyValue("7312", "支持二手车销统打印");
        /// <summary>
        /// 7313--必须为增值税发票系统升级版机动车统打印服务器才能打印二手车发票
        /// </summary>
        public static readonly MyKeyValue Result7313 = new MyKeyValue("7313", "必须为增值税发票系统升级版机动车统打印服务器才能打印二手车发票");
        /// <summary>
        /// 7314--打印服务器已切换 请更改客户端配置
        /// </summary>
        public static readonly MyKeyValue Result7314 = new MyKeyValue("7314", "打印服务器已切换 请更改客户端配置");
        /// <summary>
        /// 7315--为了您的权益请开具c2 以及c4 的3票相同数据
        /// </summary>
        public static readonly MyKeyValue Result7315 = new MyKeyValue("7315", "为了您的权益请开具c2 以及c4 的3票相同数据");
        /// <summary>
        /// 7316--为了您的权益请开具c5 以及c6 的3票相同数据
        /// </summary>
        public static readonly MyKeyValue Result7316 = new MyKeyValue("7316", "为了您的权益请开具c5 以及c6 的3票相同数据");
        /// <summary>
        /// 7317--为了您的权益请开具c50 以及c51 的3票相同数据
        /// </summary>
        public static readonly MyKeyValue Result7317 = new MyKeyValue("7317", "为了您的权益请开具c50 以及c51 的3票相同数据");
        /// <summary>
        /// 7318--出现验票错误 非法输出文件 请开具完相同数据3票再进行打印
        /// </summary>
        public static readonly MyKeyValue Result7318 = new MyKeyValue("7318", "出现验票错误 非法输出文件 请开具完相同数据3票再进行打印");
        /// <summary>
        /// 7319--非乘用车使用c50打印 暂无法打印
        /// </summary>
        public static readonly MyKeyValue Result7319 = new MyKeyValue("7319", "非乘用车使用c50打印 暂无法打印");
        /// <summary>
        /// 7320--客户端需更新为1.6.78版本
        /// </summary>
        public static readonly MyKeyValue Result7320 = new MyKeyValue("7320", "客户端需更新为1.6.78版本");
        /// <summary>
        /// 7321--出现验票错误 非法输出文件 请连续开出5票相同数据再进行打印
        /// </summary>
        public static readonly MyKeyValue Result7321 = new MyKeyValue("7321", "出现验票错误 非法输出文件 请连续开出5票相同数据再进行打印");
        /// <summary>
        /// 7322--出现验票错误 非法输出文件 请连续开出3票相同数据再进行打印
        /// </summary>
        public static readonly MyKeyValue Result7322 = new MyKeyValue("7322", "出现验票错误 非法输出文件 请连续开出3票相同数据再进行打印");
        /// <summary>
        /// 8000--证书解压失败，请手动导入证书或让管理员在设置中重新解压
        /// </summary>
        public static readonly MyKeyValue Result8000 = new MyKeyValue("8000", "证书解压失败，请手动导入证书或让管理员在设置中重新解压");
        /// <summary>
        /// 8001--打印失败，打印服务器证书获取失败，即打印接口失败
        /// </summary>
        public static readonly MyKeyValue Result8001 = new MyKeyValue("8001", "打印失败，打印服务器证书获取失败，即打印接口失败");
        /// <summary>
        /// 8002--打印失败，发票数据获取失败，前端调用ocx时收到此错误代码，则有可能退票的时候退票失败
        /// </summary>
        public static readonly MyKeyValue Result8002 = new MyKeyValue("8002", "打印失败，发票数据获取失败，前端调用ocx时收到此错误代码，则有可能退票的时候退票失败");
        /// <summary>
        /// 8003--打印失败，接口请求发送失败，打印发票失败，即调用打印接口失败
        /// </summary>
        public static readonly MyKeyValue Result8003 = new MyKeyValue("8003", "打印失败，接口请求发送失败，打印发票失败，即调用打印接口失败");
        /// <summary>
        /// 8004--打印失败，打印服务器发票池获取失败
        /// </summary>
        public static readonly MyKeyValue Result8004 = new MyKeyValue("8004", "打印失败，打印服务器发票池获取失败");
        /// <summary>
        /// 8005--打印失败，发票格式有误
        /// </summary>
        public static readonly MyKeyValue Result8005 = new MyKeyValue("8005", "打印失败，发票格式有误");
        /// <summary>
        /// 8006--打印失败，发票信息有误
        /// </summary>
        public static readonly MyKeyValue Result8006 = new MyKeyValue("8006", "打印失败，发票信息有误");
        /// <summary>
        /// 8007--打印失败，发票摘要验证失败
        /// </summary>
        public static readonly MyKeyValue Result8007 = new MyKeyValue("8007", "打印失败，发票摘要验证失败");
        /// <summary>
        /// 8008--打印失败，业务数据信息获取失败，或打印的该票业务系统只返回了一条
        /// </summary>
        public static readonly MyKeyValue Result8008 = new MyKeyValue("8008", "打印失败，业务数据信息获取失败，或打印的该票业务系统只返回了一条");
        /// <summary>
        /// 8009--下载失败，发票下载失败
        /// </summary>
        public static readonly MyKeyValue Result8009 = new MyKeyValue("8009", "下载失败，发票下载失败");
        /// <summary>
        /// 8010--接口返回的业务数据串不是空白的发票代码和发票号码格式
        /// </summary>
        public static readonly MyKeyValue Result8010 = new MyKeyValue("8010", "接口返回的业务数据串不是空白的发票代码和发票号码格式");
        /// <summary>
        /// 8011--读取二维码失败
        /// </summary>
        public static readonly MyKeyValue Result8011 = new MyKeyValue("8011", "读取二维码失败");
        /// <summary>
        /// 9981--网络连接失败，请检查网络连接没问题用的时候，证书不在有效期，纳税人信息为空，当前登录税号不匹配
        /// </summary>
        public static readonly MyKeyValue Result9981 = new MyKeyValue("9981", "网络连接失败，请检查网络连接没问题用的时候，证书不在有效期，纳税人信息为空，当前登录税号不匹配");
        public static MyKeyValue C9981 { get { return Result9981; } }
    }

    /// <summary>
    /// OCX返回值父类
    /// </summary>
    public class ResponseOCXResult
    {
        /// <summary>
        /// 错误代码
        /// </summary>
        public string ReturnCode { get; set; }
        /// <summary>
        /// 附加信息
        /// </summary>
        public string ReturnInfo { get; set; }
        /// <summary>
        /// 数据长度
        /// </summary>
        public int OutputDataLen { get; set; }
        /// <summary>
        /// 返回的业务数据串
        /// </summary>
        public string OutputData { get; set; }
    }

    /// <summary>
    /// 文件下载接口返回参数的格式
    /// </summary>
    public class ResponseDrownloadResult: ResponseOCXResult
    {
        public ResponseDrownloadResult()
        {
        }

        /// <summary>
        /// 文件下载结果：返回码与说明，OutputData 为 PDF 的 Base64 内容（没有响应时为空）。
        /// </summary>
        public ResponseDrownloadResult(Port.WebService16.DownloadResponse response, string code, string description)
        {
            ReturnCode = code;
            ReturnInfo = description;
            OutputData = response == null ? string.Empty : response.Pdf ?? string.Empty;
            OutputDataLen = OutputData.Length;
        }

        /// <summary>
        /// 返回发票票池序列号
        /// </summary>
        public string RequestSerial { get; set; }
        /// <summary>
        /// 发票代码
        /// </summary>
        public string InvoiceCode { get; set; }
        /// <summary>
        /// 发票号码
        /// </summary>
        public string InvoiceNumber { get; set; }
    }
    /// <summary>
    /// 完税证明ofd下载接口返回参数的格式
    /// </summary>
    public class ResponsePushResult : ResponseOCXResult
    {
        /// <summary>
        /// 返回打印服务器文件唯一序列号
        /// </summary>
        public string PushSerial { get; set; }
        public string FPTSLSH { get { return PushSerial; } set { PushSerial = value; } }
    }
    /// <summary>
    /// 带方式代码的空白信息查询
    /// </summary>
    public class PlaninfoResult : ResponseOCXResult
    {
        /// <summary>
        /// 空白发票列表
        /// </summary>
        public List<Application.DataObjects.DownloadDSPTXX> DownloadDSPTXXs { get; set; }
        /// <summary>
        /// 权益信息
        /// </summary>
        public Application.DataObjects.EnterpriseRegistrationResponse TaxpayerInfoValue { get; set; }
        public Application.DataObjects.EnterpriseRegistrationResponse downloadDJDSQYXX { get { return TaxpayerInfoValue; } set { TaxpayerInfoValue = value; } }
    }
}
