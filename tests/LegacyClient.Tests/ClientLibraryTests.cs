using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementation;
using BRILELIN.Application.Implementations;
using BRILELIN.Client.Library;
using BRILELIN.Common.Library;
using InvoicePlatform;
using Microsoft.Win32;
using Xunit;

namespace LegacyClient.Tests
{
    [Collection("client database")]
    public class ClientLibraryTests : IDisposable
    {
        private const string Taxpayer = CommonLibraryTests.Taxpayer;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets a fresh database folder. It
        /// exists before the constructor body, which puts the platform config and program folder
        /// inside it.
        /// </summary>
        private readonly ClientDatabase database = new ClientDatabase();
        private readonly PlatformServer platform;
        private readonly string exportFolder;

        public ClientLibraryTests()
        {
            platform = CommonLibraryTests.StartPlatform(database.Folder);
            CopyFileLibrary.StartupPath = Path.Combine(database.Folder, "program");
            var invoicing = Path.Combine(database.Folder, "invoicing");
            exportFolder = Path.Combine(invoicing, "OutPutFile", "EInvExportFile");
            Directory.CreateDirectory(exportFolder);
            // This report subkey tells the library which taxpayer exports where. Path is the
            // invoicing folder above OutPutFile\EInvExportFile.
            using (var key = Registry.CurrentUser.CreateSubKey(RegeditHelper.ReportKey + @"\1"))
            {
                key.SetValue("BusinessCode", Taxpayer);
                key.SetValue("Path", invoicing);
            }
            var configs = new ConfigImpl();
            configs.Add(Taxpayer);
            var config = configs.GetConfigDataObject(Taxpayer);
            // All three codes are set so Taxpayer counts as registered. The second test shows a
            // taxpayer without them reported in errors.
            config.PTBM = "PT01";
            config.DSPTBM = "DS01";
            config.ZCM = "ZC01";
            configs.Update(config);
        }

