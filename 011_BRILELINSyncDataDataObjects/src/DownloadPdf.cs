/*
 * Holds one record as plain get/set properties over private fields, with no validation or
 * behaviour, so values go in and come out unchanged. It has the same file, invoice and spare
 * members as CopyFile plus PTBM, ZCM and FPQQLSH. The two classes share no base type or interface,
 * so moving data between them means assigning each matching property by hand. Unset strings read
 * as null, unset DateTime members as DateTime.MinValue, and ID and KPHJJE as 0.
 */
using System;

namespace BRILELIN.SyncData.DataObjects
{
    public class DownloadPdf
    {
        #region Model
        /// <summary>
        /// _id stays 0 until ID is assigned, so a new instance looks the same as one whose ID was
        /// set to 0.
        /// </summary>
        private int _id;
        private string _blldate;
        private string _bllyear;
        private string _filename;
        private string _nsrsbh;
        private string _filepath;
        /// <summary>
        /// _operatedate is a non-nullable DateTime, so if it is never set it reads as
        /// DateTime.MinValue, not null.
        /// </summary>
        private DateTime _operatedate;
        /// <summary>
        /// _ptbm, _zcm and _fpqqlsh appear only in this class. They are free-form strings with no
        /// length or format check, so any rule on their content must be enforced where they are
        /// filled.
        /// </summary>
        private string _ptbm;
        private string _zcm;
        private string _fpqqlsh;
        private string _fpdm;
        private string _fphm;
        /// <summary>
        /// Like _operatedate, _kprq defaults to DateTime.MinValue, so a missing value and a real
        /// date differ only by comparing against that minimum.
        /// </summary>
        private DateTime _kprq;
        /// <summary>
        /// _kpje is a string and _kphjje a double. The class never converts between them or checks
        /// that they agree, so an update to one does not change the other.
        /// </summary>
        private string _kpje;
        private string _machineno;
        private string _ghfmc;
        private string _mainxmmc;
        private double _kphjje;
        /// <summary>
        /// The five spare string fields carry no rules and default to null. Whatever meaning they
        /// are given is fixed only by the code that sets and reads them.
        /// </summary>
        private string _byzd1;
        private string _byzd2;
        private string _byzd3;
        private string _byzd4;
        private string _byzd5;
        public int ID
        {
            set { _id = value; }
            get { return _id; }
        }
        /// <summary>
        /// 办理流水号
        /// </summary>
        public string BLLDATE
        {
            set { _blldate = value; }
            get { return _blldate; }
        }
        /// <summary>
        /// 办理年度
        /// </summary>
        public string BLLYEAR
        {
            set { _bllyear = value; }
            get { return _bllyear; }
        }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FILENAME
        {
            set { _filename = value; }
            get { return _filename; }
        }
        /// <summary>
        /// 纳税人识别号
        /// </summary>
        public string NSRSBH
        {
            set { _nsrsbh = value; }
            get { return _nsrsbh; }
        }
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FILEPATH
        {
            set { _filepath = value; }
            get { return _filepath; }
        }
        /// <summary>
        /// 操作时间
        /// </summary>
        public DateTime OPERATEDATE
        {
            set { _operatedate = value; }
            get { return _operatedate; }
        }
        /// <summary>
        /// 平台编码
        /// </summary>
        public string PTBM
        {
            set { _ptbm = value; }
            get { return _ptbm; }
        }
        /// <summary>
        /// 政策码
        /// </summary>
        public string ZCM
        {
            set { _zcm = value; }
            get { return _zcm; }
        }
        /// <summary>
        /// 防伪乱数+流水号
        /// </summary>
        public string FPQQLSH
        {
            // The value is stored as one string, exactly as passed in.
            set { _fpqqlsh = value; }
            get { return _fpqqlsh; }
        }
        /// <summary>
        /// 发票代码
        /// </summary>
        public string FPDM
        {
            set { _fpdm = value; }
            get { return _fpdm; }
        }
        /// <summary>
        /// 发票号码
        /// </summary>
        public string FPHM
        {
            set { _fphm = value; }
            get { return _fphm; }
        }
        /// <summary>
        /// 开票日期
        /// </summary>
        public DateTime KPRQ
        {
            set { _kprq = value; }
            get { return _kprq; }
        }
        /// <summary>
        /// 开票金额
        /// </summary>
        public string KPJE
        {
            set { _kpje = value; }
            get { return _kpje; }
        }
        /// <summary>
        /// 开票机号
        /// </summary>
        public string MACHINENO
        {
            set { _machineno = value; }
            get { return _machineno; }
        }
        /// <summary>
        /// 购买方名称
        /// </summary>
        public string GHFMC
        {
            set { _ghfmc = value; }
            get { return _ghfmc; }
        }
        /// <summary>
        /// 主项名称
        /// </summary>
        public string MainXMMC
        {
            set { _mainxmmc = value; }
            get { return _mainxmmc; }
        }
        /// <summary>
        /// 发票合计金额
        /// </summary>
        public double KPHJJE
        {
            // Because this is a double, a sum such as 0.1 + 0.2 comes back as 0.30000000000000004.
            // Round the value before showing it, and compare amounts with a tolerance rather than
            // with ==.
            set { _kphjje = value; }
            get { return _kphjje; }
        }
        /// <summary>
        /// 备用1
        /// </summary>
        public string BYZD1
        {
            set { _byzd1 = value; }
            get { return _byzd1; }
        }
        /// <summary>
        /// 备用2
        /// </summary>
        public string BYZD2
        {
            set { _byzd2 = value; }
            get { return _byzd2; }
        }
        /// <summary>
        /// 备用3
        /// </summary>
        public string BYZD3
        {
            set { _byzd3 = value; }
            get { return _byzd3; }
        }
        /// <summary>
        /// 备用4
        /// </summary>
        public string BYZD4
        {
            set { _byzd4 = value; }
            get { return _byzd4; }
        }
        /// <summary>
        /// 备用5
        /// </summary>
        public string BYZD5
        {
            set { _byzd5 = value; }
            get { return _byzd5; }
        }
        #endregion Model
    }
}
