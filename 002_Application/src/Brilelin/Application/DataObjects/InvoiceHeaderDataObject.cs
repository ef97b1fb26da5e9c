/*
 * Carries the header of an invoice-issuing request as strings that XmlSerializer maps under a
 * COMMON_FPKJ_FPT root: seller and buyer identity, the people involved, totals, and fields
 * describing the issued invoice. Like the line-item class it holds no logic, and nothing here
 * checks the totals against the line items or against each other. Most properties name their
 * element explicitly, while two take the property name as the element name.
 */
using System;
using System.Xml.Serialization;

namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    ///   发票开具发票头数据对象
    /// </summary>
    [Serializable]
    [XmlRoot("COMMON_FPKJ_FPT")]
    public class InvoiceHeaderDataObject : BaseDataObject
    {
        [XmlElement("XSF_NSRSBH")]
        public string SellerTaxpayerId
        {
            get;
            set;
        }

        [XmlElement("TSPZ")]
        public string CommodityType
        {
            get;
            set;
        }

        [XmlElement("SLBZ")]
        public string TaxRateFlag
        {
            get;
            set;
        }

        [XmlElement("XSF_MC")]
        public string SellerName
        {
            get;
            set;
        }

        [XmlElement("XSF_DZDH")]
        public string SellerAddressPhone
        {
            get;
            set;
        }

        [XmlElement("XSF_YHZH")]
        public string SellerBankAccount
        {
            get;
            set;
        }

        [XmlElement("GMF_NSRSBH")]
        public string BuyerTaxpayerId
        {
            get;
            set;
        }

        [XmlElement("GMF_MC")]
        public string BuyerName
        {
            get;
            set;
        }

        [XmlElement("GMF_DZDH")]
        public string BuyerAddressPhone
        {
            get;
            set;
        }

        [XmlElement("GMF_YHZH")]
        public string BuyerBankAccount
        {
            get;
            set;
        }

        [XmlElement("KPR")]
        public string Drawer
        {
            get;
            set;
        }

        [XmlElement("SKR")]
        public string Payee
        {
            get;
            set;
        }

        [XmlElement("FHR")]
        public string Reviewer
        {
            get;
            set;
        }

        /// <summary>
        /// The total with tax, the total amount and the total tax are independent strings. Keeping
        /// them consistent is left to whatever code fills the object.
        /// </summary>
        [XmlElement("JSHJ")]
        public string TotalWithTax
        {
            get;
            set;
        }

        [XmlElement("HJJE")]
        public string TotalAmount
        {
            get;
            set;
        }

        /// <summary>
        /// This property has no XmlElement attribute, so XmlSerializer uses the property name as
        /// the element name. It serializes as HJSE, and renaming the property would change the XML.
        /// </summary>
        public string HJSE
        {
            get;
            set;
        }

        [XmlElement("BZ")]
        public string Remarks
        {
            get;
            set;
        }

        [XmlElement("FPZT")]
        public string InvoiceStatus
        {
            get;
            set;
        }

        [XmlElement("JQBH")]
        public string TaxDeviceNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Invoice code, number, date, cipher, verification code and QR code are settable like the
        /// request fields. When one is left null, XmlSerializer omits its element.
        /// </summary>
        [XmlElement("FPDM")]
        public string InvoiceCode
        {
            get;
            set;
        }

        [XmlElement("FPHM")]
        public string InvoiceNumber
        {
            get;
            set;
        }

        [XmlElement("KPRQ")]
        public string IssueDate
        {
            get;
            set;
        }

        [XmlElement("FPMW")]
        public string InvoiceCipher
        {
            get;
            set;
        }

        [XmlElement("JYM")]
        public string VerificationCode
        {
            get;
            set;
        }

        [XmlElement("EWM")]
        public string QrCode
        {
            get;
            set;
        }

        [XmlElement("BMB_BBH")]
        public string TaxCodeVersion
        {
            get;
            set;
        }

        /// <summary>
        /// As with HJSE, no attribute is applied, so the element is named FPQZ_INFO after the
        /// property.
        /// </summary>
        public string FPQZ_INFO
        {
            get;
            set;
        }

        /// <summary>
        /// ListFlag and ListItemName are independent, and nothing in this class requires one when
        /// the other is set.
        /// </summary>
        [XmlElement("QD_BZ")]
        public string ListFlag
        {
            get;
            set;
        }

        [XmlElement("QDXMMC")]
        public string ListItemName
        {
            get;
            set;
        }

        [XmlElement("SPBMBBH")]
        public string ProductCodeVersion
        {
            get;
            set;
        }
    }
}