        /// <summary>
        /// The static paths go back to null so the next test in the collection never points into
        /// this test's deleted folder.
        /// </summary>
        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegeditHelper.ReportKey);
            CopyFileLibrary.StartupPath = null;
            ConfigHelper.ConfigFilePath = null;
            platform.Dispose();
            database.Dispose();
        }

        /// <summary>
        /// Writes an export named code_number_..._time.XML. The day 20261213, in both the name and
        /// KPRQ, picks the day folder that copies and PDFs land in. body replaces the whole XML,
        /// and folder writes outside the export folder.
        /// </summary>
        private string Export(string number, string status = "0", string body = null, string folder = null)
        {
            var path = Path.Combine(folder ?? exportFolder, "033001_" + number + "_499000000001_20261213103000.XML");
            File.WriteAllText(path, body ?? "<?xml version=\"1.0\" encoding=\"utf-8\"?><FPXX><COMMON_FPKJ_FPT><XSF_NSRSBH>" + Taxpayer + "</XSF_NSRSBH>" +
                "<XSF_MC>测试电子商务有限公司</XSF_MC><GMF_MC>买方公司</GMF_MC><JSHJ>113.00</JSHJ><HJJE>100.00</HJJE><HJSE>13.00</HJSE><FPZT>" + status + "</FPZT>" +
                "<FPDM>033001</FPDM><FPHM>" + number + "</FPHM><KPRQ>20261213103000</KPRQ><FPMW>&lt;mw&gt;</FPMW></COMMON_FPKJ_FPT>" +
                "<COMMON_FPKJ_XMXXS><COMMON_FPKJ_XMXX><SPMC>服务费</SPMC><JE>100.00</JE><SLV>0.13</SLV><SE>13.00</SE></COMMON_FPKJ_XMXX></COMMON_FPKJ_XMXXS></FPXX>");
            return path;
        }

        /// <summary>
        /// Runs one refresh as the client runs it: copy the exported files, then turn the recorded
        /// copies into PDFs. The returned text holds the copy errors. errors lists taxpayers
        /// DownloadPdf rejects, and made tells whether any PDF was made.
        /// </summary>
        private string Refresh(out List<string> errors, out bool made)
        {
            var configs = new List<ConfigDataObject>();
            bool ok = true, isAuto = false;
            string copyError = "", message = "";
            CopyFileLibrary.DownloadFiles(ref configs, ref ok, ref copyError);
            Assert.True(ok);
            errors = new List<string>();
            var files = new List<CopyFileDataObject>();
            CopyFileLibrary.DownloadPdf(ref errors, out made, ref ok, ref files, ref message, ref isAuto);
            Assert.True(ok);
            Assert.Equal("", message);
            return copyError;
        }

        [Fact]
        public void ExportedInvoicesAreCopiedRecordedAndTurnedIntoPdfsOnce()
        {
            Export("00000001");
            Export("00000002");
            // The XML is cut off, so the file is not copied, stays in place and is named in the
            // copy error.
            var broken = Export("00000003", body: "<FPXX><COMMON_FPKJ_FPT><FPDM>033001");
            // The name lacks the later parts, so it is reported with 文件命名错误 and left where it is.
            var misnamed = Path.Combine(exportFolder, "033001_00000004.XML");
            File.WriteAllText(misnamed, "<FPXX/>");
            List<string> errors;
            bool made;
            var copyError = Refresh(out errors, out made);
            Assert.Contains(broken, copyError);
            Assert.Contains(misnamed + "文件命名错误", copyError);
            Assert.True(made);
            Assert.Empty(errors);
            // Only the two good files leave the export folder.
            Assert.Equal(new[] { broken, misnamed }, Directory.GetFiles(exportFolder).OrderBy(name => name));
            // Copies go to DownloadFiles\taxpayer\year\day, here 2026 and 20261213.
            var copies = Path.Combine(CopyFileLibrary.StartupPath, "DownloadFiles", Taxpayer, "2026", "20261213");
            Assert.Equal(2, Directory.GetFiles(copies).Length);
            var pdfs = Directory.GetFiles(Path.Combine(CopyFileLibrary.StartupPath, "DownloadPDFs", Taxpayer, "2026", "20261213")).OrderBy(name => name).ToList();
            Assert.Equal(new[] { "033001_00000001_499000000001_20261213103000.pdf", "033001_00000002_499000000001_20261213103000.pdf" }, pdfs.Select(Path.GetFileName));
            Assert.Contains("Invoice code 033001  number 00000002", File.ReadAllText(pdfs[1]));
            int total;
            var search = new ParaDownloadPdfDataObject { NSRSBH = Taxpayer, DeliveryStatus = "全部", StartDate = "2026-12-13", EndDate = "2026-12-13" };
            var listed = new DownloadPdfImpl().GetList(search, 0, 20, out total, "");
            Assert.Equal(pdfs, listed.Select(pdf => pdf.FILEPATH).OrderBy(name => name));
            Assert.Equal(2, database.Count("select count(*) from UT_COPYFILE where ISFINISHED='1'"));

            // A second refresh must not redo work. The broken file is reported again, but no PDF,
            // copy row or PDF row is added.
            copyError = Refresh(out errors, out made);
            Assert.Contains(broken, copyError);
            Assert.False(made);
            Assert.Equal(2, database.Count("select count(*) from UT_DownloadPdf"));
            Assert.Equal(2, database.Count("select count(*) from UT_COPYFILE"));
        }

        [Fact]
        public void FailuresAreKeptOnTheCopyAndUnregisteredTaxpayersReported()
        {
            // This invoice is exported with FPZT 2, and no PDF may come of it.
            Export("00000004", status: "2");
            var configs = new ConfigImpl();
            // This taxpayer is registered without codes, so DownloadPdf must list it in errors.
            configs.Add("91330100MA2UNREG01");
            // This taxpayer has codes, but the platform knows only Taxpayer, so its row ends with
            // 7214 in BYZD3.
            configs.Add("91330100MA2NOBODY1");
            var stranger = configs.GetConfigDataObject("91330100MA2NOBODY1");
            stranger.PTBM = "PT01";
            stranger.DSPTBM = "DS01";
            stranger.ZCM = "ZC01";
            configs.Update(stranger);
            // The file is written outside the export folder so the copy step skips it. Only the
            // row added below points at it.
            var strangerFile = Export("00000005", folder: database.Folder);
            var copies = new CopyFileImpl();
            copies.Add(new CopyFileDataObject { NSRSBH = "91330100MA2UNREG01", FILENAME = "U", FILEPATH = "U", BLLYEAR = "2026", BLLDATE = "20261213", ISFINISHED = "0" });
            // FILEPATH names a file that does not exist. The read error is kept in BYZD3 and
            // ISFINISHED stays '0'.
            copies.Add(new CopyFileDataObject { NSRSBH = Taxpayer, FILENAME = "M", FILEPATH = Path.Combine(database.Folder, "M.XML"), BLLYEAR = "2026", BLLDATE = "20261213", ISFINISHED = "0" });
            copies.Add(new CopyFileDataObject { NSRSBH = "91330100MA2NOBODY1", FILENAME = "S", FILEPATH = strangerFile, BLLYEAR = "2026", BLLDATE = "20261213", ISFINISHED = "0" });
            List<string> errors;
            bool made;
            Refresh(out errors, out made);
            Assert.False(made);
            Assert.Equal(new[] { "91330100MA2UNREG01" }, errors);
            Assert.Equal(1, database.Count("select count(*) from UT_COPYFILE where ISFINISHED='2'"));
            Assert.Equal(1, database.Count("select count(*) from UT_COPYFILE where FILENAME='M' and ISFINISHED='0' and BYZD3 like '读取文件:%'"));
            Assert.Equal(1, database.Count("select count(*) from UT_COPYFILE where FILENAME='S' and ISFINISHED='0' and BYZD3 like '7214|%'"));
            Assert.Equal(0, database.Count("select count(*) from UT_DownloadPdf"));
        }

        [Fact]
        public void ThePdfFolderFollowsTheSettingAndTheDay()
        {
            var root = Path.Combine(CopyFileLibrary.StartupPath, "DownloadPDFs", Taxpayer);
            // The deepest existing folder is returned. At first only the taxpayer folder exists.
            // Once the day folder exists, another day falls back to the year folder.
            Assert.Equal(root, CopyFileLibrary.NoYearGetTruePath("2026", Taxpayer, "20261213"));
            Directory.CreateDirectory(Path.Combine(root, "2026", "20261213"));
            Assert.Equal(Path.Combine(root, "2026", "20261213"), CopyFileLibrary.NoYearGetTruePath("2026", Taxpayer, "20261213"));
            Assert.Equal(Path.Combine(root, "2026"), CopyFileLibrary.NoYearGetTruePath("2026", Taxpayer, "20261214"));
            var settings = new SysConfigImpl();
            var row = settings.Get();
            // Config2 of the settings row replaces the PDF root. YearGetTruePath then gives
            // root\taxpayer with no year.
            row.Config2 = Path.Combine(database.Folder, "pdfs");
            settings.Update(row);
            Assert.Equal(Path.Combine(database.Folder, "pdfs", Taxpayer), CopyFileLibrary.YearGetTruePath(Taxpayer));
            // Matching is by part of the code, since TEST sits in the middle of
            // 91330100MA2TEST001.
            Assert.Equal(new[] { Taxpayer }, CopyFileLibrary.cbNSRSBH_OnKeyUp("TEST").Select(item => item.NSRSBH));
            Assert.Empty(CopyFileLibrary.cbNSRSBH_OnKeyUp("NOBODY"));
        }
    }
}
