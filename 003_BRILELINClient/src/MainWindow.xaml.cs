/*
 * Drives the client's main window. It keeps local invoice files in step with the taxpayer
 * configurations and shows the results either as a paged, sortable grid or as a folder tree. A
 * refresh runs two background workers, DownloadFiles and DownloadPdf, which hand off through the
 * CopyFileIsFinished and CopyIsSuccess flags; each worker has its own lock and idle flag.
 * Refreshes start at load, on every DispatcherTimer tick, from the OK button, and whenever a
 * watched export folder gets a new XML file, while RegeneratePdf runs the same PDF step only for
 * rows checked in the grid. Separate background threads probe the service connection every five
 * seconds and, when the Barcode setting is true, read a scanner and pass the parsed fields to
 * BarcodeLibrary.RemoteFill. Closing only minimises the window to a tray icon, and the tray menu
 * or a custom window message brings it back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementation;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.Services;
using BRILELIN.Client.Resources.xskin;
using BRILELIN.Client.UI;
using BRILELIN.Client.ViewModels;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Core.Logging;
using BRILELIN.Client.Library;

namespace BRILELIN.Client
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : BaseWindow, INotifyPropertyChanged
    {
        #region 字段
        /// <summary>
        /// Window message number that WndProc treats as a request to show the window again and
        /// resume scanning; other messages pass through the hook untouched.
        /// </summary>
        private const int SendMessageValue = 99999;
        public IConfigService ConfigService;
        public IDownloadPdfService DownloadPdfService;
        private Thread barcodeThread;
        private bool barcodeStopped = false;
        /// <summary>
        /// Set in the constructor and exposed through GetMainWindowInstance, so other code reaches
        /// the last constructed window; it stays null until a MainWindow has been constructed.
        /// </summary>
        private static MainWindow MainWindowInstance = null;
        /// <summary>
        /// Static and created once, so every MainWindow shares it; btnPdf_Click and
        /// grdList_OnLoadingRow use it to look up stored copy-file records by file name.
        /// </summary>
        public static ICopyFileService CopyFileService = new CopyFileImpl();
        // 同步锁
        private readonly object lockDownloadPdf = new object();
        /// <summary>
        /// Like lockDownloadPdf above, lockDownloadFiles and lockRegeneratePdfFiles are each held
        /// for the whole body of one worker method, so at most one thread at a time runs
        /// DownloadFiles, DownloadPdf or RegeneratePdf respectively.
        /// </summary>
        private readonly object lockDownloadFiles = new object();
        private readonly object lockRegeneratePdfFiles = new object();
        /// <summary>
        /// The idle flags are read without any lock by btnOK_Click, fswWatcher_Created and
        /// btnPdf_Click to decide whether to start a worker. Each worker clears its flag inside its
        /// lock and sets it back in finally, so later triggers start no new thread while a job
        /// runs. A thread started just before the flag drops waits on the lock and runs afterwards.
        /// </summary>
        private bool downloadPdfIsIdel = true;
        private bool downloadFilesIsIdel = true;
        private bool RegenerateFilesIsIdel = true;
        /// <summary>
        /// True when a refresh was started without a button sender (load or timer). It is passed by
        /// ref into CopyFileLibrary.DownloadPdf and reset to false in DownloadPdf's finally block.
        /// </summary>
        public bool IsAuto = false;
        /// <summary>
        /// Assigned only in BaseWindow_SizeChanged, which replaces it with a new instance on every
        /// resize; cbNSRSBH_SelectionChanged and btnQuery2_Click call openDirectory and ClearDir on
        /// whichever instance is current.
        /// </summary>
        private FileDirectory2 fileDirectory;
        private System.Windows.Forms.NotifyIcon MyNotifyIcon;
        private System.Windows.Forms.ToolStripMenuItem NotifySetup = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem NotifyMenuItemMin = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem NotifyMenuItemMax = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem NotifyMenuItemRestore = new System.Windows.Forms.ToolStripMenuItem();
        private System.Windows.Forms.ToolStripMenuItem NotifyMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
        /// <summary>
        /// Drives the periodic refresh; InitialRefreshInterval sets its interval from
        /// GlobalInfo.DefaultTimeService and starts it, and each tick calls btnOK_Click with a null
        /// sender.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        #region 属性
        public static MainWindow GetMainWindowInstance
        {
            get { return MainWindowInstance; }
        }
        public MainWindowViewModel MainWindowViewModel { get; set; }
        /// <summary>
        /// 排序字段
        /// </summary>
        public string OrderBy { get; set; }
        private bool _IsAllChecked;
        /// <summary>
        /// 全选按钮
        /// </summary>
        public bool IsAllChecked
        {
            get { return this._IsAllChecked; }
            // The setter raises PropertyChanged on every assignment, even when the value is
            // unchanged; BindGrid and ckbSelectedItem_Click set it to false.
            set { this._IsAllChecked = value; if (this.PropertyChanged != null) { this.PropertyChanged(this, new PropertyChangedEventArgs("IsAllChecked")); } }
        }
        private bool _IsEnable;
        /// <summary>
        /// true表示主窗体可用；false表示主窗体不可用
        /// </summary>
        public bool IsEnable
        {
            get { return this._IsEnable; }
            // Raises PropertyChanged the same way as IsAllChecked, so any binding to IsEnable
            // refreshes on each assignment.
            set { this._IsEnable = value; if (this.PropertyChanged != null) { this.PropertyChanged(this, new PropertyChangedEventArgs("IsEnable")); } }
        }

        /// <summary>
        /// 复制文件是否完成
        /// </summary>
        public bool CopyFileIsFinished { get; set; }

        /// <summary>
        /// Together with CopyFileIsFinished this is the handshake between the two refresh workers:
        /// a trigger sets CopyIsSuccess true and CopyFileIsFinished false, DownloadFiles sets
        /// CopyFileIsFinished on success or clears CopyIsSuccess on failure, and DownloadPdf polls
        /// both.
        /// </summary>
        public bool CopyIsSuccess { get; set; }

        /// <summary>
        /// Set to true by btnPdf_Click before a regeneration thread starts and set to false by
        /// RegeneratePdf right after its single library call, which ends that thread's loop.
        /// </summary>
        public bool RegenerateIsSuccess { get; set; }
        /// <summary>
        /// Export directories gathered by addWatcher on its last rebuild; its count is compared
        /// with the number of configured taxpayers to decide whether to rebuild at all.
        /// </summary>
        private List<string> xmlpaths = new List<string>();
        /// <summary>
        /// Every FileSystemWatcher created so far; addWatcher turns off raising events on the
        /// existing ones before adding new ones, but keeps them in the list.
        /// </summary>
        private List<System.IO.FileSystemWatcher> watcher = new List<System.IO.FileSystemWatcher>();
        #endregion

        #region 事件
        /// <summary>
        /// Raised at the end of BaseWindow_SizeChanged with the same sender and arguments, after
        /// this window has resized its own controls.
        /// </summary>
        public event SizeChangedEventHandler OnMainWindowSizeChanged;
        /// <summary>
        /// Raised with a boxed bool as the sender: false when the window is minimised through the
        /// tray handler, true when the tray maximise or restore items show it again.
        /// </summary>
        public event EventHandler OnChildWindowShowOrHide;
        /// <summary>
        /// Raised with true on activation and false on deactivation, again passing the bool as the
        /// sender rather than this window.
        /// </summary>
        public event EventHandler OnChildWindowTopMost;

        #endregion

        #region 构造函数

        /// <summary>
        /// Only builds the XAML tree, records the static instance and sets the view model; the
        /// start-up work waits for BaseWindow_Loaded, which calls Initial.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            MainWindowInstance = this;
            InitialViewModel();
        }

        /// <summary>
        /// Start-up sequence run once from BaseWindow_Loaded. The notify icon and its menu exist
        /// before anything can minimise the window, the combo box is filled before InvokeEvent
        /// queries with it, and InitialRefreshInterval runs the first refresh before the timer
        /// starts.
        /// </summary>
        private void Initial()
        {
            Hide();
            this.Opacity = 1;
            LoadNotifyIcon();
            InitialControl();

            StartMonitorThread();
            InvokeEvent();
            InitialBarcode();
            InitialRefreshInterval();
            InitialWindowState();
        }

        /// <summary>
        /// The new view model becomes the DataContext, so XAML bindings and the MainWindowViewModel
        /// property refer to the same object.
        /// </summary>
        private void InitialViewModel()
        {
            this.DataContext = new MainWindowViewModel();
            MainWindowViewModel = this.DataContext as MainWindowViewModel;
        }

        private void InitialWindowState()
        {
            Left = 0;
            Top = 0;
            // The window is sized to fill the work area, and that rectangle is kept as RectSizeMax
            // for the base window's maximised state.
            Width = System.Windows.SystemParameters.WorkArea.Width;
            Height = System.Windows.SystemParameters.WorkArea.Height;
            RectSizeMax = new Rect(0, 0, Width, Height);
            // Centres a 1024×740 restore rectangle in the work area: with a 1920×1040 work area,
            // left is (1920−1024)/2 = 448 and top is (1040−740)/2 = 150. A work area narrower than
            // 1024 gives a negative left.
            var left = (Width - 1024) / 2;
            var top = (Height - 740) / 2;
            RectSizeRestore = new Rect(left, top, 1024, 740);
            // The window starts filling the work area, so the first maximise click restores.
            MyWindowState = BaseWindowState.Maximized;
        }

        /// <summary>
        /// 初始化控件内容或状态
        /// </summary>
        private void InitialControl()
        {
            // The version text comes from VersionHelper, appended to the fixed label.
            txtVersion.Text = "版本信息" + VersionHelper.GetVersionInfo().Version;
            //根据二维码的配置显示二维码扫描状态
            if (!string.IsNullOrEmpty(ConfigHelper.GetAppSettingValue("Barcode")))
            {
                // ToUpper makes the comparison case-insensitive, so true, True and TRUE all show
                // the scan state text. A non-empty value other than true leaves the visibility as
                // the XAML set it, while an empty or missing value hides it.
                if (ConfigHelper.GetAppSettingValue("Barcode").ToUpper() == "TRUE")
                {
                    txtBarcodeState.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                txtBarcodeState.Visibility = System.Windows.Visibility.Hidden;
            }
            // The first status and today's date in every date picker become the default filters
            // for the first grid query and folder view that InvokeEvent runs.
            cbStatus.SelectedIndex = 0;
            // Called without a config, so the first usable taxpayer is selected.
            BindCB();
            dtpStart.Text = DateTime.Now.ToString("yyyy-MM-dd");
            dtpEnd.Text = DateTime.Now.ToString("yyyy-MM-dd");
            //默认当天
            dtpChoose.Text = DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 启动二维码扫描线程
        /// </summary>
        private void InitialBarcode()
        {
            // Also called by ResumeBarcode after BaseWindow_Closing has stopped scanning, so each
            // successful device open starts a fresh scanning thread.
            if (!string.IsNullOrEmpty(ConfigHelper.GetAppSettingValue("Barcode")))
            {
                if (ConfigHelper.GetAppSettingValue("Barcode").ToUpper() == "TRUE")
                {
                    txtBarcodeState.Visibility = System.Windows.Visibility.Visible;
                    //打开设备
                    if (BarcodeLibrary.Open())
                    {
                        txtBarcodeState.Foreground = System.Windows.Media.Brushes.Green;
                        txtBarcodeState.Text = "二维码扫描功能正常";
                        // Endless scanning loop on a background thread. Each pass captures an
                        // image into the buffer, asks the library to decode it, and only on
                        // success parses the text and pauses; the UI is touched only through
                        // BarcodeStateInvoke.
                        barcodeThread = new Thread(() =>
                        {
                            while (true)
                            {
                                try
                                {
                                    bool isSucceed = false;
                                    // The same 2048-byte buffer receives the captured image and is
                                    // later read as the decoded text. The text is taken from the
                                    // whole buffer, not from the first nLen bytes, with trailing
                                    // NUL characters trimmed off.
                                    byte[] buffer = new byte[1024 * 2];
                                    int nLen = 0;
                                    int nBarcodeType = 0;
                                    BarcodeLibrary.getBmpFromHidCamera(buffer, ref nLen);
                                    //解码
                                    isSucceed = BarcodeLibrary.decodeHidCamera(true, buffer, ref nLen, ref nBarcodeType);
                                    // A failed decode skips both parsing and the three-second
                                    // pause, so the loop goes straight to the next capture.
                                    if (isSucceed)
                                    {
                                        // If the camera connection check fails, continue skips the
                                        // parsing and the pause as well.
                                        if (!BarcodeLibrary.connectHidCamera())
                                        {
                                            //连接不成功
                                            continue;
                                        }
                                        // Self-closing <V/> tags are rewritten as closing </V>
                                        // tags before parsing. The payload must then start with
                                        // <DA> in any letter case, after leading whitespace;
                                        // anything else is reported as a bad format.
                                        string xml = System.Text.Encoding.UTF8.GetString(buffer).TrimEnd('\0').Replace("<V/>", "</V>");
                                        if (xml.TrimStart().ToUpper().StartsWith("<DA>"))
                                        {
                                            var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
                                            XmlDocument d = new XmlDocument();
                                            // With no resolver, loading cannot fetch external DTDs
                                            // or entities named in the scanned text.
                                            d.XmlResolver = null;
                                            d.Load(ms);
                                            XmlNode node = d.SelectSingleNode("//Da");

                                            // XPath paths starting with // search the whole
                                            // document from its root, not only below node. Each
                                            // element that is absent becomes an empty string
                                            // below.
                                            XmlElement eleN = (XmlElement)node.SelectSingleNode("//N");
                                            XmlElement eleC = (XmlElement)node.SelectSingleNode("//C");
                                            XmlElement eleAD = (XmlElement)node.SelectSingleNode("//AD");
                                            XmlElement eleP = (XmlElement)node.SelectSingleNode("//P");
                                            XmlElement eleBA = (XmlElement)node.SelectSingleNode("//BA");

                                            string n = eleN == null ? "" : eleN.InnerText;
                                            string c = eleC == null ? "" : eleC.InnerText;
                                            // The AD and P texts are joined with one space: with
                                            // both present the result is AD text, space, P text;
                                            // with AD missing only the P text remains; with P
                                            // missing it is the AD text followed by a space.
                                            string p = (eleAD == null ? "" : eleAD.InnerText + " ") + (eleP == null ? "" : eleP.InnerText);
                                            string ba = eleBA == null ? "" : eleBA.InnerText;

                                            // The four strings go to the library in this fixed
                                            // order, and the success state is shown only after
                                            // RemoteFill returns without throwing.
                                            BarcodeLibrary.RemoteFill(n, c, p, ba);
                                            BarcodeStateInvoke(true);
                                        }
                                        else
                                        {
                                            BarcodeStateInvoke(false);
                                        }
                                        // The three-second pause follows every successful decode,
                                        // whether or not the text was valid.
                                        Thread.Sleep(3000);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception in capture, parsing or RemoteFill shows the
                                    // format error and pauses, so the loop never ends by itself;
                                    // it stops only when BaseWindow_Closing or btnExit_Click
                                    // aborts the thread, or when the process exits.
                                    BarcodeStateInvoke(false);
                                    Thread.Sleep(3000);
                                }
                            }
                        });
                        // As a background thread it does not keep the process alive after the
                        // application shuts down.
                        barcodeThread.IsBackground = true;
                        barcodeThread.Start();
                    }
                    else
                    {
                        // No thread is started when the device fails to open, so the red text
                        // stays until InitialBarcode runs again.
                        txtBarcodeState.Foreground = System.Windows.Media.Brushes.Red;
                        txtBarcodeState.Text = "二维码扫描功能异常";
                    }

                }
                else
                {
                    txtBarcodeState.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else
            {
                txtBarcodeState.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Marshals the scan result onto the UI thread. Dispatcher.Invoke waits for the delegate to
        /// finish, so the scanning thread resumes only after the UI work, including the message box
        /// call, has returned.
        /// </summary>
        private void BarcodeStateInvoke(bool State)
        {
            if (State)
                txtBarcodeState.Dispatcher.Invoke(new Action(() =>
                {
                    txtBarcodeState.Foreground = System.Windows.Media.Brushes.Green;
                    txtBarcodeState.Text = "二维码扫描功能正常";
                    MessageBoxEx.InfoShow("二维码扫描成功", "提示", MessageBoxExButtons.Cancel, MessageBoxExIcon.OK);
                }));
            else
                txtBarcodeState.Dispatcher.Invoke(new Action(() =>
                {
                    txtBarcodeState.Foreground = System.Windows.Media.Brushes.Red;
                    txtBarcodeState.Text = "二维码格式不正确";
                    MessageBoxEx.Show("二维码格式不正确!", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                }));
        }
        #endregion

        #region 方法
        /// <summary>
        /// Fills the taxpayer combo box from the configuration service and picks the selection. A
        /// fresh ConfigImpl is assigned to ConfigService on every call, and btnPdf_Click later
        /// reads configs through it.
        /// </summary>
        public void BindCB(ConfigDataObject config = null)
        {
            ConfigService = new ConfigImpl();

            List<ConfigDataObject> list = ConfigService.GetAllList();
            List<ConfigDataObject> configList = new List<ConfigDataObject>();
            foreach (var item in list)
            {
                // Only entries with both ZCM and PTBM set are offered; the others stay in list but
                // never reach the combo box.
                if (!string.IsNullOrEmpty(item.ZCM) && !string.IsNullOrEmpty(item.PTBM))
                {

                    configList.Add(item);
                }
            }
            this.cbNSRSBH.ItemsSource = configList;
            this.cbNSRSBH.SelectedValuePath = "ID";
            this.cbNSRSBH.DisplayMemberPath = "NSRSBH"; //设置显示的内容 
            // With a config given, the match by NSRSBH is searched in the full list, not the
            // filtered one. If nothing matches, Find returns null and the selection is cleared.
            if (config != null)
            {
                this.cbNSRSBH.SelectedItem = list.Find((x) =>
                {
                    return x.NSRSBH == config.NSRSBH;
                });
            }
            else
                if (list.Count > 0)
                    this.cbNSRSBH.SelectedItem = configList.Count == 0 ? null : configList[0];
        }

        /// <summary>
        /// 启动刷新线程
        /// </summary>
        private void InitialRefreshInterval()
        {
            // Runs one refresh immediately with a null sender, which marks it as automatic. It
            // then sets up the folder watchers and starts the periodic timer.
            btnOK_Click(null, null);
            addWatcher();
            // DefaultTimeService holds seconds: a value of 30 gives 30 × 1000 = 30000 ms between
            // ticks. A value that is not an integer makes Convert.ToInt32 throw here.
            timer.Interval = TimeSpan.FromMilliseconds(Convert.ToInt32(GlobalInfo.DefaultTimeService) * 1000);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// 向指定文件中写入信息
        /// </summary>
        /// <param name="path"></param>
        /// <param name="data"></param>
        public void Write(string path, string data)
        {
            //创建文件流
            FileStream stream = new FileStream(path, FileMode.Append);
            //以特定的编码创建写入流
            StreamWriter writer = new StreamWriter(stream);
            //写入信息
            writer.WriteLine(data);
            //清除缓存
            writer.Flush();
            //关闭文件流
            writer.Close();
            // The writer's Close above already closed this stream, so this call changes nothing
            // further. With FileMode.Append, each call adds one line at the end of the file,
            // creating the file first when it is missing.
            stream.Close();
        }
        /// <summary>
        /// Builds one FileSystemWatcher per existing export directory of the configured taxpayers,
        /// so a new XML file in any of them triggers a refresh.
        /// </summary>
        public void addWatcher()
        {
            var pathService = new PathConfigImpl();
            ConfigService = new ConfigImpl();
            List<ConfigDataObject> configs = ConfigService.GetAllListWithPtbm();
            // The early return compares the number of taxpayers with the number of paths collected
            // last time. For example, two taxpayers with one path each give two paths, so a later
            // call with two taxpayers does nothing.
            if (configs.Count == xmlpaths.Count)
            {
                return;
            }

            // The old watchers stop raising events before the path list is rebuilt, so a rebuild
            // does not leave duplicate Created handlers active for the same directory.
            foreach (System.IO.FileSystemWatcher item in watcher)
            {
                item.EnableRaisingEvents = false;
            }
            xmlpaths.Clear();
            foreach (var item in configs)
            {
                var paths = new List<PathConfigDataObject>();
                paths = pathService.GetList(item.NSRSBH).ToList();
                // Paths stored for the taxpayer take priority. Only when none are stored does the
                // code fall back to the directories returned by CopyFileLibrary.GetZCBPathList.
                if (paths.Count > 0)
                {
                    foreach (var path in paths)
                    {
                        string str = path.XMLPATH;
                        xmlpaths.Add(str);
                    }
                }
                else
                {
                    string xmlpathInput = string.Empty;
                    string xmlpathBase = string.Empty;
                    // A null result from GetZCBPathList adds no path for this taxpayer, but the
                    // taxpayer still counts in the early-return comparison above.
                    List<string> zcPathList = CopyFileLibrary.GetZCBPathList(item.NSRSBH);
                    if (zcPathList != null)
                    {
                        foreach (var zcPath in zcPathList)
                        {
                            xmlpathInput = zcPath;
                            // Each fallback root gets the fixed export subfolder appended with a
                            // trailing backslash: a root C:\x becomes
                            // C:\x\OutPutFile\EInvExportFile\.
                            var tempPath = xmlpathInput + "\\OutPutFile\\EInvExportFile\\";
                            string xmlPath = tempPath;
                            xmlpaths.Add(xmlPath);
                        }
                    }
                }
            }

            foreach (string str in xmlpaths)
            {
                if (!System.IO.Directory.Exists(str))
                {
                    continue;
                }
                System.IO.FileSystemWatcher fswWatcher = new System.IO.FileSystemWatcher();
                // Setting Path throws ArgumentException when the directory does not exist, so
                // paths that do not exist are skipped.
                fswWatcher.Path = str;
                fswWatcher.EnableRaisingEvents = true;
                // The *.XML pattern matches without regard to case on Windows. Only Created is
                // subscribed, so renaming or editing an existing file triggers nothing.
                fswWatcher.Filter = "*.XML";
                fswWatcher.Created += new System.IO.FileSystemEventHandler(fswWatcher_Created);
                fswWatcher.EnableRaisingEvents = true;
                fswWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName | System.IO.NotifyFilters.Attributes |
                      System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.LastAccess | System.IO.NotifyFilters.CreationTime | System.IO.NotifyFilters.Security;
                // The new watcher is kept in the list so that a later rebuild can switch it off.
                watcher.Add(fswWatcher);
            }
        }

        /// <summary>
        /// Runs on a watcher worker thread, not the UI thread. It starts the same two refresh
        /// workers as btnOK_Click, but does not check btnOK.IsEnabled and never sets IsAuto.
        /// </summary>
        private void fswWatcher_Created(object source, System.IO.FileSystemEventArgs e)
        {
            // This one-second wait runs on the watcher's event thread before any worker starts.
            System.Threading.Thread.Sleep(1000);
            if (e.ChangeType == System.IO.WatcherChangeTypes.Created)
            {
                // The flags are reset before the workers start, so DownloadPdf waits for the new
                // copy pass instead of acting on a previous pass's CopyFileIsFinished.
                CopyFileIsFinished = false;
                CopyIsSuccess = true;
                if (downloadFilesIsIdel)
                {
                    new Thread(new ThreadStart(DownloadFiles)) { IsBackground = true }.Start();
                }
                if (downloadPdfIsIdel)
                {
                    new Thread(new ThreadStart(DownloadPdf)) { IsBackground = true }.Start();
                }
            }
        }
        Thread tdMonitor;
        /// <summary>
        /// Starts TestService on a background thread that runs for the life of the process;
        /// tdMonitor only holds the reference.
        /// </summary>
        private void StartMonitorThread()
        {
            tdMonitor = new Thread(new ThreadStart(TestService));
            tdMonitor.IsBackground = true;
            tdMonitor.Start();
        }
        /// <summary>
        /// 初始化页面事件
        /// </summary>
        private void InvokeEvent()
        {
            // Runs the first grid query and folder view with the defaults set by InitialControl.
            btnQuery_Click(null, null);
            cbNSRSBH_SelectionChanged(null, null);
            // When no usable taxpayer is in the combo box, the configuration window opens modally.
            // Start-up continues only after it closes; then the box is rebound and both the grid
            // and the folder view are queried again.
            if (this.cbNSRSBH.Items.Count == 0)
            {
                var tw = new TabWindow();
                tw.ShowDialog();
                BindCB();
                btnQuery_Click(null, null);
                btnQuery2_Click(null, null);
            }
        }

        /// <summary>
        /// 绑定数据
        /// </summary>
        /// <param name="pageIndex">页数</param>
        private void BindGrid(int pageIndex)
        {
            // Clearing IsAllChecked first makes the select-all box match a freshly loaded page.
            IsAllChecked = false;
            // When the pager is on a different page, only the pager's page is changed and nothing
            // is queried here. pcPage_DataSourcePageSize calls BindGrid with pcPage.CrrentPage,
            // which then passes this check.
            if (pcPage.CrrentPage != pageIndex)
            {
                pcPage.CrrentPage = pageIndex;
                return;
            }
            var para = new ParaDownloadPdfDataObject();

            para.NSRSBH = cbNSRSBH.Text;
            para.DeliveryStatus = cbStatus.Text;
            DateTime time;
            // A blank or unparsable start date widens the range to DateTime.MinValue in yyyy-MM-dd
            // form, so the query is open at that end; the end date below falls back to one day
            // before DateTime.MaxValue.
            if (dtpStart.Text != "" && DateTime.TryParse(dtpStart.Text, out time))
            {
                para.StartDate = dtpStart.Text;
            }
            else
            {
                para.StartDate = DateTime.MinValue.ToString("yyyy-MM-dd");
            }
            if (dtpEnd.Text != "" && DateTime.TryParse(dtpEnd.Text, out time))
            {
                para.EndDate = dtpEnd.Text;
            }
            else
            {
                para.EndDate = DateTime.MaxValue.AddDays(-1).ToString("yyyy-MM-dd");
            }
            para.FPDM = tbInvoiceCode.Text.Trim();
            para.FPHM = tbInvoiceNo.Text.Trim();
            int recordCount = 0;
            DownloadPdfService = new DownloadPdfImpl();
            // pageIndex is 1-based here and passed to GetList as 0-based: page 3 with PageSize 20
            // asks for index 2. recordCount receives the total match count, which the pager uses
            // to work out the number of pages.
            var list = DownloadPdfService.GetList(para, pageIndex - 1, pcPage.PageSize, out recordCount, OrderBy);
            MainWindowViewModel.LoadGridList(list);
            pcPage.TotalCount = recordCount;
        }

        /// <summary>
        /// 启动主程序时，连接测试
        /// </summary>
        private void TestService()
        {
            while (true)
            {
                // Probe loop on the monitor thread: it calls TestRequest, then posts the result to
                // the UI and sleeps five seconds, for as long as the process runs.
                bool success = Common.Library.Port.WSInterface.TestRequest();
                if (success)
                {
                    // BeginInvoke only queues the update, so the probe loop does not wait for the
                    // UI thread.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtState.Text = "连接服务成功";
                        txtState.Foreground = Brushes.Green;
                    }));
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtState.Text = "连接服务失败";
                        txtState.Foreground = Brushes.Red;
                    }));
                }
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetContectStatus(success);
                }));
                // The next probe starts five seconds after this one has finished, so slow requests
                // lengthen the cycle.
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// Sets the same text and colour as the branches in TestService. It must run on the UI
        /// thread, which the BeginInvoke in TestService ensures.
        /// </summary>
        private void SetContectStatus(bool success)
        {
            if (success)
            {
                txtState.Text = "连接服务成功";
                txtState.Foreground = Brushes.Green;
            }
            else
            {
                txtState.Text = "连接服务失败";
                txtState.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Second half of a refresh. It waits for DownloadFiles to finish copying, then makes one
        /// CopyFileLibrary.DownloadPdf call and reports the outcome on the UI thread. It ends early
        /// if copying fails.
        /// </summary>
        private void DownloadPdf() // 生成pdf
        {
            lock (lockDownloadPdf)
            {
                try
                {
                    downloadPdfIsIdel = false;
                    List<string> errorList = new List<string>();
                    List<CopyFileDataObject> copyFiles = new List<CopyFileDataObject>();
                    // Polls once a second while CopyIsSuccess stays true. If DownloadFiles fails
                    // or finds no taxpayers, it clears CopyIsSuccess and this loop ends without
                    // generating anything.
                    while (CopyIsSuccess)
                    {
                        if (CopyFileIsFinished)
                        {
                            // Properties cannot be passed by ref, so the flag is copied into a
                            // local for the call and written back afterwards.
                            bool copyIsSuccess = CopyIsSuccess;
                            string xmlMessage = string.Empty;
                            bool isUpdateSoft;
                            // IsAuto is passed by ref, so the library call can both read and
                            // change it; errorList and copyFiles are filled by the call.
                            CopyFileLibrary.DownloadPdf(ref errorList, out isUpdateSoft, ref copyIsSuccess, ref copyFiles, ref xmlMessage, ref IsAuto);
                            CopyIsSuccess = copyIsSuccess;
                            if (!string.IsNullOrEmpty(xmlMessage))
                            {
                                // The C9981 key leads to the upgrade prompt on the UI thread. The
                                // method then carries on to errorList and the completion block as
                                // after a normal run.
                                if (xmlMessage == ReturnOCXResult.C9981.Key)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        UpdateAppFiles();
                                    }));
                                }
                                else
                                {
                                    // Any other message is shown in the error colour and break
                                    // leaves at once, skipping the completion block, so
                                    // btnOK.IsEnabled is not changed here.
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        lblStatus.Content = xmlMessage;
                                        var color = (Color)(ColorConverter.ConvertFromString("#FF3333"));
                                        var brush = new SolidColorBrush(color);
                                        lblStatus.Foreground = brush;
                                    }));
                                    break;
                                }
                            }

                            // Each entry rewrites the same label, so only the last incomplete
                            // taxpayer stays visible.
                            foreach (var item in errorList)
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    lblStatus.Content = "纳税人" + item + "信息不完整，请重新配置";
                                    var color = (Color)(ColorConverter.ConvertFromString("#FF3333"));
                                    var brush = new SolidColorBrush(color);
                                    lblStatus.Foreground = brush;

                                }));
                            }
                            // The grey completion text appears only when errorList is empty. btnOK
                            // is re-enabled in both cases.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (errorList.Count == 0)
                                {
                                    lblStatus.Content = "刷新完成";
                                    var color = (Color)(ColorConverter.ConvertFromString("#7F828A"));
                                    var brush = new SolidColorBrush(color);
                                    lblStatus.Foreground = brush;
                                }
                                // isUpdateSoft reloads the folder tree and the grid so that newly
                                // generated files appear.
                                if (isUpdateSoft)
                                {
                                    cbNSRSBH_SelectionChanged(null, null);
                                    btnQuery_Click(null, null);
                                }
                                btnOK.IsEnabled = true;
                            }));
                            // A single generation pass ends the loop once copying has finished.
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
                finally
                {
                    // Runs even when an exception escapes, so a failed run still lets the next
                    // trigger start a worker and drops the automatic flag.
                    downloadPdfIsIdel = true;
                    IsAuto = false;
                }
            }
        }

        /// <summary>
        /// 升级
        /// </summary>
        private void UpdateAppFiles()
        {
            // Only an explicit Yes starts the upgrade; a No or a closed dialog with no value
            // leaves the application running.
            var result = MessageBoxEx.Show(ReturnOCXResult.C9981.Value + "是否立即升级？", "提示", MessageBoxExButtons.YesNo, MessageBoxExIcon.Question);
            if (result.HasValue && result.Value)
            {

                {
                    // Three updater executables in the startup folder are tried in turn. The first
                    // one that starts is followed by Shutdown; a start that throws moves on to the
                    // next name.
                    try
                    {
                        var proc = System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\BRILELIN.UpdateApp.exe");
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            var proc = System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\BRILELIN.UpdateApp2.exe");
                            System.Windows.Application.Current.Shutdown();
                        }
                        catch (Exception exe)
                        {
                            // An exception from this last attempt is not caught here and passes to
                            // the caller.
                            var proc = System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\BRASATEC.TALTERIO.BRILELIN.UpdateApp.exe");
                            System.Windows.Application.Current.Shutdown();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First half of a refresh. It copies files for every configured taxpayer through
        /// CopyFileLibrary.DownloadFiles, then signals DownloadPdf through CopyFileIsFinished or,
        /// on failure, by clearing CopyIsSuccess.
        /// </summary>
        private void DownloadFiles()//复制文件
        {
            lock (lockDownloadFiles)
            {
                try
                {
                    downloadFilesIsIdel = false;
                    // Invoke waits until the busy text is shown before the copy starts.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        lblStatus.Content = "正在刷新，请稍后...";
                        var color = (Color)(ColorConverter.ConvertFromString("#7F828A"));
                        var brush = new SolidColorBrush(color);
                        lblStatus.Foreground = brush;
                    }));
                    List<ConfigDataObject> configs = new List<ConfigDataObject>();
                    bool copyIsSuccess = CopyIsSuccess;
                    string errorMessage = "";
                    // configs receives the taxpayers that were processed, and errorMessage holds
                    // the text to show when the call reports failure.
                    CopyFileLibrary.DownloadFiles(ref configs, ref copyIsSuccess, ref errorMessage);
                    CopyIsSuccess = copyIsSuccess;
                    // On failure the message is shown in the error colour, btnOK is re-enabled
                    // here, and CopyIsSuccess stays false, which ends DownloadPdf's wait loop.
                    if (!CopyIsSuccess)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            lblStatus.Content = errorMessage;
                            var color = (Color)(ColorConverter.ConvertFromString("#FF3333"));
                            var brush = new SolidColorBrush(color);
                            lblStatus.Foreground = brush;
                            btnOK.IsEnabled = true;
                        }));
                        return;
                    }
                    // An empty configs list also counts as failure: CopyIsSuccess is cleared so
                    // that a waiting DownloadPdf leaves its loop without generating.
                    if (configs.Count == 0)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            lblStatus.Content = "未发现纳税人信息,请先配置纳税人信息";
                            var color = (Color)(ColorConverter.ConvertFromString("#FF3333"));
                            var brush = new SolidColorBrush(color);
                            lblStatus.Foreground = brush;
                            btnOK.IsEnabled = true;
                        }));
                        CopyIsSuccess = false;
                        return;
                    }
                    // The one-second pause comes before CopyFileIsFinished is set, so DownloadPdf,
                    // which polls once a second, sees the flag only after it.
                    Thread.Sleep(1000);
                    CopyFileIsFinished = true;
                }
                finally
                {
                    downloadFilesIsIdel = true;
                }
            }
        }
        #endregion

        #region 事件
        /// <summary>
        /// Hook on the window's message loop. handled is left false, so WPF still processes every
        /// message, including SendMessageValue, after this hook.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {

            if (msg == SendMessageValue)
            {
                this.Show();
                ResumeBarcode();
            }
            return hwnd;
        }

        /// <summary>
        /// Initial runs first, so the window is hidden and the workers are running before the
        /// message hook is attached.
        /// </summary>
        public void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Initial();
            // The hook needs the HwndSource, which exists once the window has been loaded.
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            source.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Lays out the controls for the new window size. The button offsets are computed from the
        /// right edge, so the buttons stay anchored there as the window grows.
        /// </summary>
        private void BaseWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            brOut.Width = e.NewSize.Width - 10;
            // With a new width of 1280, btnListLeft is 1030, btnResetLeft is 1174, btnQueryExit is
            // 1204 and btnNSR is 764.
            MainWindowViewModel.btnListLeft = e.NewSize.Width - 250;
            MainWindowViewModel.btnFolderLeft = e.NewSize.Width - 215;
            MainWindowViewModel.btnQueryLeft = e.NewSize.Width - 177;
            MainWindowViewModel.btnResetLeft = e.NewSize.Width - 106;
            MainWindowViewModel.btnQueryExit = MainWindowViewModel.btnResetLeft + 30;
            MainWindowViewModel.btnTime = MainWindowViewModel.btnResetLeft - 210;
            MainWindowViewModel.btnNet = MainWindowViewModel.btnResetLeft - 310;
            MainWindowViewModel.btnNSR = MainWindowViewModel.btnResetLeft - 410;
            MainWindowViewModel.btnPush = MainWindowViewModel.btnResetLeft - 30;
            MainWindowViewModel.btnPushText = MainWindowViewModel.btnPush - 8;
            MainWindowViewModel.btnQueryExitText = MainWindowViewModel.btnQueryExit - 6;
            TopBagIm.Width = e.NewSize.Width;
            ListView.Width = e.NewSize.Width - 8;
            ListView.Height = e.NewSize.Height - 250;
            double width = ListView.Width;
            double hight = ListView.Height;
            // A new FileDirectory2 sized to the list area replaces the old one on every resize. A
            // directory opened in the previous instance is not reopened here.
            fileDirectory = new UI.FileDirectory2(width, hight);

            ListView.Child = null;
            ListView.Child = fileDirectory;
            grdList.Width = e.NewSize.Width - 15;

            // Only the two named columns stretch. Each one takes half of the width beyond 1024 on
            // top of its base width.
            foreach (var item in grdList.Columns)
            {

                if (item.Header != null)
                {
                    if (item.Header.Equals("购方名称"))
                    {
                        if (e.NewSize.Width > 1024)
                        {
                            // At width 1280 this column gets (1280−1024)/2 + 100 = 228; at 1024 or
                            // less it keeps 100.
                            item.Width = (e.NewSize.Width - 1024) / 2 + 100;
                        }
                        else
                        {
                            item.Width = 100;
                        }
                    }
                    if (item.Header.Equals("主要商品名称"))
                    {
                        if (e.NewSize.Width > 1024)
                        {
                            // At width 1280 this column gets (1280−1024)/2 + 80 = 208; at 1024 or
                            // less it keeps 80.
                            item.Width = (e.NewSize.Width - 1024) / 2 + 80;
                        }
                        else
                        {
                            item.Width = 80;
                        }
                    }
                }
            }

            if (OnMainWindowSizeChanged != null)
            {
                OnMainWindowSizeChanged(sender, e);
            }
        }

        /// <summary>
        /// Closing is cancelled and the window is minimised instead, which BaseWindow_StateChanged
        /// turns into hiding it. Only btnExit_Click shuts the application down.
        /// </summary>
        private void BaseWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            NotifyMenuItemMin_Click(null, null);
            e.Cancel = true;
            //根据二维码的配置显示二维码扫描状态
            if (!string.IsNullOrEmpty(ConfigHelper.GetAppSettingValue("Barcode")))
            {
                if (ConfigHelper.GetAppSettingValue("Barcode").ToUpper() == "TRUE")
                {
                    if (barcodeThread != null)
                    {
                        // Scanning stops while the window is hidden, and barcodeStopped lets
                        // ResumeBarcode start it again when the window is shown.
                        barcodeThread.Abort();
                        BarcodeLibrary.Close();
                        barcodeStopped = true;
                    }
                }
            }
            else
            {
                txtBarcodeState.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Child windows subscribed to OnChildWindowTopMost learn whether the main window is
        /// active, through the bool passed as the sender.
        /// </summary>
        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            if (OnChildWindowTopMost != null)
            {
                OnChildWindowTopMost(true, e);
            }
        }

        private void BaseWindow_Deactivated(object sender, EventArgs e)
        {
            if (OnChildWindowTopMost != null)
            {
                OnChildWindowTopMost(false, e);
            }
        }

        /// <summary>
        /// Maps the system window state onto the base window's own state. Minimised hides the
        /// window and swaps the tray items, system Normal sets the custom state to Maximized, and
        /// system Maximized sets it to Normal.
        /// </summary>
        private void BaseWindow_StateChanged(object sender, EventArgs e)
        {
            switch (this.WindowState)
            {
                case System.Windows.WindowState.Minimized:
                    Hide();
                    NotifyMenuItemMin.Visible = false;
                    NotifyMenuItemMax.Visible = true;
                    break;
                case System.Windows.WindowState.Normal:
                    NotifyMenuItemMin.Visible = true;
                    NotifyMenuItemMax.Visible = false;
                    SetMyWindowState(BaseWindowState.Maximized);
                    break;
                case System.Windows.WindowState.Maximized:
                    MyWindowState = BaseWindowState.Normal;
                    SetMyWindowState(MyWindowState);
                    break;
                default:
                    break;
            }
        }
        #region NotifyIcon
        /// <summary>
        /// Builds the tray icon from an embedded icon resource and shows a balloon once. The
        /// context menu is built afterwards and attached to this icon.
        /// </summary>
        public void LoadNotifyIcon()
        {
            Uri uri = new Uri("Resources\\image\\icon\\1.ico", UriKind.Relative);
            System.Windows.Resources.StreamResourceInfo sri = System.Windows.Application.GetResourceStream(uri);
            // The icon is created only when the resource stream has content.
            if (sri.Stream.Length > 0)
            {
                MyNotifyIcon = new System.Windows.Forms.NotifyIcon();
                MyNotifyIcon.BalloonTipText = "51电子发票客户端软件";
                MyNotifyIcon.Text = "51电子发票客户端软件";
                System.Drawing.Icon icon = new System.Drawing.Icon(sri.Stream);
                MyNotifyIcon.Icon = icon;
                MyNotifyIcon.Visible = true;
                MyNotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(OnNotifyIconDoubleClick);
                // The balloon's timeout is 1000 ms; the system may keep it visible longer or
                // shorter.
                MyNotifyIcon.ShowBalloonTip(1000);
            }
            LoadNotifyContextMenu();
        }

        /// <summary>
        /// The menu items are fields, so BaseWindow_StateChanged can toggle the visibility of the
        /// minimise and maximise items later.
        /// </summary>
        private void LoadNotifyContextMenu()
        {
            System.Windows.Forms.ContextMenuStrip contextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            MyNotifyIcon.ContextMenuStrip = contextMenuStrip;

            NotifyMenuItemMin.Text = "最小化";
            // Minimise starts hidden and maximise visible, as Initial hides the window at
            // start-up.
            NotifyMenuItemMin.Visible = false;
            NotifyMenuItemMin.Click += NotifyMenuItemMin_Click;

            NotifyMenuItemMax.Text = "最大化";
            NotifyMenuItemMax.Click += NotifyMenuItemMax_Click;

            NotifySetup.Text = "系统维护";
            NotifySetup.Click += NotifyMenuItemSetup_Click;

            NotifyMenuItemRestore.Text = "还原";
            NotifyMenuItemRestore.Click += NotifyMenuItemRestore_Click;

            NotifyMenuItemExit.Text = "退出";
            NotifyMenuItemExit.Click += NotifyMenuItemExit_Click;

            // Items appear in the order they are added: maintenance, minimise, maximise, restore,
            // exit.
            contextMenuStrip.Items.Add(NotifySetup);
            contextMenuStrip.Items.Add(NotifyMenuItemMin);
            contextMenuStrip.Items.Add(NotifyMenuItemMax);
            contextMenuStrip.Items.Add(NotifyMenuItemRestore);
            contextMenuStrip.Items.Add(NotifyMenuItemExit);

        }

        /// <summary>
        /// A double-click on the tray icon does the same as the maximise menu item.
        /// </summary>
        public void OnNotifyIconDoubleClick(object sender, EventArgs e)
        {
            NotifyMenuItemMax_Click(sender, e);
        }

        /// <summary>
        /// Setting WindowState to Minimized triggers BaseWindow_StateChanged, which hides the
        /// window; subscribed child windows are told to hide too.
        /// </summary>
        private void NotifyMenuItemMin_Click(object sender, EventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
            if (OnChildWindowShowOrHide != null)
            {
                OnChildWindowShowOrHide(false, e);
            }
        }

        /// <summary>
        /// Restarts scanning only if BaseWindow_Closing stopped it. Clearing the flag first stops a
        /// second show from starting another thread.
        /// </summary>
        private void ResumeBarcode()
        {
            if (barcodeStopped)
            {
                barcodeStopped = false;
                InitialBarcode();
            }
        }

        /// <summary>
        /// Shows the window, resumes scanning, and applies the base window's Normal state before
        /// activating the window and showing subscribed child windows.
        /// </summary>
        private void NotifyMenuItemMax_Click(object sender, EventArgs e)
        {
            Show();
            ResumeBarcode();
            WindowState = System.Windows.WindowState.Normal;
            SetMyWindowState(BaseWindowState.Normal);
            Activate();
            if (OnChildWindowShowOrHide != null)
            {
                OnChildWindowShowOrHide(true, e);
            }
        }

        /// <summary>
        /// Same as the maximise handler, except that the base window's own state is left alone.
        /// </summary>
        private void NotifyMenuItemRestore_Click(object sender, EventArgs e)
        {
            Show();
            ResumeBarcode();
            WindowState = System.Windows.WindowState.Normal;
            Activate();
            if (OnChildWindowShowOrHide != null)
            {
                OnChildWindowShowOrHide(true, e);
            }
        }

        /// <summary>
        /// The exit item goes through the same confirmation prompt as the exit button.
        /// </summary>
        private void NotifyMenuItemExit_Click(object sender, EventArgs e)
        {
            btnExit_Click(sender, null);
        }

        private void NotifyMenuItemConfigNet_Click(object sender, EventArgs e)
        {
            btnTest_Click(null, null);
        }

        /// <summary>
        /// The maintenance item opens the configuration window through btnPushHistory_Click.
        /// </summary>
        private void NotifyMenuItemSetup_Click(object sender, EventArgs e)
        {
            btnPushHistory_Click(null, null);
        }

        #endregion
        /// <summary>
        /// Collects the checked grid rows into CopyFileDataObject entries, asks for confirmation,
        /// and starts RegeneratePdf on a background thread. Nothing happens while the button is
        /// disabled or a regeneration is still running.
        /// </summary>
        private void btnPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (btnPdf.IsEnabled && RegenerateFilesIsIdel)
                {
                    RegenerateIsSuccess = true;
                    ConfigDataObject config = null;
                    List<CopyFileDataObject> copyFiles = new List<CopyFileDataObject>();
                    // Only rows whose DataGridRow container has been generated can be checked
                    // here; rows without a container give null and are skipped.
                    for (int i = 0; i < grdList.Items.Count; i++)
                    {
                        var selectedRow = grdList.Items[i] as PdfDataObject;
                        var rowContainer = grdList.ItemContainerGenerator.ContainerFromIndex(i);
                        var objRow = rowContainer as DataGridRow;
                        if (objRow != null)
                        {
                            var objCellElements = grdList.Columns[0].GetCellContent(objRow) as ContentPresenter;
                            if (objCellElements != null)
                            {
                                var dataTemplate = objCellElements.ContentTemplate;
                                // The checkbox is found by name inside the first column's cell
                                // template. A null IsChecked counts as unchecked.
                                var checkbox = dataTemplate.FindName("ckbSelectedItem", objCellElements) as CheckBox;
                                if (checkbox.IsChecked.HasValue && checkbox.IsChecked == true)
                                {
                                    var copyFile = new CopyFileDataObject();
                                    if (config == null || config.NSRSBH != selectedRow.NSRSBH)
                                    {
                                        // The config is read again whenever a checked row's
                                        // NSRSBH differs from the last one read, and its PTBM, ZCM
                                        // and DSPTBM are used for that row.
                                        config = this.ConfigService.GetConfigDataObject(selectedRow.NSRSBH);
                                    }
                                    copyFile.ID = selectedRow.ID;
                                    copyFile.FPDM = selectedRow.FPDM;
                                    copyFile.FPHM = selectedRow.FPHM;
                                    copyFile.NSRSBH = selectedRow.NSRSBH;
                                    copyFile.BLLYEAR = selectedRow.BLLYEAR;
                                    // Dashes are removed from BLLDATE, so a yyyy-MM-dd value
                                    // becomes yyyyMMdd.
                                    copyFile.BLLDATE = selectedRow.BLLDATE.Replace("-", "");
                                    copyFile.PTBM = config.PTBM;
                                    copyFile.ZCM = config.ZCM;
                                    copyFile.DSPTBM = config.DSPTBM;
                                    copyFile.MACHINENO = selectedRow.MACHINENO;
                                    copyFile.FILEPATH = selectedRow.FILEPATH;
                                    copyFile.FILENAME = selectedRow.FILENAME;
                                    copyFile.ISFINISHED = "0";
                                    copyFile.BYZD4 = selectedRow.BYZD4; //购方名称
                                    copyFile.BYZD5 = selectedRow.BYZD5; //主要商品名称
                                    copyFile.BYZD6 = selectedRow.BYZD6; //并户标志
                                    // For names containing .pdf, the stored copy-file record for
                                    // the same NSRSBH supplies ID, FILEPATH, FILENAME and
                                    // ISFINISHED. Rows with any other name take FILEPATH from
                                    // BYZD2 and FILENAME from BYZD1 instead.
                                    if (copyFile.FILENAME != null && copyFile.FILENAME.Contains(".pdf"))
                                    {
                                        // Every .pdf occurrence is removed, so a.pdf becomes a,
                                        // which is the name used for the lookup.
                                        string vdataFileName = copyFile.FILENAME.Replace(".pdf", "");
                                        var copyFileDats = CopyFileService.GetList(vdataFileName);
                                        if (copyFileDats.Count > 0)
                                        {
                                            var copyFileDat = copyFileDats.Find((x) =>
                                            {
                                                return x.NSRSBH == copyFile.NSRSBH;
                                            });
                                            if (copyFileDat != null)
                                            {
                                                copyFile.ID = copyFileDat.ID;
                                                copyFile.FILEPATH = copyFileDat.FILEPATH;
                                                copyFile.FILENAME = copyFileDat.FILENAME;
                                                copyFile.ISFINISHED = copyFileDat.ISFINISHED;
                                                copyFile.BLLDATE = copyFile.BLLDATE.Replace("-", "");
                                                copyFile.BYZD4 = selectedRow.BYZD4; //购方名称
                                                copyFile.BYZD5 = selectedRow.BYZD5; //主要商品名称
                                                copyFile.BYZD6 = selectedRow.BYZD6; //并户标志
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Non-PDF rows keep the ISFINISHED value of 0 set above.
                                        copyFile.FILEPATH = selectedRow.BYZD2;
                                        copyFile.FILENAME = selectedRow.BYZD1;
                                    }
                                    copyFiles.Add(copyFile);
                                }
                            }
                        }
                    }
                    if (copyFiles.Count > 0)
                    {
                        string contentMsg = "";
                        // One invoice shows its FPDM and FPHM; several show only the count.
                        if (copyFiles.Count == 1)
                        {
                            contentMsg = "发票代码: " + copyFiles.FirstOrDefault().FPDM + Environment.NewLine + "发票号码: " + copyFiles.FirstOrDefault().FPHM;
                        }
                        else
                        {
                            contentMsg = "重新生成共计" + copyFiles.Count + "张发票。";
                        }
                        var result = MessageBoxEx.Show("确定要重新生成电子发票版式文件吗？" + Environment.NewLine + contentMsg, "提示", MessageBoxExButtons.YesNo, MessageBoxExIcon.Question);
                        if (result.HasValue && result.Value)
                        {
                            // The button stays disabled until RegeneratePdf re-enables it. The
                            // list is handed to the thread as its start parameter.
                            btnPdf.IsEnabled = false;
                            new Thread(new ParameterizedThreadStart(RegeneratePdf)) { IsBackground = true }.Start(copyFiles);
                        }
                    }
                    else
                    {
                        MessageBoxEx.Show("请选择需要重新生成的发票！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while collecting the rows or asking for confirmation ends in this
                // one generic message.
                MessageBoxEx.Show("重新生成失败！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
            }

        }

        /// <summary>
        /// 重新生成成
        /// </summary>
        /// <param name="copyFileList"></param>
        private void RegeneratePdf(object copyFileList)
        {
            // Runs one CopyFileLibrary.DownloadPdf call for the rows chosen in btnPdf_Click and
            // reports the result. Unlike DownloadPdf, it does not wait for a copy pass.
            lock (lockRegeneratePdfFiles)
            {
                try
                {
                    // The start parameter is always the List<CopyFileDataObject> built by
                    // btnPdf_Click.
                    var copyFiles = copyFileList as List<CopyFileDataObject>;

                    RegenerateFilesIsIdel = false;
                    List<string> errorList = new List<string>();
                    while (RegenerateIsSuccess)
                    {
                        bool regenerateIsSuccess = RegenerateIsSuccess;
                        string xmlMessage = string.Empty;
                        bool isUpdateSoft;
                        bool updateEnsure = false;
                        // updateEnsure is a fresh false local, so regeneration never passes the
                        // shared IsAuto value to the library.
                        CopyFileLibrary.DownloadPdf(ref errorList, out isUpdateSoft, ref regenerateIsSuccess, ref copyFiles, ref xmlMessage, ref updateEnsure);
                        // Clearing the flag right after the call means the while loop can run at
                        // most once.
                        RegenerateIsSuccess = false;
                        if (!string.IsNullOrEmpty(xmlMessage))
                        {
                            // The upgrade key shows the prompt and then continues to the error and
                            // completion handling below.
                            if (xmlMessage == ReturnOCXResult.C9981.Key)
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    UpdateAppFiles();
                                }));
                            }
                            else
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    lblStatus.Content = xmlMessage;
                                    var color = (Color)(ColorConverter.ConvertFromString("#FF3333"));
                                    var brush = new SolidColorBrush(color);
                                    lblStatus.Foreground = brush;
                                    btnPdf.IsEnabled = true;
                                }));
                                break;
                            }
                        }
                        // Each entry re-enables btnPdf and rewrites the label, so only the last
                        // incomplete taxpayer stays visible.
                        foreach (var item in errorList)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                lblStatus.Content = "纳税人" + item + "信息不完整，请重新配置";
                                var color = (Color)(ColorConverter.ConvertFromString("#FF3333"));
                                var brush = new SolidColorBrush(color);
                                lblStatus.Foreground = brush;
                                btnPdf.IsEnabled = true;
                            }));
                        }
                        // btnPdf is re-enabled here only when errorList is empty. The success
                        // message and the reload of the tree and grid also need isUpdateSoft.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (errorList.Count == 0)
                            {
                                btnPdf.IsEnabled = true;
                                if (isUpdateSoft)
                                {
                                    //重新加载文件树
                                    cbNSRSBH_SelectionChanged(null, null);
                                    btnQuery_Click(null, null);
                                    MessageBoxEx.Show("重新生成成功！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                                }
                            }
                        }));
                        break;
                    }
                }
                finally
                {
                    // Releases the guard checked by btnPdf_Click, even when an exception escapes.
                    RegenerateFilesIsIdel = true;
                }
            }
        }
        #region grdList点击事件
        /// <summary>
        /// Copies the header checkbox state into every row checkbox whose container has been
        /// generated; rows without a container are left untouched.
        /// </summary>
        private void ckbSelectedAll_Click(object sender, RoutedEventArgs e)
        {
            var obj = sender as CheckBox;
            for (int i = 0; i < grdList.Items.Count; i++)
            {
                var rowContainer = grdList.ItemContainerGenerator.ContainerFromIndex(i);
                var objRow = rowContainer as DataGridRow;
                if (objRow != null)
                {
                    var objCellElements = grdList.Columns[0].GetCellContent(objRow) as ContentPresenter;
                    if (objCellElements != null)
                    {
                        var dataTemplate = objCellElements.ContentTemplate;
                        var checkbox = dataTemplate.FindName("ckbSelectedItem", objCellElements) as CheckBox;
                        checkbox.IsChecked = obj.IsChecked;
                    }
                }
            }
        }
        /// <summary>
        /// Unchecking any row also unchecks select-all. Checking a row never sets it, even when
        /// every row ends up checked.
        /// </summary>
        private void ckbSelectedItem_Click(object sender, RoutedEventArgs e)
        {
            var obj = sender as CheckBox;
            if (obj.IsChecked.HasValue)
            {
                if (!obj.IsChecked.Value)
                {
                    this.IsAllChecked = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Asks for confirmation, then removes the tray icon, stops scanning and shuts down the
        /// application. Any exception shows a generic failure message.
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool? result = false;
                result = MessageBoxEx.Show("确定要退出吗？", "提示", MessageBoxExButtons.YesNo, MessageBoxExIcon.Question);
                if (result.HasValue && result.Value)
                {
                    if (MyNotifyIcon != null)
                    {
                        // Disposing the icon removes it from the notification area right away.
                        MyNotifyIcon.Dispose();
                    }
                    //根据二维码的配置显示二维码扫描状态
                    if (!string.IsNullOrEmpty(ConfigHelper.GetAppSettingValue("Barcode")))
                    {
                        if (ConfigHelper.GetAppSettingValue("Barcode").ToUpper() == "TRUE")
                        {
                            if (barcodeThread != null)
                            {
                                barcodeThread.Abort();
                                BarcodeLibrary.Close();
                            }
                        }
                    }
                    else
                    {
                        txtBarcodeState.Visibility = System.Windows.Visibility.Hidden;
                    }
                    // Shutdown is the only path in this window that ends the application.
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBoxEx.Show("操作失败！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
            }
        }

        /// <summary>
        /// Opens a modal TabWindow with a single network settings tab.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            var win2 = new NetworkTest();
            var tabs = new TabWindow();
            tabs.AddTabItem(win2, "网络设置");
            tabs.ShowDialog();
        }
        /// <summary>
        /// Opens a modal TabWindow with a single refresh settings tab.
        /// </summary>
        private void btnTimeTest_Click(object sender, RoutedEventArgs e)
        {
            var win2 = new TimeTest();
            var tabs = new TabWindow();
            tabs.AddTabItem(win2, "刷新设置");
            tabs.ShowDialog();
        }
        /// <summary>
        /// Brings any open TabWindow to the front without modality, or opens a new modal one.
        /// Afterwards the taxpayer list is rebound, keeping the current selection, and both views
        /// are queried again.
        /// </summary>
        private void btnPushHistory_Click(object sender, RoutedEventArgs e)
        {
            TabWindow win = null;
            foreach (Window item in System.Windows.Application.Current.Windows)
            {
                if (item is TabWindow)
                {
                    win = item as TabWindow;
                    win.Topmost = true;
                    win.Show();
                }
            }
            // Only the new-window path waits for the window to close. With an existing window,
            // Show returns at once and the rebinding below happens straight away.
            if (win == null)
            {
                win = new TabWindow();
                win.ShowDialog();
            }

            var config = this.cbNSRSBH.SelectedItem as ConfigDataObject;
            BindCB(config);
            btnQuery_Click(null, null);
            btnQuery2_Click(null, null);
        }
        /// <summary>
        /// Starts a refresh unless one is locked out through the disabled button. Each worker
        /// starts only if its idle flag says it is not already running.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (btnOK.IsEnabled)
            {
                CopyFileIsFinished = false;
                CopyIsSuccess = true;
                if (downloadFilesIsIdel)
                {
                    new Thread(new ThreadStart(DownloadFiles)) { IsBackground = true }.Start();
                }
                if (downloadPdfIsIdel)
                {
                    // A null sender comes from start-up or the timer, and marks the refresh as
                    // automatic for DownloadPdf.
                    if (sender == null)
                        IsAuto = true;
                    new Thread(new ThreadStart(DownloadPdf)) { IsBackground = true }.Start();
                }
            }
        }
        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnFail_Click(object sender, RoutedEventArgs e)
        {
            // Shows FPDM, FPHM and the error text of the clicked row, separated by vertical bars.
            var dtFail = sender as Button;
            if (dtFail != null)
            {
                var pdf = dtFail.DataContext as PdfDataObject;
                // Every bar is first removed from BYZD3, then one is put before each 错误原因: a text
                // a|b错误原因c becomes ab|错误原因c.
                QZMessage.Show(pdf.FPDM + "|" + pdf.FPHM + "|" + pdf.BYZD3.Replace("|", "").Replace("错误原因", "|错误原因"), "提示", QZMessageBoxExButtons.OK, QZMessageBoxExIcon.Error);
            }
        }
        /// <summary>
        /// Each tick behaves like start-up: a null sender, so the refresh counts as automatic.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            btnOK_Click(null, null);
        }
        /// <summary>
        /// Refilters the combo box on every key release using the typed text, and opens the
        /// drop-down so the matches are visible.
        /// </summary>
        private void cbNSRSBH_OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            ConfigService = new ConfigImpl();
            cbNSRSBH.ItemsSource = CopyFileLibrary.cbNSRSBH_OnKeyUp(cbNSRSBH.Text.Trim());
            cbNSRSBH.IsDropDownOpen = true;//竖线代表当前可以输入字符的位置，编辑(展开)框体内容 
            // Empty text clears the selection, which clears the client name in
            // cbNSRSBH_SelectionChanged.
            if (string.IsNullOrEmpty(cbNSRSBH.Text.Trim()))
            {
                cbNSRSBH.SelectedIndex = -1;
            }
        }
        /// <summary>
        /// 纳税人选择
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbNSRSBH_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the selected taxpayer's BYZD1 and opens its folder in the file tree. ID −1
            // clears the tree, and no selection clears the name.
            var selectedItem = cbNSRSBH.SelectedItem as ConfigDataObject;

            if (selectedItem != null)
            {
                txtClientName.Text = selectedItem.BYZD1;
                if (selectedItem.ID != -1)
                {
                    string year = "";
                    string day = "";
                    DateTime time;
                    // A valid date in dtpChoose gives a four-digit year and a yyyyMMdd day string;
                    // otherwise both stay empty.
                    if (dtpChoose.Text != "" && DateTime.TryParse(dtpChoose.Text, out time))
                    {
                        //如果有设置开始日期
                        year = time.Year.ToString();
                        day = time.ToString("yyyyMMdd");
                    }
                    //pdf文件列表中的请求没有带日期
                    if (string.IsNullOrEmpty(year))
                    {

                        // An empty path from CopyFileLibrary means no folder was found, and the
                        // tree is left as it was.
                        string path = CopyFileLibrary.YearGetTruePath(selectedItem.NSRSBH);
                        if (path != "")
                        {
                            fileDirectory.openDirectory(path, selectedItem.NSRSBH);
                        }
                    }
                    //窗口pdf文件列表带日期传
                    else {
                        // With a date chosen, the year and day are passed on so that
                        // CopyFileLibrary can resolve a more specific folder.
                        string path = CopyFileLibrary.NoYearGetTruePath(year, selectedItem.NSRSBH, day);
                        if (path != "")
                        {
                            fileDirectory.openDirectory(path, selectedItem.NSRSBH);
                        }
                    }
                }
                else
                {
                    fileDirectory.ClearDir();
                }
            }
            else
            {
                txtClientName.Text = "";
            }
        }

        /// <summary>
        /// 按数据查询
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnQuery_Click(object sender, RoutedEventArgs e)
        {
            // Validates the filters before querying the grid. Each failed check shows a message
            // and returns without touching the grid; exceptions are logged, not shown.
            try
            {
                // One or more ASCII digits from start to end; an empty field skips the check.
                var regex = new Regex("^[0-9]+$");
                if (cbNSRSBH.Text != "")
                {
                    ConfigService = new ConfigImpl();
                    // Typed text is checked against stored configs. An unknown taxpayer, or one
                    // without PTBM or ZCM, stops the query.
                    var config = ConfigService.GetConfigDataObject(cbNSRSBH.Text);
                    if (config != null)
                    {
                        if (string.IsNullOrEmpty(config.PTBM) || string.IsNullOrEmpty(config.ZCM))
                        {
                            MessageBoxEx.Show(cbNSRSBH.Text + "纳税人未配置相关信息，请配置后再查询！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                            return;
                        }
                    }
                    else
                    {
                        MessageBoxEx.Show(cbNSRSBH.Text + "纳税人信息不存在！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                        return;
                    }
                }
                if (!string.IsNullOrEmpty(tbInvoiceCode.Text.Trim()) && !regex.IsMatch(tbInvoiceCode.Text.Trim()))
                {
                    MessageBoxEx.Show(cbNSRSBH.Text + " 发票代码只能是数字！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    return;
                }
                if (!string.IsNullOrEmpty(tbInvoiceNo.Text.Trim()) && !regex.IsMatch(tbInvoiceNo.Text.Trim()))
                {
                    MessageBoxEx.Show(cbNSRSBH.Text + " 发票号码只能是数字！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    return;
                }
                // The same fallbacks as in BindGrid, so a blank start and a blank end never fail
                // the order check.
                DateTime startTime;
                if (!DateTime.TryParse(dtpStart.Text, out startTime))
                {
                    startTime = DateTime.MinValue;
                }
                DateTime endTime;
                if (!DateTime.TryParse(dtpEnd.Text, out endTime))
                {
                    endTime = DateTime.MaxValue.AddDays(-1);
                }
                // The same day for start and end is allowed; only an end strictly before the start
                // is rejected.
                if (endTime < startTime)
                {
                    MessageBoxEx.Show(cbNSRSBH.Text + "结束日期不能比开始日期小！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    return;
                }
                // Every new query starts at page 1.
                BindGrid(1);
            }
            catch (Exception ex)
            {
                LogHelper.Write("主页面查询:" + ex.Message);
            }
        }

        /// <summary>
        /// The pager raises this when the page or page size changes, and the grid reloads for the
        /// pager's current page.
        /// </summary>
        private void pcPage_DataSourcePageSize(object sender, EventArgs e)
        {
            BindGrid(pcPage.CrrentPage);
        }

        /// <summary>
        /// Opens the folder view for the selected taxpayer, starting from the most specific folder
        /// that exists under the download root. ID −1 clears the tree.
        /// </summary>
        private void btnQuery2_Click(object sender, RoutedEventArgs e)
        {
            var config = this.cbNSRSBH.SelectedItem as ConfigDataObject;
            if (config != null)
            {
                if (config.ID != -1)
                {
                    if (string.IsNullOrEmpty(config.PTBM) || string.IsNullOrEmpty(config.ZCM))
                    {
                        MessageBoxEx.Show(cbNSRSBH.Text + "纳税人未配置相关信息，请配置后再查询！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                        return;
                    }

                    string year = "";
                    string day = "";
                    DateTime time;
                    if (dtpChoose.Text != "" && DateTime.TryParse(dtpChoose.Text, out time))
                    {
                        //如果有设置开始日期
                        year = time.Year.ToString();
                        day = time.ToString("yyyyMMdd");
                    }

                    // Config2 from the system configuration overrides the download root when it is
                    // set and not blank.
                    ISysConfigService sysConfigService = new SysConfigImpl();
                    string filePath = String.Empty;
                    if (sysConfigService.Exist())
                    {
                        filePath = sysConfigService.Get().Config2;
                        if (filePath == null)
                        {
                            filePath = "";
                        }
                    }

                    //pdf文件列表中的请求没有带日期
                    if (string.IsNullOrEmpty(year))
                    {
                        // The root is Config2 or StartupPath\DownloadPDFs, followed by the NSRSBH
                        // and a backslash: root\NSRSBH\.
                        string companyPath = (filePath.Trim() == string.Empty ? System.Windows.Forms.Application.StartupPath + "\\DownloadPDFs\\" : filePath + "\\") + config.NSRSBH + "\\";
                        string path = "";
                        // Today's year\yyyyMMdd folder is tried first, then the year folder, then
                        // the taxpayer folder itself.
                        if (System.IO.Directory.Exists(companyPath + DateTime.Now.Year + "\\" + DateTime.Now.ToString("yyyyMMdd")))
                        {
                            path = companyPath + DateTime.Now.Year + "\\" + DateTime.Now.ToString("yyyyMMdd");
                        }
                        else if (System.IO.Directory.Exists(companyPath + DateTime.Now.Year))
                        {
                            path = companyPath + DateTime.Now.Year;
                        }
                        else
                        {
                            // The taxpayer folder is created when missing, so path always ends up
                            // non-empty.
                            if (!System.IO.Directory.Exists(companyPath))
                            {
                                System.IO.Directory.CreateDirectory(companyPath);
                            }
                            path = companyPath;
                        }
                        if (path != "")
                        {
                            fileDirectory.openDirectory(path, config.NSRSBH);
                        }
                        else
                        {
                            MessageBoxEx.Show("没有" + config.NSRSBH + "纳税人的发票目录！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                        }
                    }
                    //窗口pdf文件列表带日期传
                    else
                    {
                        // With a date chosen, the same fallback order uses the chosen year and day
                        // instead of today's.
                        string companyPath = (filePath.Trim() == string.Empty ? System.Windows.Forms.Application.StartupPath + "\\DownloadPDFs\\" : filePath + "\\") + config.NSRSBH + "\\";
                        string path = "";
                        if (System.IO.Directory.Exists(companyPath + year + "\\" + day))
                        {
                            path = companyPath + year + "\\" + day;
                        }
                        else if (System.IO.Directory.Exists(companyPath + year))
                        {
                            path = companyPath + year;
                        }
                        else
                        {
                            if (!System.IO.Directory.Exists(companyPath))
                            {
                                System.IO.Directory.CreateDirectory(companyPath);
                            }
                            path = companyPath;
                        }
                        if (path != "")
                        {
                            fileDirectory.openDirectory(path, config.NSRSBH);
                        }
                        else
                        {
                            MessageBoxEx.Show("没有" + config.NSRSBH + "纳税人的发票目录！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                        }
                    }
                }
                else
                {
                    fileDirectory.ClearDir();
                }
            }
            else
            {
                if (cbNSRSBH.Text != "")
                {
                    MessageBoxEx.Show("纳税人信息不正确！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }
            }
        }
        /// <summary>
        /// 图片打开事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImgBtnEdit_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var img = sender as System.Windows.Controls.Image;
            if (img.Tag == null)
            {
                MessageBoxEx.Show("电子发票版式文件不存在，请先生成！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information); return;
            }
            if (img != null && img.Tag != null)
            {
                // Tag holds the file path; an empty string or a file that no longer exists gives
                // the moved-file message.
                string imagFile = img.Tag.ToString();
                if (!string.IsNullOrEmpty(imagFile) && File.Exists(imagFile))
                {
                    try
                    {
                        // The file path is used as the process FileName.
                        System.Diagnostics.Process win = new System.Diagnostics.Process();
                        win.StartInfo.FileName = img.Tag.ToString();
                        win.Start();
                    }
                    catch (Exception ex)
                    {
                        MessageBoxEx.Show("操作失败！" + ex.Message, "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    }
                }
                else
                {
                    MessageBoxEx.Show("该文件已经被移动，请联系管理员或恢复移动的文件！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }

            }
        }
        /// <summary>
        /// Runs as each grid row is loaded. It sets STATUS from whether FILEPATH exists, copies the
        /// stored error text when it does not, and sets IsFail from that error text.
        /// </summary>
        private void grdList_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var pdf = e.Row.Item as PdfDataObject;
            if (pdf != null)
            {
                string fileName = pdf.FILEPATH;
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    pdf.STATUS = "正常";
                }
                else
                {
                    pdf.STATUS = "不存在";
                    // For a missing .pdf file, the copy-file record with the same name without
                    // .pdf and the same NSRSBH supplies BYZD3.
                    if (pdf.FILENAME != null && pdf.FILENAME.Contains(".pdf"))
                    {
                        string dataFileName = pdf.FILENAME.Replace(".pdf", "");
                        var copyFileDats = CopyFileService.GetList(dataFileName);
                        if (copyFileDats.Count > 0)
                        {
                            var copyFileDat = copyFileDats.Find((x) =>
                            {
                                return x.NSRSBH == pdf.NSRSBH;
                            });
                            if (copyFileDat != null)
                            {
                                pdf.BYZD3 = copyFileDat.BYZD3;
                            }
                        }
                    }
                }
                // IsFail is the string "true" or "false", chosen by whether BYZD3 holds any text.
                if (!string.IsNullOrEmpty(pdf.BYZD3))
                {
                    pdf.IsFail = "true";
                }
                else
                {
                    pdf.IsFail = "false";
                }
            }
        }

        private void ImgSendMail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Builds an encoded link for the clicked invoice and opens the delivery window, one at a
        /// time. It then reloads the current grid page.
        /// </summary>
        private void btnPush_Click(object sender, RoutedEventArgs e)
        {
            var img = sender as System.Windows.Controls.Button;
            if (img.Tag == null) { MessageBoxEx.Show("电子发票版式文件不存在，请先生成！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information); return; }
            if (img != null && img.Tag != null)
            {
                this.ConfigService = new ConfigImpl();
                PdfDataObject pdf = img.DataContext as PdfDataObject;
                // A row whose file was found missing in grdList_OnLoadingRow cannot be delivered.
                if (pdf.STATUS == "不存在")
                {
                    MessageBoxEx.Show("电子发票版式文件不存在，请先生成！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information); return;
                }
                var config = this.ConfigService.GetConfigDataObject(pdf.NSRSBH);
                DateTime kprq;
                // If KPRQ does not parse, kprq keeps DateTime's default value, which is still
                // formatted below.
                DateTime.TryParse(pdf.KPRQ, out kprq);
                // Six fields joined by vertical bars; the result is encrypted and Base64-encoded.
                // Replacing + with -, / with _ and dropping = padding gives the URL-safe Base64
                // alphabet, which is then put in place of $$$ in GlobalInfo.TemplateUrl.
                string data = kprq.ToString("yyyyMMdd") + "|" + pdf.FPDM + "|" + pdf.FPHM + "|" + config.BYZD1 + "|" + pdf.GHFMC + "|" + pdf.KPHJJE;
                //url加密处理
                string encodeData = Convert.ToBase64String(BRILELIN.Common.Library.Common.EncryptString(data, "")).Replace("+", "-").Replace("/", "_").Replace("=", "");
                //主机地址
                encodeData = GlobalInfo.TemplateUrl.Replace("$$$", encodeData);
                string nsrsbh = pdf.NSRSBH;
                string fileName = pdf.FILENAME;
                TabWindowDelivery TWD = null;
                // The last open TabWindowDelivery found is kept, so at most one delivery window is
                // created from here.
                foreach (Window item in System.Windows.Application.Current.Windows)
                {
                    if (item is TabWindowDelivery)
                    {
                        TWD = item as TabWindowDelivery;
                    }
                }
                if (TWD == null)
                {
                    TWD = new TabWindowDelivery(fileName, nsrsbh, encodeData, pdf.FPDM, pdf.FPHM, "wx");
                    TWD.Show();
                }
                else
                {
                    TWD.Topmost = true;
                    MessageBoxEx.Show("电子发票交付操作页面已打开，请关闭后再操作", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }
                // The grid reloads even when the delivery window was already open.
                int index = pcPage.CrrentPage;
                BindGrid(index);
            }
        }
        /// <summary>
        /// 重选排前的列
        /// </summary>
        private void grdList_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Cycles the clicked column's header arrow, stores the ORDER BY text and reloads the
            // current page. The built-in DataGrid sort is cancelled below.
            string ziduan = e.Column.Header.ToString();

            // A header X becomes X↑ with ASC, X↑ becomes X↓ with DESC, and X↓ becomes X↑ again.
            // LastIndexOf > 0 means an arrow in the first position is ignored.
            if (ziduan.LastIndexOf("↑") > 0)
            {
                OrderBy = e.Column.SortMemberPath + " DESC ";
                e.Column.Header = ziduan.Substring(0, ziduan.Length - 1) + "↓";
            }
            else
            {
                OrderBy = e.Column.SortMemberPath + " ASC ";
                if (ziduan.LastIndexOf("↓") > 0)
                {
                    ziduan = ziduan.Substring(0, ziduan.Length - 1);
                }
                e.Column.Header = ziduan + "↑";
            }

            //清除掉其他字段的排序符合
            for (int i = 0; i < grdList.Columns.Count; i++)
            {
                // The arrows are removed from every other sortable column, so only one column
                // shows a direction.
                if (grdList.Columns[i].CanUserSort)
                {
                    if (e.Column.SortMemberPath != grdList.Columns[i].SortMemberPath)//不等于刚才执行的排序字段，才执行处理
                    {
                        string text = grdList.Columns[i].Header.ToString();
                        text = text.Replace("↑", "");
                        text = text.Replace("↓", "");
                        grdList.Columns[i].Header = text;
                    }
                }
            }

            BindGrid(pcPage.CrrentPage);
            e.Handled = true;//意思是告诉系统不再执行系统自带的排序功能 
        }

        /// <summary>
        /// 切换列表按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnList_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the grid view. The visibility chains copy from ListView and dtpEnd, so
            // those two must be set before the lines that copy them.
            this.ListView.Visibility = System.Windows.Visibility.Hidden;
            this.grdList.Visibility = System.Windows.Visibility.Visible;
            this.btnPdf.Visibility = System.Windows.Visibility.Visible;
            this.dtpEnd.Visibility = System.Windows.Visibility.Visible;
            this.btnQuery2.Visibility = this.ListView.Visibility;
            this.lblChoose.Visibility = this.ListView.Visibility;
            this.dtpChoose.Visibility = this.ListView.Visibility;
            this.dtpStart.Visibility = this.dtpEnd.Visibility;
            this.lblEnd.Visibility = this.dtpEnd.Visibility;
            this.lblStart.Visibility = this.dtpEnd.Visibility;
            this.lblMid.Visibility = this.dtpEnd.Visibility;
            this.btnQuery.Visibility = this.dtpEnd.Visibility;
            this.cbStatus.Visibility = this.dtpEnd.Visibility;
            this.lblState.Visibility = this.dtpEnd.Visibility;
            this.lbfpdm.Visibility = System.Windows.Visibility.Visible;
            this.lbfphm.Visibility = System.Windows.Visibility.Visible;
            this.tbInvoiceCode.Visibility = System.Windows.Visibility.Visible;
            this.tbInvoiceNo.Visibility = System.Windows.Visibility.Visible;
            this.Imdate.Visibility = System.Windows.Visibility.Hidden;

            // The icons sit in the button templates and are found by name; a template that has not
            // been applied yet gives null for sp.
            StackPanel sp = this.btnFolder1.Template.FindName("StackPanelfolder1", this.btnFolder1) as StackPanel;
            System.Windows.Controls.Image img = sp.FindName("QueryImgBtnBg") as System.Windows.Controls.Image;
            img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/image/enhance/right01.png"));

            StackPanel sp2 = this.btnList1.Template.FindName("listStackPanel1", this.btnList1) as StackPanel;
            System.Windows.Controls.Image img2 = sp2.FindName("QueryImgBtnBg") as System.Windows.Controls.Image;
            img2.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/image/enhance/left01.png"));
        }
        /// <summary>
        /// 切换文件夹按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnFolder_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the folder view with the same chains, this time hiding the grid filters
            // and showing the single date picker.
            this.ListView.Visibility = System.Windows.Visibility.Visible;
            this.grdList.Visibility = System.Windows.Visibility.Hidden;
            this.dtpEnd.Visibility = System.Windows.Visibility.Hidden;
            this.btnPdf.Visibility = System.Windows.Visibility.Hidden;
            this.btnQuery2.Visibility = this.ListView.Visibility;
            this.lblChoose.Visibility = this.ListView.Visibility;
            this.dtpChoose.Visibility = this.ListView.Visibility;
            this.dtpStart.Visibility = this.dtpEnd.Visibility;
            this.lblEnd.Visibility = this.dtpEnd.Visibility;
            this.lblStart.Visibility = this.dtpEnd.Visibility;
            this.lblMid.Visibility = this.dtpEnd.Visibility;
            this.btnQuery.Visibility = this.dtpEnd.Visibility;
            this.cbStatus.Visibility = this.dtpEnd.Visibility;
            this.lblState.Visibility = this.dtpEnd.Visibility;
            this.lbfpdm.Visibility = System.Windows.Visibility.Hidden;
            this.lbfphm.Visibility = System.Windows.Visibility.Hidden;
            this.tbInvoiceCode.Visibility = System.Windows.Visibility.Hidden;
            this.tbInvoiceNo.Visibility = System.Windows.Visibility.Hidden;
            this.Imdate.Visibility = System.Windows.Visibility.Visible;

            // The image pair swaps the other way round from btnList_Click, marking the folder
            // button as the active one.
            StackPanel sp = this.btnFolder1.Template.FindName("StackPanelfolder1", this.btnFolder1) as StackPanel;
            System.Windows.Controls.Image img = sp.FindName("QueryImgBtnBg") as System.Windows.Controls.Image;
            img.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/image/enhance/right02.png"));

            StackPanel sp2 = this.btnList1.Template.FindName("listStackPanel1", this.btnList1) as StackPanel;
            System.Windows.Controls.Image img2 = sp2.FindName("QueryImgBtnBg") as System.Windows.Controls.Image;
            img2.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/image/enhance/left02.png"));
        }
        #endregion
    }
}
