/*
 * Carries one line item of an invoice-issuing request as plain string properties, which
 * XmlSerializer maps to the element names in the attributes under a COMMON_FPKJ_XMXX root. The
 * class holds no logic. Values such as quantity, price, amount and rate are written exactly as the
 * caller set them and read back as raw text without any parsing.
 */
using System;
using System.Xml.Serialization;

namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    ///   发票开具明细数据对象
    /// </summary>
    [Serializable]
    [XmlRoot("COMMON_FPKJ_XMXX")]
    public class InvoiceDetailDataObject : BaseDataObject
    {
        /// <summary>
        /// Each XmlElement attribute fixes the element name independently of the property name.
        /// Renaming a property leaves the XML unchanged, but editing an attribute's string changes
        /// the wire format.
        /// </summary>
        [XmlElement("SPMC")]
        public string ProductName
        {
            get;
            set;
        }

        [XmlElement("GGXH")]
        public string Specification
        {
            get;
            set;
        }

        [XmlElement("JLDW")]
        public string MeasureUnit
        {
            get;
            set;
        }

        /// <summary>
        /// Quantity, price, amount and tax are strings, so no decimal formatting or rounding
        /// happens here. A null property is left out of the output instead of being written as an
        /// empty element.
        /// </summary>
        [XmlElement("SL")]
        public string Quantity
        {
            get;
            set;
        }

        [XmlElement("DJ")]
        public string UnitPrice
        {
            get;
            set;
        }

        [XmlElement("JE")]
        public string Amount
        {
            get;
            set;
        }

        [XmlElement("SLV")]
        public string TaxRate
        {
            get;
            set;
        }

        [XmlElement("SE")]
        public string TaxAmount
        {
            get;
            set;
        }

        [XmlElement("FPHXZ")]
        public string InvoiceLineNature
        {
            get;
            set;
        }

        [XmlElement("HSBZ")]
        public string TaxInclusiveFlag
        {
            get;
            set;
        }

        [XmlElement("SPBM")]
        public string ProductCode
        {
            get;
            set;
        }

        [XmlElement("ZXBM")]
        public string ItemCategoryCode
        {
            get;
            set;
        }

        [XmlElement("YHZCBS")]
        public string PreferentialPolicyFlag
        {
            get;
            set;
        }

        [XmlElement("LSLBS")]
        public string ZeroRateFlag
        {
            get;
            set;
        }

        [XmlElement("ZZSTSGL")]
        public string VatSpecialManagement
        {
            get;
            set;
        }

        [XmlElement("QYSPBM")]
        public string EnterpriseProductCode
        {
            get;
            set;
        }

        [XmlElement("SYYHZCBZ")]
        public string PreferentialPolicyUsedFlag
        {
            get;
            set;
        }

        [XmlElement("LSLBZ")]
        public string ZeroRateMark
        {
            get;
            set;
        }

        [XmlElement("YHZCSM")]
        public string PreferentialPolicyDescription
        {
            get;
            set;
        }
    }
}
