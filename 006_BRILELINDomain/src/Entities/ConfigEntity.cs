/*
 * Plain data holder for one configuration record: an int ID plus eight string values. Each
 * property reads and writes its private backing field directly, with no validation, trimming or
 * null checks, so any value, including null or empty, is stored as given. It implements
 * IAggregateRoot and IEntity, which lets it be registered with RepositoryContext and looked up
 * through RepositoryContextManager.GetRepository.
 */
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    public class ConfigEntity : IAggregateRoot, IEntity
    {
        /// <summary>
        /// Backs ID; as an int it starts at 0 until assigned, while every string field starts as
        /// null.
        /// </summary>
        private int _ID;
        private string _nSRSBH;
        private string _pTBM;
        private string _dSPTBM;
        /// <summary>
        /// These field names differ in case from the other fields.
        /// </summary>
        private string _ZCM;
        private string _SQM;
        private string _BYZD1;
        private string _XMLPATH;
        private string _BYZD2;


        /// <summary>
        /// ID is the only non-string property; each of the others passes straight through to its
        /// own private field.
        /// </summary>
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
        public string DSPTBM
        {
            get
            {
                return _dSPTBM;
            }
            set
            {
                _dSPTBM = value;
            }
        }
        public string ZCM
        {
            get
            {
                return _ZCM;
            }
            set
            {
                _ZCM = value;
            }
        }
        public string SQM
        {
            get
            {
                return _SQM;
            }
            set
            {
                _SQM = value;
            }
        }
        public string BYZD1
        {
            get
            {
                return _BYZD1;
            }
            set
            {
                _BYZD1 = value;
            }
        }
        /// <summary>
        /// XMLPATH is held as a plain string; nothing here checks that it names an existing path.
        /// </summary>
        public string XMLPATH
        {
            get
            {
                return _XMLPATH;
            }
            set
            {
                _XMLPATH = value;
            }
        }
        public string BYZD2
        {
            get
            {
                return _BYZD2;
            }
            set
            {
                _BYZD2 = value;
            }
        }
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
