/*
 * Lets the user push one invoice PDF, found by file name, to an email address, and copy the
 * invoice's barcode image. The constructor renders the barcode, subscribes to the main window's
 * show, hide and topmost events, and loads past addresses for the invoice plus a fixed list of
 * mail suffixes into the autocomplete box. Sending checks the address, looks up configuration by
 * taxpayer number, builds the request XML from the download record, calls the push service, stores
 * a history row on success and reloads the list. While typing, suffix entries are rewritten with
 * the typed prefix and filtered by prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using BRILELIN.Common.Library.Barcode;
using BRILELIN.Common.Library.Port;
using BRILELIN.Client.Resources.xskin;
using BRILELIN.Core.Logging;
using System.Drawing;
using BRILELIN.Application.Services;
using System.Windows.Interop;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.DBUtility;
using System.Web;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// 快速推送 选邮箱界面
    /// </summary>
    public partial class TabWindowDelivery : BaseWindow
    {
        /// <summary>
        /// 二进制图片
        /// </summary>
        private System.Drawing.Image image;
        /// <summary>
        /// 条码内容值
        /// </summary>
        private string barcode = "";
        /// <summary>
        /// 本地文件名，即PDF文件名
        /// </summary>
        private string FileName = "";
        /// <summary>
        /// 纳税人编号
        /// </summary>
        private string NSRSBH = "";
        /// <summary>
        /// 发票代码
        /// </summary>
        private string FPDM = "";
        /// <summary>
        /// 发票号码
        /// </summary>
        private string FPHM = "";
        /// <summary>
        /// 首选业务
        /// </summary>
        private IConfigService ConfigService = new ConfigImpl();
        /// <summary>
        /// PDF取票查询接口
        /// </summary>
        private IDownloadPdfService DownloadPdfService = new DownloadPdfImpl();
        /// <summary>
        /// PDF推送历史接口
        /// </summary>
        private IPushHistoryService PushHistoryService = new PushHistoryImpl();
        /// <summary>
        /// 自动完成赋值
        /// </summary>
        public List<PushHistoryDataObject> data;
        /// <summary>
        /// 自动完成模糊筛选集合
        /// </summary>
        private List<PushHistoryDataObject> autoDataObject;
        /// <summary>
        /// 自动添加邮箱后缀
        /// </summary>
        private List<PushHistoryDataObject> autoTempDataObject = new List<PushHistoryDataObject>()
        {
            new PushHistoryDataObject(){Mail="@qq.com"},
            new PushHistoryDataObject(){Mail="@163.com"},
            new PushHistoryDataObject(){Mail="@126.com"},
            new PushHistoryDataObject(){Mail="@139.com"},
            new PushHistoryDataObject(){Mail="@189.com"},
            new PushHistoryDataObject(){Mail="@sina.com"},
            new PushHistoryDataObject(){Mail="@yahoo.com"},
            new PushHistoryDataObject(){Mail="@msn.com"},
            new PushHistoryDataObject(){Mail="@hotmail.com"},
            new PushHistoryDataObject(){Mail="@gmail.com"},
            new PushHistoryDataObject(){Mail="@sohu.com"},
            new PushHistoryDataObject(){Mail="@21cn.com"},
        };

        /// <summary>
        /// Every parameter defaults to an empty string, so a window built without arguments passes
        /// empty content to the barcode helper and an empty invoice code and number to the history
        /// query.
        /// </summary>
        public TabWindowDelivery(string _FileName = "", string _NSRSBH = "", string _barcode = "", string _FPDM = "", string _FPHM = "", string flag = "")
        {
            InitializeComponent();
            // Events are subscribed only when the main window instance exists; otherwise this
            // window never follows its show, hide or topmost signals.
            MainWindow mainWindow = MainWindow.GetMainWindowInstance;
            if (mainWindow != null)
            {
                MainWindow.GetMainWindowInstance.OnChildWindowShowOrHide += GetMainWindowInstance_OnChildWindowShowOrHide;
                MainWindow.GetMainWindowInstance.OnChildWindowTopMost += GetMainWindowInstance_OnChildWindowTopMost;
            }
            FileName = _FileName;
            NSRSBH = _NSRSBH;
            barcode = _barcode;
            FPDM = _FPDM;
            FPHM = _FPHM;

            //条码的formePainting值 1：横向二维条码 2：竖向二维条码
            //暂定2
            int formePainting = 2;
            // The image is kept in a field so btnCopy_Click copies the same picture that is shown.
            image = BarcodeHelper.Create_ImgCode(barcode, formePainting);
            BarcodeControl bc = new BarcodeControl(image);
            this.img.Child = bc;
            //IsRefresh 是否刷新过数据   当用户有历史数据时，禁止刷新数据，当用户第一次使用程序时，自动生成后缀
            bool IsRefresh = false;
            //获取历史记录
            data = PushHistoryService.GetMailHistoryList(FPHM, FPDM);
            //判断数据库历史数据
            if (data.Count() > 0)
            {
                // IsRefresh is set only when the history query, by invoice number and code,
                // returned rows before the suffix entries were appended.
                IsRefresh = true;
            }
            //默认数据
            data.AddRange(autoTempDataObject);
            //赋值目的 为了搜索后一更新过滤集合
            this.txtMail.ItemsSource = data;
            //必须刷新
            this.txtMail.PopulateComplete();
            // With no history the box text is cleared; with history it is left as it is.
            if (!IsRefresh)
            {
                this.txtMail.Text = "";
            }
        }

        /// <summary>
        /// 子窗口置顶
        /// </summary>
        private void GetMainWindowInstance_OnChildWindowTopMost(object sender, EventArgs e)
        {
            // The main window passes the new topmost state as the sender, boxed as a bool.
            this.Topmost = (bool)sender;
        }

        /// <summary>
        /// 子窗口显示或隐藏
        /// </summary>
        private void GetMainWindowInstance_OnChildWindowShowOrHide(object sender, EventArgs e)
        {
            // The sender carries a bool: true shows this window, false hides it. A hidden window
            // is reopened with ShowDialog, which blocks until the dialog closes before Activate
            // runs.
            if ((bool)sender)
            {
                //如果该窗口可见性为隐藏，就用模式对话框打开
                if (this.Visibility == System.Windows.Visibility.Hidden)
                {
                    //模式对话框
                    this.ShowDialog();
                }
                //显示后获得焦点
                this.Activate();
            }
            else
            {
                this.Hide();
            }
        }

        /// <summary>
        /// 复制到剪贴板
        /// </summary>
        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (image == null)
            {
                return;
            }
            // The GDI image is copied to a Bitmap so GetHbitmap can give a handle, which
            // CreateBitmapSourceFromHBitmap turns into a WPF BitmapSource for the clipboard.
            Bitmap btm = new Bitmap(image);
            BitmapSource bitmapSource;
            try
            {
                bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(btm.GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception ex)
            {
                bitmapSource = null;
                LogHelper.Write("复制二维码异常" + ex.Message + Environment.NewLine + ex.StackTrace);
                MessageBoxEx.Show("复制二维码异常！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
            }
            Clipboard.SetImage(bitmapSource);
            MessageBoxEx.Show("已复制到剪贴板！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
        }
        /// <summary>
        /// 推送邮箱
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            //邮箱正则
            if (CheckMail(txtMail.Text.Trim()))
            {
                // CheckMail has already shown its own message when it rejects, so nothing else
                // happens on a bad address. The configuration for this window's taxpayer number
                // supplies DSPTBM, PTBM, SQM and ZCM for SendMailRequest.
                ConfigDataObject config = ConfigService.GetConfigDataObject(NSRSBH);
                if (config != null)
                {
                    // pdfID stays 0 unless CollectFileXML finds the download record and fills it
                    // through ref.
                    int pdfID = 0;
                    string moblie = txtMail.Text.Trim();
                    //拼接推送XML
                    string publishXML = CollectFileXML(FileName, NSRSBH, moblie, ref pdfID);
                    if (!string.IsNullOrEmpty(publishXML))
                    {
                        ResponsePushResult response = WSInterface.SendMailRequest(publishXML, NSRSBH,
                            config.DSPTBM, config.PTBM, config.SQM, config.ZCM);
                        // Only ReturnCode "0000" counts as success; any other code shows
                        // ReturnInfo and records nothing.
                        if (response.ReturnCode == "0000")
                        {
                            // The history row links to the download record through DownPdfID and
                            // keeps the FPTSLSH from the response, the address and the local time.
                            PushHistoryDataObject pushHistory = new PushHistoryDataObject()
                            {
                                DownPdfID = pdfID,
                                FPTSLSH = response.FPTSLSH,
                                Mail = moblie,
                                OPERATEDATE = DateTime.Now
                            };
                            PushHistoryService.Add(pushHistory);
                            MessageBoxEx.Show("推送成功！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                        }
                        else
                        {
                            MessageBoxEx.Show("推送失败！" + response.ReturnInfo, "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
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
                //更新历史记录
                data = PushHistoryService.GetMailHistoryList(FPHM, FPDM);
                // History is reloaded after every valid address, whatever the outcome, and the
                // suffix entries are appended again as in the constructor; ItemsSource is cleared
                // before the new list is assigned.
                data.AddRange(autoTempDataObject);
                this.txtMail.ItemsSource = null;
                this.txtMail.ItemsSource = data;
            }
        }

        #region 推送方法
        /// <summary>
        /// 获取推送报文
        /// </summary>
        /// <param name="fileName">PDF文件名</param>
        /// <param name="nsrSBH">纳税人识别号</param>
        /// <param name="mail">推送邮箱</param>
        /// <param name="pdfID">取票记录ID</param>
        private string CollectFileXML(string fileName, string nsrSBH, string mail, ref int pdfID)
        {
            // If building throws, the exception is logged and the empty string goes back to the
            // caller.
            string publishXML = string.Empty;
            try
            {
                //取票数据
                DownloadPdfDataObject pdfDataObject = DownloadPdfService.GetFirstByFileName(fileName);
                // Without a download record the result stays empty. The mail is HTML-decoded then
                // encoded, so "a&amp;b" and "a&b" both go out as "a&amp;b"; each message carries
                // one invoice, hence size 1.
                if (pdfDataObject != null)
                {
                    //发票
                    string pdfList = string.Format(@"<FPXX class=""FPXX""><COMMON_NODES class=""COMMON_NODE;"" size=""4""><COMMON_NODE><NAME>FPQQLSH</NAME><VALUE>{0}</VALUE></COMMON_NODE><COMMON_NODE><NAME>NSRSBH </NAME><VALUE>{1}</VALUE></COMMON_NODE><COMMON_NODE><NAME>FP_DM</NAME><VALUE>{2}</VALUE></COMMON_NODE><COMMON_NODE><NAME>FP_HM</NAME><VALUE>{3}</VALUE></COMMON_NODE></COMMON_NODES></FPXX>", pdfDataObject.FPQQLSH, nsrSBH, pdfDataObject.FPDM, pdfDataObject.FPHM);
                    //推送参数
                    string fspt = string.Format(@"<COMMON_NODES class=""COMMON_NODE;"" size=""3""><COMMON_NODE><NAME>TSFS</NAME><VALUE>{0}</VALUE></COMMON_NODE><COMMON_NODE><NAME>SJ</NAME><VALUE>{1}</VALUE></COMMON_NODE><COMMON_NODE><NAME>EMAIL</NAME><VALUE>{2}</VALUE></COMMON_NODE></COMMON_NODES>", "0", "", HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(mail)));
                    //推送笔数
                    int i = 1;
                    //完整推送xml
                    publishXML = string.Format(@"<REQUEST_EMAILPHONEFPTS class=""REQUEST_EMAILPHONEFPTS""><TSFSXX class=""TSFSXX"">{0}</TSFSXX><FPXXS class=""FPXX;"" size=""{1}"">{2}</FPXXS></REQUEST_EMAILPHONEFPTS >", fspt, i, pdfList);
                    // pdfID is written only after the whole message is built, so a caller that
                    // gets an empty string keeps its own pdfID.
                    pdfID = pdfDataObject.ID;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write("生成请求失败 " + ex.Message + Environment.NewLine + ex.StackTrace);
                return publishXML;
            }
            return publishXML;
        }

        /// <summary>
        /// 判断邮箱正则
        /// </summary>
        public bool CheckMail(string mail)
        {
            // Checks run in order: empty, then shape, then length; each failure shows its own
            // message and returns false.
            if (!string.IsNullOrEmpty(mail))
            {
                //邮箱正则格式
                string regStr = @"^([^'‘’“”\""%]+)@([^'‘’“”\""%]+)\.([^'‘’“”\""%]+)$";
                Regex regMail = new Regex(regStr);
                if (regMail.IsMatch(mail))
                {
                    // A well-formed address still fails here at 51 characters or more.
                    Regex regLengthMail = new Regex(@"^.{1,50}$");
                    if (regLengthMail.IsMatch(mail))
                    {
                        return true;
                    }
                    else
                    {
                        MessageBoxEx.Show("邮箱长度不能超过50位！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                        return false;
                    }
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
        #endregion
        #region 第一种方式，自动完成控制
        /// <summary>
        /// 自动完成填充
        /// 根据输入内容生成候选邮箱
        /// </summary>
        private void txtMail_Populating(object sender, PopulatingEventArgs e)
        {
            // Cancelling stops the control's own population; this handler supplies the list itself
            // and ends with PopulateComplete.
            e.Cancel = true;
            string searchText = (sender as AutoCompleteBox).Text.ToString();
            // autoDataObject is captured once, as the entries of data whose Mail starts with @ at
            // that moment, which on first use are the suffix objects. data holds those same
            // objects, not copies, so rewriting their Mail changes autoTempDataObject and every
            // list built from it, and later calls keep reusing them after their Mail no longer
            // starts with @.
            if (autoDataObject == null)
            {
                autoDataObject = data.Where(it => it.Mail.StartsWith("@")).ToList();
            }
            if (searchText.IndexOf("@") == -1)
            {
                //找出匹配到的前缀
                autoDataObject.ForEach(it => it.Mail = searchText + it.Mail.Substring(it.Mail.IndexOf("@")));
            }
            //刷新
            this.txtMail.ItemsSource = null;
            this.txtMail.ItemsSource = data;
            this.txtMail.ItemsSource = null;
            this.txtMail.ItemsSource = data;
            //出现自动完成列表覆盖下面界面问题
            this.Height = 200;
            //自动完成列表母项不变化，根据搜索方法
            this.txtMail.ItemFilter = AutoCompleteFilterPredicate;
            // In custom mode the control applies AutoCompleteFilterPredicate to each candidate
            // instead of its built-in matching.
            this.txtMail.FilterMode = AutoCompleteFilterMode.Custom;
            //必须刷新
            this.txtMail.PopulateComplete();
        }
        /// <summary>
        /// 搜索筛查方法
        /// </summary>
        private bool AutoCompleteFilterPredicate(string search, object item)
        {
            var t = item as PushHistoryDataObject;
            if (item != null)
            {
                var s = search.ToLower();
                return t.Mail.StartsWith(s);
            }
            return false;
        }

        /// <summary>
        /// 选择的文本变化
        /// </summary>
        private void txtMail_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Choosing a candidate copies its Mail into the text box, which is what btnSend_Click
            // reads.
            PushHistoryDataObject pushHistory = txtMail.SelectedItem as PushHistoryDataObject;
            if (pushHistory != null)
            {
                txtMail.Text = pushHistory.Mail;
            }
        }
        #endregion
    }
}
