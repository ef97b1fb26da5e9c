using System;
using System.Linq;
using BRILELIN.Application.DataObjects;
using BRILELIN.Application.Implementation;
using BRILELIN.Application.Implementations;
using Xunit;

namespace LegacyClient.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never use the
    /// shared client database at the same time.
    /// </summary>
    [Collection("client database")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and calls Dispose after it, so every test
        /// gets its own ClientDatabase.
        /// </summary>
        private readonly ClientDatabase database = new ClientDatabase();

        public void Dispose()
        {
            database.Dispose();
        }

        [Fact]
        public void TaxpayersAreAddedOnceUpdatedListedAndDeleted()
        {
            var service = new ConfigImpl();
            Assert.True(service.Add("91330100AAA"));
            Assert.True(service.Add("91330100BBB"));
            // A duplicate taxpayer number is rejected.
            Assert.False(service.Add("91330100AAA"));
            // An empty taxpayer number is rejected.
            Assert.False(service.Add(""));
            Assert.True(service.Exist("91330100BBB"));
            var config = service.GetConfigDataObject("91330100AAA");
            config.PTBM = "PT01";
            config.DSPTBM = "DS01";
            config.ZCM = "ZC01";
            Assert.True(service.Update(config));
            // The ZCM value is expected to come back as PrimaryCode.
            Assert.Equal("ZC01", service.GetConfigDataObject("91330100AAA").PrimaryCode);
            // Only the taxpayer that had PTBM set is listed here.
            Assert.Equal(new[] { "91330100AAA" }, service.GetAllListWithPtbm().Select(item => item.NSRSBH));
            Assert.Equal(2, service.GetAllList().Count);
            Assert.True(service.Delete("91330100BBB"));
            Assert.False(service.Delete("91330100BBB"));
            Assert.Null(service.GetConfigDataObject("91330100BBB"));
        }

        [Fact]
        public void CopiedFilesAreRecordedAndMarkedFinished()
        {
            var service = new CopyFileImpl();
            service.Add(new CopyFileDataObject { NSRSBH = "N1", FILENAME = "N1_20261201_0001.XML", FILEPATH = "/dl/a", ISFINISHED = "0", FPDM = "033", FPHM = "1", OPERATEDATE = DateTime.Now });
            service.Add(new CopyFileDataObject { NSRSBH = "N1", FILENAME = "N1_20261201_0002.XML", FILEPATH = "/dl/b", ISFINISHED = "0", FPDM = "033", FPHM = "2", OPERATEDATE = DateTime.Now });
            Assert.True(service.Exists("N1_20261201_0002.XML"));
            Assert.False(service.Exists("N1_20261201_0003.XML"));
            Assert.Equal(2, service.GetAllNotFinisedList("N1").Count);
            var first = service.GetList("N1_20261201_0001.XML").Single();
            // InvoiceCode is expected to carry the FPDM value.
            Assert.Equal("033", first.InvoiceCode);
            first.ISFINISHED = "1";
            first.BYZD3 = "/pdf/a.pdf";
            Assert.True(service.FinishPDF(first));
            // With a null date, the one file still unfinished is returned.
            Assert.Equal("N1_20261201_0002.XML", service.GetAllNotFinisedList((DateTime?)null).Single().FILENAME);
            Assert.Empty(service.GetList("missing.XML"));
        }

        [Fact]
        public void InvoiceRecordsAreSavedSearchedAndFoundByFileName()
        {
            new ConfigImpl().Add("N2");
            var configs = new ConfigImpl();
            var config = configs.GetConfigDataObject("N2");
            config.PTBM = "PT";
            configs.Update(config);
            var service = new DownloadPdfImpl();
            service.Add(new DownloadPdfDataObject { NSRSBH = "N2", FILENAME = "x.pdf", BLLDATE = "2026-12-01", FPDM = "033", FPHM = "10", KPRQ = new DateTime(2026, 12, 1), OPERATEDATE = DateTime.Now });
            service.Add(new DownloadPdfDataObject { NSRSBH = "N2", FILENAME = "y.pdf", BLLDATE = "2026-12-03", FPDM = "033", FPHM = "11", KPRQ = new DateTime(2026, 12, 3), OPERATEDATE = DateTime.Now });
            Assert.True(service.ExistsPdf("y.pdf"));
            int total;
            // The 2026-12-02 to 2026-12-31 range leaves out the 12-01 record, so the total is 1.
            var page = service.GetList(new ParaDownloadPdfDataObject { NSRSBH = "N2", DeliveryStatus = "全部", StartDate = "2026-12-02", EndDate = "2026-12-31" }, 0, 10, out total, null);
            Assert.Equal(1, total);
            Assert.Equal("11", page.Single().FPHM);
            // Without dates, both records for N2 match.
            Assert.Equal(2, service.GetListNew(new ParaDownloadPdfDataObject { NSRSBH = "N2", DeliveryStatus = "已生成" }, 0, 10, out total, null).Count);
            var x = service.GetFirstByFileName("x.pdf");
            x.FPQQLSH = "REQ";
            Assert.True(service.Update(x));
            Assert.Equal("REQ", service.GetFirstByFileName("x.pdf").FPQQLSH);
            // Updating a file name that has no row returns false.
            Assert.False(service.Update(new DownloadPdfDataObject { FILENAME = "none.pdf" }));
            Assert.Null(service.GetFirstByFileName("none.pdf"));
        }

        [Fact]
        public void TheSettingsRowIsReadAndUpdated()
        {
            var service = new SysConfigImpl();
            Assert.True(service.Exist());
            // This relies on a settings row already existing with Config1 "30".
            Assert.Equal("30", service.Get().Config1);
            Assert.True(service.Update(new SysConfigDataObject { Config2 = "/pdf" }));
            // Each update sets one field; the assertions below expect the other field to keep its
            // earlier value.
            Assert.True(service.Update(new SysConfigDataObject { Config1 = "60" }));
            var settings = service.Get();
            Assert.Equal("60", settings.Config1);
            Assert.Equal("/pdf", settings.Config2);
            Assert.True(service.Delete(settings));
            Assert.False(service.Delete(settings));
            Assert.False(service.Exist());
            Assert.Null(service.Get());
            // Update returns false once the row is gone.
            Assert.False(service.Update(new SysConfigDataObject { Config1 = "90" }));
        }

        [Fact]
        public void ExportFoldersArePerTaxpayer()
        {
            var service = new PathConfigImpl();
            service.Add(new PathConfigDataObject { NSRSBH = "N3", XMLPATH = "/export/a" });
            service.Add(new PathConfigDataObject { NSRSBH = "N3", XMLPATH = "/export/b" });
            service.Add(new PathConfigDataObject { NSRSBH = "N4", XMLPATH = "/export/c" });
            Assert.Equal(new[] { "/export/a", "/export/b" }, service.GetList("N3").Select(item => item.XMLPATH));
            // The first row added for N3 is the one returned.
            var first = service.GetConfigDataObject("N3");
            first.XMLPATH = "/export/z";
            Assert.True(service.Update(first));
            Assert.Equal("/export/z", service.GetConfigDataObject("N3").XMLPATH);
            // One delete removes both N3 rows, leaving only N4.
            Assert.True(service.Delete("N3"));
            Assert.False(service.Delete("N3"));
            Assert.False(service.Exist("N3"));
            Assert.Single(service.GetAllList());
            Assert.Empty(service.GetList("N9"));
        }

        [Fact]
        public void PushesAreListedByTaxpayerAndInvoice()
        {
            var pdfs = new DownloadPdfImpl();
            pdfs.Add(new DownloadPdfDataObject { NSRSBH = "N5", FILENAME = "p.pdf", FPDM = "D5", FPHM = "5", OPERATEDATE = DateTime.Now });
            // Pushes reach taxpayer N5 only through this PDF row's ID.
            var pdfId = pdfs.GetFirstByFileName("p.pdf").ID;
            var service = new PushHistoryImpl();
            service.Add(new PushHistoryDataObject { DownPdfID = pdfId, FPTSLSH = "S1", Mail = "a@example.com", OPERATEDATE = new DateTime(2026, 12, 1) });
            service.Add(new PushHistoryDataObject { DownPdfID = pdfId, FPTSLSH = "S2", Mail = "b@example.com", OPERATEDATE = new DateTime(2026, 12, 2) });
            service.Add(new PushHistoryDataObject { DownPdfID = pdfId, FPTSLSH = "S3", Mail = "b@example.com", OPERATEDATE = new DateTime(2026, 12, 3) });
            int total;
            // With 2 as the first argument, the page holds two of three rows, newest OPERATEDATE
            // first.
            var page = service.GetList(2, 0, "N5", null, null, 0, out total);
            Assert.Equal(3, total);
            Assert.Equal(new[] { "S3", "S2" }, page.Select(item => item.InvoiceSerialNo));
            // Three pushes go to two addresses, and two entries are expected.
            Assert.Equal(2, service.GetMailHistoryList("5", "D5").Count);
            var latest = service.GetHistoryEntity("5", "D5");
            Assert.Equal("S3", latest.FPTSLSH);
            latest.Mail = "c@example.com";
            // Update returns the number of rows changed.
            Assert.Equal(1, service.Update(latest));
            // GetEntity takes a raw condition on alias b.
            Assert.Equal("c@example.com", service.GetEntity("b.ID=" + latest.ID).Mail);
            Assert.Null(service.GetHistoryEntity("0", "none"));
            Assert.Empty(service.GetList(10, 0, "N9", null, null, 0, out total));
        }
    }
}
