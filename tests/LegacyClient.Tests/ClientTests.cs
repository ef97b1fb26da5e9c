using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BRILELIN.Application.Implementations;
using BRILELIN.Client;
using BRILELIN.Client.UI;
using BRILELIN.Common.Library;
using Microsoft.Win32;
using Xunit;

namespace LegacyClient.Tests
{
    /// <summary>
    /// The client's own code (003): first-run setup, and the Windows Forms folder view (it needs an
    /// X display under Mono: xvfb-run).
    /// </summary>
    [Collection("client database")]
    public class ClientTests
    {
        [Fact]
        public void FirstRunSetupImportsTheRegisteredTaxpayersOnce()
        {
            // ClientDatabase creates the file, sets its key and runs the table scripts, as the
            // InitializeScript page does before it imports the taxpayers.
            using (new ClientDatabase())
            using (var key = Registry.CurrentUser.CreateSubKey(RegeditHelper.ReportKey + @"\1"))
            {
                key.SetValue("BusinessCode", CommonLibraryTests.Taxpayer);
                try
                {
                    CommonMethod.InitialNSRInfo(new ConfigImpl());
                    CommonMethod.InitialNSRInfo(new ConfigImpl());
                    Assert.Equal(new[] { CommonLibraryTests.Taxpayer }, new ConfigImpl().GetAllList().Select(config => config.NSRSBH));
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(RegeditHelper.ReportKey);
                }
            }
        }

        [Fact]
        public void TheFolderViewListsTheFolderItOpens()
        {
            var folder = Path.Combine(Path.GetTempPath(), "brilelin-pdfs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "20261201"));
            File.WriteAllText(Path.Combine(folder, "044031900111_00000001.pdf"), "%PDF-1.4");
            try
            {
                // As MainWindow builds it on each size change, then opens the taxpayer's folder.
                using (var view = new FileDirectory2(600, 400))
                {
                    view.openDirectory(folder, CommonLibraryTests.Taxpayer);
                    var list = view.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<ListView>().Single();
                    Assert.Equal(new[] { "044031900111_00000001.pdf:0", "20261201:1" },
                        list.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.ImageIndex));
                    Assert.Equal(3, list.LargeImageList.Images.Count);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
