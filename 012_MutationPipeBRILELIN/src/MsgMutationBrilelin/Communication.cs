/*
 * Turns signature, version and delivery data into encrypted named-pipe messages sent off the
 * caller's thread. Each public Async method starts the matching private sender through its stored
 * delegate's BeginInvoke, with the user callback as async state. The sender builds the model,
 * serializes it twice through CreateJsonMsg, encrypts it with Triple DES in ECB mode under a
 * 16-character key derived from the constructor's version, and hands the Base64 text to
 * NamePipeClient. Afterwards the matching CallBack method ends the invocation, maps the result to
 * a CallBackData and starts the user callback asynchronously.
 */
using System;
using System.Security.Cryptography;
using MutationPipeBRILELIN.Common;
using MutationPipeBRILELIN.Models;
using MutationPipeBRILELIN.NamePipe;

namespace MutationPipeBRILELIN.MsgMutationBrilelin
{
    public sealed class Communication : ICommunication
    {
        /// <summary>
        /// Created once in the constructor and shared by all sends.
        /// </summary>
        private INamePipeClient _namePipcClinet;
        /// <summary>
        /// Result codes the private senders return; the callbacks compare against SUCCESS and
        /// report any other value through rt.ToString().
        /// </summary>
        private readonly int SUCCESS = 0;
        private readonly int FAIL = 1;
        /// <summary>
        /// The receiver must listen on this pipe name; the "." server name makes
        /// NamedPipeClientStream target the local machine.
        /// </summary>
        private readonly string _pipeName = "BrilelinNamePipe";
        private readonly string _serverName = ".";
        /// <summary>
        /// Set once by the constructor, with null mapped to empty, so every message from one
        /// instance is encrypted with the same key.
        /// </summary>
        private string Version = string.Empty;
        private readonly string Addition = "51f";
        /// <summary>
        /// The senders are kept in fields because EndInvoke must be called on the same delegate
        /// instance whose BeginInvoke started the call.
        /// </summary>
        private Func<string, string, string, int, int> _actSendSignatureMsgAsync;
        private Func<string, string, int, int> _actSendVersionMsgAsync;
        private Func<string, string, string, string, string, int> _actSendDeliveryMsgAsync;



        public Communication(string version = "")
        {
            this._namePipcClinet = new NamePipeClient(this._serverName, this._pipeName);
            this.Version = version ?? string.Empty;
            this._actSendSignatureMsgAsync = SendSignature;
            this._actSendVersionMsgAsync = SendVersion;
            this._actSendDeliveryMsgAsync = SendDeliveryMsg;
        }

        /// <summary>
        /// 根据版本生成16位密钥
        /// </summary>
        /// <param name="version"></param>
        /// <param name="addition"></param>
        /// <returns></returns>
        private string VersionToPassword(string version, string addition)
        {
            // Forces version plus Addition to exactly 16 characters. Example: "1.0.3" gives
            // "1.0.351f" (8 chars), padded to "1.0.351f********"; "2.10.3.1234567" gives 17 chars,
            // cut to "2.10.3.123456751". Non-ASCII characters make the UTF-8 key longer than 16
            // bytes, and Encrypt3Des then returns an empty string.
            string str = version + addition;

            if (str.Length == 16)
            {
                return str;
            }
            if (str.Length < 16)
            {
                return str.PadRight(16, '*');
            }
            return str.Substring(0, 16);
        }


        /// <summary>
        /// 创建JSON消息
        /// </summary>
        /// <typeparam name="T">类型化数据</typeparam>
        /// <param name="objMsg">一般为对象</param>
        /// <param name="jsonFormatType">因为此处字符只用通道传输到QT处理，利用type字段进行互相识别处理</param>
        /// <returns>JSON格式化后的字符串</returns>
        private string CreateJsonMsg<T>(T objMsg, JsonFormatType jsonFormatType)
        {
            // The model's JSON text becomes the string value of MsgObject, so the outer JSON
            // carries it as an escaped string and the receiver has to parse twice.
            var msgObj = Util.CreateJson(objMsg);
            var jsonFormat = new JsonFormat<string>()
            {
                MsgObject = msgObj,
                MsgType = jsonFormatType
            };
            return Util.CreateJson(jsonFormat);
        }


