/*
 * Static helpers that talk to the invoice platform. They cover connectivity checks, XML requests
 * sent through PostEnvelope and read back with XMLParameters paths, a WCF call that queries a PDF
 * download, and helpers that turn return codes into a ResponseOCXResult. Three app settings are
 * read once during type initialization and shared by every call. The PDFToX.dll imports bind by
 * method name, so both ClosePDF overloads reach the same native export, one passing a string and
 * the other an int. AnalyzeFPDownloadRequest catches its own failures and returns them as codes
 * 10001 or 10002.
 */
using System;
using System.Collections.Generic;
using BRILELIN.Core.Logging;
using BRILELIN.Core.WSUtils;
using System.Web;
using System.IO;
using System.Net;
using System.Web.Security;
using System.Runtime.Serialization.Json;
using ZipHelpers;
using BRILELIN.Common.Library.Enumerations;
using System.Data.SqlTypes;

using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BRILELIN.Common.Library.Port
{
    public partial class WSInterface
    {
        //主数据路径
        static string SJDLJ = Library.Port.ConfigHelper.GetAppSettingValue("SJDLJ");

        //图片服务器网址
        static string INV_IMG_ADDRESS = Library.Port.ConfigHelper.GetAppSettingValue("INV_IMG_ADDRESS");

        //图片服务器物理存储路径
        static string INV_PHYSICAL_ADDRESS = Library.Port.ConfigHelper.GetAppSettingValue("INV_PHYSICAL_ADDRESS");

        #region PDFToX

        // 1. 设置Leadtools.dll 所在目录  
        [DllImport("PDFToX.dll")]
        public static extern int SetRCPath(string rc_path);

        // 3. 打开指定文件  
        [DllImport("PDFToX.dll")]
        public static extern int OpenPDF(string szPDFFileName, string szPWD);

        // 3. 关闭指定文件  
        [DllImport("PDFToX.dll")]
        public static extern int ClosePDF(string szPDFFileName);

        /// <summary>
        /// A delegate handed to ExportIMG_EX as ProgressFun must stay reachable while native code
        /// may call it. A static field keeps whatever delegate it holds alive for the life of the
        /// process.
        /// </summary>
        public static CB_PROGRESS callback;
        // 3. 导出图片  
        [DllImport("PDFToX.dll")]
        public static extern int ExportIMG_EX(int hPDF, string szDir, string szPrefix,
            int nFrom, int nTo, int hOptions, CB_PROGRESS ProgressFun);

        // 38. 动态设置Y轴DPI
        [DllImport("PDFToX.dll")]
        public static extern int SetImageYDpi(int hOptions, int yDpi);

        // 39. 动态设置X轴DPI
        [DllImport("PDFToX.dll")]
        public static extern int SetImageXDpi(int hOptions, int yDpi);

        // 66. 获取指定的pdf ImageOption句柄  
        [DllImport("PDFToX.dll")]
        public static extern int GetImageOptionsHandle(int hOptions);

        // 67. 关闭当前ImageOptionHandle句柄   
        [DllImport("PDFToX.dll")]
        public static extern int CloseImageOptionsHandle(int hOptions);

        // 69. 获取当前pdf句柄总页数  
        [DllImport("PDFToX.dll")]
        public static extern int GetPageNum(int hPDF);

        // 48. 根据文件句柄关闭PDF文件 hPDF从文件句柄模块获取
        [DllImport("PDFToX.dll")]
        public static extern int ClosePDF(int hPDF);

        #endregion

        /// <summary>
        /// True when the configured invoice service (DefaultFrontServiceUrl) answers at all.
        /// </summary>
        public static Boolean TestRequest()
        {
            // An empty or blank setting makes the string overload return false without sending
            // anything.
            return TestRequest(ConfigHelper.GetAppSettingValue("DefaultFrontServiceUrl"));
        }

        /// <summary>
        /// True when the host answers an ICMP echo within 3 seconds.
        /// </summary>
        public static Boolean Ping(string ip)
        {
            try
            {
                // Waits at most 3000 ms. Any status other than Success, such as TimedOut, gives
                // false.
                return new System.Net.NetworkInformation.Ping().Send(ip, 3000).Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch (Exception)
            {
                // Exceptions from Send, e.g. for a null or unresolvable address, become false
                // instead of propagating.
                return false;
            }
        }

        /// <summary>
        /// True when the address answers an HTTP request within 5 seconds, whatever the status.
        /// </summary>
        public static Boolean TestRequest(string inputUrl)
        {
            // A null, empty or blank address returns false without creating a request.
            if (string.IsNullOrWhiteSpace(inputUrl)) return false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(inputUrl);
                request.Method = "GET";
                request.Timeout = 5000;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException exception)
            {
                // A WebException carrying a Response means the server replied with an error status
                // such as 404 or 500, which still counts as reachable. A timeout or refused
                // connection has no Response and gives false.
                return exception.Response != null;
            }
            catch (UriFormatException)
            {
                // A malformed address such as "not a url" fails in WebRequest.Create and returns
                // false.
                return false;
            }
        }

        /// <summary>
        /// Taxpayer registration query (REQUEST_DSQYXX): the registration data and platform list of
        /// the taxpayer, or the platform's error code and message.
        /// </summary>
        public static PlaninfoResult GetPlaninfo(String NSRSBH, String zcm, String erpXmlSource)
        {
            // The list is created first so callers get an empty list, not null, when PostEnvelope
            // yields no document.
            var result = new PlaninfoResult { DownloadDSPTXXs = new List<Application.DataObjects.DownloadDSPTXX>() };
            // The taxpayer id fills both the second and third arguments. SendMailRequest puts a
            // platform code and the taxpayer id in those places, and strSQM where this call passes
            // an empty string.
            var document = PostEnvelope(XMLParameters.INTRA_DSQYXX, NSRSBH, NSRSBH, string.Empty, zcm, erpXmlSource, result);
            // With no document, the result goes back with whatever PostEnvelope stored in it and
            // an empty platform list.
            if (document == null) return result;
            var djdsqyxx = document.SelectSingleNode(XMLParameters.response_DJDSQYXX);
            if (djdsqyxx != null)
            {
                // Left unset when the reply has no RESPONSE_DJDSQYXX element.
                result.TaxpayerInfoValue = Deserialize<Application.DataObjects.EnterpriseRegistrationResponse>(djdsqyxx.OuterXml);
            }
            // One entry per RESPONSE_DOWNLOAD_DSPTXX element anywhere in the reply: three elements
            // give three entries, and none leaves the list empty.
            foreach (System.Xml.XmlNode dsptxx in document.SelectNodes(XMLParameters.response_DOWNLOADDSPTXX))
            {
                result.DownloadDSPTXXs.Add(Deserialize<Application.DataObjects.DownloadDSPTXX>(dsptxx.OuterXml));
            }
            return result;
        }

        //交付便文
        [Serializable]
        public class PayloadEnvelope
        {
            private string datagramValue;
            private string signtypeValue;
            private string signatureValue;

            public string datagram
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }

            public string signtype
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }

            public string signature
            {
                get
                {
                    return null;
                }
                set
                {
                }
            }
        }

        /// <summary>
        /// Queries a PDF download through a WCF channel to the XML15TransferPort endpoint. Ids from
        /// the arguments and auth fields from the pipe-separated source string go into the request.
        /// The platform's ResultCode and ResultDescription are returned unchanged. Both out values
        /// are assigned on every return path, as C# requires; they are empty strings on failure.
        /// </summary>
        public static ResponseDrownloadResult AnalyzeFPDownloadRequest(string inputErpXmlSource, string savePath, String strNSRSBH, String strDSPTBM, String strPTBM, String strSQM, String strZCM, out string fileName, out string dec_pdf)
        {
            #region  request
            // MTOM encoding and an int.MaxValue receive limit let large replies through. Otherwise
            // WCF's default 65,536-byte limit would reject them.
            var downFpTransferFactory = new System.ServiceModel.ChannelFactory<Library.Port.WebService16.ExtendedWebService_PortType>(
                                           new System.ServiceModel.BasicHttpBinding()
                                           {
                                               MessageEncoding = System.ServiceModel.WSMessageEncoding.Mtom,
                                               MaxReceivedMessageSize = int.MaxValue //最大接受数据大小
                                           },
                                           new System.ServiceModel.EndpointAddress(ConfigHelper.GetAppSettingValue("XML15TransferPort")));

            // Any non-empty "zzSOAP" setting enables the raised object-graph limit and the custom
            // resolver for every operation of the contract; a missing setting leaves them alone.
            if (!string.IsNullOrEmpty(ConfigHelper.GetAppSettingValue("zzSOAP")))
            {
                foreach (System.ServiceModel.Description.OperationDescription op in downFpTransferFactory.Endpoint.Contract.Operations)
                {
                    op.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = int.MaxValue;
                    op.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>().DataContractResolver =
                        new CustomDataContractResolver(typeof(Library.Port.WebService16.CommonResultOfFileDownloadResponse));
                }
            }

            // The channel inherits the binding and operation behaviors set above, so those changes
            // must come before this call.
            var downFpTransferClient = downFpTransferFactory.CreateChannel();

            Library.Port.WebService16.FileDownloadRequest downFpRequest = new Library.Port.WebService16.FileDownloadRequest();
            Library.Port.WebService16.DownloadResponse downFpResponse;
            
            Library.Port.WebService16.ExtendedWebService16RequestAuthInfo planeHeader = new Library.Port.WebService16.ExtendedWebService16RequestAuthInfo();

            downFpRequest.TaxpayerId = strNSRSBH;
            downFpRequest.DsptId = strDSPTBM;
            downFpRequest.AuthorizationCode = strZCM;
            downFpRequest.ApplyId = strSQM;

            string[] arrErpXmlSource;
            try
            {
                // Four fields in this order: requestCode, dataExchangeId, responseCode,
                // taxpayerId, e.g. "A|B|C|D". A null source throws here and comes back as code
                // 10002.
                arrErpXmlSource = inputErpXmlSource.Split('|');
                if (arrErpXmlSource.Length != 4)
                {
                    // On a wrong field count, drops the last five characters and splits again; input
                    // shorter than five characters throws here, and a count still not four fails on
                    // indexing below, both returned as code "10002".
                    inputErpXmlSource = inputErpXmlSource.Substring(0, inputErpXmlSource.Length - 5);
                    // E.g. "A|B|C|D|1234" splits into five fields. Dropping its last five
                    // characters, "|1234", leaves "A|B|C|D", which splits into four.
                    arrErpXmlSource = inputErpXmlSource.Split('|');
                }

                planeHeader.requestCode = arrErpXmlSource[0];
                planeHeader.dataExchangeId = arrErpXmlSource[1];
                planeHeader.responseCode = arrErpXmlSource[2];
                planeHeader.taxpayerId = arrErpXmlSource[3];
            }
            catch (Exception ex)
            {
                fileName = "";
                dec_pdf = "";
                // Parse failures return code 10002 with the exception text and no response, before
                // any network call is made.
                return new ResponseDrownloadResult(null, "10002", ex.Message);
            }


            // The header is attached only after all four fields are parsed, so a request is never
            // sent with a partial header.
            downFpRequest.AccessInfo = planeHeader;


            #endregion

            #region response for test
            try
            {
                // The operation log entry is written before the call, so it appears even when the
                // call fails.
                LogHelper.InsertOperationLog("发送下载金税盘文件日志");
                var result = downFpTransferClient.PdfUrlQuery(downFpRequest);
                // The whole serialized reply is written to the info log before any field of it is
                // used.
                ErrorLogHelper.GetInstance().Info(XMLHelpers.Serializer2String(result));
                downFpResponse = result.Response;

                // The value returned by the decode is used as the file name (empty when the platform
                // answers no PDF); savePath itself is returned as dec_pdf.
                string nameFile = result.Response == null ? string.Empty : Base64DecodeImage(result.Response.Pdf);
                string path = savePath;

                fileName = nameFile;

                // The platform's own code and description go back as they are; only local
                // exceptions get 10001 or 10002.
                BRILELIN.Common.Library.Enumerations.ResponseDrownloadResult bjb = new ResponseDrownloadResult(result.Response, result.ResultCode, result.ResultDescription);
                dec_pdf = path;

                return bjb;
            }
            catch (WebException webEx)
            {
                // Transport errors surfacing as WebException get code 10001, and everything else
                // below gets 10002.
                fileName = "";
                dec_pdf = "";
                downFpResponse = null;
                return new ResponseDrownloadResult(downFpResponse, "10001", webEx.Message);
            }
            catch (Exception ex)
            {
                fileName = "";
                dec_pdf = "";
                downFpResponse = null;
                return new ResponseDrownloadResult(downFpResponse, "10002", ex.Message);
            }
            #endregion
        }

        /// <summary>
        /// Pushes an invoice link by e-mail (REQUEST_EMAILPHONEFPTS); PushSerial is the platform's
        /// push serial (FPTSLSH) when the return code is "0000".
        /// </summary>
        public static ResponsePushResult SendMailRequest(string inputErpXmlSource, String strNSRSBH, String strDSPTBM, String strPTBM, String strSQM, String strZCM)
        {
            var result = new ResponsePushResult();
            // strDSPTBM is used when it has text, otherwise strPTBM: e.g. "" and "P1" give "P1".
            var document = PostEnvelope(XMLParameters.INTRA_MAIL, string.IsNullOrEmpty(strDSPTBM) ? strPTBM : strDSPTBM, strNSRSBH, strSQM, strZCM, inputErpXmlSource, result);
            if (document == null) return result;
            // Scans every COMMON_NODE in the document. If several carry FPTSLSH, the last one's
            // VALUE wins, and with none PushSerial stays unset.
            foreach (System.Xml.XmlNode node in document.SelectNodes(XMLParameters.response_NODE))
            {
                // The indexer returns the first child element of that name, or null. Nodes lacking
                // NAME or VALUE are skipped instead of throwing.
                if (node["NAME"] != null && node["NAME"].InnerText.Trim() == XMLParameters.response_FPTSLSH && node["VALUE"] != null)
                {
                    result.PushSerial = node["VALUE"].InnerText;
                }
            }
            return result;
        }

        /// <summary>
        /// The same push; Type (0 e-mail, 1 SMS) travels inside the request XML.
        /// </summary>
        public static ResponsePushResult SendMailRequest2(int Type, string inputErpXmlSource, String strNSRSBH, String strDSPTBM, String strPTBM, String strSQM, String strZCM)
        {
            // Type is not passed on, so the result equals SendMailRequest's for the same other
            // arguments.
            return SendMailRequest(inputErpXmlSource, strNSRSBH, strDSPTBM, strPTBM, strSQM, strZCM);
        }

        /// <summary>
        /// Reads the return code and message of a response (returnStateInfo, or the OUTPUT_RESULT
        /// JG_DM/JG_MS form) into result; true only for "0000".
        /// </summary>
        private static bool CheckOcxResponse(string response, ref string code, ref string message,
			ref ResponseOCXResult result)
        {
            var document = new System.Xml.XmlDocument();
            try
            {
                // A null response becomes "", which LoadXml rejects with XmlException. The catch
                // then sets code 7205 and the parser's message, and the empty document yields no
                // nodes below, so that pair is kept.
                document.LoadXml(response ?? string.Empty);
            }
            catch (System.Xml.XmlException exception)
            {
                code = ReturnOCXResult.Result7205.Key;
                message = exception.Message;
            }
            // The returnStateInfo form wins when both forms are present. JG_DM and JG_MS are the
            // tags XMLParameters.ReturnOCXMsgXML writes.
            var codeNode = document.SelectSingleNode("//returnStateInfo/returnCode") ?? document.SelectSingleNode("//JG_DM");
            var messageNode = document.SelectSingleNode("//returnStateInfo/returnMessage") ?? document.SelectSingleNode("//JG_MS");
            if (codeNode != null)
            {
                // The code is trimmed before comparison, while the message is kept exactly as
                // read.
                code = codeNode.InnerText.Trim();
                message = messageNode == null ? string.Empty : messageNode.InnerText;
            }
            else if (string.IsNullOrEmpty(code))
            {
                // This fallback applies only when the caller passed in an empty code. A non-empty
                // incoming code, or one set by the parse failure, is kept.
                code = ReturnOCXResult.Result7205.Key;
                message = ReturnOCXResult.Result7205.Value;
            }
            // The result is filled on every path, success or not, before the check.
            result.ReturnCode = code;
            result.ReturnInfo = message;
            if (code != ReturnOCXResult.Result0000.Key) LogOcxMessage(code, message);
            return code == ReturnOCXResult.Result0000.Key;
        }
		/// <summary>
		/// Writes the prefix, the code and the message separated by single spaces.
		/// </summary>
		private static void LogOcxMessage(string code, string message) { LogHelper.Write("接口返回 " + code + " " + message); }
        /// <summary>
        /// True when data holds something and the code is "0000"; the code, message and length go
        /// into result.
        /// </summary>
		private static bool CheckOcxBytes(
			byte[] data, string code, string message,
			ref ResponseOCXResult result)
        {
            // Fills the result even on failure: null data records length 0.
            result.ReturnCode = code;
            result.ReturnInfo = message;
            result.OutputDataLen = data == null ? 0 : data.Length;
            if (code != ReturnOCXResult.Result0000.Key) LogOcxMessage(code, message);
            // Code "0000" with an empty array still returns false, though nothing is logged since
            // the code itself is a success.
            return code == ReturnOCXResult.Result0000.Key && data != null && data.Length > 0;
        }

        public static string GetAuthz()
        {
            return null;
        }

        public static string GetBusinessEWM(string nsrsbh, string nsrmc, string auth)
        {
            return null;
        }

        public static List<minUser> GetUserList(string nsrsbh, string limit, string auth)
        {
            return null;
        }

        public static returnInvoiceContent payInvoice(string openid, string fphm, string fpdm, string jym, string kprq, string bhsje, string nsrsbh, string auth)
        {
            return null;
        }

        public static string GetTimeStamp()
        {
            return null;
        }

        public static string GetSerialNumber()
        {
            return null;
        }

        public static Stream ImageFromWeb(string url)
        {
            return null;
        }
	}
}
