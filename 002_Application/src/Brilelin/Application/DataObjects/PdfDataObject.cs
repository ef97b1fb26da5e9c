
/*
 * Adds status strings and redeclares KPRQ and KPHJJE as strings, hiding the base DateTime and
 * double properties when accessed through this type.
 */
namespace BRILELIN.Application.DataObjects
{
    public class PdfDataObject : DownloadPdfDataObject
    {
        public string STATUS
        {
            get;
            set;
        }

        public string DELIVERYSTATUS
        {
            get;
            set;
        }

        public string KPRQ
        {
            get;
            set;
        }

        public string KPHJJE
        {
            get;
            set;
        }

        public string IsFail
        {
            get;
            set;
        }
    }
}
