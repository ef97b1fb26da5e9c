/*
 * Serializable invoice push message whose English-named auto-properties hold the data, while the
 * short-named properties below expose the same values under the push request's field names. The
 * short-named properties have no storage of their own: each get and set forwards to its
 * English-named counterpart, so the two names always agree.
 */
using System;

namespace BRILELIN.Application.DataObjects
{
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

        public string IssueDate { get; set; }

        public string TotalAmount { get; set; }

        public string TotalTax { get; set; }

        public string CheckCode { get; set; }

        public string BuyerTaxId { get; set; }

        public string BuyerName { get; set; }

        // The names of the push request (InvoicePush's Interface.CollectFile).
        public string sjly { get { return DataSource; } set { DataSource = value; } }
        /// <summary>
        /// Example: after tsbz is set to a value, PushFlag reads back that value; the last write
        /// through either name wins.
        /// </summary>
        public string tsbz { get { return PushFlag; } set { PushFlag = value; } }
        public string tsdz { get { return PushUrl; } set { PushUrl = value; } }
        public string jflx { get { return BillingType; } set { BillingType = value; } }
        public string jfdz { get { return DeliveryAddress; } set { DeliveryAddress = value; } }
        /// <summary>
        /// The seller and buyer tax IDs map to xsf_nsrsbh and gmf_nsrsbh, so swapping these two
        /// mappings would send one party's ID under the other's name.
        /// </summary>
        public string xsf_nsrsbh { get { return SellerTaxId; } set { SellerTaxId = value; } }
        public string fp_dm { get { return InvoiceCode; } set { InvoiceCode = value; } }
        public string fp_hm { get { return InvoiceNumber; } set { InvoiceNumber = value; } }
        public string kprq { get { return IssueDate; } set { IssueDate = value; } }
        public string hjje { get { return TotalAmount; } set { TotalAmount = value; } }
        public string hjse { get { return TotalTax; } set { TotalTax = value; } }
        public string jym { get { return CheckCode; } set { CheckCode = value; } }
        public string gmf_nsrsbh { get { return BuyerTaxId; } set { BuyerTaxId = value; } }
        public string gmf_mc { get { return BuyerName; } set { BuyerName = value; } }
    }
}
