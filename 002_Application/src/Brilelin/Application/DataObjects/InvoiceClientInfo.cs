/*
 * Serializable carrier for three strings: serialNum, a taxpayer ID and a data source.
 */
using System;

namespace BRILELIN.Application.DataObjects
{
    [Serializable]
    public class InvoiceClientInfo
    {
        public string serialNum { get; set; }

        public string TaxpayerId { get; set; }

        public string DataSource { get; set; }
    }
}
