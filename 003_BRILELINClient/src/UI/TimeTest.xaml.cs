/*
 * Edits an interval that is stored as text in Config1 of the SysConfigImpl record and accepted
 * only as a whole number from 30 to 300. Window_Loaded shows the stored value, or 30 when there is
 * no record or Config1 is null. btnSave_Click validates the text and then either updates the
 * existing record or adds a new one, and tells the user the value applies from the next start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BRILELIN.Application.Services;
using BRILELIN.Application.Implementations;
using BRILELIN.Application.DataObjects;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// TimeTest.xaml 的交互逻辑
    /// </summary>
    public partial class TimeTest : Page
    {
        public TimeTest()
        {
            InitializeComponent();
        }
        #region 子窗口设置
        private void GetMainWindowInstance_OnChildWindowTopMost(object sender, EventArgs e)
        {

        }

        private void GetMainWindowInstance_OnChildWindowShowOrHide(object sender, EventArgs e)
        {
            bool showOrHide = (bool)sender;
        }
        #endregion

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int i = 0;
            // The bounds are inclusive: 30 and 300 pass, while 29 and 301 are refused.
            // int.TryParse also accepts surrounding whitespace and a sign, so " +60 " gets past
            // these checks.
            if (!int.TryParse(txtTime.Text, out i))
            {
                MessageBoxEx.Show("时间格式必须为大于30的整数！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                return;
            }
            else if (i < 30)
            {
                MessageBoxEx.Show("时间格式必须为大于30的整数！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                return;
            }
            else if (i > 300)
            {
                MessageBoxEx.Show("时间格式必须为小于300的整数！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                return;
            }
            // Spaces are stripped before checking and saving, so " 60 " is stored as "60".
            if (CheckTime(txtTime.Text.Replace(" ", "")))
            {
                var sysservice = new SysConfigImpl();
                bool result = false;
                if (sysservice.Exist())
                {
                    var sysmodel = sysservice.Get();
                    sysmodel.Config1 = txtTime.Text.Replace(" ", "");
                    result = sysservice.Update(sysmodel);
                }
                else
                {
                    SysConfigDataObject data = new SysConfigDataObject();
                    data.Config1 = txtTime.Text.Replace(" ", "");
                    result = sysservice.Add(data);
                }
                if (result)
                {
                    MessageBoxEx.Show("保存成功,下次启动生效！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }
                else
                {
                    MessageBoxEx.Show("保存失败，请重新保存！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var sysservice = new SysConfigImpl();
            string splitTime = string.Empty;
            // A missing record and a null Config1 both fall back to 30, the lowest value Save
            // accepts.
            if (sysservice.Exist())
            {
                if (sysservice.Get().Config1 != null)
                {
                    splitTime = sysservice.Get().Config1;
                }
                else
                {
                    splitTime = "30";
                }
            }
            else
            {
                splitTime = "30";
            }
            txtTime.Text = splitTime;
        }
        public bool CheckTime(string time)
        {
            bool result;
            // The empty test reads txtTime.Text directly, while the conversion uses the time
            // argument.
            if (!string.IsNullOrEmpty(txtTime.Text.Replace(" ", "")))
            {
                try
                {
                    int i = Convert.ToInt32(time);
                    result = true;
                }
                catch (Exception ex)
                {
                    MessageBoxEx.Show("时间间隔必须为整数！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                    result = false;
                }
            }
            else
            {
                MessageBoxEx.Show("时间间隔不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                return false;
            }
            return result;
        }
    }
}
