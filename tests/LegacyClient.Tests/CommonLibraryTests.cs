using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementations;
using BRILELIN.Common.Library;
using BRILELIN.Common.Library.Enumerations;
using BRILELIN.Common.Library.Port;
using InvoicePlatform;
using Microsoft.Win32;
using Xunit;

namespace LegacyClient.Tests
{
    /// <summary>
    /// These tests share static paths and registry keys, so the collection keeps them from running
    /// side by side.
    /// </summary>
    [Collection("client database")]
    public class CommonLibraryTests : IDisposable
    {
        internal const string Taxpayer = "91330100MA2TEST001";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "brilelin-common-" + Guid.NewGuid().ToString("N"));
        private readonly PlatformServer platform;

        public CommonLibraryTests()
        {
            Directory.CreateDirectory(folder);
            platform = StartPlatform(folder);
        }

        /// <summary>
        /// Starts the platform stand-in, knowing Taxpayer, and points a client config in folder at it.
        /// </summary>
        internal static PlatformServer StartPlatform(string folder)
        {
            // Each test gets its own port, so a platform left over from one test cannot clash with
            // the next.
            var platform = new PlatformServer(FreePort(), new Dictionary<string, string> { { Taxpayer, "测试电子商务有限公司" } });
            platform.Start();
            // ConfigHelper.ConfigFilePath is static, and Dispose sets it back to null.
            ConfigHelper.ConfigFilePath = Path.Combine(folder, "BRILELIN.Client.exe.config");
            // Both service settings point at the running platform, at paths front and ws16 under
            // its prefix.
            File.WriteAllText(ConfigHelper.ConfigFilePath, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"DefaultFrontServiceUrl\" value=\"" + platform.Prefix + "front\" />" +
                "<add key=\"XML15TransferPort\" value=\"" + platform.Prefix + "ws16\" />" +
                "<add key=\"ISDSPT\" value=\"false\" /></appSettings></configuration>");
            return platform;
        }

        public void Dispose()
        {
            platform.Dispose();
            ConfigHelper.ConfigFilePath = null;
            Directory.Delete(folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port. The listener stops at once so the
            // platform can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TaxpayersAndFoldersAreReadFromTheRegistry()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegeditHelper.ReportKey))
            {
                key.SetValue("ServicePath", "/opt/invoicing");
                // Three report subkeys, two for Taxpayer: Read() must give each taxpayer once, and
                // Read(code) all of that taxpayer's paths.
                foreach (var report in new[] { new[] { "1", Taxpayer, "/export/a" }, new[] { "2", Taxpayer, "/export/b" }, new[] { "3", "91330100MA2OTHER01", "/export/c" } })
                {
                    using (var sub = key.CreateSubKey(report[0]))
                    {
                        sub.SetValue("BusinessCode", report[1]);
                        sub.SetValue("Path", report[2]);
                        sub.SetValue("KPVersion", "2.0");
                    }
                }
            }
            try
            {
                // The results are sorted because the test does not depend on registry enumeration
                // order.
                Assert.Equal(new[] { "91330100MA2OTHER01", Taxpayer }, RegeditHelper.Read().OrderBy(code => code));
                Assert.Equal(new[] { "/export/a", "/export/b" }, RegeditHelper.Read(Taxpayer).OrderBy(path => path));
                Assert.Equal("/opt/invoicing", RegeditHelper.ReadServicePath());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegeditHelper.ReportKey);
            }
        }

        [Fact]
        public void TheRefreshIntervalComesFromTheSettingsRow()
        {
            using (new ClientDatabase())
            {
                // Config1 of the settings row comes back unchanged as the refresh interval text.
                new SysConfigImpl().Update(new SysConfigDataObject { Config1 = "45" });
                Assert.Equal("45", GlobalInfo.GetDefaultTimeService());
            }
        }

        [Fact]
        public void RegistrationQueryAnswersKnownTaxpayersOnly()
        {
            var request = "<REQUEST_DSQYXX class=\"REQUEST_DSQYXX\"><NSRSBH>{0}</NSRSBH><QQLX>1</QQLX><BYZD>" + Convert.ToBase64String(Encoding.UTF8.GetBytes("ZCH\u0002CODE-1")) + "</BYZD></REQUEST_DSQYXX>";
            var known = WSInterface.GetPlaninfo(Taxpayer, "CODE-1", string.Format(request, Taxpayer));
            Assert.Equal("0000", known.ReturnCode);
            Assert.Equal("测试电子商务有限公司", known.downloadDJDSQYXX.NSRMC);
            // DSPTBM is "DS" plus the last 8 characters of the code, so 91330100MA2TEST001 gives
            // DS2TEST001.
            Assert.Equal("DS" + Taxpayer.Substring(Taxpayer.Length - 8), known.TaxpayerInfoValue.DSPTBM);
            Assert.StartsWith("ICP", known.DownloadDSPTXXs[0].ICP);
            var unknown = WSInterface.GetPlaninfo("91330100MA2NOBODY1", "CODE-1", string.Format(request, "91330100MA2NOBODY1"));
            // 7214 is the answer for an unknown taxpayer in every call tested here.
            Assert.Equal("7214", unknown.ReturnCode);
            Assert.Null(unknown.TaxpayerInfoValue);
        }

        [Fact]
        public void AMailPushReturnsItsSerial()
        {
            var xml = string.Format(XMLParameters.strREQUESTEMAILPHONEFPTS, string.Format(XMLParameters.xmlTSFSXXNODES, "0", "", "buyer@example.com"), 1,
                string.Format(XMLParameters.xmlEMAILPHONEFPTSMXX, "REQ1", Taxpayer, "033001", "00000001"));
            var pushed = WSInterface.SendMailRequest(xml, Taxpayer, "DS1", "PT1", "SQ1", "ZC1");
            Assert.Equal("0000", pushed.ReturnCode);
            Assert.StartsWith("TS", pushed.FPTSLSH);
            Assert.Equal("7214", WSInterface.SendMailRequest(xml, "91330100MA2NOBODY1", "DS1", "PT1", "SQ1", "ZC1").ReturnCode);
        }

        [Fact]
        public void ThePdfOfAnInvoiceIsDownloaded()
        {
            string fileName, savePath;
            var result = WSInterface.AnalyzeFPDownloadRequest("DS1|033001-00000001|20|" + Taxpayer, folder, Taxpayer, "DS1", "PT1", "SQ1", "ZC1", out fileName, out savePath);
            Assert.Equal("0000", result.ReturnCode);
            // savePath echoes the folder passed in. fileName is the full path of the saved PDF,
            // deleted once checked.
            Assert.Equal(folder, savePath);
            var pdf = File.ReadAllText(fileName);
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("Invoice code 033001  number 00000001", pdf);
            File.Delete(fileName);
            Assert.Equal("7214", WSInterface.AnalyzeFPDownloadRequest("DS1|033001-00000001|20|X", folder, "91330100MA2NOBODY1", "DS1", "PT1", "SQ1", "ZC1", out fileName, out savePath).ReturnCode);
        }

        [Fact]
        public void TheConnectivityTestFollowsTheService()
        {
            // The result follows the live service: true while the platform runs, false once it is
            // disposed. The class's Dispose disposes it again, so a second Dispose must be
            // allowed.
            Assert.True(WSInterface.TestRequest());
            platform.Dispose();
            Assert.False(WSInterface.TestRequest());
        }
    }
}
