// Example caller of BRILELIN.InvoicePush: authenticates for a taxpayer of the client's database, then maps
// one push request with the dynamic password it got.
// Usage: mono InvoicePushExample.exe <NSRSBH> [--client <client folder>]
// --client registers <client folder>\增值税电子普通发票软件.exe as the client's App Path (as the client's
// installer does); the library then reads <client folder>\DB\BRILELIN.db3 and BRILELIN.Client.exe.Config.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BRILELIN.InvoicePush;
using Microsoft.Win32;

namespace InvoicePushExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 marks a usage error.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: InvoicePushExample.exe <NSRSBH> [--client <client folder>]");
                return 2;
            }
            var nsrsbh = args[0];
            // --client takes effect only when a folder follows it. Writing under HKLM needs
            // administrator rights.
            if (args.Length > 2 && args[1] == "--client")
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\增值税电子普通发票软件.exe"))
                {
                    key.SetValue("", Path.Combine(Path.GetFullPath(args[2]), "增值税电子普通发票软件.exe"));
                }
            }
            // The salt is ten digits of local time, e.g. 1435071234 at 14:35:07.1234.
            var salt = DateTime.Now.ToString("HHmmssffff");
            string hash;
            using (var md5 = MD5.Create())
            {
                // The hash is the lowercase hex MD5 of salt + static_pass + today's yyyyMMdd date;
                // random_pass is the salt followed by the Base64 of that 32-character hex.
                hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(salt + SFRZ.static_pass + DateTime.Now.ToString("yyyyMMdd")))).Replace("-", "").ToLowerInvariant();
            }
            // The JSON is built by concatenation, so nsrsbh must contain no quote or backslash.
            var request = "{\"nsrsbh\":\"" + nsrsbh + "\",\"version\":\"" + SFRZ.versionOf51 + "\",\"systemtime\":\"" + DateTime.Now.ToString("yyyyMMddHHmmss") +
                "\",\"password\":\"" + SFRZ.static_pass + "\",\"appid\":\"" + SFRZ.appidOf51 + "\",\"random_pass\":\"" + salt + Base64(hash) + "\"}";
            // Both the request and the answer are Base64 of UTF-8 JSON.
            var answer = Decode(SFRZ.Auth(Base64(request), SFRZ.versionOfDll));
            Console.WriteLine("Auth: " + answer);
            // Success is detected by text match on returnCode 1000. Any other answer exits 1
            // before the push.
            if (!answer.Contains("\"returnCode\":\"1000\"")) return 1;

            // Built only after Auth succeeds, using Gdtkl.DTKL. All values except nsrsbh and the
            // date are fixed sample data.
            var push = "{\"dtkl\":\"" + Gdtkl.DTKL + "\",\"jflx\":\"email\",\"jfdz\":\"buyer@example.com\",\"xsf_nsrsbh\":\"" + nsrsbh +
                "\",\"gmf_mc\":\"买方公司\",\"fp_dm\":\"033001\",\"fp_hm\":\"00000001\",\"kprq\":\"" + DateTime.Now.ToString("yyyyMMdd") +
                "\",\"hjje\":\"100.00\",\"hjse\":\"13.00\",\"jym\":\"12345678901234567890\",\"gmf_nsrsbh\":\"\"}";
            string taxpayer = string.Empty, message = string.Empty;
            // The message filled in by CollectFile is printed right after its return value.
            Console.WriteLine("CollectFile: " + Interface.CollectFile(push, Gdtkl.DTKL, ref taxpayer, ref message) + message);
            return 0;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
