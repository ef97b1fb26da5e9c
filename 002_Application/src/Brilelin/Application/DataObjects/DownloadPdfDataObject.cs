/*
 * Carries one PDF record as a flat set of auto-properties on top of BaseDataObject, with no logic,
 * defaults or validation of its own. PdfDataObject extends it with status strings and string
 * versions of KPRQ and KPHJJE.
 */
using System;

namespace BRILELIN.Application.DataObjects
{
    public class DownloadPdfDataObject : BaseDataObject
    {
        public int ID
        {
            get;
            set;
        }

        /// <summary>
        /// Date and year are plain strings; nothing here checks their format or that they agree
        /// with each other.
        /// </summary>
        public string BLLDATE
        {
            get;
            set;
        }

        public string BLLYEAR
        {
            get;
            set;
        }

        public string FILENAME
        {
            get;
            set;
        }

        public string NSRSBH
        {
            get;
            set;
        }

        public string FILEPATH
        {
            get;
            set;
        }

        /// <summary>
        /// Unset DateTime and numeric properties read as DateTime.MinValue or zero, not null, so an
        /// empty value can't be told from a real one here.
        /// </summary>
        public DateTime OPERATEDATE
        {
            get;
            set;
        }

        public string PTBM
        {
            get;
            set;
        }

        public string ZCM
        {
            get;
            set;
        }

        public string FPQQLSH
        {
            get;
            set;
        }

        public string FPDM
        {
            get;
            set;
        }

        public string FPHM
        {
            get;
            set;
        }

        /// <summary>
        /// PdfDataObject declares its own string KPRQ that hides this one; code holding it through
        /// this base type reads and writes this DateTime instead.
        /// </summary>
        public DateTime KPRQ
        {
            get;
            set;
        }

        /// <summary>
        /// KPJE is a string while KPHJJE is a double; this class does no conversion between them.
        /// </summary>
        public string KPJE
        {
            get;
            set;
        }

        public string MACHINENO
        {
            get;
            set;
        }

        public string GHFMC
        {
            get;
            set;
        }

        public string GMFNSRSBH
        {
            get;
            set;
        }

        public string TSPZ
        {
            get;
            set;
        }

        public string MainXMMC
        {
            get;
            set;
        }

        public double KPHJJE
        {
            get;
            set;
        }

        public double DOWNPDFID
        {
            get;
            set;
        }

        /// <summary>
        /// BYZD1 to BYZD7 are untyped string slots whose content is set by other code.
        /// </summary>
        public string BYZD1
        {
            get;
            set;
        }

        public string BYZD2
        {
            get;
            set;
        }

        public string BYZD3
        {
            get;
            set;
        }

        public string BYZD4
        {
            get;
            set;
        }

        public string BYZD5
        {
            get;
            set;
        }

        public string BYZD6
        {
            get;
            set;
        }

        public string BYZD7
        {
            get;
            set;
        }

        public string HJSE
        {
            get;
            set;
        }

        public string FPMW
        {
            get;
            set;
        }

        public string JYM
        {
            get;
            set;
        }
    }
}
