// Example caller of MutationPipeBRILELIN: sends one message of each kind on the named pipe.
using System;
using System.Threading;
using MutationPipeBRILELIN.Models;
using MutationPipeBRILELIN.MsgMutationBrilelin;

namespace MutationPipeExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // One Signal per callback, so three for the three sends below; Wait gives up after 5
            // seconds if any callback never comes.
            var done = new CountdownEvent(3);
            Action<CallBackData> report = data => { Console.WriteLine("callback: " + data.RtCode + " " + data.RtMsg); done.Signal(); };
            var communication = new Communication(args.Length > 0 ? args[0] : "1.0.0.1");
            communication.SendSignatureMsgAsync("51", "051001900111", "12345678", 2, report);
            communication.SendVersionMsgAsync("1.0.0.1", "1.0.0.2", 1, report);
            communication.SendDeliveryMsgAsync("51", "051001900111", "12345678", "0", "sent", report);
            done.Wait(5000);
            Thread.Sleep(1500);
        }
    }
}