        /// <summary>
        /// 发送签章信息
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="code"></param>
        /// <param name="number"></param>
        /// <param name="picCount"></param>
        /// <returns></returns>
        private int SendSignature(string kind, string code, string number, int picCount)
        {
            var signatureMsg = new Signature(kind, code, number, picCount);
            try
            {
                var jsonMsg = CreateJsonMsg(signatureMsg, JsonFormatType.SENDSIGNATURE);
                // Encrypt3Des signals failure with an empty string, not an exception, and the
                // SendPipeMsg result is not checked, so FAIL comes only from exceptions thrown
                // before the write is queued.
                var sendMsg = DESHelper.Encrypt3Des(jsonMsg, VersionToPassword(Version, Addition), CipherMode.ECB, "12345678");
                this._namePipcClinet.SendPipeMsg(sendMsg);
            }
            catch (Exception ex)
            {
                WriteLog.WriteError("发送签章结果失败");
                WriteLog.WriteError(ex.Message);
                return FAIL;
            }
            return SUCCESS;
        }

        /// <summary>
        /// 版本信息发送
        /// </summary>
        /// <param name="currentVersion">当前版本</param>
        /// <param name="serverVersion">服务器版本</param>
        /// <param name="updateStatus">更新状态1正在  0完成</param>
        /// <returns>结果</returns>
        private int SendVersion(string currentVersion, string serverVersion, int updateStatus)
        {
            var verMsg = new VersionMessage(currentVersion, serverVersion, updateStatus);
            try
            {
                var jsonMsg = CreateJsonMsg(verMsg, JsonFormatType.SENDVERSION);
                // Same pipeline as SendSignature with type SENDVERSION and the same key.
                var sendMsg = DESHelper.Encrypt3Des(jsonMsg, VersionToPassword(Version, Addition), CipherMode.ECB, "12345678");
                this._namePipcClinet.SendPipeMsg(sendMsg);
            }
            catch (Exception ex)
            {
                WriteLog.WriteError("发送签章版本信息失败");
                WriteLog.WriteError(ex.Message);
                return FAIL;
            }
            return SUCCESS;
        }


        /// <summary>
        /// 发送交付消息
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="code"></param>
        /// <param name="number"></param>
        /// <param name="deliveryResult"></param>
        /// <param name="rtMsg"></param>
        /// <returns></returns>
        private int SendDeliveryMsg(string kind, string code, string number, string deliveryResult, string rtMsg)
        {
            var deliveryMsg = new Delivery(kind, code, number, deliveryResult, rtMsg);
            try
            {
                var jsonMsg = CreateJsonMsg(deliveryMsg, JsonFormatType.SENDDELIVERYRESULT);
                // Same pipeline with type SENDDELIVERYRESULT; deliveryResult and rtMsg travel as
                // plain strings inside the payload.
                var sendMsg = DESHelper.Encrypt3Des(jsonMsg, VersionToPassword(Version, Addition), CipherMode.ECB, "12345678");
                this._namePipcClinet.SendPipeMsg(sendMsg);
            }
            catch (Exception ex)
            {
                WriteLog.WriteError("发送交付信息失败");
                WriteLog.WriteError(ex.Message);
                return FAIL;
            }
            return SUCCESS;
        }


        /// <summary>
        /// 异步发送签章信息
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="code"></param>
        /// <param name="number"></param>
        /// <param name="picCount"></param>
        /// <param name="callBack"></param>
        public void SendSignatureMsgAsync(string kind, string code, string number, int picCount, Action<CallBackData> callBack = null)
        {
            // BeginInvoke runs SendSignature on a thread-pool thread and returns at once; callBack
            // rides along as AsyncState for SendSignatureCallBack. No IAsyncResult reaches the
            // caller, so the outcome is visible only through the callback or the log.
            this._actSendSignatureMsgAsync.BeginInvoke(kind, code, number, picCount, SendSignatureCallBack, callBack);
        }



