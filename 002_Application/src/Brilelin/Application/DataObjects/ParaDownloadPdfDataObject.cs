/*
 * Holds the criteria for a paged search of generated PDF records: taxpayer, two codes, invoice
 * code and number, a start and end date and a delivery status, along with record fields such as
 * file name, path and operate date. Each value sits in a private field behind a plain get/set
 * property. Five of those fields can also be reached under a second property name, so the same
 * object can be filled under either naming.
 */
using System;
using BRILELIN.Infrastructure;


namespace BRILELIN.Application.DataObjects
{
   public class ParaDownloadPdfDataObject : BaseDataObject
    {        
           /// <summary>
           /// Unset values keep their defaults: 0 here and null for every string field.
           /// </summary>
           private int _ID;
           private string _BLLDATE;
           private string _BLLYEAR;
           private string _FILENAME;
           private string _NSRSBH;
           private string _FILEPATH;
           /// <summary>
           /// The only non-string date; left unset it stays DateTime.MinValue, while StartDate and
           /// EndDate are kept as text.
           /// </summary>
           private DateTime _OPERATEDATE;
           private string _PTBM;
           private string _ZCM;
           private string _StartDate;
           private string _EndDate;
           private string _DeliveryStatus;
           private string _FPDM;
           private string _FPHM;

          public int ID
          {
              get { return _ID; }
              set { _ID = value; }
          }

          public string BLLDATE
          {
              get { return _BLLDATE; }
              set { _BLLDATE = value; }
          }

          public string BLLYEAR
          {
              get { return _BLLYEAR; }
              set { _BLLYEAR = value; }
          }


        public string FILENAME
          {
              get { return _FILENAME; }
              set { _FILENAME = value; }
          }

        /// <summary>
        /// Shares _NSRSBH with the NSRSBH property below, so a value set through either name is
        /// read back through both.
        /// </summary>
        public string TaxpayerNo
          {
              get { return _NSRSBH; }
              set { _NSRSBH = value; }
          }

        public string FILEPATH
          {
              get { return _FILEPATH; }
              set { _FILEPATH = value; }
          }

        public DateTime OPERATEDATE
          {
              get { return _OPERATEDATE; }
              set { _OPERATEDATE = value; }
          }

        public string PtbmCode
          {
              get { return _PTBM; }
              set { _PTBM = value; }
          }

        public string ZcmCode
        {
            get { return _ZCM; }
            set { _ZCM = value; }
        }

        public string StartDate
        {
            get { return _StartDate; }
            set { _StartDate = value; }
        }

        public string EndDate
        {
            get { return _EndDate; }
            set { _EndDate = value; }
        }

        public string DeliveryStatus
        {
            get { return _DeliveryStatus; }
            set { _DeliveryStatus = value; }
        }

        public string InvoiceCode
        {
            get { return _FPDM; }
            set { _FPDM = value; }
        }

        public string InvoiceNumber
        {
            get { return _FPHM; }
            set { _FPHM = value; }
        }

        // 客户端与实体使用的拼音名称，读写上方同义属性。
        public string NSRSBH { get { return TaxpayerNo; } set { TaxpayerNo = value; } }
        /// <summary>
        /// Each alias reads and writes the same backing field as its twin. If a copy sets both
        /// names, the later write wins, for example PtbmCode "A" followed by PTBM "B" leaves both
        /// reading "B".
        /// </summary>
        public string PTBM { get { return PtbmCode; } set { PtbmCode = value; } }
        public string ZCM { get { return ZcmCode; } set { ZcmCode = value; } }
        public string FPDM { get { return InvoiceCode; } set { InvoiceCode = value; } }
        public string FPHM { get { return InvoiceNumber; } set { InvoiceNumber = value; } }
    }
}
