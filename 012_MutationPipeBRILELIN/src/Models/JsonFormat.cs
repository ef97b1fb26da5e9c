/*
 * Envelope for each message Communication sends: MsgType tells the receiver how to read MsgObject,
 * and the serializer writes the enum as its number.
 */
namespace MutationPipeBRILELIN.Models
{
    public enum JsonFormatType : byte
    {
        SENDSIGNATURE = 0x01,
        SENDVERSION = 0x02,
        SENDDELIVERYRESULT = 0x03,
    }

    public class JsonFormat<T>
    {
        public T MsgObject { get; set; }
        public JsonFormatType MsgType { get; set; }
    }
}
