using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    /// <summary>
    /// Holds the stored settings for one taxpayer: the tax ID, the platform and registration codes,
    /// and the XML path.
    /// </summary>
    public class ConfigEntity : IAggregateRoot, IEntity
    {
        private int _ID;
        private string _nSRSBH;
        private string _pTBM;
        private string _dSPTBM;
        /// <summary>
        /// These field names differ in case from the other fields, and the properties do not mirror
        /// them.
        /// </summary>
        private string _ZCM;
        private string _SQM;
        /// <summary>
        /// BYZD1 and BYZD2 are general-purpose string fields with no format enforced here.
        /// </summary>
        private string _BYZD1;
        /// <summary>
        /// XMLPATH is kept as a plain string; no check is made that the path exists.
        /// </summary>
        private string _XMLPATH;
        private string _BYZD2;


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
        public string DSPTBM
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
        public string SQM
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string BYZD1
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string XMLPATH
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        public string BYZD2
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
        /// Clone returns IAggregateRoot, so callers must cast the result back to ConfigEntity.
        /// </summary>
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
