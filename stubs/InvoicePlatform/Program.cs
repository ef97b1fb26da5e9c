// Stand-in for the invoice platform's web service, which is not in this repository. It listens on
// 127.0.0.1 and answers the requests of the client's WSInterface from what they carry:
//  - GET anything: 200 (the connectivity test);
//  - POST /front, the platform envelope (globalInfo, returnStateInfo, Base64 content):
//    EI.DSQYXX.U.EC.INTRA (registration query) answers the taxpayer's registration data and one
//    platform entry, ECXML.EMAILPHONEFPTS.TS.E.INV (e-mail push) answers a push serial (FPTSLSH);
//    an unknown taxpayer gets 7214, a registration query without a code 7206;
//  - POST /ws16, SOAP 1.1 (MTOM) PdfUrlQuery: answers a small generated PDF naming the invoice code
//    and number asked for (dataExchangeId "FPDM-FPHM"), or 7214 for an unknown taxpayer.
// Usage: mono InvoicePlatform.exe [--port 8090] --taxpayer NSRSBH=name [--taxpayer ...]
using System;
using System.Collections.Generic;

namespace InvoicePlatform
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8090;
            var taxpayers = new Dictionary<string, string>();
            for (var index = 0; index < args.Length - 1; index += 2)
            {
                if (args[index] == "--port") port = int.Parse(args[index + 1]);
                if (args[index] == "--taxpayer")
                {
                    var parts = args[index + 1].Split(new[] { '=' }, 2);
                    taxpayers[parts[0]] = parts.Length > 1 ? parts[1] : parts[0];
                }
            }
            if (taxpayers.Count == 0)
            {
                Console.Error.WriteLine("usage: InvoicePlatform.exe [--port 8090] --taxpayer NSRSBH=name [--taxpayer ...]");
                return 2;
            }
            using (var server = new PlatformServer(port, taxpayers))
            {
                server.Start();
                Console.WriteLine("invoice platform stand-in on " + server.Prefix + " (front: " + server.Prefix + "front, ws16: " + server.Prefix + "ws16)");
                foreach (var taxpayer in taxpayers) Console.WriteLine("  taxpayer " + taxpayer.Key + " " + taxpayer.Value);
                Console.WriteLine("press Ctrl+C to stop");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
