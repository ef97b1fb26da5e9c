/*
 * Carries one file record, with its name, path, dates and taxpayer, together with invoice and
 * buyer fields, as plain settable properties passed between services and entities. The pinyin
 * aliases further down store nothing themselves and forward to the English-named properties, so a
 * value set under either name is seen under both.
 */
using System;

namespace BRILELIN.Application.DataObjects
{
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
        /// OPERATEDATE, like IssueDate, is a non-nullable DateTime, so a record that never sets it
        /// holds DateTime.MinValue rather than null.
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
        /// IssueAmount is text while TotalAmount is a double that reads 0 when unset; the KPJE and
        /// KPHJJE aliases keep those same two types.
        /// </summary>
        public string IssueAmount { get; set; }

        public string MACHINENO { get; set; }

        public string BuyerName { get; set; }

        public string BuyerTaxpayerNumber { get; set; }

        public string ReceiptVoucher { get; set; }

        public string MainXMMC { get; set; }

        public double TotalAmount { get; set; }

        public string HJSE { get; set; }

        public string InvoiceCipher { get; set; }

        public string VerificationCode { get; set; }

        // 客户端与实体使用的拼音名称，读写上方同义属性。
        public string NSRSBH { get { return TaxpayerNumber; } set { TaxpayerNumber = value; } }
        public string BYZD1 { get { return ReserveField1; } set { ReserveField1 = value; } }
        public string BYZD2 { get { return ReserveField2; } set { ReserveField2 = value; } }
        public string BYZD3 { get { return ReserveField3; } set { ReserveField3 = value; } }
        public string BYZD4 { get { return ReserveField4; } set { ReserveField4 = value; } }
        public string BYZD5 { get { return ReserveField5; } set { ReserveField5 = value; } }
        public string BYZD6 { get { return ReserveField6; } set { ReserveField6 = value; } }
        public string PTBM { get { return ItemCode; } set { ItemCode = value; } }
        public string DSPTBM { get { return DisplayItemCode; } set { DisplayItemCode = value; } }
        public string ZCM { get { return PrimaryCode; } set { PrimaryCode = value; } }
        public string SQM { get { return AuthorizationCode; } set { AuthorizationCode = value; } }
        public string FPDM { get { return InvoiceCode; } set { InvoiceCode = value; } }
        public string FPHM { get { return InvoiceNumber; } set { InvoiceNumber = value; } }
        /// <summary>
        /// KPRQ forwards to IssueDate, so an unset KPRQ also reads DateTime.MinValue.
        /// </summary>
        public System.DateTime KPRQ { get { return IssueDate; } set { IssueDate = value; } }
        public string KPJE { get { return IssueAmount; } set { IssueAmount = value; } }
        public string GHFMC { get { return BuyerName; } set { BuyerName = value; } }
        /// <summary>
        /// Fields with no alias here, such as MACHINENO, BuyerTaxpayerNumber, HJSE, InvoiceCipher
        /// and VerificationCode, are reachable under their one name only.
        /// </summary>
        public double KPHJJE { get { return TotalAmount; } set { TotalAmount = value; } }
    }
}
