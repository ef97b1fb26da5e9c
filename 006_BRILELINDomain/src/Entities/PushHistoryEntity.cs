/*
 * Holds one record of pushing an invoice out, as a plain mutable bag of properties: each public
 * property reads and writes its own private backing field with no checks, conversion or change
 * tracking, and the only behaviour is Clone. Nothing ties the properties together, so callers may
 * fill any subset in any order; unset strings stay null, the ints stay 0 and OPERATEDATE stays
 * DateTime.MinValue.
 */
using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    /// <summary>
    /// 发票推送历史表
    /// </summary>
    public class PushHistoryEntity : IAggregateRoot
    {
        int ID_Field;
        /// <summary>
        /// ID and DownPdfID are plain ints with no key generation here, so a new instance reports 0
        /// for both until a caller assigns them.
        /// </summary>
        public int ID
        {
            get { return ID_Field; }
            set { ID_Field = value; }
        }
        int DownPdfID_Field;
        public int DownPdfID
        {
            get { return DownPdfID_Field; }
            set { DownPdfID_Field = value; }
        }
        /// <summary>
        /// The FPTSLSH property is backed by a field named InvoiceSerialNumber_Field, so searching
        /// for either name alone misses the other.
        /// </summary>
        string InvoiceSerialNumber_Field;
        public string FPTSLSH
        {
            get { return InvoiceSerialNumber_Field; }
            set { InvoiceSerialNumber_Field = value; }
        }
        /// <summary>
        /// Mail and Phone are stored exactly as given, with no format, length or null check.
        /// </summary>
        string Mail_Field;

        public string Mail
        {
            get { return Mail_Field; }
            set { Mail_Field = value; }
        }
        string Phone_Field;
        public string Phone
        {
            get { return Phone_Field; }
            set { Phone_Field = value; }
        }
        /// <summary>
        /// OPERATEDATE is the only DateTime property; the other date-like values (BLLDATE, BLLYEAR,
        /// BillingDate) are strings, so their format is whatever the writer supplied, and comparing
        /// them orders them as text rather than by time.
        /// </summary>
        DateTime OPERATEDATE_Field;
        public DateTime OPERATEDATE
        {
            get { return OPERATEDATE_Field; }
            set { OPERATEDATE_Field = value; }
        }
        string BLLDATE_Field;
        public string BLLDATE
        {
            get { return BLLDATE_Field; }
            set { BLLDATE_Field = value; }
        }
        string BLLYEAR_Field;
        public string BLLYEAR
        {
            get { return BLLYEAR_Field; }
            set { BLLYEAR_Field = value; }
        }
        string FILENAME_Field;
        public string FILENAME
        {
            get { return FILENAME_Field; }
            set { FILENAME_Field = value; }
        }
        string TaxpayerId_Field;
        public string TaxpayerId
        {
            get { return TaxpayerId_Field; }
            set { TaxpayerId_Field = value; }
        }
        string InvoiceCode_Field;
        public string InvoiceCode
        {
            get { return InvoiceCode_Field; }
            set { InvoiceCode_Field = value; }
        }
        string InvoiceNumber_Field;
        public string InvoiceNumber
        {
            get { return InvoiceNumber_Field; }
            set { InvoiceNumber_Field = value; }
        }
        /// <summary>
        /// BilledAmount and HJSE are strings, not numbers, so any arithmetic needs the caller to
        /// parse them first, and that parse has to cope with null or empty text.
        /// </summary>
        string BilledAmount_Field;
        public string BilledAmount
        {
            get { return BilledAmount_Field; }
            set { BilledAmount_Field = value; }
        }
        string HJSE_Field;
        public string HJSE
        {
            get { return HJSE_Field; }
            set { HJSE_Field = value; }
        }
        string BillingDate_Field;
        public string BillingDate
        {
            get { return BillingDate_Field; }
            set { BillingDate_Field = value; }
        }
        /// <summary>
        /// This class reads none of the six SpareField properties and gives them no meaning of its
        /// own; they hold whatever text is assigned.
        /// </summary>
        string SpareField1_Field;
        public string SpareField1
        {
            get { return SpareField1_Field; }
            set { SpareField1_Field = value; }
        }
        string SpareField2_Field;
        public string SpareField2
        {
            get { return SpareField2_Field; }
            set { SpareField2_Field = value; }
        }
        string SpareField3_Field;
        public string SpareField3
        {
            get { return SpareField3_Field; }
            set { SpareField3_Field = value; }
        }
        string SpareField4_Field;
        public string SpareField4
        {
            get { return SpareField4_Field; }
            set { SpareField4_Field = value; }
        }
        string SpareField5_Field;
        public string SpareField5
        {
            get { return SpareField5_Field; }
            set { SpareField5_Field = value; }
        }
        string SpareField6_Field;
        public string SpareField6
        {
            get { return SpareField6_Field; }
            set { SpareField6_Field = value; }
        }
        string BuyerName_Field;
        public string BuyerName
        {
            get { return BuyerName_Field; }
            set { BuyerName_Field = value; }
        }
        string BuyerTaxId_Field;
        public string BuyerTaxId
        {
            get { return BuyerTaxId_Field; }
            set { BuyerTaxId_Field = value; }
        }
        string VoucherCategory_Field;
        public string VoucherCategory
        {
            get { return VoucherCategory_Field; }
            set { VoucherCategory_Field = value; }
        }
        string SellerName_Field;
        public string SellerName
        {
            get { return SellerName_Field; }
            set { SellerName_Field = value; }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns></returns>
        public IAggregateRoot Clone()
        {
            // MemberwiseClone makes a shallow copy, but every field is an int, string or DateTime,
            // so setting a property on the copy never changes the original. The copy is returned
            // as IAggregateRoot, so callers cast it back to PushHistoryEntity to reach the
            // properties.
            return (IAggregateRoot)this.MemberwiseClone();
        }
    }
}
