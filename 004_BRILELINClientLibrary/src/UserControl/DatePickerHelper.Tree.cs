using System.Windows;
using System.Windows.Media;

namespace BRILELIN.Client.Library.UserControl
{
    public static partial class DatePickerHelper
    {
        /// <summary>
        /// The first element of type T in the visual tree below element, searched breadth first
        /// (the template parts of a control), or null.
        /// </summary>
        public static T GetTemplateChild<T>(DependencyObject element) where T : DependencyObject
        {
            if (element == null) return null;
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(element);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(current); index++)
                {
                    var child = VisualTreeHelper.GetChild(current, index);
                    if (child is T) return (T)child;
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        /// <summary>
        /// The first element of type T among the children of element's parent panel (where the
        /// watermark is added beside the text box), or below element itself; null when none.
        /// </summary>
        public static T FindChild<T>(DependencyObject element) where T : DependencyObject
        {
            var parent = element == null ? null : VisualTreeHelper.GetParent(element);
            if (parent != null)
            {
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
                {
                    var sibling = VisualTreeHelper.GetChild(parent, index);
                    if (sibling is T) return (T)sibling;
                }
            }
            return GetTemplateChild<T>(element);
        }
    }
}
