// Stand-in for the WPF Toolkit's AutoCompleteBox (assembly System.Windows.Controls.Input.Toolkit), not
// served by any package registry here: an editable ComboBox that raises Populating as the text changes
// and, on PopulateComplete, shows the items that pass the custom filter. Only the members the client uses.
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    public delegate void PopulatingEventHandler(object sender, PopulatingEventArgs e);

    public enum AutoCompleteFilterMode
    {
        Custom,
    }

    public class PopulatingEventArgs : RoutedEventArgs
    {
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
        /// The filter of the items shown; all are shown while it is null.
        /// </summary>
        public AutoCompleteFilterPredicate<object> ItemFilter { get; set; }

        /// <summary>
        /// Shows the items that match the current text.
        /// </summary>
        public void PopulateComplete()
        {
            var search = Text ?? string.Empty;
            Items.Filter = item => ItemFilter == null || ItemFilter(search, item);
            IsDropDownOpen = IsKeyboardFocusWithin && !Items.IsEmpty && search.Length > 0;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var args = new PopulatingEventArgs();
            var handler = Populating;
            if (handler != null) handler(this, args);
            if (!args.Cancel) PopulateComplete();
        }
    }
}
