/*
 * Callback result extended with the Kind, Code and Number of a delivery.
 */
namespace MutationPipeBRILELIN.Models
{
    public class DeliveryCallBackData : CallBackData
    {
        public string Kind { get; set; }
        public string Code { get; set; }
        public string Number { get; set; }
    }
}
