using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// TabWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TabWindow : Resources.xskin.BaseWindow
    {
        /// <summary>
        /// The main window is subscribed to only when it exists, so this window can be built
        /// without one. The taxpayer tab always opens first.
        /// </summary>
        public TabWindow()
        {
            InitializeComponent();

            MainWindow instance = MainWindow.GetMainWindowInstance;
            if (instance != null)
            {
                MainWindow.GetMainWindowInstance.OnChildWindowShowOrHide += GetMainWindowInstance_OnChildWindowShowOrHide;
                MainWindow.GetMainWindowInstance.OnChildWindowTopMost += GetMainWindowInstance_OnChildWindowTopMost;
                this.Closed += TabWindow_Closed;
            }

            //set system config
            btnPath_Click(null, null);
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one requires the main window instance to
        /// exist.
        /// </summary>
        public TabWindow(int i)
        {
            InitializeComponent();
            MainWindow.GetMainWindowInstance.OnChildWindowShowOrHide += GetMainWindowInstance_OnChildWindowShowOrHide;
            MainWindow.GetMainWindowInstance.OnChildWindowTopMost += GetMainWindowInstance_OnChildWindowTopMost;
            this.Closed += TabWindow_Closed;
            //set system config
            btnPath_Click(null, null);
        }

        private void TabWindow_Closed(object sender, EventArgs e)
        {
            MainWindow instance = MainWindow.GetMainWindowInstance;
            if (instance != null)
            {
                instance.OnChildWindowShowOrHide -= GetMainWindowInstance_OnChildWindowShowOrHide;
                instance.OnChildWindowTopMost -= GetMainWindowInstance_OnChildWindowTopMost;
            }
        }

        private void GetMainWindowInstance_OnChildWindowTopMost(object sender, EventArgs e)
        {
            this.Topmost = (bool)sender;
        }

        /// <summary>
        /// The event carries its show/hide flag in sender, so sender must be a bool or the cast
        /// throws.
        /// </summary>
        private void GetMainWindowInstance_OnChildWindowShowOrHide(object sender, EventArgs e)
        {
            if ((bool)sender)
            {
                // ShowDialog blocks until this window closes, so it is only called while hidden. A
                // visible window is just activated.
                if (this.Visibility == System.Windows.Visibility.Hidden)
                    this.ShowDialog();

                this.Activate();
            }
            else
            {
                this.Hide();
            }
        }

        #region 回调方法
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            NetworkTest networkTest = new NetworkTest();

            AddTabItem(networkTest, "网络设置");
        }

        private void btnTimeTest_Click(object sender, RoutedEventArgs e)
        {
            TimeTest timeTest = new TimeTest();
            AddTabItem(timeTest, "刷新设置");
        }

        private void btnPushHistory_Click(object sender, RoutedEventArgs e)
        {
            PushHistory pushHistory = new PushHistory();
            AddTabItem(pushHistory, "交付记录");
        }

        private void btnPath_Click(object sender, RoutedEventArgs e)
        {
            NSRInfoConfigWin nsrWin = new NSRInfoConfigWin();
            AddTabItem(nsrWin, "纳税人信息");
        }

        private void btnPathConfig_Click(object sender, RoutedEventArgs e)
        {
            PathConfig pathConfig = new PathConfig();
            AddTabItem(pathConfig, "路径配置");
        }
        #endregion

        /// <summary>
        /// Tabs are keyed by header text. A repeated menu click reselects the existing tab, and the
        /// page the caller just built goes unused.
        /// </summary>
        internal void AddTabItem(System.Windows.Controls.Page page, string headerTitle)
        {
            var flag = false;
            foreach (TabItem tabItem in this.tabMainFrame.Items)
            {
                if (headerTitle == tabItem.Header.ToString())
                {
                    tabMainFrame.SelectedItem = tabItem;
                    flag = true;
                    break;
                }
            }

            if (!flag)
            {
                //create tab item
                TabItem newTabItem = new TabItem();

                newTabItem.Header = headerTitle;
                // Zero width and height hide the tab headers, so the left menu buttons are the
                // only way to switch pages.
                newTabItem.Width = 0;
                newTabItem.Height = 0;
                //create page frame
                System.Windows.Controls.Frame pageFrame = new System.Windows.Controls.Frame();
                pageFrame.Navigate(page);
                newTabItem.Content = pageFrame;

                //add to tab control
                this.tabMainFrame.Items.Add(newTabItem);
                this.tabMainFrame.SelectedItem = newTabItem;
            }
        }

        public void RemoveTab(string headerTitle)
        {
            foreach (TabItem tabItem in this.tabMainFrame.Items)
            {
                if (headerTitle == tabItem.Header.ToString())
                {
                    this.tabMainFrame.Items.Remove(tabItem);
                    // Stop at the first match, because removing from Items while the foreach keeps
                    // enumerating would throw.
                    break;
                }
            }
        }

    }
}
