/*
 * Plain data holder for a download record: an int ID, a DateTime OPERATEDATE and fourteen string
 * values, each property passing straight through to its private field with no validation or
 * conversion. Several property names differ from their backing fields (BLLDATE, BLLYEAR,
 * StartDate, EndDate, DeliveryStatus), so code that maps by field name and code that maps by
 * property name will not see the same names. Like ConfigEntity, it implements IAggregateRoot and
 * IEntity for use with the repository classes.
 */
using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    public class ParaDownloadPdfEntity : IAggregateRoot, IEntity
    {
        private int _ID;
        private string _bDATE;
        private string _bYEAR;
        private string _fILENAME;
        private string _nSRSBH;
        private string _fILEpATH;
        private DateTime _oPERATEDATE;
        private string _pTBM;
        private string _zCM;
        private string _sDATE;
        private string _eDATE;
        private string _dSTATE;
        private string _fpdm;
        private string _fphm;
        private string _gMFNSRSBH;
        private string _gHFMC;


        public int ID
        {
            get
            {
                return _ID;
            }
            set
            {
                _ID = value;
            }
        }
        /// <summary>
        /// BLLDATE and BLLYEAR are backed by _bDATE and _bYEAR; both are strings, so no date or
        /// year format is enforced.
        /// </summary>
        public string BLLDATE
        {
            get
            {
                return _bDATE;
            }
            set
            {
                _bDATE = value;
            }
        }
        public string BLLYEAR
        {
            get
            {
                return _bYEAR;
            }
            set
            {
                _bYEAR = value;
            }
        }
        public string FILENAME
        {
            get
            {
                return _fILENAME;
            }
            set
            {
                _fILENAME = value;
            }
        }
        public string NSRSBH
        {
            get
            {
                return _nSRSBH;
            }
            set
            {
                _nSRSBH = value;
            }
        }
        /// <summary>
        /// FILEPATH reads _fILEpATH, whose mixed casing must be matched exactly wherever the field
        /// is referenced.
        /// </summary>
        public string FILEPATH
        {
            get
            {
                return _fILEpATH;
            }
            set
            {
                _fILEpATH = value;
            }
        }
        /// <summary>
        /// OPERATEDATE is a DateTime, a value type, so a record that never had it set reports
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime OPERATEDATE
        {
            get
            {
                return _oPERATEDATE;
            }
            set
            {
                _oPERATEDATE = value;
            }
        }
        public string PTBM
        {
            get
            {
                return _pTBM;
            }
            set
            {
                _pTBM = value;
            }
        }
        public string ZCM
        {
            get
            {
                return _zCM;
            }
            set
            {
                _zCM = value;
            }
        }
        /// <summary>
        /// StartDate and EndDate wrap _sDATE and _eDATE as strings; nothing checks that StartDate
        /// comes before EndDate or that either parses as a date.
        /// </summary>
        public string StartDate
        {
            get
            {
                return _sDATE;
            }
            set
            {
                _sDATE = value;
            }
        }
        public string EndDate
        {
            get
            {
                return _eDATE;
            }
            set
            {
                _eDATE = value;
            }
        }
        /// <summary>
        /// DeliveryStatus wraps _dSTATE; any string, including null, is accepted as the status.
        /// </summary>
        public string DeliveryStatus
        {
            get
            {
                return _dSTATE;
            }
            set
            {
                _dSTATE = value;
            }
        }
        public string FPDM
        {
            get
            {
                return _fpdm;
            }
            set
            {
                _fpdm = value;
            }
        }
        public string FPHM
        {
            get
            {
                return _fphm;
            }
            set
            {
                _fphm = value;
            }
        }
        public string GMFNSRSBH
        {
            get
            {
                return _gMFNSRSBH;
            }
            set
            {
                _gMFNSRSBH = value;
            }
        }
        public string GHFMC
        {
            get
            {
                return _gHFMC;
            }
            set
            {
                _gHFMC = value;
            }
        }
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
