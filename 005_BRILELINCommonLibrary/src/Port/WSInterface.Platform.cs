using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Core.Logging;

namespace BRILELIN.Common.Library.Port
{
    /// <summary>
    /// The request envelope of the invoice platform (XMLParameters.xmlFramework with
    /// xmlFrontGlobal): posted as text/xml to DefaultFrontServiceUrl; the answer is the same
    /// envelope with returnStateInfo and the Base64 business content.
    /// </summary>
    public partial class WSInterface
    {
        /// <summary>
        /// Saves a Base64 PDF to a new temporary file and returns its path.
        /// </summary>
        public static string Base64DecodeImage(string pdfBase64)
        {
            var path = Path.Combine(Path.GetTempPath(), "BRILELIN-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(path, Convert.FromBase64String(pdfBase64));
            return path;
        }

        /// <summary>
        /// Posts one request and checks its return code. Returns the decoded business content for
        /// "0000", under one root element CONTENT (it may hold several); otherwise null, with the
        /// code and message in result (7204 when the service cannot be reached).
        /// </summary>
        private static XmlDocument PostEnvelope(string interfaceCode, string requestCode, string taxpayerId, string authorizationCode, string password,
            string businessXml, ResponseOCXResult result)
        {
            string code = string.Empty, message = string.Empty;
            var now = DateTime.Now;
            var exchangeId = requestCode + now.ToString("yyyyMMddHHmmssfff") + new Random().Next(1000, 9999);
            var global = string.Format(XMLParameters.xmlFrontGlobal, interfaceCode, requestCode, now.ToString("yyyy-MM-dd HH:mm:ss"), XMLParameters.SJY,
                exchangeId, taxpayerId, password, Convert.ToBase64String(Encoding.UTF8.GetBytes(businessXml ?? string.Empty)), taxpayerId, authorizationCode, "0", "0", "0");
            var envelope = string.Format(XMLParameters.xmlFramework, global);
            string response;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ConfigHelper.GetAppSettingValue("DefaultFrontServiceUrl"));
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Timeout = 30000;
                var body = Encoding.UTF8.GetBytes(envelope);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (var answer = request.GetResponse())
                using (var reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
                {
                    response = reader.ReadToEnd();
                }
            }
            catch (Exception exception) when (exception is WebException || exception is UriFormatException || exception is ArgumentNullException)
            {
                LogHelper.Write(interfaceCode + " 请求失败：" + exception.Message);
                result.ReturnCode = ReturnOCXResult.Result7204.Key;
                result.ReturnInfo = ReturnOCXResult.Result7204.Value + "：" + exception.Message;
                return null;
            }
            if (!CheckOcxResponse(response, ref code, ref message, ref result)) return null;
            var document = new XmlDocument();
            document.LoadXml(response);
            var content = document.SelectSingleNode(XMLParameters.content);
            var business = new XmlDocument();
            business.LoadXml("<CONTENT>" + (content == null ? string.Empty : Encoding.UTF8.GetString(Convert.FromBase64String(content.InnerText))) + "</CONTENT>");
            return business;
        }

        private static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
