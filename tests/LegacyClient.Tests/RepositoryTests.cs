using System;
using System.Linq;
using BRILELIN.Domain.Entities;
using BRILELIN.Domain.Repositories;
using Xunit;

namespace LegacyClient.Tests
{
    [Collection("client database")]
    public class RepositoryTests : IDisposable
    {
        private readonly ClientDatabase database = new ClientDatabase();
        private readonly RepositoryContextManager manager = new RepositoryContextManager { Context = new SqlRepositoryContext() };

        public void Dispose()
        {
            manager.Dispose();
            database.Dispose();
        }

        [Fact]
        public void ConfigRowsAreAddedUpdatedFoundListedAndDeleted()
        {
            var repository = manager.GetRepository<ConfigEntity>();
            Assert.IsType<ConfigRepository>(repository);
            repository.Add(new ConfigEntity { NSRSBH = "91330100A" });
            repository.Add(new ConfigEntity { NSRSBH = "91330100B" });
            manager.Commit();
            repository.Update(new ConfigEntity { NSRSBH = "91330100A", PTBM = "P1", ZCM = "Z1", XMLPATH = "/x" });
            manager.Commit();
            Assert.True(repository.Exists("NSRSBH='91330100A'"));
            var found = repository.Get("NSRSBH='91330100A'").Single();
            Assert.Equal("P1", found.PTBM);
            Assert.Equal("/x", found.XMLPATH);
            Assert.Equal(new[] { "91330100B" }, repository.GetList("1=1", "NSRSBH desc", 0, 1).Select(item => item.NSRSBH));
            repository.Remove(new ConfigEntity { NSRSBH = "('91330100B')" });
            manager.Commit();
            Assert.Equal(new[] { "91330100B" }, repository.GetList("1=1", "NSRSBH").Select(item => item.NSRSBH));
        }

        [Fact]
        public void PathConfigRowsLiveInTheirOwnTable()
        {
            var repository = new PathConfigRepository(manager.Context);
            repository.Add(new PathConfigEntity { NSRSBH = "N1", XMLPATH = "/in/a", BYZD1 = "a" });
            repository.Add(new PathConfigEntity { NSRSBH = "N1", XMLPATH = "/in/b", BYZD1 = "b" });
            manager.Commit();
            Assert.Equal(2, database.Count("select count(*) from UT_ConfigPath"));
            var first = repository.GetList("NSRSBH='N1'", "ID").First();
            first.XMLPATH = "/in/c";
            repository.Update(first);
            manager.Commit();
            Assert.Equal("/in/c", repository.Get("ID=" + first.ID).Single().BYZD1);
            Assert.True(repository.Exists("XMLPATH='/in/c'"));
            Assert.Single(repository.GetList("NSRSBH='N1'", "ID", 1, 1));
            repository.Remove(new PathConfigEntity { NSRSBH = "N1" });
            manager.Commit();
            Assert.False(repository.Exists());
        }

        [Fact]
        public void SysConfigHasItsOneRowAndUpdatesIt()
        {
            var repository = new SysConfigRepository(manager.Context);
            var row = repository.Get("1=1").Single();
            Assert.Equal("30", row.Config1);
            row.Config1 = "60";
            row.Config2 = "/pdf";
            repository.Update(row);
            manager.Commit();
            Assert.Equal("/pdf", repository.GetList("1=1", "ID").Single().Config2);
        }

