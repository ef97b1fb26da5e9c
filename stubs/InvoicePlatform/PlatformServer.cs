// Part of the invoice platform stand-in (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace InvoicePlatform
{
    public sealed class PlatformServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<string, string> taxpayers;
        private int pushSerial;

        public PlatformServer(int port, IDictionary<string, string> taxpayers)
        {
            this.taxpayers = taxpayers;
            Prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; private set; }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                if (request.HttpMethod != "POST")
                {
                    Write(context.Response, "text/plain", "invoice platform stand-in");
                }
                else if (request.Url.AbsolutePath.EndsWith("/ws16", StringComparison.OrdinalIgnoreCase))
                {
                    AnswerPdfQuery(context.Response, body);
                }
                else
                {
                    Write(context.Response, "text/xml; charset=utf-8", AnswerEnvelope(body));
                }
            }
            catch (Exception exception)
            {
                context.Response.StatusCode = 500;
                Write(context.Response, "text/plain", exception.ToString());
            }
        }

        private string AnswerEnvelope(string body)
        {
            var request = new XmlDocument();
            request.LoadXml(body);
            var interfaceCode = Value(request, "//interfaceCode");
            var taxpayerId = Value(request, "//taxpayerId");
            var content = Encoding.UTF8.GetString(Convert.FromBase64String(Value(request, "//content")));
            var business = new XmlDocument();
            business.LoadXml("<ROOT>" + content + "</ROOT>");
            if (interfaceCode == "EI.DSQYXX.U.EC.INTRA")
            {
                var nsrsbh = Value(business, "//REQUEST_DSQYXX/NSRSBH");
                string name;
                if (!taxpayers.TryGetValue(nsrsbh, out name)) return Envelope(interfaceCode, "7214", "纳税人识别号未通过：" + nsrsbh, "");
                var registration = Value(business, "//REQUEST_DSQYXX/BYZD");
                var code = registration.Length == 0 ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(registration));
                if (!code.StartsWith("ZCH\u0002") || code.Length <= 4) return Envelope(interfaceCode, "7206", "注册码不能为空", "");
                var platform = "DS" + Tail(nsrsbh, 8);
                return Envelope(interfaceCode, "0000", "成功", "<RESPONSE_DJDSQYXX><DSPTBM>" + platform + "</DSPTBM><NSRSBH>" + nsrsbh + "</NSRSBH><NSRMC>" + Escape(name) +
                    "</NSRMC><NSRZT>03</NSRZT><KPZT>1</KPZT></RESPONSE_DJDSQYXX><RESPONSE_DOWNLOAD_DSPTXXS><RESPONSE_DOWNLOAD_DSPTXX><DSPTBM>" + platform +
                    "</DSPTBM><DSPTMC>" + Escape(name) + "电商平台</DSPTMC><ICP>ICP" + Tail(nsrsbh, 6) + "</ICP></RESPONSE_DOWNLOAD_DSPTXX></RESPONSE_DOWNLOAD_DSPTXXS>");
            }
            if (interfaceCode == "ECXML.EMAILPHONEFPTS.TS.E.INV")
            {
                if (!taxpayers.ContainsKey(taxpayerId)) return Envelope(interfaceCode, "7214", "纳税人识别号未通过：" + taxpayerId, "");
                if (business.SelectSingleNode("//REQUEST_EMAILPHONEFPTS") == null) return Envelope(interfaceCode, "7205", "入参错误", "");
                var serial = "TS" + DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref pushSerial).ToString("D4");
                return Envelope(interfaceCode, "0000", "成功", "<RESPONSE_EMAILPHONEFPTS><COMMON_NODES><COMMON_NODE><NAME>FPTSLSH</NAME><VALUE>" + serial + "</VALUE></COMMON_NODE></COMMON_NODES></RESPONSE_EMAILPHONEFPTS>");
            }
            return Envelope(interfaceCode, "7209", "接口唯一编号未通过：" + interfaceCode, "");
        }

        private void AnswerPdfQuery(HttpListenerResponse response, string body)
        {
            var taxpayerId = Element(body, "TaxpayerId");
            var exchange = Element(body, "dataExchangeId");
            string result;
            if (!taxpayers.ContainsKey(taxpayerId))
            {
                result = "<a:Response i:nil=\"true\"/><a:ResultCode>7214</a:ResultCode><a:ResultDescription>纳税人识别号未通过：" + Escape(taxpayerId) + "</a:ResultDescription>";
            }
            else
            {
                var parts = exchange.Split(new[] { '-' }, 2);
                var pdf = Convert.ToBase64String(Pdf("Invoice code " + parts[0] + "  number " + (parts.Length > 1 ? parts[1] : "") + "  taxpayer " + taxpayerId));
                result = "<a:Response><a:Pdf>" + pdf + "</a:Pdf></a:Response><a:ResultCode>0000</a:ResultCode><a:ResultDescription>成功</a:ResultDescription>";
            }
            var envelope = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><PdfUrlQueryResponse xmlns=\"http://webservice16.einvoice/\">" +
                "<PdfUrlQueryResult xmlns:a=\"http://webservice16.einvoice/data\" xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\">" + result +
                "</PdfUrlQueryResult></PdfUrlQueryResponse></s:Body></s:Envelope>";
            const string boundary = "uuid:6b62cda6-95c2-4fb5-8d2f-4a6f0a0f6a01+id=1";
            var mime = "--" + boundary + "\r\nContent-ID: <http://tempuri.org/0>\r\nContent-Transfer-Encoding: 8bit\r\nContent-Type: application/xop+xml;charset=utf-8;type=\"text/xml\"\r\n\r\n" +
                envelope + "\r\n--" + boundary + "--\r\n";
            Write(response, "multipart/related; type=\"application/xop+xml\"; start=\"<http://tempuri.org/0>\"; boundary=\"" + boundary + "\"; start-info=\"text/xml\"", mime);
        }

        private static string Envelope(string interfaceCode, string code, string message, string content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><interface version=\"DZFP1.0\"><globalInfo><interfaceCode>" + interfaceCode + "</interfaceCode></globalInfo>" +
                "<returnStateInfo><returnCode>" + code + "</returnCode><returnMessage>" + Escape(message) + "</returnMessage></returnStateInfo>" +
                "<Data><content>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(content)) + "</content></Data></interface>";
        }

        /// <summary>A one-page PDF showing one line of (ASCII) text.</summary>
        public static byte[] Pdf(string text)
        {
            var stream = "BT /F1 14 Tf 60 760 Td (" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var index = 0; index < objects.Length; index++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(index + 1).Append(" 0 obj\n").Append(objects[index]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Element(string body, string name)
        {
            var match = Regex.Match(body, "<(?:[\\w]+:)?" + name + "(?:\\s[^>]*)?>([^<]*)</");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
        }

        private static string Value(XmlDocument document, string path)
        {
            var node = document.SelectSingleNode(path);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        private static string Tail(string value, int length)
        {
            return value.Length <= length ? value : value.Substring(value.Length - length);
        }

        private static string Escape(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static void Write(HttpListenerResponse response, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
