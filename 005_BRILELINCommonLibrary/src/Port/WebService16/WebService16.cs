using System.Runtime.Serialization;
using System.ServiceModel;

namespace BRILELIN.Common.Library.Port.WebService16
{
    /// <summary>
    /// 发票平台文件下载服务（SOAP 1.1，MTOM）：按纳税人与交换信息查询发票 PDF（Base64）。
    /// </summary>
    [ServiceContract(Namespace = Names.Service, Name = "ExtendedWebService")]
    public interface ExtendedWebService_PortType
    {
        /// <summary>
        /// Each Action is the service namespace plus the operation name, and it must match what the
        /// server expects.
        /// </summary>
        [OperationContract(Action = Names.Service + "PdfUrlQuery", ReplyAction = Names.Service + "PdfUrlQueryResponse")]
        CommonResultOfFileDownloadResponse PdfUrlQuery(FileDownloadRequest request);
    }

    internal static class Names
    {
        /// <summary>
        /// Service ends in a slash so that an operation name can be appended directly. The data
        /// types use the separate Data namespace.
        /// </summary>
        public const string Service = "http://webservice16.einvoice/";
        public const string Data = "http://webservice16.einvoice/data";
    }

    [DataContract(Namespace = Names.Data)]
    public class FileDownloadRequest
    {
        /// <summary>
        /// Order fixes the element order in the message. Changing a member name or its Order
        /// changes the XML the service sees.
        /// </summary>
        [DataMember(Order = 0)] public string TaxpayerId { get; set; }
        [DataMember(Order = 1)] public string DsptId { get; set; }
        [DataMember(Order = 2)] public string AuthorizationCode { get; set; }
        [DataMember(Order = 3)] public string ApplyId { get; set; }
        [DataMember(Order = 4)] public ExtendedWebService16RequestAuthInfo AccessInfo { get; set; }
    }

    [DataContract(Namespace = Names.Data)]
    public class ExtendedWebService16RequestAuthInfo
    {
        /// <summary>
        /// These members keep lower camel case because the name is written to the wire as it
        /// stands.
        /// </summary>
        [DataMember(Order = 0)] public string requestCode { get; set; }
        [DataMember(Order = 1)] public string dataExchangeId { get; set; }
        [DataMember(Order = 2)] public string responseCode { get; set; }
        [DataMember(Order = 3)] public string taxpayerId { get; set; }
    }

    [DataContract(Namespace = Names.Data)]
    public class CommonResultOfFileDownloadResponse
    {
        [DataMember(Order = 0)] public DownloadResponse Response { get; set; }
        [DataMember(Order = 1)] public string ResultCode { get; set; }
        [DataMember(Order = 2)] public string ResultDescription { get; set; }
    }

    [DataContract(Namespace = Names.Data)]
    public class DownloadResponse
    {
        /// <summary>
        /// 发票 PDF，Base64 编码。
        /// </summary>
        [DataMember(Order = 0)] public string Pdf { get; set; }
    }
}
