using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    /// <summary>
    /// Record of one downloaded electronic invoice PDF; Clone makes a shallow copy, so both copies
    /// share the same string and DateTime values.
    /// </summary>
    public class DownloadPdfEntity : IAggregateRoot, IEntity
    {
        public int ID { get; set; }

        public String BLLDATE { get; set; }

        public string BLLYEAR { get; set; }

        public string FILENAME { get; set; }

        public string TaxpayerNumber { get; set; }

        public string FILEPATH { get; set; }

        public DateTime OPERATEDATE { get; set; }

        public string ItemCode { get; set; }

        public string TaxCode { get; set; }

        public string InvoiceRequestSerial { get; set; }

        public string InvoiceCode { get; set; }

        public string InvoiceNumber { get; set; }

        /// <summary>
        /// IssueDate is a DateTime while BLLDATE and BLLYEAR stay strings, so code comparing them
        /// must convert one side.
        /// </summary>
        public DateTime IssueDate { get; set; }

        public string IssueAmount { get; set; }

        public string MACHINENO { get; set; }

        public string BuyerName { get; set; }

        public string BuyerTaxpayerNumber { get; set; }

        public string TspzCode { get; set; }

        public string MainXMMC { get; set; }

        public double TotalAmount { get; set; }

        public double DOWNPDFID { get; set; }

        public string Reserved1 { get; set; }

        public string Reserved2 { get; set; }

        public string Reserved3 { get; set; }

        public string Reserved4 { get; set; }

        public string Reserved5 { get; set; }

        public string Reserved6 { get; set; }

        public string Reserved7 { get; set; }

        public string HJSE { get; set; }

        public string InvoiceNote { get; set; }
        public string VerifyCode { get; set; }
        public IAggregateRoot Clone()
        {
            // MemberwiseClone copies every field, so a later change to the clone's properties
            // leaves this record unchanged.
            return (IAggregateRoot)this.MemberwiseClone();
        }
    }
}
