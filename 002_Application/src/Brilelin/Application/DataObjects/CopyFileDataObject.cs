using System;

namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// Record for one copied invoice file. Most fields are strings, so amounts, years and flags
    /// arrive unparsed and callers must parse them.
    /// </summary>
    public class CopyFileDataObject : BaseDataObject
    {
        public int ID { get; set; }

        public string BLLDATE { get; set; }

        public string BLLYEAR { get; set; }

        public string FILENAME { get; set; }

        public string TaxpayerNumber { get; set; }

        public string FILEPATH { get; set; }

        public string ISFINISHED { get; set; }

        /// <summary>
        /// Non-nullable, so an unset record carries DateTime.MinValue rather than null.
        /// </summary>
        public DateTime OPERATEDATE { get; set; }

        public string ReserveField1 { get; set; }

        public string ReserveField2 { get; set; }

        public string ReserveField3 { get; set; }

        public string ReserveField4 { get; set; }

        public string ReserveField5 { get; set; }

        public string ReserveField6 { get; set; }

        public string ItemCode { get; set; }

        public string DisplayItemCode { get; set; }

        public string PrimaryCode { get; set; }

        public string AuthorizationCode { get; set; }

        public string InvoiceCode { get; set; }

        public string InvoiceNumber { get; set; }

        public DateTime IssueDate { get; set; }

        /// <summary>
        /// Held as text, unlike TotalAmount, which is a double.
        /// </summary>
        public string IssueAmount { get; set; }

        public string MACHINENO { get; set; }

        public string BuyerName { get; set; }

        public string BuyerTaxpayerNumber { get; set; }

        public string ReceiptVoucher { get; set; }

        public string MainXMMC { get; set; }

        /// <summary>
        /// A double, so summing many amounts can pick up binary rounding error.
        /// </summary>
        public double TotalAmount { get; set; }

        public string HJSE { get; set; }

        public string InvoiceCipher { get; set; }

        public string VerificationCode { get; set; }
    }
}
