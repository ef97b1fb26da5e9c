/*
 * Holds one record of invoice data as plain settable properties, covering invoice identifiers,
 * code, number, amount and date, the buyer and seller, a mail address, a phone number and four
 * spare strings; warning 1591 (missing XML doc comments) is turned off for the file. No property
 * validates, converts or formats its value, and FPTSLSH is a second name for InvoiceSerialNo.
 */
#pragma warning disable 1591

namespace BRILELIN.Application.DataObjects
{
    
    public class PushHistoryDataObject : BaseDataObject
    {
        #region properties
            
        /// <summary>
        /// Unset int fields read as 0, so 0 cannot be told apart from an unassigned ID.
        /// </summary>
        public int ID
            {
            get; 
            set;
            }
        
        public int DownPdfID
            {
            get; 
            set;
            }
        
        /// <summary>
        /// FPTSLSH reads and writes this same value, so setting either name changes both.
        /// </summary>
        public string InvoiceSerialNo
            {
            get; 
            set;
            }
        
        public string Mail
            {
            get; 
            set;
            }
        
        public string Phone
            {
            get; 
            set;
            }
        
        /// <summary>
        /// This is the only DateTime here; if never set it reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        public System.DateTime OPERATEDATE
            {
            get; 
            set;
            }
        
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
        
        public string TaxpayerId
            {
            get; 
            set;
            }
        
        public string InvoiceCode
            {
            get; 
            set;
            }
        
        public string InvoiceNumber
            {
            get; 
            set;
            }
        
        /// <summary>
        /// The amount is kept as text, so callers must parse it before doing arithmetic or
        /// comparing values.
        /// </summary>
        public string BillingAmount
            {
            get; 
            set;
            }
        
        public string HJSE
            {
            get; 
            set;
            }
        
        public string BillingDate
            {
            get; 
            set;
            }
        
        /// <summary>
        /// The spare fields are plain strings that this class never reads or sets.
        /// </summary>
        public string SpareField1
            {
            get; 
            set;
            }
        
        public string SpareField2
            {
            get; 
            set;
            }
        
        public string SpareField3
            {
            get; 
            set;
            }
        
        public string SpareField4
            {
            get; 
            set;
            }
        
        public string BuyerName
            {
            get; 
            set;
            }
        
        public string BuyerTaxpayerId
            {
            get; 
            set;
            }
        
        public string TaxVoucher
            {
            get; 
            set;
            }
        
        public string SellerName
            {
            get; 
            set;
            }
        #endregion

        // 客户端与实体使用的拼音名称，读写上方同义属性。
        public string FPTSLSH { get { return InvoiceSerialNo; } set { InvoiceSerialNo = value; } }
    }
}
