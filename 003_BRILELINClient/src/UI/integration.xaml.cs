/*
 * Keeps a small, always-on-top button bar over an external invoice query window. The bar finds
 * that window by its title and reads its screen rectangle and child controls through Win32 calls.
 * A 10 ms DispatcherTimer keeps the bar at a fixed offset from the window's corner, hides it when
 * the window is gone or moved far off-screen, and drops topmost when the window loses focus. The
 * view and deliver buttons read the taxpayer ID, invoice code and invoice number from the window's
 * child controls by their vertical rank, then look up the PDF record through the download service.
 * An existing file is opened or handed to the delivery window; otherwise a background thread
 * regenerates the PDF or copies exported XML into a local folder and builds it, then finishes the
 * same view or deliver step. The key fields, PdfDataObject and config are shared by the UI thread
 * and those workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using BRILELIN.Client.UI;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.Services;
using BRILELIN.Application.DataObjects;
using BRILELIN.Common.Library;
using System.IO;
using System.Web;
using BRILELIN.Client.Library;
using BRILELIN.Common.Library.Enumerations;
using System.Windows.Threading;
using BRILELIN.Application.Implementation;
using System.Threading;
using BRILELIN.Core.Logging;

using FpkjfptDataObject = BRILELIN.Application.DataObjects.InvoiceHeaderDataObject;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// 集成窗体
    /// </summary>
    public partial class Integration : Window
    {
        private List<IntPtr> listWnd = new List<IntPtr>();

        public System.Windows.Forms.NotifyIcon MyNotifyIcon;
        /// <summary>
        /// Invoice record from the latest BindCB call; FPPush, ALLthread, RegePdf, DownloadFiles
        /// and the worker threads all read it.
        /// </summary>
        public DownloadPdfDataObject PdfDataObject;

        #region 使用windows api定位电票程序右上角
        /// <summary>
        /// Win32 imports used to find the target window by title and to read its screen rectangle
        /// and child controls.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Despite its name this is bound to GetWindowRect, so ct receives the whole window's
        /// rectangle in screen pixels rather than client coordinates; every offset below is
        /// measured from that window's top.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        public static extern bool GetClientRect(IntPtr ip, ref RECT ct);

        /// <summary>
        /// Sequential layout of four 32-bit ints matches the Win32 RECT, so the struct can be
        /// passed by ref to the imported call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }
        }

        /// <summary>
        /// Callback shape for EnumChildWindows, which calls it once for each child and descendant
        /// window; returning true continues the enumeration.
        /// </summary>
        public delegate bool CallBack(IntPtr hwnd, int lParam);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern IntPtr EnumChildWindows(IntPtr hWndParent, CallBack lpEnumFunc, int lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder lpString, int cch);

        [DllImport("user32.dll ", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nlndex);
        const int WS_EX_TOPMOST = 0x00000008;

        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Field-by-field comparison; timer_Tick uses it to tell whether the target window moved or
        /// changed size since the last tick.
        /// </summary>
        private bool equal(RECT a, RECT b)
        {
            if (a.left != b.left) return false;
            if (a.top != b.top) return false;
            if (a.bottom != b.bottom) return false;
            if (a.right != b.right) return false;
            return true;
        }

        /// <summary>
        /// 获取程序对象
        /// </summary>
        /// <returns></returns>
        private IntPtr getCXJM()
        {
            // Tries four titles in a fixed order and returns the first window found. The first two
            // titles clear sgbz and the last two set it, which changes the control CallBackProc
            // reads the taxpayer ID from. When no title matches, IntPtr.Zero is returned and sgbz
            // keeps its old value.
            IntPtr iptr = IntPtr.Zero;
            iptr = FindWindow(null, "电子增值税普通发票查询");
            if (iptr != IntPtr.Zero)
            {
                sgbz = false;
                return iptr;
            }

            iptr = FindWindow(null, "增值税电子普通发票查询");
            if (iptr != IntPtr.Zero)
            {
                sgbz = false;
                return iptr;
            }

            iptr = FindWindow(null, "电子收购发票查询");
            if (iptr != IntPtr.Zero)
            {
                sgbz = true;
                return iptr;
            }

            iptr = FindWindow(null, "收购电子发票查询");
            if (iptr != IntPtr.Zero)
            {
                sgbz = true;
                return iptr;
            }
            return iptr;
        }

        #endregion

        /// <summary>
        /// True once the bar has been shown over the current target; cleared whenever the target
        /// disappears, so the next reappearance waits 300 ms in timer_Tick.
        /// </summary>
        private bool zai = false;
        /// <summary>
        /// Set by timer_Tick: true while the target window is the foreground window.
        /// </summary>
        private bool mainactive = false;
        /// <summary>
        /// Set by getCXJM from whichever title matched.
        /// </summary>
        private bool sgbz = false;//收购标志
        /// <summary>
        /// After CollectProc it equals the number of child windows enumerated; CallBackProc does
        /// not advance it and reads it as that count.
        /// </summary>
        private int Ctrl_i = 0;//回调函数中索引

        /// <summary>
        /// Appends data plus a newline to the file at path, creating the file if it is absent, then
        /// flushes and closes both streams.
        /// </summary>
        public void Write(string path, string data)
        {
            FileStream fs = new FileStream(path, FileMode.Append);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(data);
            sw.Flush();
            sw.Close();
            fs.Close();
        }

        /// <summary>
        /// 获取纳税人识别号
        /// </summary>
        /// <returns></returns>
        private bool CallBackProc(IntPtr hWnd, int lParam)
        {
            // Second enumeration pass, run after CollectProc filled heightOfCtrl and Array.Sort
            // ordered it, so heightOfCtrl[k] is the k-th smallest top offset. A child whose offset
            // equals the entry at a fixed rank gives its text to a field: rank 6 gives fphm and
            // rank 5 gives fpdm. When two children share one offset, the later one enumerated
            // wins.
            System.Text.StringBuilder title = new System.Text.StringBuilder(256);
            GetWindowText(hWnd, title, title.Capacity);

            RECT ct = new RECT();
            GetClientRect(hWnd, ref ct);
            //量化排序后的下标找到纳税人识别号，发票代码，发票号码的具体位置
            int h = ct.top - kaip_rect.top;
            if (h == heightOfCtrl[6])
            {
                this.fphm = title.ToString();
            }
            if (h == heightOfCtrl[5])
            {
                this.fpdm = title.ToString();
            }

            // For purchase windows (sgbz) the taxpayer ID is the control at rank 15.
            if (sgbz && h == heightOfCtrl[15])
            {
                this.nsrsbh = title.ToString();
            }
            // Otherwise the rank depends on the child count: 39 children use rank 29 and 40
            // children use rank 30. Any other count leaves nsrsbh holding the value from the
            // previous click.
            if (!sgbz)
            {
                if (h == heightOfCtrl[29] && Ctrl_i == 39)
                {
                    this.nsrsbh = title.ToString();
                }

                if (h == heightOfCtrl[30] && Ctrl_i == 40)
                {
                    this.nsrsbh = title.ToString();
                }
            }
           
            return true;
        }

        /// <summary>
        /// 根据纳税人识别号、发票代码、发票号码获取PDF文件路径
        /// </summary>
        /// <param name="NSRSBH">纳税人识别号</param>
        /// <param name="FPDM">发票代码</param>
        /// <param name="FPHM">发票号码</param>
        /// <returns></returns>
        private string BindCB(string NSRSBH, string FPDM, string FPHM)
        {
            // Clears PdfPath, asks the download service for the first page of up to 10 records
            // matching the three keys, and takes the first record. PdfDataObject is replaced only
            // when a record comes back, so callers null it first. PdfPath is set only when
            // FILEPATH contains ".pdf" in any letter case; otherwise "" is returned.
            PdfPath = "";
            ParaDownloadPdfDataObject para = new ParaDownloadPdfDataObject();
            para.NSRSBH = NSRSBH;
            para.FPDM = FPDM;
            para.FPHM = FPHM;
            int total = 0;
            List<DownloadPdfDataObject> pdflist = DownloadPdfService.GetListNew(para, 0, 10, out total, "");
            if (pdflist.Count > 0)
            {
                PdfDataObject = pdflist.FirstOrDefault();
                if (!string.IsNullOrEmpty(PdfDataObject.FILEPATH) && PdfDataObject.FILEPATH.ToLower().Contains(".pdf"))
                {
                    PdfPath = PdfDataObject.FILEPATH;
                }
            }
            return PdfPath;
        }

      
        private bool CollectProc(IntPtr hWnd, int lParam)
        {
            // First enumeration pass: stores each child's top offset from the target's top in the
            // next slot, e.g. target top 200 and child top 260 store 60. Ctrl_i must be reset to 0
            // and the array refilled by reload before each pass.
            RECT ct = new RECT();
            GetClientRect(hWnd, ref ct);

            int d = ct.top - kaip_rect.top;
            heightOfCtrl[Ctrl_i] = d;
            Ctrl_i++;

            return true;
        }

        //记录控件到窗口顶部的距离，用来定位控件
        private int[] heightOfCtrl = new int[40];

        private void reload(int[] arr)
        {
            // Fills every slot with 1000, so after Array.Sort the unused slots sort after any
            // offset below 1000 and do not shift the ranks CallBackProc reads.
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = 1000;
            }
        }
        //存储开票服务器上的数据（id nsrsbh fpdm fphm pdfpath）

        public string nsrsbh { get; set; }
        /// <summary>
        /// fpdm, fphm and nsrsbh are filled by CallBackProc and read by BindCB, DownloadFiles and
        /// the worker threads.
        /// </summary>
        public string fpdm { get; set; }
        public string fphm { get; set; }

        /// <summary>
        /// Path chosen by the latest BindCB call; "" when no PDF record or path was found.
        /// </summary>
        public string PdfPath { get; set; }

        public int ISPDF { get; set; }   //是否储存pdf文件

        /// <summary>
        /// Holds the message RegePdf returns; nothing here clears it between calls.
        /// </summary>
        public string ReturnMessage { get; set; }   //提示信息

        public IConfigService ConfigService = new ConfigImpl();

        public IDownloadPdfService DownloadPdfService = new DownloadPdfImpl();

        public ICopyFileService CopyFileService = new CopyFileImpl();

        public IPathConfigService PathConfigService = new PathConfigImpl();

        /// <summary>
        /// 配置信息数据实体
        /// </summary>
        public ConfigDataObject config;

        #region 锁
        private object lockDownloadPdf = new object();
        /// <summary>
        /// Each worker method takes its own lock, so two downloads or two regenerations run one
        /// after another, while a download and a regeneration may overlap.
        /// </summary>
        private object lockDownloadFiles = new object();
        private object lockRegeneratePdfFiles = new object();
        #endregion

        private DownloadPdfDataObject regeneratePdfData;   //最近交给重新生成线程的记录

        #region 标识线程的运行
        /// <summary>
        /// Each flag is set false while a worker of that kind runs and back to true in its finally
        /// block.
        /// </summary>
        private bool RegenerateFilesIsIdel = true;   //重新生成文件是否处于闲置状态
        private bool downloadFilesIsIdel = true;   //下载的文件是否处于闲置状态
        #endregion

        /// <summary>
        /// Polls the target window every 10 ms on the UI thread; see timer_Tick.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Last seen screen rectangle of the target; reDrew places the bar from it, and the
        /// enumeration callbacks measure offsets from its top.
        /// </summary>
        private RECT kaip_rect = new RECT();
        /// <summary>
        /// 自定义构造函数
        /// </summary>
        public Integration()
        {
            //窗体至于顶层            
            this.Topmost = true;
            InitializeComponent();

            // Polling starts before the target check, so the bar follows the target even when it
            // opens later.
            timer.Interval = TimeSpan.FromMilliseconds(10);
            timer.Tick += timer_Tick;
            timer.Start();
            // Each time this bar is constructed, Finish shows or restores the main window.
            Finish();

            // When the target is already open, the bar is placed at once instead of waiting for
            // the first tick.
            IntPtr ipCXJM = getCXJM();
            if (ipCXJM == IntPtr.Zero) return;

            zai = false;
            GetClientRect(ipCXJM, ref kaip_rect);
            reDrew(kaip_rect);
        }

        public ConfigImpl configImp = new ConfigImpl();
        public void Finish()
        {
            // Scans the open windows and keeps the last MainWindow found. With none it creates and
            // shows one; otherwise it restores the existing one through its notify-icon
            // double-click handler.
            MainWindow main = null;
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                if (win is MainWindow)
                {
                    main = (win as MainWindow);
                }

            }
            if (main == null)
            {
                main = new MainWindow();
                main.Show();
            }
            else
            {
                main.OnNotifyIconDoubleClick(null, null);
            }
        }
        /// <summary>
        /// 程序初始化
        /// </summary>
        private void Initial()
        {
        }
        /// <summary>
        /// 程序初始化窗口加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CommonMethod.InitialNSRInfo(configImp);
        }

        public static bool CheckIsTopMost(IntPtr hWnd)
        {
            int exstyle = GetWindowLong(hWnd, WS_EX_TOPMOST);
            exstyle &= WS_EX_TOPMOST;

            if (exstyle == WS_EX_TOPMOST)
                return true;
            else
                return false;
        }

        /// <summary>
        /// 计数改变事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void timer_Tick(object sender, EventArgs e)
        {
            //判断是否获取到了接口集成程序

            IntPtr ip = getCXJM();
            // With no target the bar hides and zai is cleared, so the next appearance waits again.
            if (ip == IntPtr.Zero)
            {
                zai = false;
                this.Hide();
                return;
            }
            RECT jiancha = new RECT();
            GetClientRect(ip, ref jiancha);
            // GetWindowRect reports a minimised window far off-screen, so a top below -100 is
            // treated as not visible.
            if (jiancha.top < -100)
            {
                zai = false;
                this.Hide();
                return;
            }

            IntPtr ipactive = GetForegroundWindow();
            IntPtr m = FindWindow(null, this.Title);

            // When the target is not in front, only topmost is dropped, so the bar stays shown but
            // can be covered. Clicking the bar itself also lands here, because the bar then
            // becomes the foreground window.
            if (ipactive != ip)
            {
                mainactive = false;
                this.Topmost = false;
                return;
            }

            RECT ct = new RECT();
            GetClientRect(ip, ref ct);

            if (equal(ct, kaip_rect))
            {
                // The first time after being hidden, the bar sleeps 300 ms before showing; since
                // this is a DispatcherTimer tick, that blocks the UI thread.
                if (zai == false)
                {
                    zai = true;
                    System.Threading.Thread.Sleep(300);
                }

                this.Topmost = true;
                this.Show();

                mainactive = true;
                return;
            }
            else
            {
                // The target moved or was resized: the new rectangle is stored and the bar is
                // moved before it is shown.
                kaip_rect = ct;
                reDrew(kaip_rect);

                zai = true;
                mainactive = true;

                this.Topmost = true;
                this.Show();
            }

        }

        /// <summary>
        /// 程序窗口移动计算相对位置
        /// </summary>
        /// <param name="kaip"></param>
        private void reDrew(RECT kaip)
        {
            // Manual startup location lets Left and Top take effect. The bar sits 20 right of and
            // 39 below the target's top-left corner, e.g. a target at (300, 200) puts the bar at
            // (320, 239).
            this.WindowStartupLocation = WindowStartupLocation.Manual;

            this.Left = kaip.left + 20;
            this.Top = kaip.top + 39;
        }
        #region 按钮点击事件
        private void btnList_Click(object sender, RoutedEventArgs e)
        {
            // Same lookup as Finish: restores the main window, or creates it when none is open.
            MainWindow main = null;
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                if (win is MainWindow)
                {
                    main = (win as MainWindow);
                }

            }
            if (main == null)
            {
                main = new MainWindow();
                main.Show();
            }
            else
            {
                main.OnNotifyIconDoubleClick(null, null);
            }
        }
        /// <summary>
        /// 查看按钮，点击操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLook_Click(object sender, RoutedEventArgs e)
        {
            // Reads the three invoice keys from the target, then opens the PDF when its file
            // exists, or starts ALLthread with source 1 (view) to produce the file first.
            IntPtr ip = getCXJM();

            //先判断main程序是否打开
            if (ip == IntPtr.Zero)
            {
                return;
            }
            // Two passes are needed: the first collects every offset, the sort turns them into
            // ranks, and only then can the second pass match each control to its rank.
            Ctrl_i = 0;
            reload(heightOfCtrl);
            EnumChildWindows(ip, new CallBack(CollectProc), 0);

            Array.Sort(heightOfCtrl);
            EnumChildWindows(ip, new CallBack(CallBackProc), 0);
            string fileName = "";
            // Cleared so that ALLthread receives BindCB's record, or null when BindCB finds none.
            PdfDataObject = null;
            config = ConfigService.GetConfigDataObject(nsrsbh);
            // Without a config holding a ZCM for this taxpayer, the TabWindow is shown instead.
            if (config != null && !string.IsNullOrEmpty(config.ZCM))
            {
                fileName = BindCB(nsrsbh, fpdm, fphm);
                if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
                {
                    PDFLOOK(fileName);
                }
                else
                {
                    ALLthread(PdfDataObject, 1);
                }
            }
            else
            {
                // Every open TabWindow is raised; a new one is created only when none exists.
                TabWindow tab = null;
                foreach (Window win in System.Windows.Application.Current.Windows)
                {
                    if (win is TabWindow)
                    {
                        tab = (win as TabWindow);
                        tab.Topmost = true;
                        tab.Show();
                    }
                }
                if (tab == null)
                {
                    tab = new TabWindow();
                    tab.Topmost = true;        //窗口置于最顶层
                    tab.Show();
                }
            }
        }

        /// <summary>
        /// Thread that shows the waiting window; ALLthread aborts the previous one before starting
        /// another.
        /// </summary>
        public Thread PDFMessageOpen;

        /// <summary>
        /// Dispatcher.Invoke runs PDFMessage.Show on the UI thread, after which this thread ends;
        /// NewDownloadFiles and NewRegeneratePdf later close the PDFMessage windows.
        /// </summary>
        public void PdfOpenMessage()
        {
            this.Dispatcher.Invoke(
               new Action(() =>
               {
                   PDFMessage.Show();
               }));
        }

        /// <summary>
        /// 打开PDF文件
        /// </summary>
        /// <param name="Path"></param>
        public void PDFLOOK(string Path)
        {
            // Starts the path as a document, so the program associated with its file type opens
            // it; failures, including an empty path, are only logged.
            try
            {
                //打开新打开的PDF文件
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = Path;
                p.Start();
            }
            catch (Exception ex)
            {
                LogHelper.Write(Path + "打开操作失败！" + ex.Message);
            }
        }
        /// <summary>
        /// 交付按钮，点击操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPush_Click(object sender, RoutedEventArgs e)
        {
            // Reads the invoice keys the same way as btnLook_Click. With a ZCM config, an existing
            // PDF goes straight to FPPush; otherwise ALLthread runs with source 2 (deliver).
            // Exceptions are logged as delivery failures.
            IntPtr ip = getCXJM();

            if (ip == IntPtr.Zero)
            {
                return;
            }
            Ctrl_i = 0;
            reload(heightOfCtrl);
            EnumChildWindows(ip, new CallBack(CollectProc), 0);

            Array.Sort(heightOfCtrl);
            EnumChildWindows(ip, new CallBack(CallBackProc), 0);
            PdfDataObject = null;
            string redStr = "";

            try
            {
                config = ConfigService.GetConfigDataObject(nsrsbh);
                #region 交付
                if (config != null && !string.IsNullOrEmpty(config.ZCM))
                {
                    if (PdfDataObject == null)
                    {
                        // BindCB fills both PdfPath and PdfDataObject, which FPPush reads.
                        PdfPath = BindCB(nsrsbh, fpdm, fphm);
                    }
                    if (!string.IsNullOrEmpty(PdfPath) && System.IO.File.Exists(PdfPath))
                    {
                        FPPush();
                    }
                    else
                    {
                        ALLthread(PdfDataObject, 2);
                    }

                    #region 提示信息
                    if (!string.IsNullOrEmpty(redStr))
                    {
                        MessageBoxEx.Show(redStr, "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    }
                    #endregion
                }
                else
                {
                    TabWindow tab = null;
                    foreach (Window win in System.Windows.Application.Current.Windows)
                    {
                        if (win is TabWindow)
                        {
                            tab = (win as TabWindow);
                            tab.Topmost = true;
                            tab.Show();
                        }
                    }
                    if (tab == null)
                    {
                        tab = new TabWindow();
                        tab.Topmost = true;        //窗口置于最顶层
                        tab.Show();
                    }
                }
                #endregion
            }

            catch (Exception ex)
            {
                LogHelper.Write("发票交付失败： " + ex.ToString());
            }

        }

        private void ALLthread(DownloadPdfDataObject pdfobject, int source)
        {
            // Shows the waiting window on a new thread, aborting the previous one if it exists,
            // then picks a worker: ret 1 starts NewRegeneratePdf and ret 2 starts
            // NewDownloadFiles.
            int ret = 0;
            if (PDFMessageOpen != null)
                PDFMessageOpen.Abort();
            //打开新的窗口
            PDFMessageOpen = new System.Threading.Thread(PdfOpenMessage);
            PDFMessageOpen.Start();
            #region 判断是否符合条件：满足条件打开文件或者交付，不满则下载文件且打开或交付
            // ret becomes 1 in two cases: FILENAME contains ".pdf" and a copy record with the same
            // FPDM and FPHM points at an existing file, or FILENAME lacks ".pdf" and BYZD2 names
            // an existing file. A null record and every other case give 2.
            if (pdfobject != null)
            {
                if (pdfobject.FILENAME != null && pdfobject.FILENAME.Contains(".pdf"))
                {
                    // Every ".pdf" is removed before the lookup, e.g. "A_B.pdf" is looked up as
                    // "A_B".
                    string filename = pdfobject.FILENAME.Replace(".pdf", "");
                    List<CopyFileDataObject> copyfilelist = CopyFileService.GetList(filename);
                    // If no copy record has this file name, the export files are copied first.
                    if (copyfilelist.Count > 0)
                    {
                        CopyFileDataObject copydata = copyfilelist.Find(x => x.FPDM == pdfobject.FPDM && x.FPHM == pdfobject.FPHM);
                        if (copydata != null)
                        {
                            if (!string.IsNullOrEmpty(copydata.FILEPATH) && System.IO.File.Exists(copydata.FILEPATH))
                            {
                                ret = 1;
                            }
                            else
                            {
                                ret = 2;
                            }
                        }
                        else
                        {
                            ret = 2;
                        }
                    }
                    else
                    {
                        ret = 2;
                    }
                }
                else if (!string.IsNullOrEmpty(pdfobject.BYZD2) && System.IO.File.Exists(pdfobject.BYZD2))
                {
                    ret = 1;
                }
                else
                {
                    ret = 2;
                }
            }
            else
            {
                ret = 2;
            }
            if (ret == 1)
            {
                // Stored so that RegePdf still has the record if PdfDataObject has been cleared by
                // a later click when the thread runs.
                regeneratePdfData = pdfobject;
                //生成了文件
                Thread pdfthread = new Thread(NewRegeneratePdf);
                // Background threads do not keep the process alive; source (1 view, 2 deliver) is
                // passed through to the worker.
                pdfthread.IsBackground = true;
                pdfthread.Start(source);
            }

            if (ret == 2)
            {
                //没有生成文件
                Thread filesthread = new Thread(NewDownloadFiles);
                filesthread.IsBackground = true;
                filesthread.Start(source);
            }
            #endregion
        }

        private void FPPush()
        {
            try
            {
                // Does nothing without a record. It opens windows, so it must run on the UI
                // thread; the workers call it through Dispatcher.Invoke.
                if (PdfDataObject != null)
                {
                    string byzd1 = "";
                    // byzd1 comes from the record only when the record has an FPQQLSH; a non-empty
                    // BYZD1 in this taxpayer's config overrides it.
                    if (!string.IsNullOrEmpty(PdfDataObject.FPQQLSH))
                    {
                        byzd1 = PdfDataObject.BYZD1;
                    }
                    #region 配置信息
                    config = ConfigService.GetConfigDataObject(this.nsrsbh);
                    if (config != null && !string.IsNullOrEmpty(config.BYZD1))
                    {
                        byzd1 = config.BYZD1;
                    }
                    #endregion
                    // Six fields joined by '|': KPRQ as yyyyMMdd, FPDM, FPHM, byzd1, GHFMC and
                    // KPHJJE.
                    string urlPara = PdfDataObject.KPRQ.ToString("yyyyMMdd") + "|" + PdfDataObject.FPDM + "|" + PdfDataObject.FPHM + "|" + byzd1 + "|" + PdfDataObject.GHFMC + "|" + PdfDataObject.KPHJJE;
                    //BASE64编码（将“+”替换成“-”，“/”替换成“_”，去掉“=”）
                    urlPara = Convert.ToBase64String(BRILELIN.Common.Library.Common.EncryptString(urlPara, "")).Replace("+", "-").Replace("/", "_").Replace("=", "");
                    // The encoded text replaces the "$$$" placeholder in GlobalInfo.TemplateUrl;
                    // e.g. Base64 "ab+c/d==" becomes "ab-c_d" before insertion.
                    urlPara = GlobalInfo.TemplateUrl.Replace("$$$", urlPara);
                    // This local nsrsbh, taken from the record, hides the window's nsrsbh property
                    // for the rest of the block.
                    string nsrsbh = PdfDataObject.NSRSBH;
                    string fileName = PdfDataObject.FILENAME;
                    #region 判断交付类型电子发票交付
                    #region 打开交付页面
                    TabWindowDelivery deliveryWindow = null;
                    foreach (Window win in System.Windows.Application.Current.Windows)
                    {
                        if (win is TabWindowDelivery)
                        {
                            deliveryWindow = (win as TabWindowDelivery);
                        }
                    }
                    // A new delivery window receives the file name, taxpayer ID, URL, code and
                    // number, with "email" as the last argument; an open one is only raised and
                    // the user is told to close it.
                    if (deliveryWindow == null)
                    {
                        TabWindowDelivery tab = new TabWindowDelivery(fileName, nsrsbh, urlPara, PdfDataObject.FPDM, PdfDataObject.FPHM, "email");
                        tab.Topmost = true;        //窗口置于最顶层
                        tab.Show();
                    }
                    else
                    {
                        //只能有一个页面
                        deliveryWindow.Topmost = true;
                        MessageBoxEx.Show("电子发票交付页面已打开，请关闭后再进行该操作。", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    }
                    #endregion
                    #endregion
                }
            }
            catch (Exception ex)
            {
                LogHelper.Write("发票交付失败： " + ex.ToString());
            }
        }

        /// <summary>
        /// 批量下载XML文件（查看--线程）
        /// </summary>
        /// <param name="source">1：表示查看，2：表示交付</param>
        private void NewDownloadFiles(object source)
        {
            // The lock queues overlapping requests of this kind; the keys are read from the
            // window's fields when the thread gets the lock, not when it was started.
            lock (lockDownloadFiles)
            {
                try
                {
                    downloadFilesIsIdel = false;
                    string errorMessage = "";
                    DownloadFiles(nsrsbh, fpdm, fphm, ref errorMessage);

                    // After a one-second pause, every PDFMessage window is closed on the UI
                    // thread, on success and on error alike.
                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke(
                       new Action(() =>
                       {
                           foreach (Window win in System.Windows.Application.Current.Windows)
                           {
                               if (win is PDFMessage)
                               {
                                   (win as PDFMessage).Close();
                               }
                           }
                       }));

                    #region 提示框
                    // An error is shown as "fpdm|fphm|message" and ends the work without viewing
                    // or delivering.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            string sourceStr = fpdm + "|" + fphm + "|" + errorMessage;
                            QZMessage.Show(sourceStr, "提示", QZMessageBoxExButtons.OK, QZMessageBoxExIcon.Information);
                        }));
                        return;
                    }
                    #endregion

                    // source arrives as a boxed int, so it is compared through ToString: "1" views
                    // and "2" delivers.
                    if (source.ToString() == "1")
                    {
                        #region 查看

                        // BindCB runs again to fetch the record and path after the copy; PDFLOOK
                        // runs here on the worker thread.
                        string fileName = BindCB(nsrsbh, fpdm, fphm);
                        PDFLOOK(fileName);
                        #endregion
                    }
                    if (source.ToString() == "2")
                    {
                        #region 交付
                        // Refreshes PdfDataObject for FPPush, which then runs on the UI thread.
                        string pdffilePath = BindCB(nsrsbh, fpdm, fphm);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            FPPush();
                        }));
                        #endregion
                    }
                }
                finally
                {
                    downloadFilesIsIdel = true;
                }
            }
        }

        /// <summary>
        /// 重新文件生成方法（线程调用）
        /// </summary>
        /// <param name="source">1;表示查看，2表示交付</param>
        private void NewRegeneratePdf(object source)
        {
            // Same flow as NewDownloadFiles, except that RegePdf produces the message instead of
            // the copy step.
            lock (lockRegeneratePdfFiles)
            {
                try
                {
                    RegenerateFilesIsIdel = false;
                    string errorMessage = string.Empty;
                    errorMessage = RegePdf();

                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke(
                       new Action(() =>
                       {
                           foreach (Window win in System.Windows.Application.Current.Windows)
                           {
                               if (win is PDFMessage)
                               {
                                   (win as PDFMessage).Close();
                               }
                           }
                       }));

                    #region 提示框
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            string sourceStr = fpdm + "|" + fphm + "|" + errorMessage;
                            QZMessage.Show(sourceStr, "提示", QZMessageBoxExButtons.OK, QZMessageBoxExIcon.Information);
                        }));
                        return;
                    }
                    #endregion
                    if (source.ToString() == "1")
                    {
                        #region 查看

                        string fileName = BindCB(nsrsbh, fpdm, fphm);
                        PDFLOOK(fileName);
                        #endregion
                    }
                    if (source.ToString() == "2")
                    {
                        #region 交付
                        string pdffilePath = BindCB(nsrsbh, fpdm, fphm);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            FPPush();
                        }));
                        #endregion
                    }
                }
                finally
                {
                    RegenerateFilesIsIdel = true;
                }
            }
        }

        /// <summary>
        /// 重新生成pdf文件
        /// </summary>
        public string RegePdf()
        {
            // Builds one copy record from the current invoice record, hands it to
            // CopyFileLibrary.DownloadPdf, and returns the resulting message through
            // ReturnMessage.
            List<string> cmdList = new List<string>();
            List<CopyFileDataObject> copyFilelst = new List<CopyFileDataObject>();

            // Builds the copy record from the PdfDataObject field, or from the record ALLthread
            // last handed to regeneration when that field has been cleared.
            if (true)
            {
                DownloadPdfDataObject pdfdata = PdfDataObject ?? regeneratePdfData;
                CopyFileDataObject copyFile = new CopyFileDataObject();
                // An already loaded config is kept. A null one is fetched for the record's NSRSBH,
                // and an empty one stands in when none exists, so the defaults below apply.
                if (config == null)
                {
                    config = ConfigService.GetConfigDataObject(pdfdata.NSRSBH);
                }
                if (config == null)
                {
                    config = new ConfigDataObject();
                }
                copyFile.ID = pdfdata.ID;
                copyFile.NSRSBH = pdfdata.NSRSBH;
                copyFile.BLLYEAR = pdfdata.BLLYEAR;
                // Dashes are removed, so "yyyy-MM-dd" becomes "yyyyMMdd".
                copyFile.BLLDATE = pdfdata.BLLDATE.Replace("-", "");
                // Empty DSPTBM, PTBM and ZCM default to "1"; SQM is copied unchanged.
                copyFile.DSPTBM = string.IsNullOrEmpty(config.DSPTBM) ? "1" : config.DSPTBM;
                copyFile.PTBM = string.IsNullOrEmpty(config.PTBM) ? "1" : config.PTBM;
                copyFile.SQM = config.SQM;
                copyFile.ZCM = string.IsNullOrEmpty(config.ZCM) ? "1" : config.ZCM;
                copyFile.MACHINENO = pdfdata.MACHINENO;
                copyFile.FILEPATH = pdfdata.FILEPATH;
                copyFile.FILENAME = pdfdata.FILENAME;
                copyFile.ISFINISHED = "0";
                copyFile.BYZD4 = pdfdata.BYZD4;
                copyFile.BYZD5 = pdfdata.BYZD5;
                copyFile.BYZD6 = pdfdata.BYZD6;
                // With a ".pdf" file name, a copy record for the same NSRSBH supplies ID, path,
                // name and finished flag. Without one, BYZD2 and BYZD1 serve as path and name.
                if (copyFile.FILENAME != null && copyFile.FILENAME.Contains(".pdf"))
                {
                    string filename = copyFile.FILENAME.Replace(".pdf", "");
                    List<CopyFileDataObject> copyfilelist = CopyFileService.GetList(filename);
                    if (copyfilelist.Count > 0)
                    {
                        CopyFileDataObject copydata = copyfilelist.Find(x => x.NSRSBH == copyFile.NSRSBH);
                        if (copydata != null)
                        {
                            copyFile.ID = copydata.ID;
                            copyFile.FILEPATH = copydata.FILEPATH;
                            copyFile.FILENAME = copydata.FILENAME;
                            copyFile.ISFINISHED = copydata.ISFINISHED;
                            copyFile.BLLDATE = copyFile.BLLDATE.Replace("-", "");
                            copyFile.BYZD4 = pdfdata.BYZD4;
                            copyFile.BYZD5 = pdfdata.BYZD5;
                            copyFile.BYZD6 = pdfdata.BYZD6;
                        }
                    }
                }
                else
                {
                    copyFile.FILEPATH = pdfdata.BYZD2;
                    copyFile.FILENAME = pdfdata.BYZD1;
                }
                copyFilelst.Add(copyFile);
            }
            if (true)
            {
                bool isFinished;
                bool isDownloadPdf = false;
                string errorMessage = string.Empty;
                bool isExistsSaleDetailXml = false;
                CopyFileLibrary.DownloadPdf(ref cmdList, out isFinished, ref isDownloadPdf, ref copyFilelst, ref errorMessage, ref isExistsSaleDetailXml);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    ReturnMessage = errorMessage;
                }
                // When the list still holds a record, its BYZD3 replaces any error message. If the
                // list is empty and there is no error, ReturnMessage keeps its earlier value.
                if (copyFilelst.Any())
                {
                    ReturnMessage = copyFilelst.FirstOrDefault().BYZD3;
                }
            }
            return ReturnMessage;
        }

        /// <summary>
        /// 解析并拷贝指定
        /// </summary>
        /// <param name="nsrsbh">纳税人识别号</param>
        /// <param name="FPDM">发票代码</param>
        /// <param name="FPHM">发票号码</param>
        public void DownloadFiles(string NSRSBH, string FPDM, string FPHM, ref string errorMessage)
        {
            try
            {
                // Sources are tried in order: first the configured XML paths for the taxpayer,
                // then the OutPutFile\EInvExportFile folder under each path from GetZCBPathList.
                // Each source copies into the startup folder's DownloadFiles\<NSRSBH>, and the
                // first success stops the loop. Exceptions are logged and leave errorMessage as it
                // was.
                string returnMessage = string.Empty;
                List<PathConfigDataObject> pconfiglist = new List<PathConfigDataObject>();
                pconfiglist = PathConfigService.GetList(NSRSBH).ToList();
                if (pconfiglist.Count > 0)
                {
                    string destDirectoryPath = string.Empty;
                    // e.g. NSRSBH "X" gives StartupPath + "\DownloadFiles\X".
                    destDirectoryPath = System.Windows.Forms.Application.StartupPath + @"\DownloadFiles\" + NSRSBH;
                    foreach (PathConfigDataObject pathconfig in pconfiglist)
                    {
                        if (CopyFromSource(pathconfig.XMLPATH, destDirectoryPath, NSRSBH, FPDM, FPHM, ref errorMessage)) break;
                    }
                }
                else
                {
                    string sourceDirectory = string.Empty;
                    string defPath = string.Empty;
                    List<string> zcbPathList = CopyFileLibrary.GetZCBPathList(NSRSBH);
                    if (zcbPathList.Any())
                    {
                        foreach (string zcbpath in zcbPathList)
                        {
                            sourceDirectory = zcbpath;
                            defPath = sourceDirectory + @"\OutPutFile\EInvExportFile\";

                            string destDirectoryPath = string.Empty;
                            destDirectoryPath = System.Windows.Forms.Application.StartupPath + @"\DownloadFiles\" + NSRSBH;
                            if (CopyFromSource(defPath, destDirectoryPath, NSRSBH, FPDM, FPHM, ref errorMessage)) break;
                        }
                    }
                    else
                    {
                        #region

                        // With neither source, the window's own nsrsbh, fpdm and fphm fields are
                        // checked. An existing PDF clears the error; a record whose FILEPATH
                        // exists shows a please-wait box; otherwise the manual-export message is
                        // set. A null PdfDataObject leaves errorMessage untouched.
                        string fileName = BindCB(nsrsbh, fpdm, fphm);
                        if (!string.IsNullOrEmpty(fileName) && System.IO.File.Exists(fileName))
                        {
                            errorMessage = "";
                        }
                        else
                        {
                            if (PdfDataObject != null)
                            {
                                if (!string.IsNullOrEmpty(PdfDataObject.FILEPATH) && System.IO.File.Exists(PdfDataObject.FILEPATH))
                                {

                                    MessageBoxEx.Show("电子发票版式文件正在生成，请稍候再试。", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                                }
                                else
                                {
                                    errorMessage = "电子发票版式文件生成失败，请点击【手动导出】按钮重新生成";
                                }
                            }
                        }
                        #endregion
                    }

                }
            }
            catch (Exception ex)
            {
                LogHelper.Write("发票代码：" + FPDM + "发票号码：" + FPHM + "获取XML文件失败" + ex.ToString());
            }
        }
        #endregion



        /// <summary>
        /// Copies from one of several sources; true when the invoice was found and copied, which
        /// ends the caller's loop. Otherwise errorMessage takes the source's result, so the last
        /// reported one reaches the caller; a source that fails before reporting leaves it as it was.
        /// </summary>
        private bool CopyFromSource(string sourceDirectory, string destDirectory, string NSRSBH, string FPDM, string FPHM, ref string errorMessage)
        {
            string pathMessage = null;
            CopyDirectory(sourceDirectory, destDirectory, NSRSBH, FPDM, FPHM, ref pathMessage);
            if (pathMessage != null) errorMessage = pathMessage;
            // Success depends on an empty message, not on CopyFile's bool. A copied file whose PDF
            // step reported a message still counts as a miss, and the next source is tried.
            return pathMessage == "";
        }

        /// <summary>
        /// 拷贝文件夹内的文件
        /// </summary>
        /// <param name="sourceDirectory">源路径</param>
        /// <param name="destDirectory">目标路径</param>
        /// <param name="NSRSBH">纳税人识别号</param>
        public void CopyDirectory(string sourceDirectory, string destDirectory, string NSRSBH, string FPDM, string FPHM, ref string errorMessage)
        {

            // Creates the source and destination folders when they are missing, so a missing
            // source becomes an empty folder and CopyFile reports its not-found message. Any
            // exception is swallowed, and errorMessage keeps its incoming value.
            try
            {
                #region 如果未能找到指定的文件夹，则在目标地址创建该文件夹
                if (!Directory.Exists(sourceDirectory))
                {
                    Directory.CreateDirectory(sourceDirectory);
                }
                if (!Directory.Exists(destDirectory))
                {
                    Directory.CreateDirectory(destDirectory);
                }
                #endregion
                CopyFile(sourceDirectory, destDirectory, NSRSBH, FPDM, FPHM, out errorMessage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 文件拷贝，同时修改路径，保存数据库
        /// </summary>
        /// <param name="sourceDirectory"></param>
        /// <param name="destDirectory"></param>
        /// <param name="nsrsbh">纳税人识别号</param>
        /// <param name="FPDM">发票代码</param>
        /// <param name="FPHM">发票号码</param>
        /// <param name="errorMessage">输出参数，错误信息</param>
        /// <returns></returns>
        public bool CopyFile(string sourceDirectory, string destDirectory, string nsrsbh, string FPDM, string FPHM, out string errorMessage)
        {
            // Scans only the top-level files of sourceDirectory and handles the first whose path
            // contains FPDM_FPHM. For that file it resolves the destination, reads and saves the
            // XML data, checks the copy, builds the PDF, deletes the source file and returns true.
            // Every failure returns false with its own message; with no match, the manual-export
            // message set here is returned with false.
            bool ret = false;
            try
            {
                ret = false;
                errorMessage = "电子发票版式文件生成失败，请点击【手动导出】按钮重新生成";
                string[] files = Directory.GetFiles(sourceDirectory);
                // e.g. FPDM "A" and FPHM "B" match any path containing "A_B".
                string fileWord = FPDM + '_' + FPHM;
                string machineno = CopyFileLibrary.GetMachineNO(sourceDirectory, nsrsbh);
                #region

                if (string.IsNullOrEmpty(machineno))
                {
                    machineno = "";
                }
                #endregion 
                foreach (string cmd in files)
                {
                    if (cmd.Contains(fileWord))
                    {
                        errorMessage = "";
                        FpkjfptDataObject Fpkj = new FpkjfptDataObject();
                        string fileName = string.Empty;
                        string strday = String.Empty;
                        string year = String.Empty;
                        string DestFilePath = string.Empty;
                        string DestFileName = string.Empty;
                        string kprq_day = CopyFileLibrary.CheckFileName(cmd);
                        // Processing continues only when CheckFileName returns empty; any other
                        // result is reported as a naming error below.
                        if (string.IsNullOrEmpty(kprq_day))
                        {
                            #region

                            // GetPreAddress gives the target folder and fills strday and year,
                            // which SaveCopyFile stores.
                            string pretargetPath = CopyFileLibrary.GetPreAddress(cmd, destDirectory, ref strday, ref year);
                            if (string.IsNullOrEmpty(pretargetPath))
                            {
                                LogHelper.Write(cmd + "文件，获取日期错误" + Environment.NewLine);
                                errorMessage = cmd + "文件，获取日期错误";
                                ret = false;
                                return ret;
                            }
                            CopyFileLibrary.GetFileName(cmd, sourceDirectory, pretargetPath, ref DestFilePath, ref DestFileName);

                            if (string.IsNullOrEmpty(DestFilePath) || string.IsNullOrEmpty(DestFileName))
                            {
                                LogHelper.Write(cmd + "获取目标路径出错" + Environment.NewLine);
                                errorMessage = cmd + "获取目标路径出错";
                                ret = false;
                                return ret;
                            }

                            string msg = string.Empty;
                            #region 读取数据
                            // An empty result from CollectFileXML fails; when msg is set it is
                            // passed on unchanged as the error.
                            string ret1 = CopyFileLibrary.CollectFileXML(cmd, ref Fpkj, ref fileName, ref msg);
                            if (string.IsNullOrEmpty(ret1))
                            {
                                if (string.IsNullOrEmpty(msg))
                                {
                                    LogHelper.Write("读取文件:" + cmd + "失败 " + Environment.NewLine);
                                    errorMessage = "读取文件:" + cmd + "失败 ";
                                }
                                else
                                {
                                    LogHelper.Write("校验文件:" + cmd + "失败 " + Environment.NewLine);
                                    errorMessage = msg;
                                }
                                ret = false;
                                return ret;
                            }
                            CopyFileDataObject copydata = null;
                            ret = CopyFileLibrary.SaveCopyFile(strday, year, DestFilePath, DestFileName, machineno, nsrsbh, Fpkj, fileName, ref copydata);
                            if (ret == false)
                            {
                                LogHelper.Write(cmd + "文件拷贝数据保存未成功" + Environment.NewLine);
                                errorMessage = cmd + "文件拷贝数据保存未成功";
                                return ret;
                            }
                            #endregion
                            // Both the target folder and the copied XML are checked after saving;
                            // if either is missing, the copy fails.
                            if (!CopyFileLibrary.CheckDirectory(pretargetPath) || !CopyFileLibrary.CheckXmlFile(DestFileName, cmd))
                            {
                                LogHelper.Write(cmd + "文件拷贝未成功" + Environment.NewLine);
                                errorMessage = cmd + "文件拷贝未成功";
                                ret = false;
                                return ret;
                            }
                            #region 生成PDF
                            // The saved record joins the list only when nsrsbh is non-empty, with
                            // the same "1" defaults as RegePdf; the shared config field is fetched
                            // only if it is still null.
                            if (copydata != null)
                            {
                                List<string> cmdList = new List<string>();
                                List<CopyFileDataObject> copyFilelst = new List<CopyFileDataObject>();
                                bool isFinished;
                                bool isDownloadPdf = false;
                                bool isExistsSaleDetailXml = false;
                                if (!string.IsNullOrEmpty(nsrsbh))
                                {
                                    if (config == null)
                                    {
                                        config = ConfigService.GetConfigDataObject(nsrsbh);
                                    }
                                    if (config == null)
                                    {
                                        config = new ConfigDataObject();
                                    }
                                    copydata.DSPTBM = string.IsNullOrEmpty(config.DSPTBM) ? "1" : config.DSPTBM;
                                    copydata.PTBM = string.IsNullOrEmpty(config.PTBM) ? "1" : config.PTBM;
                                    copydata.SQM = config.SQM;
                                    copydata.ZCM = string.IsNullOrEmpty(config.ZCM) ? "1" : config.ZCM;
                                    copyFilelst.Add(copydata);
                                }
                                CopyFileLibrary.DownloadPdf(ref cmdList, out isFinished, ref isDownloadPdf, ref copyFilelst, ref msg, ref isExistsSaleDetailXml);
                                // DownloadPdf's message takes priority, and the first record's
                                // BYZD3 is used only when that message is empty; ret stays true in
                                // both cases.
                                errorMessage = msg;
                                if (string.IsNullOrEmpty(errorMessage) && copyFilelst.Any())
                                {
                                    errorMessage = copyFilelst.FirstOrDefault().BYZD3;
                                }
                            }
                            #endregion
                            #endregion
                        }
                        else
                        {
                            LogHelper.Write(cmd + "文件命名错误" + Environment.NewLine);
                            errorMessage = cmd + "文件命名错误";
                            ret = false;
                            return ret;
                        }

                        //删除原文件
                        try
                        {
                            // Deleting the source file is the last step; a failed delete returns
                            // false even though the copy and save succeeded.
                            if (File.Exists(cmd))
                            {
                                File.Delete(cmd);
                            }
                        }
                        catch (Exception)
                        {
                            LogHelper.Write("纳税人" + nsrsbh + "文件" + cmd + "删除未成功" + Environment.NewLine);
                            errorMessage = "纳税人" + nsrsbh + "文件" + cmd + "删除未成功";
                            ret = false;
                            return ret;
                        }
                        ret = true;
                        return ret;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as an unreadable source folder, returns false with a path
                // error.
                LogHelper.Write("纳税人" + nsrsbh + "xml路径错误" + Environment.NewLine);
                errorMessage = "纳税人" + nsrsbh + "路径错误";
                return false;
            }
            return ret;
        }
    }
}
