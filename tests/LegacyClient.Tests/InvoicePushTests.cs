using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BRILELIN.Application.Implementations;
using BRILELIN.InvoicePush;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LegacyClient.Tests
{
    [Collection("client database")]
    public class InvoicePushTests : IDisposable
    {
        private const string Taxpayer = "91330100MA2TEST001";
        /// <summary>
        /// The library finds the installed exe through this App Paths key, whose default value
        /// holds the exe path.
        /// </summary>
        private const string AppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\增值税电子普通发票软件.exe";
        private readonly ClientDatabase database = new ClientDatabase();
        private readonly string configFile;

        public InvoicePushTests()
        {
            var exe = Path.Combine(database.Folder, "增值税电子普通发票软件.exe");
            using (var key = Registry.LocalMachine.CreateSubKey(AppPathKey))
            {
                key.SetValue("", exe);
            }
            // The same name the library builds from the registered exe.
            configFile = Path.GetDirectoryName(exe) + "\\BRILELIN.Client.exe.Config";
            File.WriteAllText(configFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"InstallVersion\" value=\"1.0.3.7\" /></appSettings></configuration>");
            var configs = new ConfigImpl();
            configs.Add(Taxpayer);
            var config = configs.GetConfigDataObject(Taxpayer);
            // With these codes set, Auth answers reg "Y" for Taxpayer.
            config.ZCM = "ZC01";
            config.PTBM = "PT01";
            configs.Update(config);
        }

        public void Dispose()
        {
            // The LocalMachine key and the config file lie outside database.Folder, so they are
            // removed here on their own.
            Registry.LocalMachine.DeleteSubKeyTree(AppPathKey);
            File.Delete(configFile);
            database.Dispose();
        }

        /// <summary>
        /// random_pass is the salt followed by Base64 of the lowercase hex MD5 of salt, static_pass
        /// and the day as yyyyMMdd. The 32 hex characters become 44 Base64 characters, so salt
        /// 0123456789 gives 54 in all.
        /// </summary>
        private static string RandomPassword(string salt, DateTime day)
        {
            using (var md5 = MD5.Create())
            {
                var hex = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(salt + SFRZ.static_pass + day.ToString("yyyyMMdd")))).Replace("-", "").ToLowerInvariant();
                return salt + Convert.ToBase64String(Encoding.UTF8.GetBytes(hex));
            }
        }

        /// <summary>
        /// Sends one Auth request with at most one field changed. Request and answer are both
        /// Base64 of UTF-8 JSON.
        /// </summary>
        private static JObject Auth(string nsrsbh = Taxpayer, string version = "1.0.0.1", DateTime? time = null, string randomPass = null)
        {
            var now = time ?? DateTime.Now;
            var request = new JObject
            {
                ["nsrsbh"] = nsrsbh,
                ["version"] = SFRZ.versionOf51,
                ["systemtime"] = now.ToString("yyyyMMddHHmmss"),
                ["password"] = SFRZ.static_pass,
                ["appid"] = SFRZ.appidOf51,
                ["random_pass"] = randomPass ?? RandomPassword("0123456789", DateTime.Now),
            };
            var answer = SFRZ.Auth(Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString())), version);
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(answer)));
        }

        private static string Code(JObject answer)
        {
            return (string)answer["returnStateInfo"]["returnCode"];
        }

        [Fact]
        public void AuthIssuesADynamicPasswordForAGoodRequestOnly()
        {
            var answer = Auth();
            Assert.Equal("1000", Code(answer));
            // The issued dtkl has 10 characters and is also kept in Gdtkl.DTKL, which later calls
            // pass after Auth.
            Assert.Equal(10, ((string)answer["content"]["dtkl"]).Length);
            Assert.Equal(Gdtkl.DTKL, (string)answer["content"]["dtkl"]);
            Assert.Equal("1.0.3.7", (string)answer["content"]["BRILELIN_version"]);
            Assert.Equal("Y", (string)answer["content"]["reg"]);
            Assert.Equal("身份认证成功。", Encoding.UTF8.GetString(Convert.FromBase64String((string)answer["returnStateInfo"]["returnMessage"])));

            Assert.Equal("0001", Code(Auth(version: "1.0.0.2")));
            Assert.Equal("0008", Code(Auth(nsrsbh: "91330100MA2NOBODY1")));
            Assert.Equal("0006", Code(Auth(time: DateTime.Now.AddHours(-2))));
            Assert.Equal("0007", Code(Auth(randomPass: RandomPassword("0123456789", DateTime.Now.AddDays(-1)))));
            Assert.Equal("0009", Code(Auth(randomPass: "short")));
        }

        [Fact]
        public void CollectFileMapsAPushRequestWithTheIssuedPassword()
        {
            // Auth runs first because it issues the dynamic password CollectFile checks.
            var dtkl = (string)Auth()["content"]["dtkl"];
            var request = new JObject
            {
                ["dtkl"] = dtkl, ["jflx"] = "email", ["jfdz"] = "buyer@example.com", ["xsf_nsrsbh"] = Taxpayer, ["gmf_mc"] = "买方公司",
                ["fp_dm"] = "033001", ["fp_hm"] = "00000001", ["kprq"] = "20261213", ["hjje"] = "100.00", ["hjse"] = "13.00", ["jym"] = "12345", ["gmf_nsrsbh"] = "91330100MA2BUYER01",
            }.ToString();
            string nsrsbh = "", message = "";
            var record = JObject.Parse(Interface.CollectFile(request, Gdtkl.DTKL, ref nsrsbh, ref message));
            Assert.Equal(Taxpayer, nsrsbh);
            Assert.Equal("", message);
            Assert.Equal("25", (string)record["sjly"]);
            Assert.Equal("0", (string)record["tsbz"]);
            Assert.Equal("buyer@example.com", (string)record["jfdz"]);
            Assert.Equal("00000001", (string)record["fp_hm"]);
            Assert.Equal("91330100MA2BUYER01", (string)record["gmf_nsrsbh"]);

            // A wrong password gives the text "null" and a message naming the issued dtkl.
            Assert.Equal("null", Interface.CollectFile(request, "WRONG12345", ref nsrsbh, ref message));
            Assert.Equal("动态口令不正确： " + dtkl, message);
            message = "";
            // Empty input is not an error. The record comes back with null fields and no message.
            var blank = JObject.Parse(Interface.CollectFile("", Gdtkl.DTKL, ref nsrsbh, ref message));
            Assert.Equal(JTokenType.Null, blank["fp_hm"].Type);
            Assert.Equal("", message);
        }

        [Fact]
        public void TheInvoiceImageIsRefusedBeforeTheNativeLibraries()
        {
            // Auth runs first so Gdtkl.DTKL holds the issued password.
            Auth();
            Func<string, string, JObject> image = (dtkl, fphm) =>
            {
                var request = new JObject { ["dtkl"] = dtkl, ["xsf_nsrsbh"] = Taxpayer, ["fp_dm"] = "033001", ["fp_hm"] = fphm, ["gmf_mc"] = "买方公司", ["pagenum"] = "1" };
                var answer = InvoiceSearch.IMG(Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToString())), "1.0.0.1");
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(answer)));
            };
            // The row's buyer name differs from the request's 买方公司.
            new DownloadPdfImpl().Add(new BRILELIN.Application.DataObjects.DownloadPdfDataObject { NSRSBH = Taxpayer, FPDM = "033001", FPHM = "00000001", GHFMC = "其他公司", FILENAME = "a.pdf" });
            // The codes follow the check order: 2002 wrong password, 2003 no PDF row for the
            // number, 2004 row found but buyer differs.
            Assert.Equal("2002", Code(image("WRONG12345", "00000001")));
            Assert.Equal("2003", Code(image(Gdtkl.DTKL, "00000009")));
            Assert.Equal("2004", Code(image(Gdtkl.DTKL, "00000001")));
        }
    }
}
