/*
 * Payload for a signature message; Communication fills it through the four-argument constructor,
 * serializes it and wraps it with type SENDSIGNATURE. As in Delivery, DefaultValue does not set
 * Kind.
 */
using System.ComponentModel;

namespace MutationPipeBRILELIN.Models
{
    public class Signature
    {
        public Signature()
        { }

        public Signature(string kind, string code, string number, int picNum)
        {
            Kind = kind;
            Code = code;
            Number = number;
            PicNumber = picNum;
        }

        [DefaultValue("51")]
        public string Kind { get; set; }
        public string Code { get; set; }
        public string Number { get; set; }
        public int PicNumber { get; set; }
    }
}
