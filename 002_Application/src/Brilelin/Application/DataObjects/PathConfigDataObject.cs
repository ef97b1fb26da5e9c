namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// Export path setting for one taxpayer.
    /// </summary>
    public class PathConfigDataObject : BaseDataObject
    {
        public int ID { get; set; }

        public string TaxpayerNumber { get; set; }

        public string XMLPATH { get; set; }

        public string ReserveField1 { get; set; }
    }
}
