/*
 * Edits the PDF storage folder and chooses an NSRSBH entry for which to open the XML path dialog.
 * The folder is saved as Config2 of the SysConfigImpl record, which is created on the first save,
 * and is also written to the registry by regPdfPath. cbNSRSBH is filled with all ConfigImpl
 * entries on load and narrowed while typing by the static filter, which uses the static
 * ConfigService field that the key-up handler assigns first. btnPathConfig_Click passes the
 * selected entry's NSRSBH to an XmlPathConfig dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BRILELIN.Application.Services;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.DataObjects;
using BRILELIN.Client.Library;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// PathConfig.xaml 的交互逻辑
    /// </summary>
    public partial class PathConfig : Page
    {
        public static IConfigService ConfigService;
        public PathConfig()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 注册PDF地址
        /// </summary>
        /// <param name="path"></param>
        private void regPdfPath(String path)
        {
            // Writes under HKEY_LOCAL_MACHINE, which needs write access there. CreateSubKey opens
            // the App Paths key for the exe, creating it when it does not exist.
            Microsoft.Win32.RegistryKey regUrl = Microsoft.Win32.Registry.LocalMachine;
            //保存PDF路径
            Microsoft.Win32.RegistryKey regKey = regUrl.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + "增值税电子普通发票软件.exe" + @"\");
            // The value is stored as a string named PdfPath under that App Paths key.
            regKey.SetValue("PdfPath", path);
            regUrl.Close();
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var sysservice = new SysConfigImpl();
            bool result = false;
            if (sysservice.Exist())
            {
                var model = sysservice.Get();
                // Every space is removed, including spaces inside folder names, so "D:\My Docs" is
                // saved as "D:\MyDocs". The registry is written before the database, so a failed
                // Update still leaves the new path in the registry, while an exception from the
                // registry write leaves the record unchanged.
                model.Config2 = txtPdfAddress.Text.Replace(" ", "");
                regPdfPath(model.Config2);
                result = sysservice.Update(model);
            }
            else
            {
                var sysModel=new SysConfigDataObject();
                sysModel.Config2 = txtPdfAddress.Text.Replace(" ", "");
                regPdfPath(sysModel.Config2);
                result = sysservice.Add(sysModel);
            }
            if (result)
            {
                MessageBoxEx.Show("保存成功,立即生效！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
            }
            else
            {
                MessageBoxEx.Show("保存失败，请重新保存！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
            }
        }
        /// <summary>
        /// 加载窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var sysservice = new SysConfigImpl();
            string pdfPath = string.Empty;
            if (sysservice.Exist())
            {
                // With no record, the box stays empty.
                pdfPath = sysservice.Get().Config2;
            }
            //获取PDF打印地址
            txtPdfAddress.Text = pdfPath;
            lbSave.Visibility = Visibility.Hidden;
            BindCB();
        }
        /// <summary>
        /// 选择PDF存放地址
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPdfPath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The chosen folder only fills the box; it is stored when Save is clicked.
                txtPdfAddress.Text = fbd.SelectedPath.ToString();
            }
        }
        /// <summary>
        /// 加载纳税人识别号
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbNSRSBH_OnKeyUp(object sender, KeyEventArgs e)
        {
            // The static filter below reads ConfigService, so the field has to be assigned before
            // that call.
            ConfigService = new ConfigImpl();
            cbNSRSBH.ItemsSource = cbNSRSBH_OnKeyUp(cbNSRSBH.Text.Trim());
            cbNSRSBH.IsDropDownOpen = true;
            if (string.IsNullOrEmpty(cbNSRSBH.Text.Trim()))
            {
                // Clearing the text also clears the selection, so btnPathConfig_Click does nothing
                // until an entry is chosen again.
                cbNSRSBH.SelectedIndex = -1;
            }
        }

        public static List<ConfigDataObject> cbNSRSBH_OnKeyUp(string nsrsbh)
        {
            // Contains matches substrings case-sensitively, so typing "123" keeps every entry
            // whose NSRSBH includes "123". Empty text keeps all entries. Entries with an empty ZCM
            // or PTBM are then dropped.
            List<ConfigDataObject> NsrsbhList = ConfigService.GetAllList().FindAll(s => s.NSRSBH.Contains(nsrsbh));
            //列表中的注册码和票通不能为空
            List<ConfigDataObject> NewNsrsbhList = new List<ConfigDataObject>();
            foreach (ConfigDataObject s in NsrsbhList)
            {
                if (!string.IsNullOrEmpty(s.ZCM) && !string.IsNullOrEmpty(s.PTBM))
                {
                    NewNsrsbhList.Add(s);
                }
            }

            return NewNsrsbhList;
        }     
        /// <summary>
        /// 绑定纳税人识别号
        /// </summary>
        /// <param name="config"></param>
        private void BindCB(ConfigDataObject config = null)
        {
            ConfigService = new ConfigImpl();
            List<ConfigDataObject> datasource = ConfigService.GetAllList();
            List<ConfigDataObject> NewDatasource = new List<ConfigDataObject>();
            // The copy holds the same objects as datasource, so an item found in datasource below
            // is also in ItemsSource and can be selected by reference. Unlike the key-up filter,
            // entries with an empty ZCM or PTBM are kept here.
            foreach(var item in datasource)
            {
                NewDatasource.Add(item);
            }
            cbNSRSBH.ItemsSource = NewDatasource;
            cbNSRSBH.SelectedValuePath = "ID";
            cbNSRSBH.DisplayMemberPath = "NSRSBH";
            if (config != null)
            {
                // The first entry with an equal NSRSBH is selected; if there is none, the
                // selection becomes null.
                cbNSRSBH.SelectedItem = datasource.Find(x => x.NSRSBH == config.NSRSBH);
            }
            else
            {
                if (datasource.Count > 0)
                {
                    cbNSRSBH.SelectedItem = datasource[0];
                }
            }
        }

        private void btnPathConfig_Click(object sender, RoutedEventArgs e)
        {
            XmlPathConfig pathConfig = new XmlPathConfig();
            var config =cbNSRSBH.SelectedItem as ConfigDataObject;
            if (config == null)
            {
                // Without a selected entry, the button silently does nothing.
                return;
            }
            pathConfig.NSRSBH = config.NSRSBH;
            pathConfig.ShowDialog();
        }
    }
}
