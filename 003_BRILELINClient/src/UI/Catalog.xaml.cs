/*
 * Runs a periodic scan that copies exported invoice files for each configured taxpayer into a
 * local store, records them, and turns each unfinished record into a PDF through
 * WSInterface.AnalyzeFPDownloadRequest. On first load the page builds the FileDirectory view,
 * fills the taxpayer combo box, starts one scan and then a DispatcherTimer that starts another
 * every 60 seconds. Each scan runs two background threads: DownloadFiles copies and records files
 * and then sets copyFileIsFinished, while DownloadPdf polls that flag once a second before it
 * processes records. Both threads share copyIsSuccess; any failure clears it, which stops both,
 * and a disabled btnOK marks a scan in progress so overlapping starts are ignored.
 */
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementation;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.Services;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Common.Library.Port;
using BRILELIN.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using WPF = System.Windows.Forms;
using System.Threading;
using System.IO;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// Catalog.xaml 的交互逻辑
    /// </summary>
    public partial class Catalog : Page
    {
        /// <summary>
        /// Record store for copied files. Lookups by file name, adds, lists of unfinished records
        /// and finish marking all go through this one instance, from both worker threads.
        /// </summary>
        private CopyFileImpl copyFileImpl = new CopyFileImpl();
        private ConfigImpl configImpl = new ConfigImpl();
        /// <summary>
        /// Cleared by whichever step fails. DownloadFiles then stops before its next taxpayer, and
        /// DownloadPdf leaves its loop when it sees false; btnOK_Click resets it to true before
        /// each scan.
        /// </summary>
        private bool copyIsSuccess = true;
        /// <summary>
        /// Handshake between the two threads: DownloadFiles sets it after all copying ends, and
        /// DownloadPdf waits for it before reading any records.
        /// </summary>
        private bool copyFileIsFinished;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so timer_Tick can read btnOK directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// FileDirectory
        /// </summary>
        private FileDirectory fileDirectory;
        /// <summary>
        /// 是第一次打开该页面
        /// </summary>
        private bool isFirstOpenPage;
        public Catalog()
        {
            InitializeComponent();
            isFirstOpenPage = true;
        }

        /// <summary>
        /// 加载时生成FileDirectory列表
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the page is shown, so setup runs once only; without
            // this guard the Tick handler would be added a second time and the view rebuilt.
            if (isFirstOpenPage == false)
            {
                return;
            }

            isFirstOpenPage = false;

            this.fileDirectory = new FileDirectory();
            ListView.Child = this.fileDirectory;
            BindCB();
            // Starts the first scan right away instead of waiting for the first tick.
            btnOK_Click(null, null);

            // 60000 ms gives one scan per minute. A tick that arrives while a scan is still
            // running does nothing, because btnOK is still disabled.
            timer.Interval = TimeSpan.FromMilliseconds(60000);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        private void RunCycle()
        {
            // Starts a scan exactly as the button or a timer tick would.
            btnOK_Click(null, null);
        }

        //程序运行之后，扫描间隔60s
        //每次扫描到的文件 拷贝到DownloadFiles下面
        //读取DownloadFiles下面所有未处理的文件，解析生成PDF
        void timer_Tick(object sender, EventArgs e)
        {
            btnOK_Click(null, null);
        }

        /// <summary>
        /// 开始拷贝
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The button's enabled state doubles as the in-progress flag. It is disabled here on
            // the UI thread and re-enabled only by a failure handler or by DownloadPdf when its
            // pass ends, so a click or tick during a scan is ignored.
            if (btnOK.IsEnabled)
            {
                btnOK.IsEnabled = false;
                // Both flags are reset before the threads start, so neither thread sees values
                // left over from the previous scan.
                copyFileIsFinished = false;
                copyIsSuccess = true;
                Thread tPdf = new Thread(DownloadPdf);
                Thread tfiles = new Thread(DownloadFiles);
                // Background threads do not keep the process alive once the window closes.
                tfiles.IsBackground = true;
                tPdf.IsBackground = true;
                tfiles.Start();
                tPdf.Start();
            }
        }

        /// <summary>
        /// 拷贝文件夹下所有文件
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destDirectory"></param>
        private void copyDirectory(string sourceDirectory, string destDirectory, string NSRSBH)
        {
            // Creating a missing source folder lets GetFiles and GetDirectories run without a
            // missing-folder error, so a taxpayer with no exports yet simply yields no files.
            if (!Directory.Exists(sourceDirectory))
            {
                Directory.CreateDirectory(sourceDirectory);
            }
            if (!Directory.Exists(destDirectory))
            {
                Directory.CreateDirectory(destDirectory);
            }
            copyFile(sourceDirectory, destDirectory,NSRSBH);

            string[] directories = Directory.GetDirectories(sourceDirectory);
            foreach (string dir in directories)
            {
                // The subfolder's name is taken from dir by skipping sourceDirectory.Length + 1
                // characters. For source D:\s\a and dir D:\s\a\b that leaves b, so the copy target
                // is destDirectory\b.
                string dest = destDirectory + (@"\") + dir.Substring((sourceDirectory.Length + 1));
                copyDirectory(dir, dest,NSRSBH);
            }
        }

        /// <summary>
        /// 拷贝文件夹下的文件，按照年月日文件夹
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destDirectory"></param>
        private void copyFile(string sourceDirectory, string destDirectory, string NSRSBH)
        {
            // Works in three passes over the same file list: register each new file in the record
            // store, copy every qualifying file into a year/date tree, then delete source files
            // whose records are still unfinished. A failure in any pass shows the error on the UI
            // thread, re-enables btnOK, clears copyIsSuccess and returns without running the later
            // passes.
            string[] files = Directory.GetFiles(sourceDirectory);
            try
            {
                foreach (string sourceFile in files)
                {
                    // Only names with at least four '_'-separated parts are handled. Split runs on
                    // the file name only, so underscores in folder names do not count. Other files
                    // are left untouched and never deleted.
                    if (Path.GetFileName(sourceFile).Split('_').Length >= 4)
                    {
                        // The date comes from the fourth '_'-separated part: for
                        // a_b_c_12345678x.xml, BLLDATE is 12345678 and BLLYEAR is 1234. A fourth
                        // part shorter than eight characters makes Substring throw, which the
                        // catch below reports as a save failure.
                        string BLLDATE = Path.GetFileName(sourceFile).Split('_')[3].Substring(0, 8);
                        string BLLYEAR = BLLDATE.Substring(0, 4);
                        string destinationDirectory = destDirectory + (@"\") + BLLYEAR + (@"\") + BLLDATE + (@"\");
                        if (!Directory.Exists(destinationDirectory))
                        {
                            Directory.CreateDirectory(destinationDirectory);
                        }
                        // FileName is whatever follows the source folder prefix in the full path.
                        // The same string is the key checked by Exists, so a file that is already
                        // recorded is not added twice.
                        string FileName = sourceFile.Substring((sourceDirectory.Length));
                        string destinationPath = destinationDirectory + FileName;
                        if (!copyFileImpl.Exists(FileName))
                        {
                            var copyFile = new Application.DataObjects.CopyFileDataObject();
                            copyFile.BLLYEAR = BLLYEAR;
                            copyFile.BLLDATE = BLLDATE;
                            copyFile.FILENAME = FileName;
                            copyFile.FILEPATH = destinationPath;
                            copyFile.ISFINISHED = "0";
                            copyFile.OPERATEDATE = DateTime.Now;
                            copyFile.NSRSBH = NSRSBH;
                            int result = copyFileImpl.Add(copyFile);
                            // A result of 0 from Add is treated as a failed insert. The scan stops
                            // at the first such file, and records added for earlier files stay in
                            // place.
                            if (result == 0)
                            {
                                // UI elements belong to the dispatcher thread; Invoke runs the
                                // update there and waits for it to finish before this worker
                                // thread continues.
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    lblStatus.Content = "纳税人" + NSRSBH + "数据保存未成功";
                                    Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                                    Brush brush = new SolidColorBrush(color);
                                    lblStatus.Foreground = brush;
                                    btnOK.IsEnabled = true;
                                }));
                                copyIsSuccess = false;
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    lblStatus.Content = "纳税人" + NSRSBH + "数据保存未成功";
                    Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                    Brush brush = new SolidColorBrush(color);
                    lblStatus.Foreground = brush;
                    LogHelper.Write("纳税人：" + NSRSBH + "数据保存未成功" + ex.Message + Environment.NewLine + ex.StackTrace);
                    btnOK.IsEnabled = true;
                }));
                copyIsSuccess = false;
                return;
            }


            try
            {
                foreach (string sourceFile in files)
                {
                    // Uses the same name filter and date rule as the first pass, so every file
                    // copied here has a record under its file name.
                    if (Path.GetFileName(sourceFile).Split('_').Length >= 4)
                    {
                        string BLLDATE = Path.GetFileName(sourceFile).Split('_')[3].Substring(0, 8);
                        string BLLYEAR = BLLDATE.Substring(0, 4);
                        string destinationDirectory = destDirectory + (@"\") + BLLYEAR + (@"\") + BLLDATE + (@"\");
                        if (!Directory.Exists(destinationDirectory))
                        {
                            Directory.CreateDirectory(destinationDirectory);
                        }
                        string FileName = sourceFile.Substring((sourceDirectory.Length));
                        string destinationPath = destinationDirectory + FileName;
                        // Both branches end with the file at destinationPath. The overwrite flag
                        // is used only when a copy is already there, so a file that is scanned
                        // again replaces its earlier copy.
                        if (File.Exists(destinationPath))
                        {
                            File.Copy(sourceFile, destinationPath, true);
                        }
                        else
                        {
                            File.Copy(sourceFile, destinationPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    lblStatus.Content = "纳税人" + NSRSBH + "文件拷贝未成功";
                    Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                    Brush brush = new SolidColorBrush(color);
                    lblStatus.Foreground = brush;
                    LogHelper.Write("纳税人：" + NSRSBH + "文件拷贝未成功" + ex.Message + Environment.NewLine + ex.StackTrace);
                    btnOK.IsEnabled = true;
                }));
                copyIsSuccess = false;
                return;
            }

            try
            {
                // Deletion is driven by the taxpayer's unfinished records, not by the copied list.
                // Each record's FILENAME is appended to this call's source folder, and File.Exists
                // skips records whose rebuilt path is not present.
                var copyFileList = copyFileImpl.GetAllNotFinisedList(NSRSBH);
                foreach (var copyFile in copyFileList)
                {
                    string sourcePath = sourceDirectory + copyFile.FILENAME;
                    if (File.Exists(sourcePath))
                    {
                        File.Delete(sourcePath);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    lblStatus.Content = "纳税人" + NSRSBH + "文件删除未成功";
                    Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                    Brush brush = new SolidColorBrush(color);
                    lblStatus.Foreground = brush;
                    LogHelper.Write("纳税人：" + NSRSBH + "文件删除未成功" + ex.Message + Environment.NewLine + ex.StackTrace);
                    btnOK.IsEnabled = true;
                }));
                copyIsSuccess = false;
                return;
            }
        }

        /// <summary>
        /// 读取表中没有下载完成的文件生成PDF文件
        /// </summary>
        private void DownloadPdf()
        {
            // Makes one pass per scan: it sleeps in one-second steps until copying ends, processes
            // every unfinished record, and returns. If copying fails first, the cleared flag ends
            // the loop without processing anything.
            while (copyIsSuccess)
            {
                if (copyFileIsFinished)
                {

                    // Records for all taxpayers are read through the DateTime overload, called
                    // with DateTime.MinValue.
                    var copyFileList = copyFileImpl.GetAllNotFinisedList(DateTime.MinValue);
                    bool updated = false;
                    if (copyFileList.Count() > 0)
                    {
                        var systemConfigImpl = new SysConfigImpl();
                        var fileDownloadFolder = string.Empty;

                        if (systemConfigImpl.Exist())
                        {
                            // Config2 of the system settings is the PDF root; when it is absent,
                            // null or blank, StartupPath\DownloadPDFs is used instead.
                            fileDownloadFolder = systemConfigImpl.Get().Config2;
                            fileDownloadFolder = fileDownloadFolder ?? "";
                        }
                        foreach (var copyFile in copyFileList)
                        {
                            // The target is the root followed by the taxpayer, year and date
                            // folders.
                            string destinationDirectory = (fileDownloadFolder.Trim() == string.Empty ? System.Windows.Forms.Application.StartupPath + @"\DownloadPDFs\" : fileDownloadFolder + @"\") +
                                    copyFile.NSRSBH + "\\";
                            destinationDirectory = string.Format(@"{0}\{1}\{2}\", destinationDirectory, copyFile.BLLYEAR, copyFile.BLLDATE);
                            if (!string.IsNullOrEmpty(copyFile.FILEPATH))
                            {
                                // CollectFileXML returns an empty string when the file can't be
                                // read or has no invoice head, "-1" when the invoice status is not
                                // "0", and the request XML otherwise. An empty result leaves the
                                // record unfinished, so the next scan tries it again.
                                var dataLine = CollectFileXML(copyFile.FILEPATH);

                                if (!string.IsNullOrEmpty(dataLine))
                                {
                                    if (dataLine != "-1")
                                    {
                                        if (!Directory.Exists(destinationDirectory))
                                        {
                                            Directory.CreateDirectory(destinationDirectory);
                                        }

                                        // DSPTBM, PTBM and ZCM must all be set for the taxpayer.
                                        // When any is missing, the whole pass stops with an error
                                        // instead of moving on to the next record, and the return
                                        // below ends the thread.
                                        if (string.IsNullOrEmpty(copyFile.DSPTBM) || string.IsNullOrEmpty(copyFile.PTBM) || string.IsNullOrEmpty(copyFile.ZCM))
                                        {
                                            this.Dispatcher.Invoke(new Action(() =>
                                            {
                                                lblStatus.Content = "纳税人" + copyFile.NSRSBH + "信息不完整，请重新配置";
                                                LogHelper.Write("纳税人" + copyFile.NSRSBH + "信息不完整，请重新配置" + Environment.NewLine);
                                                Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                                                Brush brush = new SolidColorBrush(color);
                                                lblStatus.Foreground = brush;
                                                btnOK.IsEnabled = true;
                                            }));
                                            copyIsSuccess = false;
                                            break;
                                        }
                                        string pdfInvoiceCode = string.Empty;
                                        ResponseOCXResult rResult = WSInterface.AnalyzeFPDownloadRequest(dataLine, destinationDirectory, copyFile.NSRSBH, copyFile.DSPTBM, copyFile.PTBM, copyFile.SQM, copyFile.ZCM, ref pdfInvoiceCode);
                                        // Only return code 0000 marks the record finished with 1.
                                        // Any other code is logged, and the record stays
                                        // unfinished for the next scan.
                                        if (rResult.ReturnCode == "0000")
                                        {
                                            copyFile.ISFINISHED = "1";
                                            copyFileImpl.FinishPDF(copyFile);
                                            updated = true;
                                        }
                                        else
                                        {
                                            LogHelper.Write("NSRSBH：" + copyFile.NSRSBH + " DATE:" + copyFile.BLLDATE + " FILENAME:" + copyFile.FILENAME + " Generate invoice Pdf failure get resultcode is "
                                                + rResult.ReturnCode + Environment.NewLine + " Message: " + rResult.ReturnInfo);
                                        }
                                    }
                                    else
                                    {
                                        // Files whose invoice status is not 0 are stored with
                                        // ISFINISHED 2 instead of 1, which keeps them apart from
                                        // records that produced a PDF.
                                        copyFile.ISFINISHED = "2";
                                        copyFileImpl.FinishPDF(copyFile);
                                    }
                                }
                            }
                        }
                    }
                    if (!copyIsSuccess)
                    {
                        return;
                    }
                    // Reaching here means the pass ended without a configuration error. The status
                    // is reset, the folder view is refreshed only when at least one PDF was made,
                    // and btnOK is re-enabled to end the scan.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        lblStatus.Content = "扫描完成";
                        Color color = (Color)ColorConverter.ConvertFromString("#7F828A");
                        Brush brush = new SolidColorBrush(color);
                        lblStatus.Foreground = brush;
                        if (updated)
                        {
                            cbNSRSBH_SelectionChanged(null, null);
                        }
                        btnOK.IsEnabled = true;
                    }));
                    return;
                }
                else
                {
                    Thread.Sleep(1000);
                }

            }
        }

        /// <summary>
        /// 解析文件生成请求报文
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string CollectFileXML(string path)
        {
            // result stays empty unless parsing reaches a decision, so both a read failure and a
            // null deserialized head return an empty string.
            var result = string.Empty;
            try
            {
                XmlDocument fileDocument = new XmlDocument();
                // With no resolver, the loader does not fetch external resources such as DTDs or
                // entities that the file refers to.
                fileDocument.XmlResolver = null;
                fileDocument.Load(path);

                // A file with no COMMON_FPKJ_FPT node gives a null node here; reading OuterXml
                // then throws, and the catch returns an empty string.
                var fptNode = fileDocument.SelectSingleNode("//COMMON_FPKJ_FPT");

                var fptObj = XmlHelper.XmlDeserialize<FpkjfptDataObject>(fptNode.OuterXml, Encoding.UTF8);
                int skpszxhxxz = 0;

                if (fptObj != null)
                {
                    if (fptObj.FPZT == "0")
                    {
                        StringBuilder skpszxhxxzStr = new StringBuilder();
                        XmlNodeList dataNodeList = fileDocument.SelectNodes("//COMMON_FPKJ_XMXX");
                        if (dataNodeList.Count > 0)
                        {
                            // size counts all item nodes, while only items that deserialize to a
                            // non-null object add an element below.
                            skpszxhxxz = dataNodeList.Count;
                            foreach (XmlNode dataNode in dataNodeList)
                            {
                                var detailObj = XmlHelper.XmlDeserialize<FpkjmxDataObject>(dataNode.OuterXml, Encoding.UTF8);

                                if (detailObj != null)
                                {
                                    if (string.IsNullOrEmpty(detailObj.FPHXZ))
                                    {
                                        detailObj.FPHXZ = "0";
                                    }

                                    // Item name, model and unit are HTML-encoded, the other values
                                    // go in as they are, and KCE is always empty.
                                    skpszxhxxzStr.AppendFormat("<FPQZ_XMXX class=\"FPQZ_XMXX\"><FPHXZ>{0}</FPHXZ><XMMC>{1}</XMMC><GGXH>{2}</GGXH><DW>{3}</DW><XMSL>{4}</XMSL><XMDJ>{5}</XMDJ><XMJE>{6}</XMJE><SL>{7}</SL><SE>{8}</SE><HSBZ>{9}</HSBZ><SPBM>{10}</SPBM><ZXBM>{11}</ZXBM><YHZCBS>{12}</YHZCBS><LSLBS>{13}</LSLBS><ZZSTSGL>{14}</ZZSTSGL><KCE>{15}</KCE></FPQZ_XMXX>", detailObj.FPHXZ, HttpUtility.HtmlEncode(detailObj.SPMC), HttpUtility.HtmlEncode(detailObj.GGXH), HttpUtility.HtmlEncode(detailObj.JLDW), detailObj.SL, detailObj.DJ, detailObj.JE, detailObj.SLV, detailObj.SE, detailObj.HSBZ, detailObj.SPBM, detailObj.ZXBM, detailObj.YHZCBS, detailObj.LSLBS, detailObj.ZZSTSGL, "");
                                }
                            }
                        }
                        double jshj = 0;
                        // A JSHJ that fails to parse leaves jshj at 0, which counts as a normal
                        // invoice. KPLX is 0 for totals of zero or more and 1 for negative totals,
                        // so -10.5 gives 1.
                        double.TryParse(fptObj.JSHJ, out jshj);

                        // Char 2 separates each key from its value and char 3 separates the pairs.
                        // The text is UTF-8 encoded, converted to Base64 and placed in FPQZ_INFO
                        // through argument 31.
                        string renViewString = "SJLY" + Convert.ToChar(2) + "01-单机版开票" + Convert.ToChar(3) +
                                               "FPLX" + Convert.ToChar(2) + "01-增普";
                        Encoding encoder = Encoding.GetEncoding("utf-8");
                        byte[] sourceByte = encoder.GetBytes(renViewString);
                        var renView = Convert.ToBase64String(sourceByte);
                        // FPQQLSH is FPDM followed by FPHM. FPMW and the text values are
                        // HTML-encoded; the other values are inserted as they are.
                        result =
                            string.Format(
                                @"<REQUEST_FPQZ class=""REQUEST_FPQZ""><FPQZ_INFO>{31}</FPQZ_INFO><FPQZ_FPT class=""FPQZ_FPT""><FPQQLSH>{0}</FPQQLSH><KPLX>{1}</KPLX><DKBZ>{34}</DKBZ><SGBZ>{35}</SGBZ><BMB_BBH>{30}</BMB_BBH><QD_BZ>{32}</QD_BZ><QDXMMC>{33}</QDXMMC><XSF_NSRSBH>{2}</XSF_NSRSBH><XSF_MC>{3}</XSF_MC><XSF_DZDH>{4}</XSF_DZDH><XSF_YHZH>{5}</XSF_YHZH><GMF_NSRSBH>{6}</GMF_NSRSBH><GMF_MC>{7}</GMF_MC><GMF_DZDH>{8}</GMF_DZDH><GMF_YHZH>{9}</GMF_YHZH><KPR>{10}</KPR><SKR>{11}</SKR><FHR>{12}</FHR><YFP_DM>{13}</YFP_DM><YFP_HM>{14}</YFP_HM><JSHJ>{15}</JSHJ><HJJE>{16}</HJJE><HJSE>{17}</HJSE><BZ>{18}</BZ><FPZT>{19}</FPZT><JQBH>{20}</JQBH><FP_DM>{21}</FP_DM><FP_HM>{22}</FP_HM><KPRQ>{23}</KPRQ><FP_MW>{24}</FP_MW><JYM>{25}</JYM><EWM>{26}</EWM><PDF_XZFS>{27}</PDF_XZFS></FPQZ_FPT><FPQZ_XMXXS class=""FPQZ_XMXX;"" size=""{28}"">{29}</FPQZ_XMXXS></REQUEST_FPQZ>",
                                fptObj.FPDM + fptObj.FPHM, jshj >= 0 ? "0" : "1", fptObj.XSF_NSRSBH, HttpUtility.HtmlEncode(fptObj.XSF_MC),
                                HttpUtility.HtmlEncode(fptObj.XSF_DZDH), HttpUtility.HtmlEncode(fptObj.XSF_YHZH), fptObj.GMF_NSRSBH, HttpUtility.HtmlEncode(fptObj.GMF_MC), HttpUtility.HtmlEncode(fptObj.GMF_DZDH), HttpUtility.HtmlEncode(fptObj.GMF_YHZH), HttpUtility.HtmlEncode(fptObj.KPR), HttpUtility.HtmlEncode(fptObj.SKR), HttpUtility.HtmlEncode(fptObj.FHR),
                                "", "", fptObj.JSHJ, fptObj.HJJE, fptObj.HJSE, HttpUtility.HtmlEncode(fptObj.BZ), fptObj.FPZT, fptObj.JQBH, fptObj.FPDM, fptObj.FPHM, fptObj.KPRQ, HttpUtility.HtmlEncode(fptObj.FPMW), fptObj.JYM, fptObj.EWM, "1", skpszxhxxz, skpszxhxxzStr.ToString(), fptObj.BMB_BBH, renView, "", "", "", "");
                    }
                    else
                    {
                        // Any status other than 0 yields "-1", which DownloadPdf treats as a file
                        // to close without sending a request.
                        result = "-1";
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Write("读取文件:" + path + "失败 " + ex.Message + Environment.NewLine + ex.StackTrace);
                return result;
            }
        }

        /// <summary>
        /// Builds an 18-character id: the last two characters of strDSPTBM followed by a 16-digit
        /// timestamp, so for ABC12 it starts with 12. strDSPTBM needs at least two characters, or
        /// Substring throws.
        /// </summary>
        private string GetFPQQLSH(string strDSPTBM)
        {

            return strDSPTBM.Substring(strDSPTBM.Length - 2, 2) + DateTime.Now.ToString("yyMMddHHmmssffff");
        }

        /// <summary>
        /// Runs on a background thread. Each copy target is StartupPath\DownloadFiles\NSRSBH, and
        /// each source is the OutPutFile\EInvExportFile folder under every path that
        /// RegeditHelper.Read returns for the taxpayer.
        /// </summary>
        private void DownloadFiles()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                lblStatus.Content = "正在扫描，请稍后...";
                Color color = (Color)ColorConverter.ConvertFromString("#7F828A");
                Brush brush = new SolidColorBrush(color);
                lblStatus.Foreground = brush;
            }));
            var configList = configImpl.GetAllList();
            // With no taxpayers configured, the scan fails here. Clearing copyIsSuccess is what
            // lets DownloadPdf leave its wait loop, because copyFileIsFinished is never set on
            // this path.
            if (configList.Count == 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    lblStatus.Content = "未发现纳税人信息,请先配置纳税人信息";
                    Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                    Brush brush = new SolidColorBrush(color);
                    lblStatus.Foreground = brush;
                    btnOK.IsEnabled = true;
                }));
                copyIsSuccess = false;
                return;
            }
            foreach (var c in configList)
            {
                // copyFile reports failure through copyIsSuccess rather than by throwing, so the
                // flag is checked before each taxpayer to stop the scan at the first failure.
                if (!copyIsSuccess)
                {
                    return;
                }
                var pList = RegeditHelper.Read(c.NSRSBH);
                // A null list skips the taxpayer without an error.
                if (pList != null)
                {
                    foreach (var str in pList)
                    {
                        string result = str;
                        string sourceDirectory = result + @"\OutPutFile\EInvExportFile\";
                        string destDirectory = System.Windows.Forms.Application.StartupPath + @"\DownloadFiles\" + c.NSRSBH + "\\";
                        try
                        {
                            copyDirectory(sourceDirectory, destDirectory, c.NSRSBH);
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                lblStatus.Content = "纳税人" + c.NSRSBH + "文件拷贝未成功";
                                Color color = (Color)ColorConverter.ConvertFromString("#FF3333");
                                Brush brush = new SolidColorBrush(color);
                                lblStatus.Foreground = brush;
                                LogHelper.Write("纳税人：" + c.NSRSBH + "文件拷贝未成功" + ex.Message + Environment.NewLine + ex.StackTrace);
                                btnOK.IsEnabled = true;
                            }));
                            copyIsSuccess = false;
                            return;
                        }
                    }
                }
            }
            // Setting the flag only after every copy has run ensures that all files and records of
            // this scan exist before DownloadPdf starts making PDFs.
            Thread.Sleep(1000);
            copyFileIsFinished = true;
        }

        /// <summary>
        /// cb控件输入关键字之后刷新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbNSRSBH_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Filters taxpayers by the typed text as a substring on every key release and opens
            // the drop-down. The filtered list lacks the blank ID -1 entry that BindCB adds.
            string nsrsbh = cbNSRSBH.Text.Trim();
            var configList = configImpl.GetAllList().FindAll(s => s.NSRSBH.Contains(nsrsbh));
            cbNSRSBH.ItemsSource = configList;
            cbNSRSBH.IsDropDownOpen = true;

            // Empty text matches every taxpayer, so the selection is cleared instead of being left
            // on an old item.
            if (string.IsNullOrEmpty(nsrsbh))
            {
                cbNSRSBH.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// 改变路径
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbNSRSBH_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also called from DownloadPdf with null arguments to refresh the view after new PDFs;
            // it reads only the current SelectedItem.
            Application.DataObjects.ConfigDataObject config = cbNSRSBH.SelectedItem as Application.DataObjects.ConfigDataObject;
            if (config != null)
            {
                // ID -1 is the blank entry inserted by BindCB, and choosing it clears the view.
                if (config.ID != -1)
                {
                    ISysConfigService systemConfigImpl = new SysConfigImpl();
                    var fileDownloadFolder = string.Empty;

                    if (systemConfigImpl.Exist())
                    {
                        fileDownloadFolder = systemConfigImpl.Get().Config2;
                        fileDownloadFolder = fileDownloadFolder ?? "";
                    }
                    string destinationDirectory = (fileDownloadFolder.Trim() == string.Empty ? System.Windows.Forms.Application.StartupPath + @"\DownloadPDFs\" : fileDownloadFolder + @"\") + config.NSRSBH + "\\";
                    string path = "";
                    // Opens the most specific folder that exists: today's yyyyMMdd folder under
                    // the current year, then the year folder, then the taxpayer root, which is
                    // created if needed.
                    if (System.IO.Directory.Exists(destinationDirectory + DateTime.Now.Year + @"\" + DateTime.Now.ToString("yyyyMMdd")))
                        path = destinationDirectory + DateTime.Now.Year + @"\" + DateTime.Now.ToString("yyyyMMdd");
                    else if (System.IO.Directory.Exists(destinationDirectory + DateTime.Now.Year))
                        path = destinationDirectory + DateTime.Now.Year;
                    else
                    {
                        if (!System.IO.Directory.Exists(destinationDirectory))
                            System.IO.Directory.CreateDirectory(destinationDirectory);
                        path = destinationDirectory;
                    }
                    if (path != "")
                    {
                        fileDirectory.openDirectory(path, config.NSRSBH);
                    }
                }
                else
                {
                    fileDirectory.ClearDir();
                }
            }
        }

        /// <summary>
        /// 把纳税人识别号绑定到下拉列表框
        /// </summary>
        private void BindCB()
        {
            // A blank entry with ID -1 goes first so the box can show no taxpayer, and
            // cbNSRSBH_SelectionChanged clears the view when it is chosen. The box displays the
            // tax number and yields the ID as its selected value.
            List<Application.DataObjects.ConfigDataObject> serverList = configImpl.GetAllList();
            serverList.Insert(0, new Application.DataObjects.ConfigDataObject() { ID = -1, NSRSBH = string.Empty });
            cbNSRSBH.ItemsSource = serverList;
            cbNSRSBH.SelectedValuePath = "ID";
            cbNSRSBH.DisplayMemberPath = "NSRSBH";
        }
    }
}
