using System;
using MutationPipeBRILELIN.Models;

namespace MutationPipeBRILELIN.MsgMutationBrilelin
{
    /// <summary>
    /// Every method returns immediately and reports only through the optional callback, which may
    /// be null.
    /// </summary>
    public interface ICommunication
    {
        void SendSignatureMsgAsync(string kind, string code, string number, int picCount, Action<CallBackData> callBack = null);

        void SendVersionMsgAsync(string currentVersion, string serverVersion, int updateStatus, Action<CallBackData> callBack = null);

        void SendDeliveryMsgAsync(string kind, string code, string number, string deliveryResult, string rtMsg, Action<CallBackData> callBack = null);

    }
}
