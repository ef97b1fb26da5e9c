/*
 * Asks a remote service to push an invoice PDF to an e-mail address. btnSend_Click validates the
 * address with CheckMail and loads the taxpayer configuration for NSRSBH. It then builds the
 * request XML from the DownloadPdf record matching FileName via CollectFileXML and sends it with
 * the configuration's codes through WSInterface.SendMailRequest. Only a return code of "0000"
 * leads to a push-history record linking the PDF record ID, the returned FPTSLSH and the address;
 * every other outcome just shows a warning.
 */
using System;
using System.Web;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.Services;
using BRILELIN.Client.Library;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Core.Logging;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// SendMail.xaml 的交互逻辑
    /// </summary>
    public partial class SendMail
    {
        public SendMail(string fileName,string NSRSBHing)
        {
            InitializeComponent();
            FileName = fileName;
            NSRSBH = NSRSBHing;
        }

        /// <summary>
        /// FileName and NSRSBH are per instance, so every SendMail instance uses the values passed to
        /// its own constructor.
        /// </summary>
        private string FileName;
        private string NSRSBH;
        private IConfigService ConfigService = new ConfigImpl();
        private IDownloadPdfService DownloadPdfService = new DownloadPdfImpl();
        private IPushHistoryService PushHistoryService = new PushHistoryImpl();


        private void btnSend_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (CheckMail(txtMail.Text.Trim()))
            {
                // A null configuration means no record exists for this NSRSBH, so nothing is built
                // or sent.
                var configDataObject = ConfigService.GetConfigDataObject(NSRSBH);
                if (configDataObject != null)
                {
                    // Stays 0 unless CollectFileXML finds the PDF record; if it doesn't, the XML
                    // is empty and no history is written, so 0 is never stored.
                    int downPdfID = 0;
                    string mail = txtMail.Text.Trim();
                    string xmlString = CollectFileXML(FileName, NSRSBH, mail, ref downPdfID);
                    if (!string.IsNullOrEmpty(xmlString))
                    {
                        ResponsePushResult pushRespone = BRILELIN.Common.Library.Port.WSInterface.SendMailRequest(xmlString, NSRSBH, configDataObject.DSPTBM, configDataObject.PTBM, configDataObject.SQM, configDataObject.ZCM);
                        // Only the exact string "0000" counts as success; otherwise ReturnInfo is
                        // appended to the warning.
                        if (pushRespone.ReturnCode == "0000")
                        {
                            PushHistoryDataObject pushHistory = new PushHistoryDataObject()
                            {
                                DownPdfID = downPdfID,
                                FPTSLSH = pushRespone.FPTSLSH,
                                Mail = mail,
                                OPERATEDATE = DateTime.Now
                            };
                            PushHistoryService.Add(pushHistory);
                            MessageBoxEx.Show("推送成功！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information );
                        }
                        else
                        {
                            MessageBoxEx.Show("推送失败！"+pushRespone.ReturnInfo, "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning );
                        }
                    }
                    else
                    {
                        MessageBoxEx.Show("推送失败！推送报文生成失败！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                    }
                }
                else
                {
                    MessageBoxEx.Show("推送失败！请确认纳税人识别号配置正确", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                }

            }

        }

        /// <summary>
        /// 指定的pdf文件名生成推送请求报文
        /// </summary>
        /// <param name="fileName">PDF文件全名（包括路径）</param>
        /// <param name="nsrSBH">纳税人识别号</param>
        /// <param name="mail">接受邮箱</param>
        /// <param name="pdfID">下载PDF对象ID</param>
        /// <returns>生成的xml报文</returns>
        private string CollectFileXML(string fileName, string nsrSBH, string mail, ref int pdfID)
        {
            // Empty is returned both when no record matches fileName and when building throws
            // (after logging); the caller treats empty as failure, and pdfID is then left
            // unchanged.
            string send_xmlString = string.Empty;
            try
            {
                var DownPdf = DownloadPdfService.GetFirstByFileName(fileName);
                if (DownPdf != null)
                {
                    // Invoice block with four name/value nodes, matching size="4": request serial
                    // number, taxpayer identifier, invoice code and invoice number from the PDF
                    // record.
                    var xmlQQLSH = string.Format("<FPXX class=\"FPXX\">" +
                        "<COMMON_NODES class=\"COMMON_NODE;\" size=\"4\">" +
                        "<COMMON_NODE><NAME>FPQQLSH</NAME><VALUE>{0}</VALUE></COMMON_NODE>" +
                        "<COMMON_NODE><NAME>NSRSBH </NAME><VALUE>{1}</VALUE></COMMON_NODE>" +
                        "<COMMON_NODE><NAME>FP_DM</NAME><VALUE>{2}</VALUE></COMMON_NODE>" +
                        "<COMMON_NODE><NAME>FP_HM</NAME><VALUE>{3}</VALUE></COMMON_NODE>" +
                        "</COMMON_NODES></FPXX>", DownPdf.FPQQLSH, nsrSBH, DownPdf.FPDM, DownPdf.FPHM
                        );

                    var xmlTSFS = string.Format("<COMMON_NODES class=\"COMMON_NODE;\" size=\"3\">" +
                        "<COMMON_NODE><NAME>TSFS</NAME><VALUE>{0}</VALUE></COMMON_NODE>" +
                        "<COMMON_NODE><NAME>SJ</NAME><VALUE>{1}</VALUE></COMMON_NODE>" +
                        "<COMMON_NODE><NAME>EMAIL</NAME><VALUE>{2}</VALUE></COMMON_NODE>" +
                        "</COMMON_NODES>", "0", "", HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(mail))
                        );

                    // FPXXS holds exactly one invoice block, so its size attribute is 1.
                    int i = 1;

                    send_xmlString =
                        string.Format(
                            "<REQUEST_EMAILPHONEFPTS class=\"REQUEST_EMAILPHONEFPTS\"><TSFSXX class=\"TSFSXX\">{0}</TSFSXX>" +
                            "<FPXXS class=\"FPXX;\" size=\"{1}\">{2}</FPXXS></REQUEST_EMAILPHONEFPTS >",
                            xmlTSFS, i, xmlQQLSH);
                    // Set only after the XML is built, so the caller links the history entry to
                    // this record only on success.
                    pdfID = DownPdf.ID;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write("生成请求失败 " + ex.Message + Environment.NewLine + ex.StackTrace);
                return send_xmlString;

            }
            return send_xmlString;
        }


        /// <summary>
        ///  验证邮箱格式长度
        /// </summary>
        public bool CheckMail(string mail)
        {
            string pattern = @"^([^'‘’“”\""%]+)@([^'‘’“”\""%]+)\.([^'‘’“”\""%]+)$";
            if (!string.IsNullOrEmpty(mail))
            {
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(pattern);
                if (reg.IsMatch(mail))
                {
                    // Length is checked only after format, so an over-long malformed address gets
                    // the format warning; 1 to 50 characters pass, so a 51-character address is
                    // rejected.
                    System.Text.RegularExpressions.Regex lengthReg = new System.Text.RegularExpressions.Regex(@"^.{1,50}$");
                    if (lengthReg.IsMatch(mail))
                    {
                        return true;
                    }
                    MessageBoxEx.Show("邮箱长度不能超过50位！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                    return false;
                }
                else
                {
                    MessageBoxEx.Show("邮箱格式不正确！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                    return false;
                }
            }
            else
            {
                MessageBoxEx.Show("邮箱不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                return false;
            }
        }
    }


}
