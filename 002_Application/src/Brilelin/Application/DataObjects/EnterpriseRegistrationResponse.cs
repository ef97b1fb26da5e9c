/*
 * Holds one XML response record for XmlSerializer. XmlRoot fixes the root element name, and each
 * public string property is bound to one child element through XmlElement. Every property is a
 * plain get/set over its own private field, with no checks or conversion, so values pass through
 * exactly as read or assigned. The last two properties are aliases over TaxpayerCode and
 * TaxpayerName, sharing their fields rather than holding copies.
 */
using System;
using System.Xml.Serialization;

namespace BRILELIN.Application.DataObjects
{
    /// <summary>
    /// Serializable only affects runtime serializers that require it. The XML shape comes from
    /// XmlRoot and the XmlElement attributes, and XmlSerializer also relies on the public
    /// parameterless constructor the class gets by default.
    /// </summary>
    [Serializable]
    [XmlRoot("RESPONSE_DJDSQYXX")]
    public class EnterpriseRegistrationResponse : BaseDataObject
    {
        /// <summary>
        /// Fields start as null, so any element missing from the incoming XML leaves its property
        /// null rather than an empty string.
        /// </summary>
        private string taxpayerCode;

        private string taxpayerId;

        /// <summary>
        /// Element names are matched exactly and case-sensitively on deserialization, so a child
        /// named dsptbm instead of DSPTBM would be skipped and TaxpayerCode would stay null.
        /// </summary>
        [XmlElement("DSPTBM")]
        public string TaxpayerCode
        {
            get
            {
                return this.taxpayerCode;
            }
            set
            {
                this.taxpayerCode = value;
            }
        }

        [XmlElement("NSRSBH")]
        public string TaxpayerId
        {
            get
            {
                return this.taxpayerId;
            }
            set
            {
                this.taxpayerId = value;
            }
        }

        private string archiveNumber;

        private string taxpayerName;

        [XmlElement("NSRDZDAH")]
        public string ArchiveNumber
        {
            get
            {
                return this.archiveNumber;
            }
            set
            {
                this.archiveNumber = value;
            }
        }

        [XmlElement("NSRMC")]
        public string TaxpayerName
        {
            get
            {
                return this.taxpayerName;
            }
            set
            {
                this.taxpayerName = value;
            }
        }

        private string industryCode;

        private string industryName;

        [XmlElement("HYDM")]
        public string IndustryCode
        {
            get
            {
                return this.industryCode;
            }
            set
            {
                this.industryCode = value;
            }
        }

        [XmlElement("HYMC")]
        public string IndustryName
        {
            get
            {
                return this.industryName;
            }
            set
            {
                this.industryName = value;
            }
        }

        /// <summary>
        /// Status and type values are kept as raw strings; nothing here restricts them to a known
        /// set of codes.
        /// </summary>
        private string taxpayerStatus;

        private string registrationType;

        [XmlElement("NSRZT")]
        public string TaxpayerStatus
        {
            get
            {
                return this.taxpayerStatus;
            }
            set
            {
                this.taxpayerStatus = value;
            }
        }

        [XmlElement("DJZCLX")]
        public string RegistrationType
        {
            get
            {
                return this.registrationType;
            }
            set
            {
                this.registrationType = value;
            }
        }

        private string officerCode;

        private string legalRepresentative;

        [XmlElement("ZGSWRYDM")]
        public string OfficerCode
        {
            get
            {
                return this.officerCode;
            }
            set
            {
                this.officerCode = value;
            }
        }

        [XmlElement("FDDBR")]
        public string LegalRepresentative
        {
            get
            {
                return this.legalRepresentative;
            }
            set
            {
                this.legalRepresentative = value;
            }
        }

        private string handlerName;

        private string formTypeCode;

        [XmlElement("BSRMC")]
        public string HandlerName
        {
            get
            {
                return this.handlerName;
            }
            set
            {
                this.handlerName = value;
            }
        }

        [XmlElement("SWDJBLX_DM")]
        public string FormTypeCode
        {
            get
            {
                return this.formTypeCode;
            }
            set
            {
                this.formTypeCode = value;
            }
        }

        private string authorityCode;

        private string productionAddress;

        [XmlElement("SWJG_DM")]
        public string AuthorityCode
        {
            get
            {
                return this.authorityCode;
            }
            set
            {
                this.authorityCode = value;
            }
        }

        [XmlElement("SCJYDZ")]
        public string ProductionAddress
        {
            get
            {
                return this.productionAddress;
            }
            set
            {
                this.productionAddress = value;
            }
        }

        /// <summary>
        /// InvoiceStatus keeps whatever text the KPZT element holds, unparsed, and serializing
        /// writes the current string back unchanged.
        /// </summary>
        private string invoiceStatus;

        [XmlElement("KPZT")]
        public string InvoiceStatus
        {
            get
            {
                return this.invoiceStatus;
            }
            set
            {
                this.invoiceStatus = value;
            }
        }

        // 客户端使用的拼音名称（不参与序列化）。
        [XmlIgnore] public string DSPTBM { get { return TaxpayerCode; } set { TaxpayerCode = value; } }
        /// <summary>
        /// Setting NSRMC assigns the same field as TaxpayerName, so the new value is what
        /// serializes under the NSRMC element. Without XmlIgnore, XmlSerializer would map this
        /// property to an element name already claimed by TaxpayerName and throw while building the
        /// serializer. DSPTBM has the same clash with TaxpayerCode.
        /// </summary>
        [XmlIgnore] public string NSRMC { get { return TaxpayerName; } set { TaxpayerName = value; } }
    }
}
