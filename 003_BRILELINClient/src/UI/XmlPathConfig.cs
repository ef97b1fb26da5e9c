/*
 * Lets the user edit the XML folder paths stored for one taxpayer number, which the caller must
 * set in NSRSBH before the window loads. On load the stored records go into paths, and copies of
 * them become the editable rows in lstPath, which is the grid's ItemsSource. Add, delete and
 * browse change only lstPath. Nothing reaches the service until Save, which rewrites the stored
 * list from lstPath and tries to restore the old records if an add fails. Row selection is read
 * from the checkboxes in the grid's first column, and IsAllChecked drives the select-all box
 * through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BRILELIN.Application.Services;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.DataObjects;
using System.Linq;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// 纳税人XML路径配置
    /// </summary>
    public partial class XmlPathConfig : Resources.xskin.BaseWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string NSRSBH { set; get; }
        /// <summary>
        /// 纳税人Xml路径集合
        /// </summary>
        private List<NSRXMLPath> lstPath = new List<NSRXMLPath>();

        /// <summary>
        /// Static field, so every window of this type shares one service object.
        /// </summary>
        public static IPathConfigService PathConfigService = new PathConfigImpl();

        /// <summary>
        /// Holds the stored records as read by Initial. It is not reloaded after a save, so the
        /// duplicate check in btnXmlPath_Click compares against the records as they were at load
        /// time.
        /// </summary>
        private List<PathConfigDataObject> paths = new List<PathConfigDataObject>();
       
        /// <summary>
        /// 构造函数
        /// </summary>
        public XmlPathConfig()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Xml路径设置界面：窗体加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //显示纳税人名
            this.txtNASR.Text = NSRSBH;

            // Clears the select-all box before any rows are bound.
            IsAllChecked = false;
           
            //初始化
            Initial();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Initial()
        {
            // The query uses the trimmed text of the name box, which was just filled from NSRSBH.
            // Each record's ID, path and BYZD1 are copied into a grid row object.
            paths = PathConfigService.GetList(txtNASR.Text.Trim()).ToList();
            if (paths.Count > 0)
            {
                foreach (var item in paths)
                {
                    var nsrpath = new NSRXMLPath();
                    nsrpath.ID = item.ID;
                    nsrpath.XMLPath = item.XMLPATH;
                    nsrpath.BYZD1 = item.BYZD1;
                    lstPath.Add(nsrpath);
                }

                // The grid is bound only when records exist; with none it stays unbound until the
                // first Add.
                this.BindGoodGrid();
            }
            
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            bool bln = true;
            try
            {
                // Saving replaces the whole stored list: every row for this taxpayer is deleted
                // first, then each row in lstPath is added again. A row without a path stops the
                // save before anything is deleted.
                if (lstPath.Any(x => string.IsNullOrEmpty(x.XMLPath)))
                {
                    MessageBoxEx.Show("XML文件路径未配置！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                    return;
                }
                // Snapshot taken before the delete, so the old records can be put back if an add
                // fails.
                var stored = PathConfigService.GetList(NSRSBH).ToList();
                PathConfigService.Delete(NSRSBH);
                foreach (var item in lstPath)
                {
                    var nsrpath = new PathConfigDataObject();
                    nsrpath.NSRSBH = NSRSBH;
                    nsrpath.XMLPATH = item.XMLPath;
                    nsrpath.BYZD1 = item.BYZD1;
                    // A result of zero or less counts as failure and breaks the loop, so the
                    // remaining rows are not added.
                    int result = PathConfigService.Add(nsrpath);
                    if (result <= 0)
                    {
                        bln = false;
                        break;
                    }
                    // Because the loop breaks on the first failure, bln ends true only if every
                    // add succeeded. With an empty lstPath the loop never runs: all stored paths
                    // are deleted and success is reported.
                    bln = true;
                }

                if (bln)
                {
                    MessageBoxEx.Show("保存成功,立即生效！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }
                else
                {
                    // Clears any rows added before the failure and re-adds each snapshot record.
                    // The results of these adds are not checked, and the failure message is shown
                    // either way.
                    PathConfigService.Delete(NSRSBH);
                    foreach (var old in stored)
                    {
                        PathConfigService.Add(old);
                    }
                    MessageBoxEx.Show("保存失败，请重新保存！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                }
            }
            catch (Exception)
            {
                // Any exception from the service ends here with only the failure message; the
                // restore branch above does not run.
                MessageBoxEx.Show("保存失败，请重新保存！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
            }

        }

        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            //增加一行
            var nsrpath = new NSRXMLPath();
            // The new row has no XMLPath, so Save will refuse until a folder is browsed for it.
            lstPath.Add(nsrpath);

            this.BindGoodGrid();

            IsAllChecked = false;
        }

        /// <summary>
        /// 绑定发票明细
        /// </summary>
        private void BindGoodGrid()
        {
            IsAllChecked = false;

            // Setting null first forces the grid to re-read the list. Assigning the same List
            // instance again would not refresh the grid, because a List raises no change
            // notifications.
            grdGoods.ItemsSource = null;
            grdGoods.ItemsSource = lstPath;
            grdGoods.DataContext = lstPath;
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The first pass only counts checked rows, so the user is told when nothing is
            // selected before being asked to confirm.
            int Count = 0;
            // ContainerFromIndex returns null for rows whose container has not been generated, and
            // such rows are skipped in both passes.
            for (int i = grdGoods.Items.Count - 1; i >= 0; i--)
            {

                DependencyObject dependencyObject = grdGoods.ItemContainerGenerator.ContainerFromIndex(i);
                DataGridRow dataGridRow = dependencyObject as DataGridRow;
                //确定第一列的内容是否存在
                if (dataGridRow != null)
                {
                    //获取第一列的内容
                    ContentPresenter contentPresenter = grdGoods.Columns[0].GetCellContent(dataGridRow) as ContentPresenter;

                    if (contentPresenter != null)
                    {
                        //确定复选框模板是否存在
                        DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                        CheckBox checkBox = dataTemplate.FindName("ckbSelectedItem", contentPresenter) as CheckBox;

                        if (checkBox.IsChecked == true)
                        {
                            Count++;
                        }
                    }
                }
            }

            if (Count == 0)
            {
                MessageBoxEx.Show("请选择要删除的路径！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                return;
            }

            //运行时删除编辑界面
           
            if (MessageBoxEx.Show("确定要删除选择的路径吗？", "提示", MessageBoxExButtons.YesNo, MessageBoxExIcon.Question) == true)
            {
                bool IsSelect = false;//有行被删除
                // Walks from the last index to the first, so RemoveAt(i) never shifts a row that
                // is still to be visited. Grid index i matches the lstPath index because lstPath
                // is the ItemsSource.
                for (int i = grdGoods.Items.Count - 1; i >= 0; i--)
                {

                    DependencyObject dependencyObject = grdGoods.ItemContainerGenerator.ContainerFromIndex(i);
                    DataGridRow dataGridRow = dependencyObject as DataGridRow;
                    //确定第一列的内容是否存在
                    if (dataGridRow != null)
                    {
                        //获取第一列的内容
                        ContentPresenter contentPresenter = grdGoods.Columns[0].GetCellContent(dataGridRow) as ContentPresenter;

                        if (contentPresenter != null)
                        {
                            //确定复选框模板是否存在
                            DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                            CheckBox checkBox = dataTemplate.FindName("ckbSelectedItem", contentPresenter) as CheckBox;

                            if (checkBox.IsChecked == true)
                            {
                                IsSelect = true;
                                lstPath.RemoveAt(i);
                            }
                        }
                    }
                }

                if (IsSelect)
                {
                    // Rebinds the same way as BindGoodGrid, but does not reset IsAllChecked.
                    grdGoods.ItemsSource = null;
                    grdGoods.ItemsSource = lstPath;
                }
            }
        }

        //获取是否全选状态：用于绑定复选框选择
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing field for the select-all box. The setter raises PropertyChanged so the bound box
        /// follows when code changes the value.
        /// </summary>
        private bool _IsAllChecked = false;
        public bool IsAllChecked
        {
            get { return _IsAllChecked; }
            set
            {
                _IsAllChecked = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsAllChecked"));
                }
            }
        }

        //全选
        private void ckbSelectedAll_Click(object sender, RoutedEventArgs e)
        {
            var checkbox= sender as CheckBox;

            // Copies the select-all state into each row's visible checkbox and into the row
            // object's IsChecked. Rows without a generated container keep their old state.
            for (int i = 0; i < grdGoods.Items.Count; i++)
            {
                NSRXMLPath entity = grdGoods.Items[i] as NSRXMLPath;

                DependencyObject dependencyObject = grdGoods.ItemContainerGenerator.ContainerFromIndex(i);
                DataGridRow dataGridRow = dependencyObject as DataGridRow;
                //确定第一列的内容是否存在
                if (dataGridRow != null)
                {
                    //获取第一列的内容
                    ContentPresenter contentPresenter = grdGoods.Columns[0].GetCellContent(dataGridRow) as ContentPresenter;

                    if (contentPresenter != null)
                    {
                        //确定复选框模板是否存在
                        DataTemplate dataTemplate = contentPresenter.ContentTemplate;
                        CheckBox singleCheckBox = dataTemplate.FindName("ckbSelectedItem", contentPresenter) as CheckBox;
                        singleCheckBox.IsChecked = checkbox.IsChecked;
                        entity.IsChecked = checkbox.IsChecked.Value;
                    }
                }
            }
        }

        //选择单个项目
        private void ckbSelectedItem_Click(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            // Unchecking any single row clears select-all; checking a row never turns it back on.
            if (checkbox.IsChecked == false)
            {
                IsAllChecked = false;
            }
        }

        //浏览
        private void btnXmlPath_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog from within this WPF window.
            System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();

            if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var path = folder.SelectedPath;
                // Only the records loaded at startup are checked, so a path picked for another
                // unsaved row in this session is not caught.
                var entity11 = paths.Find(x => x.NSRSBH == NSRSBH && x.XMLPATH == path);
               
                if (entity11 != null)
                {
                    MessageBoxEx.Show("xml文件夹已经存在，不能重复设置！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                    return;
                }

                //取消的时候[grdGoods.CurrentCell]=null
                var info = grdGoods.CurrentCell;
                // The browse button sits one column to the right of the path text box, so the text
                // box column is found at DisplayIndex minus one. For example, a button at display
                // index 2 gives column 1.
                int columnIndex = info.Column.DisplayIndex;

                var column = grdGoods.Columns[columnIndex - 1] as DataGridTemplateColumn;//当前选择列：原来索引要减1
                // If that column is not a template column, nothing is updated.
                if (column == null) return;

                NSRXMLPath entity = grdGoods.CurrentCell.Item as NSRXMLPath;

                //更新界面
                FrameworkElement cellContent = column.GetCellContent(entity);
                TextBox txt = (TextBox)column.CellTemplate.FindName("txtXmlPath1", cellContent);
                // Both the visible text box and the row object receive the folder. Save reads the
                // row objects in lstPath, so the assignment below is what gets stored.
                txt.Text = folder.SelectedPath;

                //更新实体
                entity.XMLPath = folder.SelectedPath;
            }
        }
    }
}
