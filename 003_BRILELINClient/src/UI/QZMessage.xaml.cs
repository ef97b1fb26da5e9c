/*
 * Shows a modal prompt dialog whose text may be a pipe-delimited invoice error, and can regenerate
 * the electronic invoice PDF in the background. The constructor splits the message and fills
 * either the plain text block or the invoice code, number, error-code and reason fields. For error
 * codes 8004 to 8009 it keeps the invoice code and number so the regeneration can use them.
 * Clicking the cancel button closes the dialog and starts NewRegenerate on a background thread,
 * which rebuilds copy records from the download records and calls the PDF generator. The dialog
 * also follows the main window's show/hide event until it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BRILELIN.Core.Logging;

namespace BRILELIN.Client.UI
{
    using BRILELIN.Application.DataObjects;
    using BRILELIN.Application.Implementation;
    using BRILELIN.Application.Implementations;
    using BRILELIN.Application.Services;
    using BRILELIN.Client.Library;
    using BRILELIN.Client.Resources.xskin;
    using System.Windows.Documents;

    /// <summary>
    /// 自定义提示框
    /// </summary>
    public partial class QZMessage : MessageWindow
    {
        #region 属性
        /// <summary>
        /// Service instances are created per dialog and are used only by the background
        /// regeneration.
        /// </summary>
        public IConfigService ConfigService = new ConfigImpl();

        public IDownloadPdfService DownloadPdfService = new DownloadPdfImpl();

        public ICopyFileService CopyFileService = new CopyFileImpl();
        /// <summary>
        /// 发票代码
        /// </summary>
        public string fpdm { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        public string fphm { get; set; }
        #endregion

        #region 显示窗口
        /// <summary>
        /// 显示窗口
        /// </summary>
        /// <param name="msgText">消息内容</param>
        /// <param name="caption">窗口Title</param>
        /// <param name="msgBoxButtons">按钮布局</param>
        /// <param name="msgBoxIcon">图标</param>
        /// <returns></returns>
        public static bool? Show(object obj, string msgText, string caption, QZMessageBoxExButtons msgBoxButtons, QZMessageBoxExIcon msgBoxIcon)
        {
            // ShowDialog blocks until a button sets DialogResult or the window closes, so the
            // caller gets the button outcome directly; Topmost keeps the prompt above other
            // windows.
            QZMessage win = new QZMessage(msgText, caption, msgBoxIcon, msgBoxButtons);
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.Topmost = true;
            win.ShowDialog();
            return win.DialogResult;
        }

        /// <summary>
        /// 显示窗口
        /// </summary>
        /// <param name="msgText">消息内容</param>
        /// <param name="caption">caption</param>
        /// <param name="msgBoxButtons">按钮布局</param>
        /// <param name="msgBoxIcon">图标</param>
        /// <returns></returns>
        public static bool? Show(string msgText = "请输入提示信息", string caption = "提示", QZMessageBoxExButtons msgBoxButtons = QZMessageBoxExButtons.OK, QZMessageBoxExIcon msgBoxIcon = QZMessageBoxExIcon.Information)
        {
            // Delegates to the full overload with a null first argument, which that overload never
            // reads.
            return QZMessage.Show(null, msgText, caption, msgBoxButtons, msgBoxIcon);
        }
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="msg">msg</param>
        /// <param name="caption">caption</param>
        /// <param name="msgBoxIcon">图标</param>
        /// <param name="msgBoxButtons">按钮布局</param>
        public QZMessage(string msg, string caption, QZMessageBoxExIcon msgBoxIcon, QZMessageBoxExButtons msgBoxButtons)
        {
         
            InitializeComponent();

            this.Title = caption;

            // Parts decide the layout: one part is plain text with the PDF panel hidden, three are
            // code, number and message, and four or more add an error code. With exactly two parts
            // neither branch runs, so the text fields stay empty and the PDF panel stays visible.
            string[] arr = msg.Split('|');
            if (arr.Length <= 1)
            {
                this.msgBlock.Text = msg;
                this.msgPDF.Visibility = System.Windows.Visibility.Hidden;
            }
            if (arr.Length == 3)
            {
                this.FPDM.Text = arr[0];
                this.FPHM.Text = arr[1];
                this.Mess.Text = arr[2];
                this.Notice.Text = "";
            }
            if (arr.Length >= 4)
            {
                this.FPDM.Text = arr[0];
                this.FPHM.Text = arr[1];
                // The label prefixes are stripped so the code can be compared as bare digits, e.g.
                // "错误代码： 8005" becomes "8005".
                this.Code.Text = arr[2].Replace("错误代码：", "").Trim();
                this.Mess.Text = arr[3].Replace("错误原因：", "").Trim();
                // Only for these codes are fpdm and fphm set, which are the keys NewRegenerate
                // queries with.
                if (this.Code.Text == "8004"||this.Code.Text == "8005" || this.Code.Text == "8006" || this.Code.Text == "8007" || this.Code.Text == "8008" || this.Code.Text == "8009")
                {
                    this.fpdm = arr[0];
                    this.fphm = arr[1];
                    this.Notice.Text = "请检查网络设置，并点击【重试】按钮重试生成！";
                    //将按钮改为是或否
                    msgBoxButtons = QZMessageBoxExButtons.YesNo;
                }
              
            }

            // The second check overrides the first: a 200-character reason gives 450, a
            // 60-character one gives 350, and 40 or fewer keep the designed height.
            if (this.Mess.Text.Length > 40)
            {
                this.Height = 350;
            }
            if (this.Mess.Text.Length > 150)
            {
                this.Height = 450;
            }
            // Only OK hides the cancel button and moves the confirm button into its place. YesNo,
            // including the switch forced by codes 8004 to 8009, keeps both buttons, so the cancel
            // button that starts regeneration stays reachable.
            switch (msgBoxButtons)
            {
                case QZMessageBoxExButtons.OK:
                    btnCs.Visibility = System.Windows.Visibility.Hidden;
                    btnYes.Style = FindResource("BtnQR") as Style;
                    var margin = new Thickness(345, 13, 0, 0);
                    btnYes.Margin =margin;
                    break;
                default:
                    break;
            }
            //监听MainWindow窗口事件
            MainWindow x = MainWindow.GetMainWindowInstance;
            // Subscribing here must be paired with the unsubscribe in BaseWindow_Closed, or the
            // main window would keep calling a closed dialog.
            if (x != null)
            {
                x.OnChildWindowShowOrHide += GetMainWindowInstance_OnChildWindowShowOrHide;
            }
        }
        #endregion

        #region 方法
        private void GetMainWindowInstance_OnChildWindowTopMost(object sender, EventArgs e)
        {
            this.Topmost = (bool)sender;
        }

        /// <summary>
        ///  窗口显示或隐藏的处理函数
        /// </summary>
        private void GetMainWindowInstance_OnChildWindowShowOrHide(object sender, EventArgs e)
        {
            // The event passes its flag as the sender, so any other sender type would throw on
            // this cast. True re-shows a hidden dialog modally and brings it to front, and false
            // only hides it.
            if ((bool)sender == true)
            {
                if (this.Visibility == System.Windows.Visibility.Hidden)
                {
                    this.ShowDialog();
                }
                this.Activate();
            }
            else
            {
                this.Hide();
            }
        }

        /// <summary>
        /// 是/重试
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// 取消/知道了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCs_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog, but the regeneration still starts
            // afterwards because it runs on its own thread.
            this.DialogResult = false;
            //点击知道了按钮重新触发下载pdf任务
            if (RegenerateFilesIsIdel)
            {
                // A background thread does not keep the process alive if the application exits
                // during generation.
                System.Threading.Thread RegenerateThread = new System.Threading.Thread(NewRegenerate);
                RegenerateThread.IsBackground = true;
                RegenerateThread.Start();
            }
        }

        /// <summary>
        /// Serializes regeneration runs. A second click before the flag below is cleared can still
        /// start another thread, but it waits here.
        /// </summary>
        private object lockRegeneratePdfFiles = new object();

        /// <summary>
        /// Cleared inside NewRegenerate and restored in its finally block, so a failed run does not
        /// block later retries.
        /// </summary>
        private bool RegenerateFilesIsIdel = true;

        /// <summary>
        /// 取消/知道了,若电子发票pdf生成失败则点击知道了后重新生成
        /// </summary>
        //屏蔽线程池
        private void NewRegenerate()
        {
            lock (this.lockRegeneratePdfFiles)
            {
                try
                {
                    RegenerateFilesIsIdel = false;
                    List<CopyFileDataObject> copyFiles = new List<CopyFileDataObject>();
                    ParaDownloadPdfDataObject para = new ParaDownloadPdfDataObject();
                    para.FPDM = this.fpdm;
                    para.FPHM = this.fphm;
                    int totalCount = 0;
                    //根据此发票代码、发票号码查询 电子发票文件下载明细表 中生成失败的空白部分
                    var listDownloadPdf = DownloadPdfService.GetListNew(para, 0, 10, out totalCount, "");
                    foreach (var downPdf in listDownloadPdf)
                    {
                        //把电子发票文件下载明细表 中生成失败的空白部分 转换为 电子发票文件复制明细表
                        CopyFileDataObject copyFile = new CopyFileDataObject();
                        var configdataobject = ConfigService.GetConfigDataObject(downPdf.NSRSBH);
                        //此处 ID 是 为了关联电子发票文件下载明细表(探物导出的文件)，故必须存储下载明细表的主键
                        copyFile.ID = downPdf.ID;
                        copyFile.NSRSBH = downPdf.NSRSBH;
                        copyFile.BLLYEAR = downPdf.BLLYEAR;
                        copyFile.BLLDATE = downPdf.BLLDATE.Replace("-", "");
                        // Empty platform codes from the taxpayer's configuration default to "1".
                        copyFile.DSPTBM = string.IsNullOrEmpty(configdataobject.DSPTBM) ? "1" : configdataobject.DSPTBM;
                        copyFile.PTBM = string.IsNullOrEmpty(configdataobject.PTBM) ? "1" : configdataobject.PTBM;
                        copyFile.SQM = configdataobject.SQM;
                        copyFile.ZCM = string.IsNullOrEmpty(configdataobject.ZCM) ? "1" : configdataobject.ZCM;
                        copyFile.MACHINENO = downPdf.MACHINENO;
                        copyFile.FILEPATH = downPdf.FILEPATH;
                        copyFile.FILENAME = downPdf.FILENAME;
                        copyFile.ISFINISHED = "0";
                        //把电子发票文件下载明细表 中的 发票MX头、发票MX尾、单位代码 也一并转移过来
                        copyFile.BYZD4 = downPdf.BYZD4;
                        copyFile.BYZD5 = downPdf.BYZD5;
                        copyFile.BYZD6 = downPdf.BYZD6;
                        // PDF records are matched against existing copy records by file name
                        // without ".pdf" and the same taxpayer ID. On a match, that record's ID,
                        // path, name and finished flag replace the ones taken from the download
                        // record, so the existing copy entry is reused.
                        if (copyFile.FILENAME != null && copyFile.FILENAME.Contains(".pdf"))
                        {
                            var filename = copyFile.FILENAME.Replace(".pdf", "");
                            var listFile = CopyFileService.GetList(filename);
                            if (listFile.Count > 0)
                            {
                                var copyFileDataObject =
                                    listFile.Find(
                                        x => x.NSRSBH == copyFile.NSRSBH);
                                //把 电子发票文件复制明细表 中的和探物相关的字段整合后放入 电子发票文件复制明细表
                                if (copyFileDataObject != null)
                                {
                                    copyFile.ID = copyFileDataObject.ID;
                                    copyFile.FILEPATH = copyFileDataObject.FILEPATH;
                                    copyFile.FILENAME = copyFileDataObject.FILENAME;
                                    copyFile.ISFINISHED = copyFileDataObject.ISFINISHED;
                                    copyFile.BLLDATE = copyFile.BLLDATE.Replace("-", "");
                                    //把电子发票文件下载明细表 中的 发票MX头、发票MX尾、单位代码 也一并转移过来
                                    copyFile.BYZD4 = downPdf.BYZD4;
                                    copyFile.BYZD5 = downPdf.BYZD5;
                                    copyFile.BYZD6 = downPdf.BYZD6;
                                }
                            }
                        }
                        else
                        {
                            //根据发票类型 把电子发票文件下载明细表 生成了的 电子发票的路径和名字 也一并转移过来
                            //增值税普通发票-卷票 的路径和文件名是 BYZD2和BYZD1；其他发票-PDF的 路径和文件名是FILEPATH和FILENAME
                            copyFile.FILEPATH = downPdf.BYZD2;
                            copyFile.FILENAME = downPdf.BYZD1;
                        }
                        //状态无所谓，插入到复制文件的明细表的时候会根据主键ID判断是否重复，重复就覆盖，不重复就添加
                        copyFiles.Add(copyFile);
                    }

                    //根据电子发票文件复制明细表 生成全电发票版式文件(即电子发票pdf)
                    if (copyFiles.Count > 0)
                    {
                        List<string> NSRSBHlist = new List<string>();
                        bool flag;
                        bool isgenertelocalxml = false;
                        string resultInfotip = string.Empty;
                        bool pnflag = false;
                        //生成电子发票pdf文件
                        CopyFileLibrary.DownloadPdf(ref NSRSBHlist, out flag, ref  isgenertelocalxml, ref copyFiles,ref resultInfotip,ref pnflag);
                        // The first copy record's BYZD3 is the default message, and a non-empty
                        // resultInfotip replaces it.
                        string info = copyFiles.FirstOrDefault().BYZD3;
                        //如果pdf文件未生成成功，则弹出必要提示窗口，用于告诉用户
                        if (!string.IsNullOrEmpty(resultInfotip))
                        {
                            info = resultInfotip;
                        }
                        if (!string.IsNullOrEmpty(info))
                        {
                            // A new dialog is shown on the UI thread through Dispatcher.Invoke,
                            // since this thread cannot create windows. Prefixing code and number
                            // gives it the three-part layout, or the error-code layout if the
                            // message itself contains pipes.
                            this.Dispatcher.Invoke((Action)(() =>
                            {
                                info = this.fpdm + "|" + this.fphm + "|" + info;
                                QZMessage.Show(info);
                            }));
                            // When a message was shown, the run stops here and does not try to
                            // open a file.
                            return;
                        }
                        //尝试打开 电子发票pdf文件
                        //在"电子发票文件下载明细表"中，查询 此次生成的 电子发票pdf文件是否成功生成了，若也一并生成了，则打开该pdf
                        var list = DownloadPdfService.GetListNew(para, 0, 10, out totalCount, "");
                        if (list.Count > 0)
                        {
                            var filepath = list.FirstOrDefault();
                            if (!string.IsNullOrEmpty(filepath.FILEPATH))
                            {
                                // The path is opened only if it contains ".pdf" in any letter case
                                // and the file exists.
                                if (filepath.FILEPATH.ToLower().Contains(".pdf"))
                                {
                                    if (System.IO.File.Exists(filepath.FILEPATH))
                                    {
                                        System.Diagnostics.Process p = new System.Diagnostics.Process();
                                        p.StartInfo.FileName = filepath.FILEPATH;
                                        p.Start();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // All errors in the run are logged with the invoice code and number and are
                    // not shown to the user.
                    LogHelper.Write("发票代码："+this.fpdm+"  发票号码："+this.fphm+" 重试生成操作失败！" + ex.Message);
                }
                finally
                {
                    RegenerateFilesIsIdel = true;
                }

            }
        }

        /// <summary>
        /// 窗口关闭事件的处理函数
        /// </summary>
        private void BaseWindow_Closed(object sender, EventArgs e)
        {
            //解除监听MainWindow窗口事件
            MainWindow x = MainWindow.GetMainWindowInstance;
            if (x != null)
            {
                // Detaching drops the main window's reference to this dialog, so later show/hide
                // events no longer reach it.
                x.OnChildWindowShowOrHide -= GetMainWindowInstance_OnChildWindowShowOrHide;
            }
        }
        #endregion
    }
}
