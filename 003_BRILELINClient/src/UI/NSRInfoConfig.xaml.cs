/*
 * Lets the user pick a taxpayer configuration record from a combo box, edit its platform code and
 * registration code, and save it back through ConfigImpl. The combo is filled from
 * ConfigImpl.GetAllList on first load and again after re-initialisation. Its key-up handler
 * narrows the list to records whose NSRSBH contains the typed text. Picking a record copies its
 * PTBM and ZCM into the text boxes, and saving first runs CheckNull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.Services;
using BRILELIN.Client.Library;
using BRILELIN.Common.Library;
using BRILELIN.Application.DataObjects;
using BRILELIN.Core.Logging;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// NSRInfoConfig.xaml 的交互逻辑
    /// </summary>
    public partial class NSRInfoConfig : Page
    {
        #region 变量
        /// <summary>
        /// Guards Page_Load so the combo is bound only on the first Loaded event; later Loaded
        /// events keep the current list and selection.
        /// </summary>
        private bool isFirstOpenPage = true;                          //是否为第一次打開頁面

        RegeditHelper regRead = new RegeditHelper();
        ConfigImpl configImpl = new ConfigImpl();
        #endregion


        public NSRInfoConfig()
        {
            InitializeComponent();
        }
        private void Page_Load(object sender, RoutedEventArgs e)
        {
            if (!isFirstOpenPage) return;
            isFirstOpenPage = false;

            BindCB();
        }


        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // CheckNull shows its own warning on failure, so the selected record is checked only
            // once all three inputs are filled.
            if (CheckNull())
            {
                ConfigDataObject config = cmbNSRSBH.SelectedItem as ConfigDataObject;
                if (config == null)
                {
                    MessageBoxEx.Show("请选择纳税人识别号！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                    cmbNSRSBH.Focus();
                    return;
                }
                // The combo text is written onto the selected record, and DSPTBM is kept equal to
                // PTBM on every save.
                config.NSRSBH = cmbNSRSBH.Text;
                config.PTBM = txtPTBM.Text.Trim();
                config.DSPTBM = config.PTBM;
                // A null replacement removes every space, e.g. "AB12 CD34" is stored as
                // "AB12CD34", while PTBM is only trimmed at its ends.
                config.ZCM = txtZCM.Text.Replace(" ", null);
                configImpl.Update(config);
                MessageBoxEx.Show("保存成功！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
            }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            CommonMethod.InitialNSRInfo(configImpl);
            BindCB();
            MessageBoxEx.Show("初始化成功！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
        }
        private void cmbNSRSBH_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConfigDataObject NSR = cmbNSRSBH.SelectedItem as ConfigDataObject;
            // Null when the selection is cleared, e.g. by the key-up handler setting SelectedIndex
            // to -1; the text boxes then keep their previous values.
            if (NSR != null)
            {
                txtPTBM.Text = NSR.PTBM;
                txtZCM.Text = NSR.ZCM;

            }
        }
        private void BindCB()
        {
            List<ConfigDataObject> configList = configImpl.GetAllList();
            cmbNSRSBH.ItemsSource = configList;
            cmbNSRSBH.SelectedValuePath = "ID";
            cmbNSRSBH.DisplayMemberPath = "NSRSBH";

        }

        /// <summary>
        /// 輸入納稅人識別碼搜索
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmbNSRSBH_OnKeyUp(object sender, KeyEventArgs e)
        {
            string nsrsbh = cmbNSRSBH.Text.Trim();
            List<ConfigDataObject> configList = configImpl.GetAllList();
            // Reloads the full list on each key release and keeps records whose NSRSBH contains
            // the trimmed text: typing "123" keeps any identifier with "123" anywhere, and empty
            // text keeps all records.
            var newList = configList.FindAll(s => s.NSRSBH.Contains(nsrsbh));
            cmbNSRSBH.ItemsSource = newList;
            cmbNSRSBH.IsDropDownOpen = true;
            if (string.IsNullOrEmpty(nsrsbh))
            {
                cmbNSRSBH.SelectedIndex = -1;
            }
        }
        /// <summary>
        /// Checks identifier, platform code and registration code in that order and stops at the
        /// first blank one; whitespace-only counts as blank.
        /// </summary>
        public  bool CheckNull()
        {
            if (string.IsNullOrEmpty(cmbNSRSBH.Text.Trim()))
            {
                MessageBoxEx.Show("纳税人识别号不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                return false;
            }
            if (string.IsNullOrEmpty(txtPTBM.Text.Trim()))
            {
                MessageBoxEx.Show("平台编码不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                txtPTBM.Focus();
                return false;
            }
            if (string.IsNullOrEmpty(txtZCM.Text.Trim()))
            {
                MessageBoxEx.Show("注册码不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                txtZCM.Focus();
                return false;
            }
            return true;

        }

    }
}
