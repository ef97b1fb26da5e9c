/*
 * Shows a row of paging controls (previous and next buttons, a page-number combo box and a summary
 * label) for a list whose total record count and page size are set by the caller. Setting
 * TotalCount is what redraws the control: it calls SetPageInfo, which works out the page count,
 * rebuilds or trims the combo box items, and turns the buttons on or off. The button clicks and
 * the combo box all move the current page through the CrrentPage setter and then call SetPageInfo
 * again. Only a change of combo box selection raises DataSourcePageSize, which is how the host
 * learns to load a page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BRILELIN.Client.Controls
{
    /// <summary>
    /// 分页控件
    /// </summary>
    public partial class PageControl : UserControl
    {

        /// <summary>
        /// One-based page number; CrrentPage keeps it at 1 or above.
        /// </summary>
        private int _currentPage = 1;
        private int _totalCount;
        private int _pageSize = 10;
        #region 属性
        /// <summary>
        /// 当前页码
        /// </summary>
        public int CrrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                // Zero or negative snaps to page 1 without touching the combo box, so its
                // selection may still show another page.
                if (value <= 0)
                {
                    _currentPage = 1;
                }
                else
                {
                    _currentPage = value;
                    // The combo box is only moved when the page has an item; a larger page is
                    // stored in the field alone until SetPageInfo trims or rebuilds the list.
                    if (_currentPage <= this.cbbCurrentPage.Items.Count)
                    {
                        this.cbbCurrentPage.SelectedIndex = _currentPage - 1;
                    }
                }
            }
        }
        /// <summary>
        /// 总记录数
        /// </summary>
        public int TotalCount
        {

            get
            {
                return _totalCount;
            }
            set
            {
                // The field is written before SetPageInfo runs because SetPageInfo reads
                // TotalCount to choose between showing and hiding the controls.
                _totalCount = value;
                if (value <= 0)
                {
                    SetPageInfo(0);

                }
                else
                {
                    SetPageInfo(CrrentPage);
                }
            }
        }

        /// <summary>
        /// 每页显示的记录数,默认每页10条记录
        /// </summary>
        public int PageSize
        {
            get
            {
                return _pageSize;
            }
            set
            {

                // Changing the size does not redraw anything, so set PageSize before TotalCount,
                // or the label and page list keep the old figures until the next redraw.
                if (value <= 0)
                {
                    _pageSize = 10;
                }

                else
                {
                    _pageSize = value;
                }
            }

        }

        public event EventHandler DataSourcePageSize;
        #endregion

        #region 方法
        /// <summary>
        /// 分页控件构造
        /// </summary>
        public PageControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 设置分页信息
        /// </summary>
        /// <param name="currentPage">当前页码</param>
        private void SetPageInfo(int currentPage)
        {
            // Any count of zero or less hides the paging parts and shows only the no-records text.
            if (TotalCount > 0)
            {

                FrontPage.Visibility = Visibility.Visible;
                NextPage.Visibility = Visibility.Visible;
                label2.Visibility = Visibility.Visible;
                label3.Visibility = Visibility.Visible;
                cbbCurrentPage.Visibility = Visibility.Visible;

                //获取总页数
                int countPageNum = TotalCount % PageSize == 0 ? TotalCount / PageSize : TotalCount / PageSize + 1;
                label1.Content = string.Format("共 {0} 条记录，每页 {1} 条，共 {2} 页", TotalCount, PageSize, countPageNum);


                // On first display nothing is selected yet, so page 1 is selected to match the
                // requested page.
                if (currentPage == 1 && cbbCurrentPage.SelectedIndex == -1)
                {
                    cbbCurrentPage.SelectedIndex = 0;
                }

                // The list is rebuilt from 1 only when it has fewer items than pages; otherwise
                // surplus items are removed from the end. Example: 5 items and 3 pages with index
                // 4 selected moves the selection to index 2 (page 3), then removes indices 4 and
                // 3.
                if (cbbCurrentPage.Items.Count < countPageNum)
                {
                    cbbCurrentPage.Items.Clear();
                    for (int i = 1; i <= countPageNum; i++)
                    {
                        cbbCurrentPage.Items.Add(i);
                    }

                }
                else
                {
                    if (cbbCurrentPage.SelectedIndex > countPageNum - 1)
                    {
                        cbbCurrentPage.SelectedIndex = countPageNum - 1;
                        // Both the field and the local are clamped so the caption and the button
                        // states below agree with the new last page.
                        _currentPage = countPageNum;
                        currentPage = countPageNum;
                    }

                    for (int i = cbbCurrentPage.Items.Count - 1; i > countPageNum - 1; i--)
                    {
                        cbbCurrentPage.Items.RemoveAt(i);
                    }

                }
                cbbCurrentPage.Text = currentPage.ToString();

                Color fontColorDisabled = (Color)ColorConverter.ConvertFromString("#D1D1D1");
                Color fontColorEnabled = (Color)ColorConverter.ConvertFromString("#FFFFFF");

                // A count equal to one page also disables it, because there is nothing before or
                // after that single page.
                if (currentPage == 1 || TotalCount == PageSize)
                {

                    FrontPage.Content = "首页";
                    FrontPage.Foreground = new SolidColorBrush(fontColorDisabled);
                    FrontPage.IsEnabled = false;
                }
                else
                {
                    FrontPage.IsEnabled = true;
                    FrontPage.Content = "上一页";
                    FrontPage.Foreground = new SolidColorBrush(fontColorEnabled);
                }
                // On the last page the button is disabled and captioned as the end page; otherwise
                // it reads as next page.
                if (currentPage == countPageNum || TotalCount == PageSize)
                {
                    NextPage.Content = "末页";
                    NextPage.Foreground = new SolidColorBrush(fontColorDisabled);
                    NextPage.IsEnabled = false;
                }
                else
                {
                    NextPage.IsEnabled = true;
                    NextPage.Content = "下一页";
                    NextPage.Foreground = new SolidColorBrush(fontColorEnabled);
                }
            }

            else
            {
                label1.Content = "暂无记录";
                FrontPage.Visibility = Visibility.Hidden;
                NextPage.Visibility = Visibility.Hidden;
                label2.Visibility = Visibility.Hidden;
                label3.Visibility = Visibility.Hidden;
                cbbCurrentPage.Visibility = Visibility.Hidden;
            }


        }


        #endregion

        #region 事件
        /// <summary>
        /// 上一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrontPage_Click(object sender, EventArgs e)
        {
            CrrentPage = CrrentPage - 1;
            SetPageInfo(CrrentPage);
        }

        /// <summary>
        /// 下一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            CrrentPage = CrrentPage + 1;
            SetPageInfo(CrrentPage);
        }

        private void cbbCurrentPage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fires with no added items when the list is cleared during a rebuild, so there is no
            // page to read.
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            // Skips the event when the combo box already shows that page number.
            if (this.cbbCurrentPage.Text != e.AddedItems[0].ToString())
            {
                CrrentPage = Convert.ToInt32(e.AddedItems[0].ToString());
                SetPageInfo(CrrentPage);
                if (DataSourcePageSize != null)
                {
                    DataSourcePageSize(this, e);
                }
            }
        }
        #endregion
    }
}