        /// <summary>
        /// 异步发送版本信息
        /// </summary>
        /// <param name="currentVersion"></param>
        /// <param name="serverVersion"></param>
        /// <param name="updateStatus"></param>
        /// <param name="callBack"></param>
        public void SendVersionMsgAsync(string currentVersion, string serverVersion, int updateStatus, Action<CallBackData> callBack = null)
        {
            // Same pattern; a null callBack still sends, and only the result is dropped.
            this._actSendVersionMsgAsync.BeginInvoke(currentVersion, serverVersion, updateStatus, SendVersionCallBack, callBack);
        }


        /// <summary>
        /// 异步发送交付信息
        /// </summary>
        /// <param name="kind"></param>
        /// <param name="code"></param>
        /// <param name="number"></param>
        /// <param name="deliveryResult"></param>
        /// <param name="rtMsg"></param>
        /// <param name="callBack"></param>
        public void SendDeliveryMsgAsync(string kind, string code, string number, string deliveryResult, string rtMsg, Action<CallBackData> callBack = null)
        {
            this._actSendDeliveryMsgAsync.BeginInvoke(kind, code, number, deliveryResult, rtMsg, SendDeliveryMsgCallBack, callBack);
        }

        /// <summary>
        /// 异步发送签章信息回调
        /// </summary>
        /// <param name="ar"></param>
        private void SendSignatureCallBack(IAsyncResult ar)
        {
            // Only a completed result is ended and reported; otherwise the user callback is not
            // started.
            if (ar.IsCompleted)
            {
                var callback = ar.AsyncState as Action<CallBackData>;
                CallBackData type;
                try
                {
                    // EndInvoke on the same delegate yields the int result or rethrows what
                    // escaped the sender. A result of 0 gives "0"/"OK", FAIL gives "1"/"FAIL", and
                    // an exception gives "1" with its message, so RtCode alone doesn't tell the
                    // two failures apart.
                    var rt = this._actSendSignatureMsgAsync.EndInvoke(ar);
                    type = rt == SUCCESS ? new CallBackData() { RtCode = "0", RtMsg = "OK" } : new CallBackData() { RtCode = rt.ToString(), RtMsg = "FAIL" };
                }
                catch (Exception ex)
                {
                    type = new CallBackData() { RtCode = "1", RtMsg = ex.Message };
                }
                if (callback != null)
                {
                    // BeginInvoke runs the user callback on a thread-pool thread, not on the
                    // thread that called SendSignatureMsgAsync.
                    callback.BeginInvoke(type, null, null);
                }
            }
        }

        /// <summary>
        /// 异步发送版本信息回调
        /// </summary>
        /// <param name="ar"></param>
        private void SendVersionCallBack(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                var callback = ar.AsyncState as Action<CallBackData>;
                CallBackData type;
                try
                {
                    // Same mapping as SendSignatureCallBack, ending the version delegate.
                    var rt = this._actSendVersionMsgAsync.EndInvoke(ar);
                    type = rt == SUCCESS ? new CallBackData() { RtCode = "0", RtMsg = "OK" } : new CallBackData() { RtCode = rt.ToString(), RtMsg = "FAIL" };
                }
                catch (Exception ex)
                {
                    type = new CallBackData() { RtCode = "1", RtMsg = ex.Message };
                }
                if (callback != null)
                {
                    callback.BeginInvoke(type, null, null);
                }
            }
        }

        /// <summary>
        /// 异步发送交付信息回调
        /// </summary>
        /// <param name="ar"></param>
        private void SendDeliveryMsgCallBack(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                var callback = ar.AsyncState as Action<CallBackData>;
                CallBackData type;
                try
                {
                    // Same mapping again, ending the delivery delegate that started this call.
                    var rt = this._actSendDeliveryMsgAsync.EndInvoke(ar);
                    type = rt == SUCCESS ? new CallBackData() { RtCode = "0", RtMsg = "OK" } : new CallBackData() { RtCode = rt.ToString(), RtMsg = "FAIL" };
                }
                catch (Exception ex)
                {
                    type = new CallBackData() { RtCode = "1", RtMsg = ex.Message };
                }
                if (callback != null)
                {
                    callback.BeginInvoke(type, null, null);
                }
            }
        }
    }
}
