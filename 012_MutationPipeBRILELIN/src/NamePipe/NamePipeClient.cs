/*
 * Writes one line of text to a named pipe per call in the background. SendPipeMsg queues the work
 * on the thread pool and returns SUCCESS at once, and the queued item then connects, writes,
 * flushes and closes. Errors caught in that work item do not reach the caller; they are written to
 * the error log.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using MutationPipeBRILELIN.Common;

namespace MutationPipeBRILELIN.NamePipe
{
    internal sealed class NamePipeClient : INamePipeClient
    {
        private readonly int SUCCESS = 0;
        private readonly string _serverName = string.Empty;
        private readonly string _pipeName = string.Empty;
        /// <summary>
        /// Connect throws TimeoutException if no server instance accepts within this window.
        /// </summary>
        private readonly int _timeOut = 1000; //ms



        public NamePipeClient(string serverName, string pipeName)
        {
            this._serverName = serverName;
            this._pipeName = pipeName;
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public int SendPipeMsg(string message)
        {
            return AsyncSend(message);
        }

        /// <summary>
        /// 异步发送
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private int AsyncSend(string message)
        {
            // Each send is a separate work item, so two quick sends may reach the pipe in either
            // order, and SUCCESS means only that the work was queued.
            ThreadPool.QueueUserWorkItem(x =>
            {
                try
                {
                    using (var pipeClientStream = new NamedPipeClientStream(this._serverName,
                                                                            this._pipeName,
                                                                            PipeDirection.Out,
                                                                            PipeOptions.None,
                                                                            System.Security.Principal.TokenImpersonationLevel.None
                                                                           ))
                    {
                        // Every message opens its own connection; PipeDirection.Out means nothing
                        // is read back.
                        pipeClientStream.Connect(this._timeOut);
                        if (pipeClientStream.IsConnected)
                        {
                            using (var writer = new StreamWriter(pipeClientStream))
                            {
                                // WriteLine ends the message with a newline, so a line-reading
                                // server can split messages; disposing the writer also closes the
                                // pipe stream.
                                writer.WriteLine(message);
                                writer.Flush();
                            }//End of using writer
                        }
                    }//End of using pipeClientStream
                }
                catch (IOException ioEx)
                {
                    // Logs the message and stack trace, plus the message two levels below the
                    // caught exception.
                    WriteLog.WriteError(ioEx.Message + ioEx.StackTrace + GetInnerExceptionMessage(ioEx.InnerException));
                }
                catch (TimeoutException timeOutEx)
                {
                    WriteLog.WriteError(timeOutEx.Message + timeOutEx.StackTrace + GetInnerExceptionMessage(timeOutEx.InnerException));
                }
                catch (Exception ex)
                {
                    WriteLog.WriteError(ex.Message + ex.StackTrace + GetInnerExceptionMessage(ex.InnerException));
                }
            });
            return this.SUCCESS;
        }


        private string GetInnerExceptionMessage(Exception ex)
        {
            var message = string.Empty;
            if (ex != null && ex.InnerException != null)
            {
                message = ex.InnerException.Message;
            }
            return message;
        }
    }
}
