/*
 * Enforces a single running instance and picks the first page before any window opens. The
 * constructor gives the UI thread a writable culture with a year-month-day short date and
 * subscribes to the unhandled-exception events. Application_Startup looks for another running
 * instance and, if one is found, brings that instance's window forward through the user32 imports
 * and ends this process. Otherwise it reads the Initialized app setting and opens either the
 * initialization page, after saving the install version, or the integration page.
 */
using System;
using System.Windows;
using BRILELIN.Client.Library;
using BRILELIN.Common.Library;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using BRILELIN.Client;
            
namespace BRILELIN.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        #region 调用Window API
        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Auto)]
        //返回标题
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpText, int nCount); // 返回窗口的标题
        [DllImport("user32.dll", EntryPoint = "ShowWindow", CharSet = CharSet.Auto)]
        public static extern bool ShowWindow(IntPtr hWnd, Int16 State);
        //置顶窗体
        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern void SetForegroundWindow(IntPtr hwnd);
        [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        private const int WS_SHOWNORMAL = 1;
        private const int WS_SHOWMAXIMIZED = 3;
        private const int SW_RESTORE = 9;//还原
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SetWindowLong(IntPtr hwnd, int nIndex, uint newLong);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetWindowLong(IntPtr hwnd, int nIndex);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_APPWINDOW = 0x00040000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        //显示并激活（如果窗口创口最小化或最大化,则将其状态恢复为它们以前的大小和位置；如果隐藏时,则将其显示出来）
        private const int SW_SHOW = 5;
        /// <summary>
        /// 最高上层
        /// </summary>
        public static IntPtr formhwnd;

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="ret"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam, ref bool ret);
        public const int WM_LBUTTONDBLCLK = 0x0203;
        private const int SendMessageValue = 99999;
        /// <summary>
        /// 获取最后一个句柄
        /// </summary>
        /// <param name="lpClassName"></param>
        /// <param name="lpWindowName"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        //查找一级子窗口
        /// <summary>  
        /// 查找指定父窗口(hwndParent)中的第一个子窗口  
        /// </summary>  
        /// <param name="hwndParent">指定的父窗口句柄</param>  
        /// <param name="hwndChildAfter">子窗口，仍从父窗口的第一个子窗口开始查找</param>  
        /// <param name="lpszClass">类名</param>  
        /// <param name="lpszWindow">子窗口标题</param> 
        /// <returns></returns>  
        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindowEx(
            IntPtr hwndParent,//指定的父窗口句柄
            IntPtr hwndChildAfter,//子窗口，仍从父窗口的第一个子窗口开始查找
            string lpszClass,//类名
            string lpszWindow//子窗口标题 窗体的Text属性
            );

        [DllImport("user32.dll ", EntryPoint = "SwitchToThisWindow", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
        /// <summary>
        /// 最小化或最大化窗体
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="nCmdShow"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "ShowWindow", CharSet = CharSet.Auto)]
        public static extern int ShowWindow(IntPtr hwnd, int nCmdShow);
        #endregion
        public App()
        {
            // CurrentCulture is normally a read-only instance, and changing its DateTimeFormat
            // would throw InvalidOperationException, so a writable clone is installed on this
            // thread before the pattern is changed.
            Thread.CurrentThread.CurrentCulture = (System.Globalization.CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            // This affects only the thread constructing App, so short-date output there, such as
            // ToShortDateString or the "d" format, gives a four-digit year followed by a two-digit
            // month and day.
            Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";

            Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Applicatoin_DispatcherUnhandledException);//UI线程未捕获异常处理事件（UI主线程）
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);//非UI线程未捕获异常处理事件(例如自己创建的一个子线程)
        }
        #region UI异常
        /// <summary>
        /// Every exception reaching the dispatcher is marked handled, whether or not it is a
        /// COMException with that HRESULT, so WPF does not end the application for it.
        /// </summary>
        private void Applicatoin_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            COMException comEx = e.Exception as COMException;
            if (comEx != null && comEx.ErrorCode == unchecked((int)0x800401D0))
            {
                e.Handled = true;
            }
            else
            {
                e.Handled = true;
            }
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
           
        }
        #endregion UI异常
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Process _instance = null;
            // The branch reads _instance, so it relies on ExistRunningInstance filling that
            // argument whenever it returns true.
            if (AppLibrary.ExistRunningInstance(ref _instance))
            {
                // Process.MainWindowHandle is zero when the other process has no main window or
                // that window is hidden, so the window is found by its exact title instead.
                if (_instance.MainWindowHandle.ToInt32() == 0)
                {
                    formhwnd = FindWindow(null, "示例电子发票客户端软件");

                    //给找到的窗口发送消息
                    bool bresult = false;
                    // A private message number is sent with zero wParam and lParam before the
                    // window is shown; neither the return value nor bresult is read here.
                    SendMessage(formhwnd, SendMessageValue, 0, 0, ref bresult);
                    // The int constant binds to the ShowWindow overload that takes int, since an
                    // exact match beats the Int16 overload, and the value 3 asks Win32 to show the
                    // window maximized.
                    ShowWindow(formhwnd, WS_SHOWMAXIMIZED);
                    SwitchToThisWindow(formhwnd, true);
                }
                else
                {
                    // A visible instance is only switched to, not maximized.
                    SwitchToThisWindow(_instance.MainWindowHandle, true);
                }

                // Ends this second process with exit code 1 right away, so the page choice below
                // never runs for it.
                Environment.Exit(1);
            }
            // A missing Initialized setting counts as "false". The comparison below lowercases the
            // value, so "True" or "TRUE" also counts as done, and any other text leads to the
            // initialization page.
            string initialized = ConfigHelper.GetAppSettingValue("Initialized") ?? "false";

            if (initialized.ToLower() != "true")
            {
                //保存软件版本信息
                var installVersion = ConfigHelper.GetAppSettingValue("InstallVersion") ?? "1.0.0.0";
                Common.Library.Enumerations.VersionInfo versionInfo = new Common.Library.Enumerations.VersionInfo() { Version = installVersion };
                BRILELIN.Common.Library.Enumerations.VersionHelper.SaveVersionInfo(versionInfo);
                this.StartupUri = new Uri("/UI/FrmInitialize.xaml", UriKind.Relative);
            }
            else
            {
                this.StartupUri = new Uri("/UI/Integration.xaml", UriKind.Relative);
            }
        }
    }
}
