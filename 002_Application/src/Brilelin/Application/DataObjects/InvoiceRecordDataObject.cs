/*
 * Serializable record of one issued invoice, tied to a taxpayer ID, a data source and a business
 * code.
 */
using System;

namespace BRILELIN.Application.DataObjects
{
    [Serializable]
    public class InvoiceRecordDataObject
    {
        public string TaxpayerId { get; set; }

        public string DataSource { get; set; }

        public string InvoiceCode { get; set; }

        public string InvoiceNumber { get; set; }

        public string IssueDate { get; set; }

        /// <summary>
        /// The issued amount is kept as text, with no format or range check in this class.
        /// </summary>
        public string IssuedAmount { get; set; }

        public string CheckCode { get; set; }

        public string BusinessCode { get; set; }
    }
}
