using System.Windows;
using System.Windows.Controls;
using BRILELIN.Client.Resources.xskin;

namespace BRILELIN.Client.UI
{
    /// <summary>
    /// The "generating the PDF, please wait" popup; callers close every open one when done.
    /// </summary>
    public class PDFMessage : MessageWindow
    {
        public PDFMessage()
        {
            Title = "提示";
            Width = 300;
            Height = 120;
            Topmost = true;
            IsDisplayMin = false;
            IsDisplayMax = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock { Text = "正在生成电子发票版式文件，请稍候...", Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Opens a new popup without waiting.
        /// </summary>
        public static new void Show()
        {
            ((Window)new PDFMessage()).Show();
        }
    }
}
