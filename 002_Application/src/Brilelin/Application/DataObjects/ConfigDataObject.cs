/*
 * Carries one taxpayer's settings between the service layer and its entity as plain settable
 * properties. Each pinyin alias below has no storage of its own, so setting either name changes
 * the same value and the last assignment wins.
 */
namespace BRILELIN.Application.DataObjects
{
    public class ConfigDataObject : BaseDataObject
    {
        public int ID { get; set; }

        public string TaxpayerNumber { get; set; }

        public string ItemCode { get; set; }

        public string DisplayItemCode { get; set; }

        public string PrimaryCode { get; set; }

        public string AuthorizationCode { get; set; }

        public string ReserveField1 { get; set; }

        /// <summary>
        /// XMLPATH and ID have no alias, so they are read and written under these names only.
        /// </summary>
        public string XMLPATH { get; set; }

        public string ReserveField2 { get; set; }

        // 客户端与实体使用的拼音名称，读写上方同义属性。
        public string NSRSBH { get { return TaxpayerNumber; } set { TaxpayerNumber = value; } }
        public string PTBM { get { return ItemCode; } set { ItemCode = value; } }
        public string DSPTBM { get { return DisplayItemCode; } set { DisplayItemCode = value; } }
        public string ZCM { get { return PrimaryCode; } set { PrimaryCode = value; } }
        public string SQM { get { return AuthorizationCode; } set { AuthorizationCode = value; } }
        public string BYZD1 { get { return ReserveField1; } set { ReserveField1 = value; } }
        /// <summary>
        /// ConfigImpl.Update and Exist check the taxpayer through NSRSBH, which reads
        /// TaxpayerNumber.
        /// </summary>
        public string BYZD2 { get { return ReserveField2; } set { ReserveField2 = value; } }
    }
}
