/*
 * Serializable plain carrier for one invoice's billing type, delivery, seller tax ID, code,
 * number, issue date, totals and check code.
 */
using System;

namespace BRILELIN.Application.DataObjects
{
    [Serializable]
    public class InvoiceInfoDataObject
    {
        public string BillingType { get; set; }

        public string delivery { get; set; }

        public string SellerTaxId { get; set; }

        public string InvoiceCode { get; set; }

        public string InvoiceNumber { get; set; }

        public string IssueDate { get; set; }

        /// <summary>
        /// Amounts and the issue date stay strings, so no parsing or range check happens here.
        /// </summary>
        public string TotalAmount { get; set; }

        public string TotalTax { get; set; }

        public string CheckCode { get; set; }
    }
}
