/*
 * Lets the user check and save two service addresses: the invoice service in txtAddress and the
 * upgrade service in txtServerAddress. btnUpdate_Click probes both and shows one of four combined
 * results. btnSave_Click writes both addresses to configuration and then refills the boxes from
 * what was stored. Window_Loaded fills the boxes from the same two sources.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using BRILELIN.Common.Library;
using BRILELIN.Core.Utilites;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// NetworkTest.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkTest : Page
    {
        public NetworkTest()
        {
            InitializeComponent();
        }
        #region 子窗口设置
        private void GetMainWindowInstance_OnChildWindowTopMost(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// sender is cast straight to bool, so raising this handler with any other sender throws
        /// InvalidCastException.
        /// </summary>
        private void GetMainWindowInstance_OnChildWindowShowOrHide(object sender, EventArgs e)
        {
            bool showOrHide = (bool)sender;
        }
        #endregion
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            bool webResult = true;
            bool result = true;
            try
            {
                // The whole text is lowercased, "upgradeservice.asmx" is removed and
                // "/download.aspx" is appended. For example, …/Svc/UpgradeService.asmx becomes
                // …/svc//download.aspx. Malformed text makes Create throw, and the catch below
                // records that as a failure.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(txtServerAddress.Text.ToLower().Replace("upgradeservice.asmx","") +"/download.aspx");
                // HEAD fetches no body and the wait is capped at 5000 ms. With redirects off, a
                // 3xx reply is returned rather than followed, so it counts as reachable. A 4xx or
                // 5xx status or a timeout throws and sets webResult to false.
                request.Method = "HEAD";
                request.Timeout = 5000;
                request.AllowAutoRedirect = false;
                request.UseDefaultCredentials = true;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception ex)
            {
                webResult = false;
            }


            if (!BRILELIN.Common.Library.Port.WSInterface.TestRequest(txtAddress.Text))//只要返回了,不管啥错误(包括文档中不存在的接口方法),都返回false
            {
                result = false;
            }
            // webResult is the upgrade check and result is the invoice check. Together the four
            // blocks cover each combination exactly once, so exactly one message is shown.
            if(webResult){
                if (result)
            {
                MessageBoxEx.Show("发票服务地址正常，升级服务地址正常！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
            }
                }
            if (!webResult)
            {
                if (result)
                {
                    MessageBoxEx.Show("发票服务地址正常，升级服务地址异常！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }
            }
            if (webResult && !result)
            {
                MessageBoxEx.Show("发票服务地址异常，升级服务地址正常！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
            }
            if (!webResult && !result)
            {
                MessageBoxEx.Show("发票服务地址异常，升级服务地址异常！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
            }
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            // The front-service URL is only overwritten when the key already exists in the exe's
            // config file; it is never added.
            if (config.AppSettings.Settings["DefaultFrontServiceUrl"] != null)
            {
                config.AppSettings.Settings["DefaultFrontServiceUrl"].Value = txtAddress.Text;
            }
            // An empty upgrade address is not saved, so the reload below puts the previously
            // stored value back into the box.
            if (!string.IsNullOrEmpty(txtServerAddress.Text))
            {
                ConfigHelper.SetXmlValue(txtServerAddress.Text);
            }
            
            config.Save();
            // Reloading from the stored settings shows what was actually kept, not what was typed.
            var append = ConfigHelper.GetAppSettingValue("DefaultFrontServiceUrl");
            txtAddress.Text = append;
            var append1 = ConfigHelper.GetXmlValue("增值税电子普通发票软件_UpgradeSvc_UpgradeService");
            txtServerAddress.Text = append1;
            lbSave.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// 窗体加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var append = ConfigHelper.GetAppSettingValue("DefaultFrontServiceUrl");
            var append1 = ConfigHelper.GetXmlValue("增值税电子普通发票软件_UpgradeSvc_UpgradeService");
            txtAddress.Text =append;
            txtServerAddress.Text = append1;
            lbSave.Visibility = Visibility.Hidden;
        }
    }
}
