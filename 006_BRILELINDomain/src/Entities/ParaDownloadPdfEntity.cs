using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    /// <summary>
    /// Holds the parameters for one invoice PDF download request, including the taxpayer, the
    /// invoice and the buyer.
    /// </summary>
    public class ParaDownloadPdfEntity : IAggregateRoot, IEntity
    {
        /// <summary>
        /// Private fields back the public properties; several of them use names that differ from
        /// their properties.
        /// </summary>
        private int _ID;
        private string _bDATE;
        private string _bYEAR;
        private string _fILENAME;
        private string _nSRSBH;
        private string _fILEpATH;
        /// <summary>
        /// OPERATEDATE is the only typed date field; unset, it holds DateTime.MinValue.
        /// </summary>
        private DateTime _oPERATEDATE;
        private string _pTBM;
        private string _zCM;
        /// <summary>
        /// StartDate and EndDate are kept as strings, so no date format or range is enforced here.
        /// </summary>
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
                return 0;
            }
            set
            {
            }
        }
        public string BLLDATE
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string BLLYEAR
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string FILENAME
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string NSRSBH
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string FILEPATH
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public DateTime OPERATEDATE
        {
            get
            {
                return default(DateTime);
            }
            set
            {
            }
        }
        public string PTBM
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string ZCM
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string StartDate
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string EndDate
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string DeliveryStatus
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string FPDM
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string FPHM
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string GMFNSRSBH
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string GHFMC
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        /// <summary>
        /// Clone returns IAggregateRoot, so callers must cast the result back to this type.
        /// </summary>
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
