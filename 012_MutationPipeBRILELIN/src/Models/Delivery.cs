/*
 * Payload for a delivery-result message, serialized to JSON and wrapped with type
 * SENDDELIVERYRESULT before encryption.
 */
using System.ComponentModel;

namespace MutationPipeBRILELIN.Models
{
    public class Delivery
    {
        public Delivery()
        { }

        public Delivery(string kind, string code, string num, string deliveryResult, string rtMsg)
        {
            Kind = kind;
            Code = code;
            Number = num;
            DeliveryResult = deliveryResult;
            RtMessage = rtMsg;
        }

        /// <summary>
        /// DefaultValue is only metadata and assigns nothing, so Kind holds whatever the
        /// constructor or setter gives it; the parameterless constructor leaves it null.
        /// </summary>
        [DefaultValue("51")]
        public string Kind { get; set; }
        public string Code { get; set; }
        public string Number { get; set; }
        public string DeliveryResult { get; set; }
        public string RtMessage { get; set; }
    }
}
