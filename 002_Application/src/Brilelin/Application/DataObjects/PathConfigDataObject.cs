/*
 * Carries a taxpayer's XMLPATH setting as settable properties; NSRSBH and BYZD1 forward to
 * TaxpayerNumber and ReserveField1, storing nothing themselves.
 */
namespace BRILELIN.Application.DataObjects
{
    public class PathConfigDataObject : BaseDataObject
    {
        public int ID { get; set; }

        public string TaxpayerNumber { get; set; }

        public string XMLPATH { get; set; }

        public string ReserveField1 { get; set; }

        // 客户端与实体使用的拼音名称，读写上方同义属性。
        public string NSRSBH { get { return TaxpayerNumber; } set { TaxpayerNumber = value; } }
        public string BYZD1 { get { return ReserveField1; } set { ReserveField1 = value; } }
    }
}
