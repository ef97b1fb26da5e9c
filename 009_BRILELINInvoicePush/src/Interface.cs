/*
 * Parses a JSON delivery request, checks its dtkl value against the expected one passed in, and
 * copies the invoice fields into a PushInfoDataObject that is returned as JSON text. The seller
 * tax number goes back through a ref parameter, and failure text goes back through Message.
 * Private helpers log an exchange id and build Base64-encoded error replies.
 */
using System;
using System.IO;
using BRILELIN.InvoicePush.DataObjects;
using Newtonsoft.Json;
using BRILELIN.InvoicePush.Helper;
using System.Web.Script.Serialization;
using PushInfoDataObject = BRILELIN.Application.DataObjects.PushInfoDataObject;

namespace BRILELIN.InvoicePush
{
    /// <summary>
    /// 交付单平台接口
    /// </summary>
    public class Interface
    {
        #region 交付请求接口
        /// <summary>
        /// A wrong token or a parse failure yields the JSON text "null" and sets Message. If the
        /// input parses to null, the empty new object is serialized and Message is left as it was.
        /// </summary>
        public static string CollectFile(string inputErpXmlSource, string dtkl, ref string strNSRSBH, ref string Message)
        {
            PushInfoDataObject outinfo = new PushInfoDataObject();
            try
            {

                JsonSerializer Deserializer = new JsonSerializer();
                dynamic ReturnResult = Deserializer.Deserialize<dynamic>(new JsonTextReader(new StringReader(inputErpXmlSource)));
                if (ReturnResult != null)
                {
                    dynamic strJY = ReturnResult.dtkl;
                    // When the expected dtkl is empty, every request is rejected, even one whose
                    // own dtkl is also empty.
                    if (dtkl != string.Empty && strJY == dtkl)
                    {
                        // These three values are fixed; the fields after them are copied from the
                        // request by name.
                        outinfo.tsbz = "0";
                        outinfo.tsdz = "";
                        outinfo.sjly = "25";
                        outinfo.jflx = ReturnResult.jflx;
                        outinfo.jfdz = ReturnResult.jfdz;
                        outinfo.xsf_nsrsbh = ReturnResult.xsf_nsrsbh;
                        outinfo.gmf_mc = ReturnResult.gmf_mc;
                        outinfo.fp_dm = ReturnResult.fp_dm;
                        outinfo.fp_hm = ReturnResult.fp_hm;
                        outinfo.kprq = ReturnResult.kprq;
                        outinfo.hjje = ReturnResult.hjje;
                        outinfo.hjse = ReturnResult.hjse;
                        outinfo.jym = ReturnResult.jym;
                        outinfo.gmf_nsrsbh = ReturnResult.gmf_nsrsbh;
                        // strNSRSBH is set only on this success path.
                        strNSRSBH = ReturnResult.xsf_nsrsbh;
                    }
                    else
                    {
                        outinfo = null;
                        Message = "动态口令不正确： " + strJY;
                    }
                }
            }
            catch (Exception ex)
            {
                Message = "交付报文解析失败： " + ex.Message.ToString();
                outinfo = null;
            }
            // The same serializer turns a null outinfo into "null", so callers must check Message
            // to tell success from failure.
            return new JavaScriptSerializer().Serialize(outinfo);
        }
        [Serializable]
        public class JFBW
        {
            public string datagram { set; get; }
            public string signtype { set; get; }
            public string signature { set; get; }
        }
        #endregion
        #region 用于回传接收发票数据结果
        private static void GetResultSend(string dataExchangeId)
        {
            LogHelper.Write(dataExchangeId);
        }

        private static string WrongSendJson(string code, string messge)
        {
            respondAuth respond = new respondAuth();
            respond.returnStateInfo.returnCode = code;
            string test = messge;
            // The message is Base64-encoded here, and then the whole JSON is encoded again, so a
            // reader must decode the outer layer and then returnMessage.
            respond.returnStateInfo.returnMessage = Base64Helper.Base64Encode(test);
            string resultStr = JsonConvert.SerializeObject(respond);
            resultStr = Base64Helper.Base64Encode(resultStr);
            return resultStr;
        }


        #endregion
    }
}
