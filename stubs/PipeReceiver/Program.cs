// Stand-in for the desktop program (not in this repository) that receives the messages
// MutationPipeBRILELIN sends on the named pipe "BrilelinNamePipe". It listens on that pipe,
// decrypts each line (Base64 of 3DES/ECB, key = version + "51f" padded with '*' to 16
// characters, as Communication builds it) and prints the JSON.
// Usage: mono PipeReceiver.exe [version] [count]   (count: stop after that many messages)
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PipeReceiver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var version = args.Length > 0 ? args[0] : string.Empty;
            var count = args.Length > 1 ? int.Parse(args[1]) : int.MaxValue;
            var key = (version + "51f").PadRight(16, '*').Substring(0, 16);
            var received = 0;
            Console.WriteLine("listening on pipe BrilelinNamePipe");
            while (received < count)
            {
                var server = new NamedPipeServerStream("BrilelinNamePipe", PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                server.WaitForConnection();
                new Thread(() => Print(server, key)).Start();
                received++;
            }
            Thread.Sleep(1000);
            return 0;
        }

        private static void Print(NamedPipeServerStream server, string key)
        {
            using (server)
            using (var reader = new StreamReader(server))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(Decrypt(line, key));
                }
            }
        }

        private static string Decrypt(string line, string key)
        {
            using (var des = TripleDES.Create())
            {
                des.Key = Encoding.UTF8.GetBytes(key);
                des.Mode = CipherMode.ECB;
                var data = Convert.FromBase64String(line);
                return Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
