/*
 * Adds an attached Watermark property to WPF DatePicker controls, which places the value as a
 * DatePickerWatermark in the panel that holds the picker's inner DatePickerTextBox. A change
 * applies at once if the picker is loaded; otherwise it waits for the Loaded event so the template
 * children can be found.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BRILELIN.Client.Library;

namespace BRILELIN.Client.Library.UserControl
{
    public static partial class DatePickerHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(object), typeof(DatePickerHelper), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnWatermarkChanged)));

        public static object GetWatermark(DatePicker datePicker)
        {
            return datePicker.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DatePicker datePicker, object value)
        {
            datePicker.SetValue(WatermarkProperty, value);
        }

        /// <summary>
        /// Non-DatePicker targets are ignored, so attaching the property elsewhere has no effect.
        /// </summary>
        private static void OnWatermarkChanged(DependencyObject b, DependencyPropertyChangedEventArgs e)
        {
            DatePicker datePicker = b as DatePicker;
            if (datePicker == null)
                return;
            if (datePicker.IsLoaded)
            {
                DatePickerHelper.ApplyWatermark(datePicker, e.NewValue);
            }
            else
            {
                RoutedEventHandler loadedHandler = null;
                // The handler unsubscribes itself, so each pending change is applied once; several
                // changes made before loading each apply in subscription order, leaving the last
                // value showing.
                loadedHandler = (p, e1)=>
               {
                   RoutedEventHandler routedEventHandler = loadedHandler;
                   datePicker.Loaded -= routedEventHandler;
                   DatePickerHelper.ApplyWatermark(datePicker, e.NewValue);
               };
                datePicker.Loaded += loadedHandler;
            }
        }

        private static void ApplyWatermark(DatePicker datePicker, object watermark)
        {
            DatePickerTextBox itemTemplate = GetTemplateChild<DatePickerTextBox>(datePicker);
            // The watermark is added to the text box's parent, so only a Panel parent, which can
            // take extra children, gets one.
            if (itemTemplate == null || !(VisualTreeHelper.GetParent(itemTemplate) is Panel))
                return;
            DatePickerWatermark child = FindChild<DatePickerWatermark>(itemTemplate);
            if (child == null)
            {
                // Only strings are wrapped in a TextBlock; other objects become the content as
                // they are.
                if (watermark is string)
                    watermark = new TextBlock { Text = (string)watermark };
                DatePickerWatermark datePickerWatermark = new DatePickerWatermark();
                datePickerWatermark.Content = watermark;
                child = datePickerWatermark;
                ((Panel)VisualTreeHelper.GetParent(itemTemplate)).Children.Add(datePickerWatermark);
            }
            else
                child.Content = watermark;
        }
    }
}
