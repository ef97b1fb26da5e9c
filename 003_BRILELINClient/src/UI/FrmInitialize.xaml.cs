using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Configuration;

/*
 * 功能:弹出对话框式初始化引导
*/
namespace BRILELIN.Client.UI
{
    /// <summary>
    /// FrmInitialize.xaml 的交互逻辑
    /// </summary>
    public partial class FrmInitialize : BRILELIN.Client.Resources.xskin.BaseWindow
    {
        //程序开机自启动
        private void RegRun(bool f)
        {
            string filepath = AppDomain.CurrentDomain.BaseDirectory;
            string filename = "增值税电子普通发票软件.exe";
            //程序路径
            filepath += filename;
            //获取注册表
            Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser;
            // This is the per-user Run key under HKCU, so no administrator rights are needed. The
            // value name is the exe file name and its data is the full path.
            Microsoft.Win32.RegistryKey rk = reg.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            string[] temp = rk.GetValueNames();//获取注册表项名称
            foreach (string tempname in temp)
            {
                // If the value already exists, nothing is changed, whichever f is passed.
                if (tempname == filename)
                {
                    return;
                }
            }
            try
            {
                if (f)//是否开机启动
                {
                    rk.SetValue(filename, filepath);
                }
                else
                {
                    rk.DeleteValue(filename);
                }
            }
            catch { }
            reg.Close();
        }

        public FrmInitialize()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {


            // The script page is given this window so it can call Step1, Step2 or Finish.
            this.Content = new InitializeScript(this);

            RegRun(true);
        }

        /// <summary>
        /// Both steps end the wizard through Finish.
        /// </summary>
        public void Step1()
        {
            this.Finish();
        }

        public void Step2()
        {
            this.Finish();
        }

        public void Finish()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The indexer returns null for a missing key, so the entry is added the first time and
            // overwritten afterwards.
            if (config.AppSettings.Settings["Initialized"] == null)
            {
                config.AppSettings.Settings.Add("Initialized", "True");
            }
            else
            {
                config.AppSettings.Settings["Initialized"].Value = "True";
            }
            // Saves to the exe's .config file, so the flag persists across runs.
            config.Save();

            //初始化主界面
            new MainWindow();

            new Integration();

            this.Close();
        }
    }
}
