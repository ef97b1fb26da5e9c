using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    /// <summary>
    /// Holds one taxpayer's XML path. Nothing here keeps TaxpayerNo unique.
    /// </summary>
    public class PathConfigEntity : IAggregateRoot, IEntity
    {
        public int ID { get; set; }
        public string TaxpayerNo { get; set; }
        public string ReserveField1 { get; set; }
        public string XMLPATH { get; set; }
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