        [Fact]
        public void CopiedFilesAreRecordedFinishedAndDeleted()
        {
            var repository = new CopyFileRepository(manager.Context);
            new ConfigRepository(manager.Context).PersistNewItem(new ConfigEntity { NSRSBH = "N2" });
            repository.Add(new CopyFileEntity { NSRSBH = "N2", FILENAME = "N2_0001.XML", FILEPATH = "/dl/N2_0001.XML", BLLDATE = "20261201", ISFINISHED = "0", FPDM = "033001", FPHM = "0001", KPRQ = new DateTime(2026, 12, 1, 9, 30, 0), KPHJJE = 12.5, OPERATEDATE = DateTime.Now });
            repository.Add(new CopyFileEntity { NSRSBH = "N2", FILENAME = "N2_0002.XML", FILEPATH = "/dl/N2_0002.XML", BLLDATE = "20261202", ISFINISHED = "0", OPERATEDATE = DateTime.Now });
            manager.Commit();
            var copied = repository.GetList("a.NSRSBH='N2'", "a.ID").ToList();
            Assert.Equal(new[] { "N2_0001.XML", "N2_0002.XML" }, copied.Select(item => item.FILENAME));
            Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), copied[0].KPRQ);
            copied[0].ISFINISHED = "1";
            copied[0].BYZD3 = "/pdf/N2_0001.pdf";
            repository.PersistFinishPDFItem(copied[0]);
            Assert.Equal("1", repository.Get("a.ID=" + copied[0].ID).Single().ISFINISHED);
            Assert.Single(repository.GetList("a.ISFINISHED=0", "a.ID", 0, 10));
            repository.Remove(copied[1]);
            manager.Commit();
            Assert.False(repository.Exists("FILENAME='N2_0002.XML'"));
        }

        [Fact]
        public void DownloadedPdfsAreSearchedByDeliveryStatusAndDate()
        {
            var configs = new ConfigRepository(manager.Context);
            configs.PersistNewItem(new ConfigEntity { NSRSBH = "N3" });
            configs.PersistUpdatedItem(new ConfigEntity { NSRSBH = "N3", PTBM = "P3" });
            var repository = new DownloadPdfRepository(manager.Context);
            repository.Add(new DownloadPdfEntity { NSRSBH = "N3", FILENAME = "a.pdf", BLLDATE = "2026-12-01", FPDM = "033001", FPHM = "1", KPRQ = new DateTime(2026, 12, 1), OPERATEDATE = new DateTime(2026, 12, 1) });
            repository.Add(new DownloadPdfEntity { NSRSBH = "N3", FILENAME = "b.pdf", BLLDATE = "2026-12-05", FPDM = "033001", FPHM = "2", KPRQ = new DateTime(2026, 12, 5), OPERATEDATE = new DateTime(2026, 12, 5) });
            manager.Commit();
            var delivered = repository.DownloadPdfGetFirstByFileName("b.pdf");
            new PushHistoryRepository(manager.Context).PersistNewItem(new PushHistoryEntity { DownPdfID = delivered.ID, Mail = "a@example.com", OPERATEDATE = DateTime.Now });
            new CopyFileRepository(manager.Context).PersistNewItem(new CopyFileEntity { NSRSBH = "N3", FILENAME = "c.XML", BLLDATE = "20261203", ISFINISHED = "0", OPERATEDATE = DateTime.Now });

            int total;
            var all = repository.DoDownloadPdfGetList(new ParaDownloadPdfEntity { NSRSBH = "N3", DeliveryStatus = "全部" }, 0, 10, out total, null);
            Assert.Equal(3, total);
            Assert.Equal("a.pdf", repository.DoDownloadPdfGetList(new ParaDownloadPdfEntity { NSRSBH = "N3", DeliveryStatus = "已生成" }, 0, 10, out total, null).Single().FILENAME);
            Assert.Equal("b.pdf", repository.DoDownloadPdfGetList(new ParaDownloadPdfEntity { NSRSBH = "N3", DeliveryStatus = "已交付" }, 0, 10, out total, null).Single().FILENAME);
            Assert.Equal("c.XML", repository.DoDownloadPdfGetList(new ParaDownloadPdfEntity { NSRSBH = "N3", DeliveryStatus = "未生成" }, 0, 10, out total, null).Single().BYZD1);
            Assert.Equal(2, repository.DoDownloadPdfGetListNew(new ParaDownloadPdfEntity { NSRSBH = "N3", DeliveryStatus = "全部", StartDate = "2026-12-02", EndDate = "2026-12-31" }, 0, 10, out total, null).Count);
            Assert.Single(repository.DoDownloadPdfGetList(new ParaDownloadPdfEntity { NSRSBH = "N3", DeliveryStatus = "全部" }, 1, 2, out total, null));

            var first = repository.DownloadPdfGetFirstByFileName("a.pdf");
            first.FPQQLSH = "REQ-1";
            repository.Update(first);
            manager.Commit();
            Assert.Equal("REQ-1", repository.Get("a.FILENAME='a.pdf'").Single().FPQQLSH);
            Assert.Equal(new[] { "b.pdf", "a.pdf" }, repository.GetList("a.NSRSBH='N3'", "a.FILENAME desc", 0, 5).Select(item => item.FILENAME));
            repository.Remove(first);
            manager.Commit();
            Assert.Null(repository.DownloadPdfGetFirstByFileName("a.pdf"));
        }

        [Fact]
        public void PushHistoryIsPagedByTaxpayerAndDates()
        {
            var downloads = new DownloadPdfRepository(manager.Context);
            downloads.PersistNewItem(new DownloadPdfEntity { NSRSBH = "N4", FILENAME = "d.pdf", FPDM = "D", FPHM = "4", OPERATEDATE = DateTime.Now });
            var pdf = downloads.DownloadPdfGetFirstByFileName("d.pdf");
            var repository = new PushHistoryRepository(manager.Context);
            repository.Add(new PushHistoryEntity { DownPdfID = pdf.ID, FPTSLSH = "S1", Mail = "x@example.com", OPERATEDATE = new DateTime(2026, 11, 1) });
            repository.Add(new PushHistoryEntity { DownPdfID = pdf.ID, FPTSLSH = "S2", Mail = "y@example.com", OPERATEDATE = new DateTime(2026, 12, 1) });
            manager.Commit();
            int total;
            var page = repository.GetListPushHistory(10, 0, "N4", new DateTime(2026, 11, 15), null, out total);
            Assert.Equal(1, total);
            Assert.Equal("S2", page.Single().FPTSLSH);
            Assert.Equal(2, repository.GetMailHistoryList("4", "D").Count);
            var latest = repository.GetHistoryEntity("4", "D").First();
            latest.Mail = "z@example.com";
            repository.Update(latest);
            manager.Commit();
            Assert.True(repository.Exists("Mail='z@example.com'"));
            repository.Remove(latest);
            manager.Commit();
            Assert.Single(repository.GetList("1=1", "ID"));
        }
    }
}
