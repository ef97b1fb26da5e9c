namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// Per-taxpayer settings record that also carries the export path.
    /// </summary>
    public class ConfigDataObject : BaseDataObject
    {
        public int ID { get; set; }

        public string TaxpayerNumber { get; set; }

        public string ItemCode { get; set; }

        public string DisplayItemCode { get; set; }

        public string PrimaryCode { get; set; }

        public string AuthorizationCode { get; set; }

        public string ReserveField1 { get; set; }

        public string XMLPATH { get; set; }

        public string ReserveField2 { get; set; }
    }
}
