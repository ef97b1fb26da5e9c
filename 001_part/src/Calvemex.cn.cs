/*
 * Asks an upgrade service whether a newer release exists and builds the download address for it.
 * CheckCalvemexVersion first calls GetAreaCodeIn to get a tax code and an area code. It fills the
 * request XML with them and the local version, encrypts it with AesHelper.Encrypt, and sends the
 * raw bytes through PostWebRequest to the address in the UpgradeSvc app setting. The reply is
 * decrypted by AesHelper.Decrypt and parsed as XML. Failures along this path are caught or logged
 * and come back as an empty string.
 */
namespace 增值税电子普通发票软件
{
    using BRILELIN.Common.Library;
    using BRILELIN.Common.Library.Enumerations;
    using BRILELIN.Core.Logging;
    using BRILELIN.Core.Utilites;
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;

    internal class calveMexCn
    {
        /// <summary>
        /// Template for the request: {0} is the tax code, {1} the area code and {2} the local
        /// version.
        /// </summary>
        public const string strXmlReq = "<?xml version=\"1.0\" encoding=\"GBK\"?><QYXX><NSRSBH>{0}</NSRSBH><NSRMC></NSRMC><SWJGMC></SWJGMC><DQBH>{1}</DQBH><KPJH>0</KPJH><SBBH></SBBH><SPBMBBH></SPBMBBH><ZCBRJBBH></ZCBRJBBH><RJNBBH>{2}</RJNBBH><DCBBH></DCBBH><ZJBBH></ZJBBH><DEVICETYPE></DEVICETYPE></QYXX>";
        /// <summary>
        /// Sample of the reply shape that CheckCalvemexVersion reads: Common/URL, DZFP/UpdateType
        /// and MainVersion, and FileList/SoftFileInfo/RelativePath.
        /// </summary>
        public const string strXmlRsp = "<?xml version=\"1.0\" encoding=\"GBK\"?><Common><URL>http://download.example:80</URL><DZFP><UpdateType>2</UpdateType><MainVersion>3.0.0000.9609</MainVersion><FileList><SoftFileInfo><FileName>cryp_api.dll</FileName><RelativePath>system\\cryp_api.dll</RelativePath></SoftFileInfo></FileList></DZFP></Common>";
        [DllImport("ReadAreaCode.dll", EntryPoint="GetAreaCode", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetAreaCode(byte[] areacode, byte[] path);
        public string CheckCalvemexVersion(ref string svrVersion, ref bool isMustUpgrade, ref string svrCrc)
        {
            try
            {
                string version = VersionHelper.GetVersionInfo().Version;
                string appSettingValue = ConfigHelper.GetAppSettingValue("UpgradeSvc");
                string taxCode = "";
                string areaCode = "";
                int areaCodeIn = this.GetAreaCodeIn(ref taxCode, ref areaCode);
                // A nonzero result means every source for the codes failed, so no request is sent.
                if (areaCodeIn != 0)
                {
                    return "";
                }
                string strTemp = string.Format("<?xml version=\"1.0\" encoding=\"GBK\"?><QYXX><NSRSBH>{0}</NSRSBH><NSRMC></NSRMC><SWJGMC></SWJGMC><DQBH>{1}</DQBH><KPJH>0</KPJH><SBBH></SBBH><SPBMBBH></SPBMBBH><ZCBRJBBH></ZCBRJBBH><RJNBBH>{2}</RJNBBH><DCBBH></DCBBH><ZJBBH></ZJBBH><DEVICETYPE></DEVICETYPE></QYXX>", new object[] { taxCode, areaCode, version.ToString() });
                byte[] byteArray = AesHelper.Encrypt(strTemp);
                string postHtml = this.PostWebRequest(appSettingValue, byteArray);
                // PostWebRequest returns an empty string on any exception, so a network error ends
                // here.
                if (postHtml == "")
                {
                    return "";
                }
                string strMain = AesHelper.Decrypt(postHtml);
                XmlDocument document = new XmlDocument();
                document.LoadXml(strMain);
                XmlNodeList elementsByTagName = document.GetElementsByTagName("Common");
                if ((elementsByTagName == null) || (elementsByTagName.Count <= 0))
                {
                    return "";
                }
                XmlNode node = elementsByTagName[0];
                // A missing element makes the indexer return null, and InnerText then throws into
                // the catch below.
                string innerText = node["URL"].InnerText;
                XmlNodeList list2 = document.GetElementsByTagName("DZFP");
                if ((list2 == null) || (list2.Count <= 0))
                {
                    return "";
                }
                node = list2[0];
                string str5 = node["UpdateType"].InnerText;
                if (str5 == "")
                {
                    return "";
                }
                // Only "2" marks a mandatory upgrade. The ref outputs set here stay set even if a
                // later step fails and an empty string is returned.
                isMustUpgrade = str5 == "2";
                svrVersion = node["MainVersion"].InnerText;
                XmlNodeList list3 = document.GetElementsByTagName("SoftFileInfo");
                // Only the first SoftFileInfo is used. If there is none, the next line throws and
                // the catch returns an empty string.
                node = list3[0];
                string str8 = node["RelativePath"].InnerText;
                svrCrc = node["CRCValue"].InnerText;
                return (innerText + "/upload/DZFP/" + svrVersion + "/" + str8);
            }
            catch (Exception exception)
            {
                LogHelper.Write("升级出错" + exception.Message.ToString());
                return "";
            }
        }

        /// <summary>
        /// Tries four sources in order. First the native library reads the codes and caches them in
        /// BRILELIN.ini under AreaCheck. Next that cache is read, then the fwkp.exe App Paths
        /// registry values. Last, the mere presence of the fwqkp.exe key is used. It returns 0 on
        /// success and -1 otherwise.
        /// </summary>
        public int GetAreaCodeIn(ref string taxCode, ref string areaCode)
        {
            // 25 bytes for the tax code and 10 for the area code. Each result is cut at its first
            // NUL byte further down.
            byte[] taxcode = new byte[0x19];
            byte[] path = new byte[10];
            string s = Application.StartupPath + @"\JSDiskDLL.dll";
            string str2 = AppDomain.CurrentDomain.BaseDirectory + @"\BRILELIN.ini";
            MyINIFile file = new MyINIFile(str2);
            int num = GetRealTaxCode(taxcode, Encoding.GetEncoding("GB18030").GetBytes(s));
            if (num == 0)
            {
                num = GetAreaCode(path, Encoding.GetEncoding("GB18030").GetBytes(s));
                areaCode = Encoding.GetEncoding("GB18030").GetString(path);
                int index = areaCode.IndexOf("\0");
                // If the buffer holds no NUL, IndexOf gives -1 and Remove throws. The exception
                // reaches the catch in CheckCalvemexVersion.
                areaCode = areaCode.Remove(index);
                taxCode = Encoding.GetEncoding("GB18030").GetString(taxcode);
                index = taxCode.IndexOf("\0");
                taxCode = taxCode.Remove(index);
                file.IniWriteValue("AreaCheck", "AreaCode", areaCode);
                file.IniWriteValue("AreaCheck", "TaxCode", taxCode);
                return 0;
            }
            areaCode = file.IniReadValue("AreaCheck", "AreaCode");
            if (areaCode != "")
            {
                taxCode = file.IniReadValue("AreaCheck", "TaxCode");
                return 0;
            }
            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey key2 = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\fwkp.exe");
            if (key2 != null)
            {
                // A missing value makes GetValue return null, so ToString throws to the caller.
                areaCode = key2.GetValue("orgcode").ToString();
                taxCode = key2.GetValue("code").ToString();
                return 0;
            }
            RegistryKey key3 = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\fwqkp.exe");
            if (key3 != null)
            {
                // taxCode is left as the caller passed it in this branch.
                areaCode = "500000";
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Sends the same kind of post as PostWebRequest, but with a 10000 ms timeout, redirects
        /// allowed and keep-alive. Errors are logged and rethrown carrying only the message.
        /// </summary>
        public static string HttpPost(string url, byte[] byteArray)
        {
            HttpWebRequest request;
            request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "*/*";
            request.Timeout = 0x2710;
            request.AllowAutoRedirect = true;
            request.Headers.Add("KPLX", "DZFP");
            request.KeepAlive = true;
            string str = null;
            try
            {
                request.ContentLength = byteArray.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(byteArray, 0, byteArray.Length);
                requestStream.Close();
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                // A response that is not an HttpWebResponse leaves the result null.
                if (response != null)
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    str = reader.ReadToEnd();
                    reader.Close();
                }
            }
            catch (Exception exception)
            {
                LogHelper.Write(exception.Message.ToString());
                throw new Exception(exception.Message);
            }
            return str;
        }

        [DllImport("ReadAreaCode.dll", EntryPoint="GetRealTaxCode", CallingConvention=CallingConvention.Cdecl)]
        public static extern int GetRealTaxCode(byte[] taxcode, byte[] path);
        /// <summary>
        /// Any error is logged and swallowed, so an empty string means failure or an empty body.
        /// The body is read as UTF-8 text.
        /// </summary>
        private string PostWebRequest(string postUrl, byte[] byteArray)
        {
            string responseFromServer = string.Empty;
            try
            {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(new Uri(postUrl));
                request.Method = "POST";
                request.Headers.Add("KPLX", "DZFP");
                request.ContentLength = byteArray.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(byteArray, 0, byteArray.Length);
                requestStream.Close();
                HttpWebResponse response = (HttpWebResponse) request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                responseFromServer = reader.ReadToEnd();
                reader.Close();
                response.Close();
                requestStream.Close();
            }
            catch (Exception exception)
            {
                LogHelper.Write("POST升级请求出错：" + exception.Message);
            }
            return responseFromServer;
        }
    }
}
