// Stand-in for the WPF Toolkit's AutoCompleteBox (assembly System.Windows.Controls.Input.Toolkit), not
// served by any package registry here: an editable ComboBox that raises Populating as the text changes
// and, on PopulateComplete, shows the items that pass the filter. Only the members the client uses.
using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    public delegate void PopulatingEventHandler(object sender, PopulatingEventArgs e);

    public enum AutoCompleteFilterMode
    {
        None,
        StartsWith,
        Contains,
        Custom,
    }

    public class PopulatingEventArgs : RoutedEventArgs
    {
        public PopulatingEventArgs(string parameter)
        {
            Parameter = parameter;
        }

        /// <summary>
        /// The text the suggestions are for.
        /// </summary>
        public string Parameter { get; private set; }

        /// <summary>
        /// Set by a handler that fills the items itself and calls PopulateComplete.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public class AutoCompleteBox : ComboBox
    {
        public AutoCompleteBox()
        {
            IsEditable = true;
            IsTextSearchEnabled = false;
            StaysOpenOnEdit = true;
            FilterMode = AutoCompleteFilterMode.StartsWith;
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        }

        public event PopulatingEventHandler Populating;

        /// <summary>
        /// The property of an item that gives its text.
        /// </summary>
        public string ValueMemberPath
        {
            get { return TextSearch.GetTextPath(this); }
            set { TextSearch.SetTextPath(this, value); }
        }

        public AutoCompleteFilterMode FilterMode { get; set; }

        /// <summary>
        /// The filter used in Custom mode.
        /// </summary>
        public AutoCompleteFilterPredicate<object> ItemFilter { get; set; }

        /// <summary>
        /// Shows the items that match the current text.
        /// </summary>
        public void PopulateComplete()
        {
            var search = Text ?? string.Empty;
            Items.Filter = item => Matches(search, item);
            IsDropDownOpen = IsKeyboardFocusWithin && !Items.IsEmpty && search.Length > 0;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var args = new PopulatingEventArgs(Text);
            var handler = Populating;
            if (handler != null) handler(this, args);
            if (!args.Cancel) PopulateComplete();
        }

        private bool Matches(string search, object item)
        {
            switch (FilterMode)
            {
                case AutoCompleteFilterMode.Custom:
                    return ItemFilter == null || ItemFilter(search, item);
                case AutoCompleteFilterMode.StartsWith:
                    return ItemText(item).StartsWith(search, StringComparison.CurrentCultureIgnoreCase);
                case AutoCompleteFilterMode.Contains:
                    return ItemText(item).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
                default:
                    return true;
            }
        }

        private string ItemText(object item)
        {
            if (item == null) return string.Empty;
            if (string.IsNullOrEmpty(ValueMemberPath)) return item.ToString();
            var property = TypeDescriptor.GetProperties(item)[ValueMemberPath];
            var value = property == null ? null : property.GetValue(item);
            return value == null ? string.Empty : value.ToString();
        }
    }
}
