using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// ThirdPlatform.xaml 的交互逻辑
    /// </summary>
    public partial class ThirdPlatform : BRILELIN.Client.Resources.xskin.BaseWindow
    {
        public string Code;
        public string Name;

        public string NSRSBH { get; set; }

        /// <summary>
        /// The caller must fill this before the window loads, because BindCB reads it only then.
        /// </summary>
        public List<BRILELIN.Application.DataObjects.DownloadDSPTXX> DownloadDSPTXXs = new List<DownloadDSPTXX>();

        BRILELIN.Application.Implementations.ConfigImpl configImpl = new BRILELIN.Application.Implementations.ConfigImpl();

        public ThirdPlatform()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BindCB();
        }

        private void BindCB(ConfigDataObject config = null)
        {
            cbDSFPT.ItemsSource = DownloadDSPTXXs;

            if (DownloadDSPTXXs != null && DownloadDSPTXXs.Count > 0)
            {
                cbDSFPT.SelectedValuePath = "DSPTBM";
                cbDSFPT.DisplayMemberPath = "DSPTMC";
                // The first platform is preselected, so the user can confirm without choosing.
                cbDSFPT.SelectedItem = DownloadDSPTXXs[0];
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing selected, SelectedValue is null and ToString throws. The catch then
                // asks the user to choose again.
                Code = cbDSFPT.SelectedValue.ToString();
                Name = cbDSFPT.Text.ToString();
                if (!string.IsNullOrEmpty(Code))
                {
                    bool? result = MessageBoxEx.Show("确定选择" + Name + "作为第三方平台？", "提示", MessageBoxExButtons.YesNo, MessageBoxExIcon.Question);
                    if (result != null && (bool)result)
                    {
                        // Setting DialogResult closes the dialog. Callers read Code and Name once
                        // it returns true.
                        this.DialogResult = true;
                    }
                }
            }
            catch (Exception)
            {
                MessageBoxEx.Show("请重新选择！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
            }
        }
    }
}
