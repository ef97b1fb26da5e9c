/*
 * Holds one record as a flat set of public read-write properties, so it carries data but enforces
 * no rules: any property can be set in any order, and nothing checks formats or consistency
 * between fields. Each instance is typed as both an aggregate root and an entity, with an integer
 * ID.
 */
using BRILELIN.Infrastructure;
using System;

namespace BRILELIN.Domain.Entities
{
    public class CopyFileEntity : IAggregateRoot, IEntity
    {
        public int ID { get; set; }
        public string BLLDATE { get; set; }
        public string BLLYEAR { get; set; }
        public string FILENAME { get; set; }
        public string NSRSBH { get; set; }
        public string FILEPATH { get; set; }
        public string ISFINISHED { get; set; }
        /// <summary>
        /// OPERATEDATE is a non-nullable DateTime, so an unset record reads as DateTime.MinValue
        /// rather than null; the same holds for KPRQ.
        /// </summary>
        public DateTime OPERATEDATE { get; set; }
        public string BYZD1 { get; set; }
        public string BYZD2 { get; set; }
        public string BYZD3 { get; set; }
        public string BYZD4 { get; set; }
        public string BYZD5 { get; set; }
        public string BYZD6 { get; set; }
        public string PTBM { get; set; }
        public string DSPTBM { get; set; }
        public string ZCM { get; set; }
        public string SQM { get; set; }
        public string FPDM { get; set; }
        public string FPHM { get; set; }
        public DateTime KPRQ { get; set; }
        public string KPJE { get; set; }
        public string MACHINENO { get; set; }
        public string GHFMC { get; set; }
        public string TaxpayerNoOfGoodsSeller { get; set; }
        public string TaxRateText { get; set; }
        public string MainXMMC { get; set; }
        public double KPHJJE { get; set; }
        public string HJSE { get; set; }
        public string InvoiceTaxAmount { get; set; }
        public string CheckCode { get; set; }
        public IAggregateRoot Clone()
        {
            return null;
        }
    }
}
