/*
 * Holds one record as a flat set of settable properties typed as int, string, DateTime or double,
 * with no validation or derived values. It implements the aggregate-root and entity interfaces so
 * it can be passed around through them. Clone is its only behaviour.
 */
using System;
using BRILELIN.Infrastructure;

namespace BRILELIN.Domain.Entities
{
    public class DownloadPdfEntity : IAggregateRoot, IEntity
    {
        public int ID { get; set; }

        public String BLLDATE { get; set; }

        public string BLLYEAR { get; set; }

        public string FILENAME { get; set; }

        public string NSRSBH { get; set; }

        public string FILEPATH { get; set; }

        public DateTime OPERATEDATE { get; set; }

        public string PTBM { get; set; }

        public string ZCM { get; set; }

        public string FPQQLSH { get; set; }

        public string FPDM { get; set; }

        public string FPHM { get; set; }

        /// <summary>
        /// KPRQ is a DateTime while BLLDATE and BLLYEAR stay strings, so code comparing them
        /// must convert one side.
        /// </summary>
        public DateTime KPRQ { get; set; }

        public string KPJE { get; set; }

        public string MACHINENO { get; set; }

        public string GHFMC { get; set; }

        public string BuyerTaxpayerNumber { get; set; }

        public string TspzCode { get; set; }

        public string MainXMMC { get; set; }

        /// <summary>
        /// KPHJJE is a double while KPJE and HJSE are strings, so arithmetic across them needs a
        /// conversion first.
        /// </summary>
        public double KPHJJE { get; set; }

        /// <summary>
        /// DOWNPDFID is a double, unlike the int ID, so exact equality checks on it follow
        /// floating-point rules.
        /// </summary>
        public double DOWNPDFID { get; set; }

        public string BYZD1 { get; set; }

        public string BYZD2 { get; set; }

        public string BYZD3 { get; set; }

        public string BYZD4 { get; set; }

        public string BYZD5 { get; set; }

        public string BYZD6 { get; set; }

        public string BYZD7 { get; set; }

        public string HJSE { get; set; }

        public string InvoiceNote { get; set; }
        public string VerifyCode { get; set; }
        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every property here is a value type or an
        /// immutable string. The copy therefore shares no changeable state, and editing one object
        /// never alters the other.
        /// </summary>
        public IAggregateRoot Clone()
        {
            return (IAggregateRoot)this.MemberwiseClone();
        }
    }
}
