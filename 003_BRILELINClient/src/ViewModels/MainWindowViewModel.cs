/*
 * View model for the main window, built on Prism's NotificationObject. Every public property keeps
 * its value in a backing field and raises PropertyChanged under its own name, so bound controls
 * pick up changes. LoadGridList turns DownloadPdfDataObject records into display-ready
 * PdfDataObject rows with text status, dates and amounts. It replaces DownloadPdfList in one
 * assignment. The constructor wires SelectChangeCommand to DoQuery, and the double properties
 * named after buttons are plain bindable numbers with the same notify pattern.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.ViewModel;
using System;
using BRILELIN.Client.Library;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using System.Collections.Generic;
using BRILELIN.Application.Services;
using DataTable = System.Data.DataTable;

namespace BRILELIN.Client.ViewModels
{
    public class MainWindowViewModel : NotificationObject
    {
        #region Services
        /// <summary>
        /// Static fields, so a single service reference is shared by every instance of this view
        /// model. This class declares them but never assigns them.
        /// </summary>
        public static ICopyFileService _copyFileService;
        public static IDownloadPdfService _downloadPdfService;
        #endregion

        #region Notification Properties
        #region private fields input

        private string _fpdm;

        private string _fphm;

        #endregion

        #region Public Properties input
        /// <summary>
        /// 发票代码
        /// </summary>
        public string FPDM
        {
            get { return _fpdm; }
            set
            {
                _fpdm = value;
                // The string passed to RaisePropertyChanged must equal the property name exactly.
                // Renaming one without the other leaves bindings to the old name silently not
                // updating.
                RaisePropertyChanged("FPDM");
            }
        }

        /// <summary>
        /// 发票号码
        /// </summary>
        public string FPHM
        {
            get { return _fphm; }
            set
            {
                _fphm = value;
                RaisePropertyChanged("FPHM");
            }
        }
        #endregion
        #endregion
        #region 变量定义
        /// <summary>
        /// These fields back the bindable properties below. Each setter raises a notification on
        /// every assignment, even when the new value equals the old one.
        /// </summary>
        private string _machineno;

        private string _kprq;

        private string _ghfmc;

        private string _mainxmmc;

        private string _kphjje;

        private string _status;

        private string _deliverystatus;

        public string MACHINENO
        {
            get { return _machineno; }
            set
            {
                _machineno = value;
                RaisePropertyChanged("MACHINENO");
            }
        }

        public string KPRQ
        {
            get { return _kprq; }
            set
            {
                _kprq = value;
                RaisePropertyChanged("KPRQ");
            }
        }

        public string GHFMC
        {
            get { return _ghfmc; }
            set
            {
                _ghfmc = value;
                RaisePropertyChanged("GHFMC");
            }
        }

        public string MainXMMC
        {
            get { return _mainxmmc; }
            set
            {
                _mainxmmc = value;
                // The notification name keeps the property's mixed case "MainXMMC"; a name that
                // differs only in case would not match the property.
                RaisePropertyChanged("MainXMMC");
            }
        }

        public string KPHJJE
        {
            get { return _kphjje; }
            set
            {
                _kphjje = value;
                RaisePropertyChanged("KPHJJE");
            }
        }

        public string STATUS
        {
            get { return _status; }
            set
            {
                _status = value;
                RaisePropertyChanged("STATUS");
            }
        }

        public string DELIVERYSTATUS
        {
            get { return _deliverystatus; }
            set
            {
                _deliverystatus = value;
                RaisePropertyChanged("DELIVERYSTATUS");
            }
        }

        #endregion
        #region Commands
        /// <summary>
        /// 查询
        /// </summary>
        public DelegateCommand SelectChangeCommand { get; set; }
        #endregion

        /// <summary>
        /// Creating the command here means bindings find a non-null command when the view first
        /// reads SelectChangeCommand. A DelegateCommand built without a canExecute delegate always
        /// reports that it can execute.
        /// </summary>
        public MainWindowViewModel()
        {
            SelectChangeCommand = new DelegateCommand(DoQuery);
        }

        #region 控件方法

        private string _filepath;

        /// <summary>
        /// FILEPATH and FILENAME are single view-model values, separate from the per-row FILEPATH
        /// and FILENAME in PdfDataObject. LoadGridList does not set them.
        /// </summary>
        public string FILEPATH
        {
            get { return _filepath; }
            set
            {
                _filepath = value;
                RaisePropertyChanged("FILEPATH");
            }
        }

        private string _filename;

        public string FILENAME
        {
            get { return _filename; }
            set
            {
                _filename = value;
                RaisePropertyChanged("FILENAME");
            }
        }
        /// <summary>
        /// 查询
        /// </summary>
        public Action<string, string, string> ActionCommand { get; set; }
        private double _btnResetLeft;
        /// <summary>
        /// Unlike the string properties above, these double properties use names that begin in
        /// lower case. Their RaisePropertyChanged strings match that casing exactly.
        /// </summary>
        public double btnResetLeft
        {
            get { return _btnResetLeft; }
            set
            {
                _btnResetLeft = value;
                RaisePropertyChanged("btnResetLeft");
            }
        }
        private double _btnQueryLeft;
        public double btnQueryLeft
        {
            get { return _btnQueryLeft; }
            set
            {
                _btnQueryLeft = value;
                RaisePropertyChanged("btnQueryLeft");
            }
        }
        private double _btnQueryExit;
        public double btnQueryExit
        {
            get { return _btnQueryExit; }
            set
            {
                _btnQueryExit = value;
                RaisePropertyChanged("btnQueryExit");
            }
        }
        private double _btnQueryExitText;
        public double btnQueryExitText
        {
            get { return _btnQueryExitText; }
            set
            {
                _btnQueryExitText = value;
                RaisePropertyChanged("btnQueryExitText");
            }
        }
        private double _btnNet;
        public double btnNet
        {
            get { return _btnNet; }
            set
            {
                _btnNet = value;
                RaisePropertyChanged("btnNet");
            }
        }
        private double _btnTime;
        public double btnTime
        {
            get { return _btnTime; }
            set
            {
                _btnTime = value;
                RaisePropertyChanged("btnTime");
            }
        }
        private double _btnNSR;
        public double btnNSR
        {
            get { return _btnNSR; }
            set
            {
                _btnNSR = value;
                RaisePropertyChanged("btnNSR");
            }
        }
        private double _btnPush;
        public double btnPush
        {
            get { return _btnPush; }
            set
            {
                _btnPush = value;
                RaisePropertyChanged("btnPush");
            }
        }

        private double _btnPushText;
        public double btnPushText
        {
            get { return _btnPushText; }
            set
            {
                _btnPushText = value;
                RaisePropertyChanged("btnPushText");
            }
        }

        private double _btnListLeft;
        public double btnListLeft
        {
            get { return _btnListLeft; }
            set
            {
                _btnListLeft = value;
                RaisePropertyChanged("btnListLeft");
            }
        }

        private double _btnFolderLeft;
        public double btnFolderLeft
        {
            get { return _btnFolderLeft; }
            set
            {
                _btnFolderLeft = value;
                RaisePropertyChanged("btnFolderLeft");
            }
        }
        private List<PdfDataObject> _downloadPdfList;
        /// <summary>
        /// Only assigning a new list raises a notification; adding to or removing from the current
        /// list raises none. This is why LoadGridList builds a fresh list and assigns it once.
        /// </summary>
        public List<PdfDataObject> DownloadPdfList
        {
            get { return _downloadPdfList; }
            set
            {
                _downloadPdfList = value;
                RaisePropertyChanged("DownloadPdfList");
            }
        }
        /// <summary>
        /// Builds a new row list from the given records and replaces DownloadPdfList with it. An
        /// empty input produces an empty list, which still replaces the previous rows and raises
        /// the change.
        /// </summary>
        public void LoadGridList(List<DownloadPdfDataObject> list)
        {
            List<PdfDataObject> downloadPdfList =
            new List<PdfDataObject>();
            foreach (DownloadPdfDataObject downloadPdfInfo in list)
            {
                string deliverystatus = "";
                // DOWNPDFID maps to a status label: 0 gives 已生成, -1 gives 未生成, and any other
                // value, such as 5 or -2, gives 已交付.
                if (downloadPdfInfo.DOWNPDFID == 0)
                {
                    deliverystatus = "已生成";
                }
                else if (downloadPdfInfo.DOWNPDFID == -1)
                {
                    deliverystatus = "未生成";
                }
                else
                {
                    deliverystatus = "已交付";
                }
                string KPRQ = "";
                // The time part is shown only when the hour is above zero. A value at 14:05:00
                // prints with HH:mm:ss, while one at 00:30:00 prints as the date alone, because
                // only Hour is tested.
                if (downloadPdfInfo.KPRQ.Hour > 0)
                {
                    KPRQ = downloadPdfInfo.KPRQ.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else
                {
                    KPRQ = downloadPdfInfo.KPRQ.ToString("yyyy-MM-dd");
                }
                PdfDataObject info =
                new PdfDataObject
                {
                    BLLDATE = downloadPdfInfo.BLLDATE,
                    BLLYEAR = downloadPdfInfo.BLLYEAR,
                    FILENAME = downloadPdfInfo.FILENAME,
                    FILEPATH = downloadPdfInfo.FILEPATH,
                    ID = downloadPdfInfo.ID,
                    NSRSBH = downloadPdfInfo.NSRSBH,
                    OPERATEDATE = downloadPdfInfo.OPERATEDATE,
                    PTBM = downloadPdfInfo.PTBM,
                    ZCM = downloadPdfInfo.ZCM,
                    FPDM = downloadPdfInfo.FPDM,
                    FPHM = downloadPdfInfo.FPHM,
                    FPQQLSH = downloadPdfInfo.FPQQLSH,
                    KPRQ = KPRQ,
                    KPJE = Convert.ToDouble(downloadPdfInfo.KPJE).ToString("0.00"),
                    GHFMC = downloadPdfInfo.GHFMC,
                    KPHJJE = Convert.ToDouble(downloadPdfInfo.KPHJJE).ToString("0.00"),
                    MACHINENO = downloadPdfInfo.MACHINENO,
                    MainXMMC = downloadPdfInfo.MainXMMC,

                    DELIVERYSTATUS = deliverystatus,

                    BYZD1 = downloadPdfInfo.BYZD1,
                    BYZD2 = downloadPdfInfo.BYZD2,
                    BYZD3 = downloadPdfInfo.BYZD3,
                    BYZD4 = downloadPdfInfo.BYZD4,
                    BYZD5 = downloadPdfInfo.BYZD5,
                    BYZD6 = downloadPdfInfo.BYZD6
                };
                if (info != null) { downloadPdfList.Add(info); }
            }
            // The list is assigned only after every row is built, so one PropertyChanged covers
            // the whole batch rather than one per row.
            DownloadPdfList = downloadPdfList;
        }

        private void DoQuery()
        {
        }


        #endregion
    }
}
