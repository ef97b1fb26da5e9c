/*
 * Sets up the local database on first start, on a background thread, while the page shows
 * progress. ExecuteScript reads an XML script embedded in the assembly and works out the SQLite
 * file's name and folder. It creates the file if it is missing and sets a password on it when
 * needed. It then runs each table's Create, Alter, SetupData, UpdateSql and Drop sections in that
 * order. Afterwards it syncs NSRSBH entries through CommonMethod.InitialNSRInfo and passes 18 to
 * UpdateProgress1, which tells the owning FrmInitialize to move on. Every UI change goes through
 * Dispatcher.Invoke because the work runs off the UI thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using BRILELIN.Application.Implementations;
using BRILELIN.Core.Logging;
using BRILELIN.Core.Utilites;
using BRILELIN.DBUtility;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using System.Windows;
using BRILELIN.Client;

namespace BRILELIN.Client.UI
{
    /// <summary>
    ///  数据库初始化脚本 
    /// </summary>
    public partial class InitializeScript : Page
    {
        /// <summary>
        /// The owning window. Its Step1 is called once, when setup has finished without an
        /// exception.
        /// </summary>
        FrmInitialize window;
        private ConfigImpl configImpl = new ConfigImpl();
        public InitializeScript(FrmInitialize fwindow)
        {
            InitializeComponent();
            window = fwindow;
            // IsBackground lets the process exit without waiting for this thread, even if setup is
            // still running.
            Thread thread = new Thread(ExecuteScript);
            thread.IsBackground = true;
            thread.Start();
        }
        private void UpdateProgress(int v)
        {
            prbDownload.Value = v;
        }
        /// <summary>
        /// Only the value 18, sent after the NSR sync, advances the window. Any other value does
        /// nothing.
        /// </summary>
        private void UpdateProgress1(int v)
        {
            if (v == 18)
            {
                window.Step1();
            }
         }


        private void ExecuteScript()
        {
            try
            {
                Dispatcher.Invoke(new Action<int>(UpdateProgress), System.Windows.Threading.DispatcherPriority.Normal, 0);
                // An exception at any step from here down is handled by the catch below, so a
                // failure anywhere aborts the rest of setup.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRILELIN.Client.Resources.script.InitializeScript.xml");
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                string dbName = "BRILELIN.db3";
                string dbDir = AppDomain.CurrentDomain.BaseDirectory + "DB\\";

                XmlNode dbNameNode = doc.SelectSingleNode("//DBName");
                if (dbNameNode != null && !string.IsNullOrEmpty(dbNameNode.InnerText))
                {
                    dbName = dbNameNode.InnerText;
                }
                XmlNode dbDirNode = doc.SelectSingleNode("//DBDirectory");
                if (dbDirNode != null && !string.IsNullOrEmpty(dbDirNode.InnerText))
                {
                    // DBDirectory is a format string whose {0} is replaced by the base directory.
                    // For example, "{0}Data\" with base C:\App\ gives C:\App\Data\. The result
                    // needs a trailing separator because dbPath is built by plain concatenation.
                    dbDir = string.Format(dbDirNode.InnerText, AppDomain.CurrentDomain.BaseDirectory);
                }
                if (!Directory.Exists(dbDir))
                {
                    Directory.CreateDirectory(dbDir);
                }
                
                //数据库
                bool isNew = false;
                string dbPath = dbDir + dbName;
                if(!File.Exists(dbPath))
                {
                    isNew = true;
                    //添加数据库
                    SQLiteConnection.CreateFile(dbPath);
                }

                string iniPath = AppDomain.CurrentDomain.BaseDirectory + "\\BRILELIN.ini";
                MyINIFile ini = new MyINIFile(iniPath);
                string dbIsEncrypted = ini.IniReadValue("InitializeInfo", "DbIsEncrypted");
                // The password is set when the INI flag reads as an empty string or the file was
                // just created. The flag is then written as "True", so later starts with an
                // existing file skip this step.
                if(dbIsEncrypted==""||isNew)
                {
                    
                    SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbPath);
                    connection.Open();
                    connection.ChangePassword("DB_PASSWORD_PLACEHOLDER");
                    ini.IniWriteValue("InitializeInfo", "DbIsEncrypted", "True");
                }
                //初始化表
                XmlNode tablesNode = doc.SelectSingleNode("//Tables");
                if (tablesNode != null)
                {
                    if (tablesNode.ChildNodes.Count > 0)
                    {
                        for (int tableIndex = 0; tableIndex < tablesNode.ChildNodes.Count; tableIndex++)
                        {
                            XmlNode tableNode = tablesNode.ChildNodes[tableIndex];
                            // The progress bar shows the current table index, running from 0 to
                            // count-1. After the loop it is set to 17.
                            Dispatcher.Invoke(new Action<int>(UpdateProgress), System.Windows.Threading.DispatcherPriority.Normal, tableIndex);
                            // Each table's five sections run in this fixed order. Every section
                            // element must exist and carry an IsRun attribute; only IsRun exactly
                            // "true" runs its SQL.
                            DBScriptExcute(tableNode, "Create");
                            DBScriptExcute(tableNode, "Alter");
                            DBScriptExcute(tableNode, "SetupData");
                            DBScriptExcute(tableNode, "UpdateSql");
                            DBScriptExcute(tableNode, "Drop");
                        }
                    }
                }
                Dispatcher.Invoke(new Action<int>(UpdateProgress), System.Windows.Threading.DispatcherPriority.Normal, 17);
                Thread.Sleep(1000);
                Dispatcher.Invoke(new Action(() =>
                {
                    lblStatus.Content = "正在扫描金税盘信息...";
                }));


                //初始化企业信息
                CommonMethod.InitialNSRInfo(configImpl);

                Thread.Sleep(1000);
                Dispatcher.Invoke(new Action<int>(UpdateProgress1), System.Windows.Threading.DispatcherPriority.Normal, 18);
            }
            catch (Exception ex)
            {

                // The exception's message, inner exception and stack trace are logged, and the
                // user sees a single failure box. UpdateProgress1(18) is never reached, so Step1
                // is not called.
                LogHelper.Write("初始化：创建数据库:" + ex.Message + ex.InnerException + Environment.NewLine + ex.StackTrace);
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBoxEx.Show("数据库初始化失败！", "提示", MessageBoxExButtons.OK, MessageBoxExIcon.Information);
                }));
            }
        }
        /// <summary>
        /// Returns DbHelper.ExecuteNonQuery's result when the section is enabled, and 9999
        /// otherwise. ExecuteScript ignores the return value.
        /// </summary>
        private int DBScriptExcute(XmlNode tableNode, string nodeName)
        {
            XmlElement subNode = (XmlElement)tableNode[nodeName];
            if (subNode.Attributes["IsRun"].Value == "true")
            {
                return DbHelper.ExecuteNonQuery(subNode.InnerText, null);
            }
            return 9999;
        }
    }
}
