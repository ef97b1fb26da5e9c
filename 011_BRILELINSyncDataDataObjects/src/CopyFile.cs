/*
 * Holds one record as a set of get/set properties, each backed by its own private field. No
 * property validates, converts or has side effects, so whatever a caller stores is returned
 * unchanged. The class has no methods or constructor logic: callers fill it one property at a time
 * and read it back. Unset string members read as null, unset DateTime members as
 * DateTime.MinValue, and the int and double members as 0, so consumers must treat those defaults
 * as "not provided".
 */
using System;

namespace BRILELIN.SyncData.DataObjects
{
    public class CopyFile
    {
        #region Model
        /// <summary>
        /// _id stays 0 until ID is assigned, so a fresh instance looks the same as one whose ID was
        /// set to 0.
        /// </summary>
        private int _id;
        private string _blldate;
        private string _bllyear;
        private string _filename;
        private string _nsrsbh;
        private string _filepath;
        /// <summary>
        /// _isfinished is a string, so the status codes are stored and compared as text: "-1" is
        /// matched only by that exact string, and a value outside the documented set is accepted as
        /// is.
        /// </summary>
        private string _isfinished;
        /// <summary>
        /// _operatedate and _kprq are non-nullable DateTime values, so without assignment they hold
        /// DateTime.MinValue, not null.
        /// </summary>
        private DateTime _operatedate;
        private string _fpdm;
        private string _fphm;
        private DateTime _kprq;
        /// <summary>
        /// _kpje keeps an amount as a string while _kphjje keeps one as a double. Nothing here
        /// converts between them or checks that they agree, so parsing, formatting and rounding are
        /// left to the callers.
        /// </summary>
        private string _kpje;
        private string _machineno;
        private string _ghfmc;
        private string _mainxmmc;
        private double _kphjje;
        /// <summary>
        /// The five spare string fields have no rules of their own and default to null.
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
        /// 是否进度位置，1 成功  0 未成功  -1 只有数据  -2异常
        /// </summary>
        public string ISFINISHED
        {
            // The setter stores the raw text without checking it against the codes listed above.
            set { _isfinished = value; }
            get { return _isfinished; }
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
            // A double cannot hold every decimal amount exactly: storing 0.1 + 0.2 here reads back
            // as 0.30000000000000004. Round the value or compare it with a tolerance before
            // showing or matching it.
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
