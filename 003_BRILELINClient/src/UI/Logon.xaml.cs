/*
 * Runs a logon window that checks two text fields, can remember them in an INI file beside the
 * executable, and then opens the main window. On load, the fields are refilled from the LoginInfo
 * section only when its IsSaved key reads "1". btnSave_Click writes that key, so the checkbox
 * choice decides what the next launch shows. Pressing Enter in the handled text box goes through
 * the same save path, and errors while saving or opening the main window are logged, not shown.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BRILELIN.Core.Logging;
using BRILELIN.Client.Resources.xskin;
using BRILELIN.Core.Utilites;
using System.Windows.Threading;
using BRILELIN.Client.Library;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// Logon.xaml 的交互逻辑
    /// </summary>
    public partial class Logon : BaseWindow
    {
        public Logon()
        {
            InitializeComponent();
            // Focus starts in the first field so the user can type at once.
            this.txtNSRSBH.Focus();
        }

        //检查控件
        private bool CheckCtrl()
        {
            string sXh = this.txtNSRSBH.Text.Trim();

            // The text is trimmed first, so input of only spaces counts as empty and is rejected.
            if (sXh.Length == 0)
            {
                MessageBoxEx.Show("纳税人识别号不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                this.txtNSRSBH.Focus();
                return false;
            }

            string sPwd = this.txtPTBM.Text.Trim();

            if (sPwd.Length == 0)
            {
                MessageBoxEx.Show("平台编码不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                this.txtPTBM.Focus();
                return false;
            }

            return true;
        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckCtrl())
            {
                return;
            }

            try
            {
                // IsChecked is a nullable bool, so comparing with true treats the indeterminate
                // state as unchecked.
                if (this.chkLoadPwd.IsChecked == true)
                {
                    string sIniFile = System.Windows.Forms.Application.StartupPath + "\\BRILELIN.ini";
                    MyINIFile myIniFile = new MyINIFile(sIniFile);
                    myIniFile.IniWriteValue("LoginInfo", "NSRSBH", this.txtNSRSBH.Text.Trim());
                    myIniFile.IniWriteValue("LoginInfo", "PTBM", this.txtPTBM.Text.Trim());
                    myIniFile.IniWriteValue("LoginInfo", "IsSaved", (this.chkLoadPwd.IsChecked == true) ? "1" : "0");
                }
                else
                {
                    MyINIFile myIniFile = new MyINIFile(System.Windows.Forms.Application.StartupPath + "\\BRILELIN.ini");
                    // Only the flag is cleared; old values stay in the file but are not loaded
                    // while IsSaved is not "1".
                    myIniFile.IniWriteValue("LoginInfo", "IsSaved", "0");
                }
                MainWindow mW = new MainWindow();

                // If the MainWindow constructor throws, this window stays open and the error is
                // only logged.
                this.Close();
                mW.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Write("登录失败 " + ex.ToString());
            }
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Passes null event args, which btnSave_Click does not read.
                btnSave_Click(btnSave, null);
            }
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string sIniFile = System.Windows.Forms.Application.StartupPath + "\\BRILELIN.ini";
            MyINIFile myIniFile = new MyINIFile(sIniFile);

            if (myIniFile.IniReadValue("LoginInfo", "IsSaved")=="1")
            {
                this.txtNSRSBH.Text = myIniFile.IniReadValue("LoginInfo", "NSRSBH");
                this.txtPTBM.Text = myIniFile.IniReadValue("LoginInfo", "PTBM");
            }
            
        }

    }
}
