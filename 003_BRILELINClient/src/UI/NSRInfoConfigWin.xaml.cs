/*
 * Page for managing the NSRSBH records held by ConfigImpl, shown in two lists split by whether
 * DSPTBM is filled. Page_Load first syncs entries through CommonMethod.InitialNSRInfo, then BindCB
 * fills the lists. btnInit_Click sends a request for the selected unfilled entry through
 * WSInterface.GetPlaninfo, copies the returned platform data into the stored record, and refreshes
 * both this page and the main window. btnDelete_Click blanks those fields so the entry moves back
 * to the first list, while btnAdd_Click and btnDel_Click add and remove records outright. Every
 * change ends with BindCB, so the lists mirror the store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Common.Library.Port;
using BRILELIN.Core.Logging;

using DownloadDJDSQYXX = BRILELIN.Application.DataObjects.EnterpriseRegistrationResponse;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// NSRInfoConfigWin.xaml 的交互逻辑
    /// </summary>
    public partial class NSRInfoConfigWin : Page
    {
        #region 变量定义
        RegeditHelper regRead = new RegeditHelper();
        /// <summary>
        /// The single store instance that every handler on this page reads from and writes to.
        /// </summary>
        ConfigImpl configImpl = new ConfigImpl();
        private bool isFirstOpenPage;
        #endregion
        #region 构造函数
        public NSRInfoConfigWin()
        {
            InitializeComponent();
        }
        #endregion

        #region 事件
        private void GetMainWindowInstance_OnChildWindowTopMost(object sender, EventArgs e)
        {
           
        }

        private void GetMainWindowInstance_OnChildWindowShowOrHide(object sender, EventArgs e)
        {
            if ((bool)sender)
            {
                var aaa = Visibility;
                
                    
            }
        }
        #endregion
        /// <summary>
        /// The sync must run before BindCB so that entries found by RegeditHelper appear on first
        /// display.
        /// </summary>
        private void Page_Load(object sender, RoutedEventArgs e)
        {
            CommonMethod.InitialNSRInfo(configImpl);
            BindCB();
            lbSave.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Rebuilds all three list boxes from the store. Records with null or empty DSPTBM go to
        /// lbNotInited. All others go to lbInited, with their BYZD1 added to lbInitedName at the
        /// same position, so those two lists stay index-aligned. Each list is cleared first so that
        /// repeated refreshes do not duplicate rows.
        /// </summary>
        private void BindCB()
        {
            List<ConfigDataObject> listAll = configImpl.GetAllList();
            List<ConfigDataObject> listNotInited = listAll.FindAll(m => string.IsNullOrEmpty(m.DSPTBM));
            List<ConfigDataObject> listInited = listAll.FindAll(m => !string.IsNullOrEmpty(m.DSPTBM));
            lbNotInited.Items.Clear();
            foreach (ConfigDataObject item in listNotInited)
            {
                ListBoxItem lbxItem = new ListBoxItem { Content = item.NSRSBH };
                lbNotInited.Items.Add(lbxItem);
            }
            lbInited.Items.Clear();
            lbInitedName.Items.Clear();
            foreach (var item in listInited)
            {
                ListBoxItem lbxItem = new ListBoxItem { Content = item.NSRSBH };
                lbInited.Items.Add(lbxItem);
                ListBoxItem lbxItem1 = new ListBoxItem { Content = item.BYZD1 };
                lbInitedName.Items.Add(lbxItem1);
            }
        }

        /// <summary>
        /// Each early exit shows its own message: an empty code, no selection, a non-"0000" reply,
        /// or a skipped platform choice. The generic failure box at the end appears in three cases:
        /// the selected item is not a ListBoxItem, its text is empty, or the store has no record
        /// for it after a successful reply.
        /// </summary>
        private void btnInit_Click(object sender, RoutedEventArgs e)
        {
            // ISDSPT picks which of the two branches below fills the record. Only a value equal to
            // "false", ignoring case, takes the first branch; any other value takes the second.
            string isDSPT = ConfigHelper.GetAppSettingValue("ISDSPT").ToString();
            if (string.IsNullOrEmpty(txtZCM.Password.Trim()))
            {
                MessageBoxEx.Show("注册码不能为空！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                txtZCM.Focus();
                return;
            }
            if (lbNotInited.SelectedItem != null)
            {
                var dqzt = lbNotInited.SelectedItem as ListBoxItem;
                if (dqzt != null)
                {
                    string nsrsbh = dqzt.Content.ToString();
                    if (!string.IsNullOrEmpty(nsrsbh))
                    {
                        // The BYZD payload is "ZCH", a 0x02 separator and the trimmed code. It is
                        // UTF-8 encoded and then Base64 encoded before being placed in the request
                        // XML.
                        string BYZDTMP = "ZCH" + '\x02' + txtZCM.Password.Trim();
                        string sBYZD = Convert.ToBase64String(Encoding.UTF8.GetBytes(BYZDTMP));
                        // The request XML carries the NSRSBH, QQLX fixed at "1", and the encoded
                        // BYZD.
                        string strPostData = string.Format(@"<REQUEST_DSQYXX class=""REQUEST_DSQYXX""><NSRSBH>{0}</NSRSBH><QQLX>{1}</QQLX><BYZD>{2}</BYZD></REQUEST_DSQYXX>", nsrsbh, "1", sBYZD);

                        PlaninfoResult planinfoResult = WSInterface.GetPlaninfo(nsrsbh, txtZCM.Password.Trim(), strPostData);
                        // "0000" is the only ReturnCode treated as success. Any other code shows
                        // ReturnInfo and returns without changing the record.
                        if (planinfoResult.ReturnCode == "0000")
                        {
                            List<DownloadDSPTXX> downloadDSPTXXs = planinfoResult.DownloadDSPTXXs;
                            DownloadDJDSQYXX downloadDJDSQYXX = planinfoResult.downloadDJDSQYXX;
                            ConfigDataObject configDataObject = configImpl.GetConfigDataObject(nsrsbh);
                            if (configDataObject != null)
                            {
                                configDataObject.ZCM = txtZCM.Password.Trim();
                                // In this branch, DSPTBM and PTBM both take the enterprise
                                // response's DSPTBM, and BYZD1 takes NSRMC. SQM takes the first
                                // platform's ICP, or an empty string when no platforms came back.
                                if (isDSPT.ToLower() == "false")
                                {
                                    configDataObject.DSPTBM = downloadDJDSQYXX.DSPTBM;
                                    configDataObject.PTBM = downloadDJDSQYXX.DSPTBM;
                                    configDataObject.BYZD1 = downloadDJDSQYXX.NSRMC;
                                    if (downloadDSPTXXs.Count > 0)
                                    {
                                        configDataObject.SQM = downloadDSPTXXs[0].ICP;
                                    }
                                    else
                                    {
                                        configDataObject.SQM = "";
                                    }
                                    
                                    
                                }
                                else
                                {
                                    // 增加电商平台
                                    configDataObject.PTBM = downloadDJDSQYXX.DSPTBM;
                                    // Here PTBM and BYZD1 come from the enterprise response, while
                                    // DSPTBM, SQM and BYZD2 come from the platform list. With zero
                                    // platforms, DSPTBM keeps its old value. The record came from
                                    // the unfilled list, so it stays there after saving, although
                                    // its ZCM and PTBM are updated.
                                    configDataObject.BYZD1 = downloadDJDSQYXX.NSRMC;
                                    configDataObject.SQM = "";
                                    // Exactly one platform is used directly, without asking the
                                    // user.
                                    if (downloadDSPTXXs.Count == 1)
                                    {
                                        configDataObject.SQM = downloadDSPTXXs[0].ICP;
                                        configDataObject.DSPTBM = downloadDSPTXXs[0].DSPTBM;
                                        configDataObject.BYZD2 = downloadDSPTXXs[0].DSPTMC;
                                    }

                                    // With several platforms, ThirdPlatform opens modally. The
                                    // chosen Code becomes DSPTBM and Name becomes BYZD2. SQM takes
                                    // the ICP of the first list entry whose DSPTBM equals that
                                    // code, and stays empty if none matches.
                                    if (downloadDSPTXXs.Count > 1)
                                    {


                                        ThirdPlatform window2 = new ThirdPlatform();
                                        window2.DownloadDSPTXXs = downloadDSPTXXs;
                                        window2.Topmost = true;
                                        var dialogResult = window2.ShowDialog();
                                        // Cancelling the dialog, or confirming without a code,
                                        // returns before Update, so nothing from this attempt is
                                        // saved.
                                        if (dialogResult.GetValueOrDefault() && dialogResult != null)
                                        {
                                            if (!string.IsNullOrEmpty(window2.Code))
                                            {
                                                configDataObject.BYZD2 = window2.Name;
                                                configDataObject.DSPTBM = window2.Code;
                                                foreach (var dsptxx in downloadDSPTXXs)
                                                {
                                                    if (dsptxx.DSPTBM == window2.Code)
                                                    {
                                                        configDataObject.SQM = dsptxx.ICP;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                MessageBoxEx.Show("请选择第三方电商平台！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            MessageBoxEx.Show("请选择第三方电商平台！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Error);
                                            return;
                                        }
                                    }
                                    

                                  
                                }
                                // Only a successful Update clears the code box and refreshes this
                                // page and the main window's list and watcher. On failure, the
                                // typed code stays in place.
                                if (configImpl.Update(configDataObject))
                                {
                                    txtZCM.Password = "";
                                    BindCB();
                                    var mainWindow1 = MainWindow.GetMainWindowInstance;
                                    if (mainWindow1 != null)
                                    {

                                        mainWindow1.BindCB(null);
                                        mainWindow1.addWatcher();
                                    }
                                    
                                }
                                else
                                {
                                    MessageBoxEx.Show("保存失败请稍后再试！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                                }
                                // Returning here, whether the save worked or not, keeps the
                                // generic failure box below from also appearing.
                                return;
                            }
                        }
                        else
                        {
                            MessageBoxEx.Show(planinfoResult.ReturnInfo, "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                            return;
                        }
                    }
                }
            }
            else
            {
                MessageBoxEx.Show("请先选择一条未注册纳税人！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                return;
            }
            MessageBoxEx.Show("注册失败请稍后再试！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
        }

        /// <summary>
        /// Blanks ZCM, DSPTBM, PTBM, SQM, BYZD1 and BYZD2 on the selected filled entry but keeps
        /// the record. With DSPTBM empty, BindCB places it back in lbNotInited.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lbInited.SelectedItem != null)
            {
                var dqzt = lbInited.SelectedItem as ListBoxItem;

                if (dqzt != null)
                {
                    string nsrsbh = dqzt.Content.ToString();
                    ConfigDataObject configDataObject = configImpl.GetConfigDataObject(nsrsbh);
                    if (configDataObject != null)
                    {
                        configDataObject.ZCM = "";
                        configDataObject.DSPTBM = "";
                        configDataObject.PTBM = "";
                        configDataObject.SQM = "";
                        configDataObject.BYZD1 = "";
                        configDataObject.BYZD2 = "";
                        if (configImpl.Update(configDataObject))
                        {
                            BindCB();
                        }
                        else
                        {
                            MessageBoxEx.Show("保存失败请稍后再试！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                        }
                        return;
                    }


                }
            }
            else
            {
                MessageBoxEx.Show("请先选择一条已注册纳税人！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
            }


        }

        /// <summary>
        /// Adds the trimmed text as a new record unless it already exists, in which case a warning
        /// is shown. The input box is cleared in every case, including after the empty-input
        /// warning.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtNSRSBH.Text.Trim()))
            {
                if (!configImpl.Exist(txtNSRSBH.Text.Trim()))
                {
                    configImpl.Add(txtNSRSBH.Text.Trim());
                }
                else
                {
                    MessageBoxEx.Show("纳税人识别号已经存在！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
                }
                BindCB();
            }
            else
            {
                MessageBoxEx.Show("请先填写纳税人识别号！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
            }
            txtNSRSBH.Text = "";
        }

        /// <summary>
        /// Removes the record from the store entirely, unlike btnDelete_Click. If RegeditHelper
        /// still reports the identifier, the next Page_Load adds it back through
        /// CommonMethod.InitialNSRInfo.
        /// </summary>
        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            if (lbNotInited.SelectedItem != null)
            {
                var dqzt = lbNotInited.SelectedItem as ListBoxItem;

                if (dqzt != null)
                {
                    string nsrsbh = dqzt.Content.ToString();
                    configImpl.Delete(nsrsbh);
                    BindCB();
                }
            }
            else
            {
                MessageBoxEx.Show("请先选择一条未注册纳税人！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Warning);
            }
        }



    }
}
