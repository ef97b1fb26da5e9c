/*
 * Shows a paged grid of push history records for one taxpayer number, limited by a date range. The
 * constructor with arguments takes the number and dates from its caller and loads page 1 at once
 * when the number is not empty. The parameterless one fills the number combo box from
 * configuration, sets both dates to today and runs the search handler. Search and the pager
 * handler both go through BindGrid, which reads the static NSRSBH and the two date pickers, so
 * NSRSBH must be set before any bind.
 */
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using BRILELIN.Client.Controls;
using BRILELIN.DBUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// PushHistory.xaml 的交互逻辑
    /// </summary>
    public partial class PushHistory : Page
    {
        /// <summary>
        /// 首选业务
        /// </summary>
        ConfigImpl configBLL = new ConfigImpl();
        /// <summary>
        /// PDF取票查询
        /// </summary>
        DownloadPdfImpl downloadPdfImpl = new DownloadPdfImpl();
        /// <summary>
        /// PDF推送历史查询
        /// </summary>
        PushHistoryImpl pushHistoryImpl = new PushHistoryImpl();
        /// <summary>
        /// 文件名
        /// </summary>
        private static string FileName;
        /// <summary>
        /// 纳税人编号
        /// </summary>
        private static string NSRSBH;

        #region 历史推送
        /// <summary>
        /// 从未返回推送界面至销项调用
        /// </summary>
        public PushHistory(string NSRSBHing, DateTime? start, DateTime? end)
        {
            InitializeComponent();
            // NSRSBH is static, so this value is also what any other PushHistory instance reads on
            // its next bind.
            NSRSBH = NSRSBHing;
            if (start != null)
            {
                this.dtpStart.SelectedDate = start;
            }
            if (end != null)
            {
                this.dtpEnd.SelectedDate = end;
            }
            if (!string.IsNullOrEmpty(NSRSBH))
            {
                BindGrid(1);
            }
        }
        /// <summary>
        /// 推送历史
        /// </summary>
        public PushHistory()
        {
            InitializeComponent();
            BindCB();
            dtpStart.Text = DateTime.Now.ToString("yyyy-MM-dd");
            dtpEnd.Text = DateTime.Now.ToString("yyyy-MM-dd");
            btnSearch_Click(null, null);
        }

        /// <summary>
        /// 绑定推送历史
        /// </summary>
        /// <param name="index">页ID</param>
        private void BindGrid(int index)
        {
            // When the pager shows another page, only the pager's page is moved here and no query
            // runs; pcPage_DataSourcePageSize is the path that binds with the pager's current
            // page.
            if (pcPage.CrrentPage != index)
            {
                pcPage.CrrentPage = index;
                return;
            }
            int count = 0;
            // One day is added to the end date so records from the whole selected end day fall
            // inside the range; with no end date, null is passed.
            DateTime? endTime = dtpEnd.SelectedDate.HasValue ? dtpEnd.SelectedDate.Value.AddDays(1) : (DateTime?)null;
            // The service takes a zero-based page index, so page 3 becomes 2; the total row count
            // comes back through count and sizes the pager.
            this.grdList.ItemsSource = pushHistoryImpl.GetList(pcPage.PageSize, index - 1, NSRSBH, dtpStart.SelectedDate, endTime, 0, out count);
            pcPage.TotalCount = count;
        }

        /// <summary>
        /// 分页改变时
        /// </summary>
        private void pcPage_DataSourcePageSize(object sender, EventArgs e)
        {
            BindGrid(pcPage.CrrentPage);
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            DateTime start;
            // An unparsable start falls back to DateTime.MinValue and an unparsable end to
            // DateTime.MaxValue, so an empty field never fails the order check; these parsed
            // values serve only that check, since BindGrid reads SelectedDate.
            if (!DateTime.TryParse(dtpStart.Text, out start))
            {
                start = DateTime.MinValue;
            }
            DateTime end;
            if (!DateTime.TryParse(dtpEnd.Text, out end))
            {
                end = DateTime.MaxValue;
            }
            if (end < start)
            {
                MessageBoxEx.Show(cbNSRSBH.Text + "结束日期不能比开始日期小！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                return;
            }
            // The typed combo text, not the selected item, becomes the number used by BindGrid.
            NSRSBH = cbNSRSBH.Text;
            BindGrid(1);
        }
        #endregion

        #region cbNSRSBH
        /// <summary>
        /// 用户输入时
        /// </summary>
        private void cbNSRSBH_OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The trimmed text is matched as a substring of each configured NSRSBH; an empty text
            // matches every entry, so clearing the box lists all configured numbers.
            string nsrsbh = cbNSRSBH.Text.Trim();
            //绑定之后重绑定会遇到问题，暂改成从配置表里面取值
            var lstData = configBLL.GetAllList().FindAll(s => s.NSRSBH.Contains(nsrsbh));
            List<ConfigDataObject> newList = new List<ConfigDataObject>();
            foreach (var item in lstData)
            {
                // Only entries with both ZCM and PTBM filled are offered in the drop-down.
                if (!string.IsNullOrEmpty(item.ZCM) && !string.IsNullOrEmpty(item.PTBM))
                {
                    newList.Add(item);
                }
            }
            cbNSRSBH.ItemsSource = newList;
            cbNSRSBH.IsDropDownOpen = true;
            //删除所有字符后不选中
            if (string.IsNullOrEmpty(nsrsbh))
            {
                cbNSRSBH.SelectedIndex = -1;
            }
        }
        /// <summary>
        /// 绑定下拉纳税人商户号
        /// </summary>
        private void BindCB(ConfigDataObject config = null)
        {
            // The list is built with the same ZCM and PTBM filter as the key-up handler; the combo
            // shows NSRSBH and uses ID as its value.
            var lstNSRSBH = configBLL.GetAllList();
            List<ConfigDataObject> newList = new List<ConfigDataObject>();
            foreach (var item in lstNSRSBH)
            {
                if (!string.IsNullOrEmpty(item.ZCM) && !string.IsNullOrEmpty(item.PTBM))
                {
                    newList.Add(item);
                }
            }
            cbNSRSBH.ItemsSource = newList;
            cbNSRSBH.SelectedValuePath = "ID";
            cbNSRSBH.DisplayMemberPath = "NSRSBH";
            // With a config given, the entry with the same NSRSBH is selected; otherwise the first
            // configuration entry, if there is one.
            if (config != null)
                cbNSRSBH.SelectedItem = lstNSRSBH.Find(x => x.NSRSBH == config.NSRSBH);
            else
                if (lstNSRSBH.Count > 0)
                    cbNSRSBH.SelectedItem = lstNSRSBH[0];

        }
        #endregion
    }
}
