/*
 * Result handed to user callbacks; Communication sets RtCode "0" and RtMsg "OK" on success.
 */
namespace MutationPipeBRILELIN.Models
{
    public class CallBackData
    {
        public string RtCode
        {
            get;
            set;
        }

        public string RtMsg
        {
            get;
            set;
        }
    }
}
