using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MutationPipeBRILELIN.MsgMutationBrilelin;
using Xunit;

namespace LegacyClient.Tests
{
    /// <summary>
    /// This class is not in the database collection. xUnit runs its tests one after another, so the
    /// single-instance pipe is never opened twice.
    /// </summary>
    public class MutationPipeTests
    {
        private static string Receive(Action<Communication> send)
        {
            // One server instance, under the fixed name the client writes to.
            using (var server = new NamedPipeServerStream("BrilelinNamePipe", PipeDirection.In, 1))
            {
                // The wait starts before the send, so the client's connect finds a listening
                // server.
                var connected = server.WaitForConnectionAsync();
                send(new Communication("1.0.0.1"));
                // The 5 s bound makes a client that never connects fail the test instead of
                // hanging it.
                Assert.True(connected.Wait(5000), "no message on the pipe");
                var line = new StreamReader(server).ReadLine();
                using (var des = TripleDES.Create())
                {
                    // The line is Base64 of TripleDES ECB cipher text under this 16-byte key.
                    des.Key = Encoding.UTF8.GetBytes("1.0.0.151f******");
                    des.Mode = CipherMode.ECB;
                    var data = Convert.FromBase64String(line);
                    return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
                }
            }
        }

        [Fact]
        public void SignatureMessageReachesThePipe()
        {
            var json = Receive(c => c.SendSignatureMsgAsync("51", "0510019", "42", 3));
            // MsgObject is itself a JSON string, so its quotes are escaped inside the outer
            // object. MsgType is 1 here, 2 for version and 3 for delivery.
            Assert.Equal("{\"MsgObject\":\"{\\\"Code\\\":\\\"0510019\\\",\\\"Kind\\\":\\\"51\\\",\\\"Number\\\":\\\"42\\\",\\\"PicNumber\\\":3}\",\"MsgType\":1}", json);
        }

        [Fact]
        public void VersionMessageReachesThePipe()
        {
            var json = Receive(c => c.SendVersionMsgAsync("1.0.0.1", "1.0.0.2", 1));
            Assert.Equal("{\"MsgObject\":\"{\\\"CurrentVersion\\\":\\\"1.0.0.1\\\",\\\"ServerVersion\\\":\\\"1.0.0.2\\\",\\\"UpdateStatus\\\":1}\",\"MsgType\":2}", json);
        }

        [Fact]
        public void DeliveryMessageReachesThePipe()
        {
            var json = Receive(c => c.SendDeliveryMsgAsync("51", "0510019", "42", "0", "ok"));
            Assert.Equal("{\"MsgObject\":\"{\\\"Code\\\":\\\"0510019\\\",\\\"DeliveryResult\\\":\\\"0\\\",\\\"Kind\\\":\\\"51\\\",\\\"Number\\\":\\\"42\\\",\\\"RtMessage\\\":\\\"ok\\\"}\",\"MsgType\":3}", json);
        }
    }
}
