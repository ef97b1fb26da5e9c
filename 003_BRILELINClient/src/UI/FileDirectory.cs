using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BRILELIN.Client.Library.ListViewCloumnSorter;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// Lists the files and folders of a directory.
    /// </summary>
    public class FileDirectory : System.Windows.Forms.UserControl
    {
        private ListView listViewFile;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private ImageList imageList1;
        private System.Windows.Forms.ToolBar toolBar1;
        private System.Windows.Forms.ToolBarButton toolBarButton4;
        private System.Windows.Forms.TextBox txtDirectory;
        private System.Windows.Forms.ImageList imageList2;
        private System.ComponentModel.IContainer components;
        private ArrayList FileInDir;
        private string NSRSBH;

        public FileDirectory()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            // Read-only, so the shown path changes only through navigation.
            txtDirectory.ReadOnly = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void openDirectory()
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new FolderBrowserDialog();
            if (folderBrowser.ShowDialog() == DialogResult.OK)
            {
                txtDirectory.Text = folderBrowser.SelectedPath;
                ListViewShow(txtDirectory.Text);
            }
        }

        /// <summary>
        /// Lists the folder and records NSRSBH, which LastDir then treats as the highest folder it
        /// will go up to.
        /// </summary>
        public void openDirectory(string path, string nsrsbh)
        {
            ListViewShow(path);
            txtDirectory.Text = path;
            NSRSBH = nsrsbh;
        }

        public void ClearDir()
        {
            this.txtDirectory.Text = string.Empty;
            this.listViewFile.Clear();
        }

        private void ListViewShow(string Dir)
        {
            // An empty path only clears the list, so Directory.GetFiles is never called with an
            // empty string.
            if (Dir == "")
            {
                listViewFile.Clear();
                return;
            }
            listViewFile.Clear();
            string[] strFiles = Directory.GetFiles(Dir);
            string pathFile = "";
            ListViewItem dbItem;
            foreach (string str in strFiles)
            {
                pathFile = Path.GetFileName(str);
                if (str.ToUpper().Contains(".PDF"))
                {
                    // Image indexes follow imageList2: 0 is PDF, 1 is folder and 2 is any other
                    // document. The test runs on the whole upper-cased path.
                    dbItem = new ListViewItem(pathFile, 0);
                }
                else
                {
                    dbItem = new ListViewItem(pathFile, 2);
                }
                // The double-click handler tests the "文件" and "文件夹" labels in the second column
                // and opens the full path in the third, so keep these in step.
                dbItem.SubItems.Add("文件");
                dbItem.SubItems.Add(str);
                this.listViewFile.Items.Add(dbItem);

            }
            string[] strDirs = Directory.GetDirectories(Dir);
            foreach (string str in strDirs)
            {
                pathFile = Path.GetFileName(str);
                dbItem = new ListViewItem(pathFile, 1);
                dbItem.SubItems.Add("文件夹");
                dbItem.SubItems.Add(str);
                this.listViewFile.Items.Add(dbItem);
            }
            ListViewColumnSorter _lvwColumnSorter = new ListViewColumnSorter();
            this.listViewFile.ListViewItemSorter = _lvwColumnSorter;
            _lvwColumnSorter.Order = SortOrder.Ascending;
            this.listViewFile.Sort();
        }

        private void LastDir()
        {
            var temp = txtDirectory.Text.Split('\\');
            // Navigation never goes above a folder whose name equals NSRSBH. That folder acts as
            // the root set by openDirectory(path, nsrsbh).
            if (temp[temp.Length - 1] == this.NSRSBH)
            {
                return;
            }
            // Drops the last segment. "C:\a\b" splits to [C:, a, b] and gives "C:\a". "C:\a"
            // splits to [C:, a] and gives "C:\", so the drive keeps its backslash. "C:\" splits to
            // [C:, ""] and stays "C:\".
            string final = "";
            for (int i = 0; i < temp.Length; i++)
            {
                if (i != temp.Length - 1 && i != temp.Length - 2)
                {
                    final += temp[i] + "\\";
                }
                if (i == temp.Length - 2 && temp.Length > 2)
                {
                    final += temp[i];
                }
                if (i == temp.Length - 2 && temp.Length == 2)
                {
                    final += temp[i] + "\\";
                }
            }

            txtDirectory.Text = final;
            ListViewShow(txtDirectory.Text);
            this.pictureBox2.Visible = false;
            this.listViewFile.Visible = true;
        }

        private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            // The toolbar has a single button, the up arrow, so index 0 means go up one level.
            if (this.toolBar1.Buttons.IndexOf(e.Button) == 0)
            {
                this.LastDir();
            }
        }

        private void FileDirectory_Load(object sender, System.EventArgs e)
        {
            FileInDir = new ArrayList();
        }

        private void listViewFile_DoubleClick(object sender, System.EventArgs e)
        {
            if (listViewFile.SelectedItems[0].SubItems[1].Text.Equals("文件夹"))
            {
                try
                {
                    this.ListViewShow(listViewFile.SelectedItems[0].SubItems[2].Text);
                    this.txtDirectory.Text = listViewFile.SelectedItems[0].SubItems[2].Text;
                }
                catch (Exception err)
                {
                    BRILELIN.Core.Logging.LogHelper.Write("打开列表文件夹失败： " + err.ToString());
                }
            }
            else if (listViewFile.SelectedItems[0].SubItems[1].Text.Equals("文件"))
            {
                try
                {
                    // The file is started by its path, so Windows opens it with its associated
                    // program. Failures are only logged and not shown to the user.
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = listViewFile.SelectedItems[0].SubItems[2].Text;
                    process.Start();
                }
                catch (Exception err)
                {
                    BRILELIN.Core.Logging.LogHelper.Write("打开列表文件失败： " + err.ToString());
                }
            }

        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileDirectory));
            this.listViewFile = new System.Windows.Forms.ListView();
            this.imageList2 = new System.Windows.Forms.ImageList(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.toolBar1 = new System.Windows.Forms.ToolBar();
            this.toolBarButton4 = new System.Windows.Forms.ToolBarButton();
            this.txtDirectory = new System.Windows.Forms.TextBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // listViewFile
            // 
            this.listViewFile.AllowDrop = true;
            this.listViewFile.LargeImageList = this.imageList2;
            this.listViewFile.Location = new System.Drawing.Point(-2, -2);
            this.listViewFile.Name = "listViewFile";
            this.listViewFile.Size = new System.Drawing.Size(675, 433);
            this.listViewFile.TabIndex = 1;
            this.listViewFile.UseCompatibleStateImageBehavior = false;
            this.listViewFile.DoubleClick += new System.EventHandler(this.listViewFile_DoubleClick);
            // 
            // imageList2
            // 
            this.imageList2.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList2.ImageStream")));
            this.imageList2.TransparentColor = System.Drawing.Color.Azure;
            this.imageList2.Images.SetKeyName(0, "oficina_pdf.png");
            this.imageList2.Images.SetKeyName(1, "folder.png");
            this.imageList2.Images.SetKeyName(2, "documents.png");
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.listViewFile);
            this.panel1.Controls.Add(this.pictureBox2);
            this.panel1.Location = new System.Drawing.Point(3, 38);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(675, 433);
            this.panel1.TabIndex = 13;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Location = new System.Drawing.Point(-2, -2);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(675, 433);
            this.pictureBox2.TabIndex = 0;
            this.pictureBox2.TabStop = false;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Azure;
            this.imageList1.Images.SetKeyName(0, "");
            this.imageList1.Images.SetKeyName(1, "");
            this.imageList1.Images.SetKeyName(2, "");
            this.imageList1.Images.SetKeyName(3, "cinema_display.png");
            this.imageList1.Images.SetKeyName(4, "arrow_up.png");
            this.imageList1.Images.SetKeyName(5, "kde_folder(1).ico");
            this.imageList1.Images.SetKeyName(6, "default_document.ico");
            this.imageList1.Images.SetKeyName(7, "images.ico");
            // 
            // toolBar1
            // 
            this.toolBar1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.toolBarButton4});
            this.toolBar1.DropDownArrows = true;
            this.toolBar1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.toolBar1.ImageList = this.imageList1;
            this.toolBar1.Location = new System.Drawing.Point(0, 0);
            this.toolBar1.Name = "toolBar1";
            this.toolBar1.ShowToolTips = true;
            this.toolBar1.Size = new System.Drawing.Size(675, 33);
            this.toolBar1.TabIndex = 17;
            this.toolBar1.TextAlign = System.Windows.Forms.ToolBarTextAlign.Right;
            this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            // 
            // toolBarButton4
            // 
            this.toolBarButton4.ImageIndex = 4;
            this.toolBarButton4.Name = "toolBarButton4";
            // 
            // txtDirectory
            // 
            this.txtDirectory.Location = new System.Drawing.Point(33, 7);
            this.txtDirectory.Name = "txtDirectory";
            this.txtDirectory.Size = new System.Drawing.Size(639, 20);
            this.txtDirectory.TabIndex = 18;
            // 
            // FileDirectory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtDirectory);
            this.Controls.Add(this.toolBar1);
            this.Controls.Add(this.panel1);
            this.Name = "FileDirectory";
            this.Size = new System.Drawing.Size(675, 471);
            this.Load += new System.EventHandler(this.FileDirectory_Load);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
