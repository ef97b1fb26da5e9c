using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BRILELIN.Client.UI;
using Xunit;

namespace LegacyClient.Tests
{
    /// <summary>
    /// The client's Windows Forms parts (they need an X display under Mono: xvfb-run).
    /// </summary>
    public class ClientWindowTests
    {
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
                    view.openDirectory(folder, "91330100MA2TEST001");
                    var list = view.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<ListView>().Single();
                    Assert.Equal(new[] { "044031900111_00000001.pdf:0", "20261201:1" },
                        list.Items.Cast<ListViewItem>().Select(i => i.Text + ":" + i.ImageIndex).OrderBy(t => t, StringComparer.Ordinal));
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
