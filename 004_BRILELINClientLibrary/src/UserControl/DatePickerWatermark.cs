using System.Windows;
using System.Windows.Controls;

namespace BRILELIN.Client.Library.UserControl
{
    /// <summary>
    /// 日期框为空时显示的水印：不接收鼠标，文字有内容或获得焦点时隐藏。
    /// </summary>
    public class DatePickerWatermark : ContentControl
    {
        public DatePickerWatermark()
        {
            IsHitTestVisible = false;
            Opacity = 0.5;
            Loaded += (sender, e) =>
            {
                // The search starts at the parent because the text box is beside the watermark,
                // not inside it. It only succeeds once the visual tree is built, hence Loaded.
                var textBox = DatePickerHelper.GetTemplateChild<System.Windows.Controls.Primitives.DatePickerTextBox>(System.Windows.Media.VisualTreeHelper.GetParent(this));
                if (textBox == null) return;
                Update(textBox);
                textBox.TextChanged += (s, args) => Update(textBox);
                textBox.GotKeyboardFocus += (s, args) => Update(textBox);
                textBox.LostKeyboardFocus += (s, args) => Update(textBox);
            };
        }

        private void Update(TextBox textBox)
        {
            // Visible only while the text is empty and focus is outside the text box.
            Visibility = string.IsNullOrEmpty(textBox.Text) && !textBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
