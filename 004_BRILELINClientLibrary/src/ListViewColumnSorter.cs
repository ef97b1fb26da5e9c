using System.Collections;
using System.Windows.Forms;

namespace BRILELIN.Client.Library.ListViewCloumnSorter
{
    /// <summary>
    /// 列表排序：按 SortColumn 列的文字比较两行，Order 为升序、降序或不排序。
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        private readonly CaseInsensitiveComparer comparer = new CaseInsensitiveComparer();

        public int SortColumn { get; set; }

        public SortOrder Order { get; set; } = SortOrder.None;

        public int Compare(object x, object y)
        {
            // With no sort order every pair compares equal, and the columns' text is not read.
            if (Order == SortOrder.None) return 0;
            var result = comparer.Compare(Text((ListViewItem)x), Text((ListViewItem)y));
            return Order == SortOrder.Ascending ? result : -result;
        }

        private string Text(ListViewItem item)
        {
            // A row with fewer subitems than SortColumn counts as empty text, so it sorts first
            // when ascending.
            return SortColumn < item.SubItems.Count ? item.SubItems[SortColumn].Text : string.Empty;
        }
    }
}
