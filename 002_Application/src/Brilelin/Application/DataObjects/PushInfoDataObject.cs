using System;

namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// Under binary serialization each property's backing field is stored by name, so renaming or
    /// removing one can break loading earlier serialized copies.
    /// </summary>
    [Serializable]
    public class PushInfoDataObject : BaseDataObject
    {
        public string DataSource { get; set; }

        public string PushFlag { get; set; }

        public string PushUrl { get; set; }

        public string BillingType { get; set; }

        public string DeliveryAddress { get; set; }

        public string SellerTaxId { get; set; }

        public string InvoiceCode { get; set; }

        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Dates and amounts stay plain text; nothing here parses or checks them.
        /// </summary>
        public string IssueDate { get; set; }

        public string TotalAmount { get; set; }

        public string TotalTax { get; set; }

        public string CheckCode { get; set; }

        public string BuyerTaxId { get; set; }

        public string BuyerName { get; set; }
    }
}
