/*
 * Gives dialog windows a custom title bar, taken from a control template in the application
 * resources, with its own minimise, maximise, close and drag handling. The constructor applies the
 * shared style and waits for Loaded before wiring the template parts, and at that point it also
 * reads Icon, Title, IsDisplayMin and IsDisplayMax. Maximising does not use the platform's
 * maximised state: SetMyWindowState toggles between filling the work area and a saved rectangle,
 * with MyWindowState choosing which way the next toggle goes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Shapes;

namespace BRILELIN.Client.Resources.xskin
{
    public class MessageWindow: Window
    {
        private bool isDisplayMin=true;
        private bool isDisplayMax=true;
        /// <summary>
        /// Read once at load time, so setting it after the window has loaded has no effect; the
        /// same holds for IsDisplayMax.
        /// </summary>
        public bool IsDisplayMin
        {
            get { return isDisplayMin; }
            set { isDisplayMin = value; }
        }

        public bool IsDisplayMax
        {
            get { return isDisplayMax; }
            set { isDisplayMax = value; }
        }

        protected Rect RectSizeMax,RectSizeRestore;
        /// <summary>
        /// Holds the state the next maximise click will leave, not the current one; starting at
        /// Normal makes the first click fill the work area.
        /// </summary>
        protected MessageWindowState MyWindowState = MessageWindowState.Normal;

        protected ControlTemplate windowTemplate = null;

        public MessageWindow()
        {
            InitializeStyle();
            // The parts are looked up on Loaded because FindName only finds them once the template
            // has been applied to this window.
            this.Loaded += (a, b) => { this.InitializeEvent(this.Icon, this.Title); };
            this.windowTemplate=(ControlTemplate)System.Windows.Application.Current.Resources["MessageWindowControlTemplate"];
        }

        private void InitializeStyle()
        {
            this.Style=(Style)System.Windows.Application.Current.Resources["BaseWindowStyle1"];
        }

        private void InitializeEvent(ImageSource icon,string title)
        {
            var img = (Image)this.windowTemplate.FindName("imgWinIcon1", this);
            img.Source = icon;
            img.Visibility = icon == null ? Visibility.Hidden : Visibility.Visible;

            var tbTitle = (TextBlock)this.windowTemplate.FindName("txtWinTitle1", this);
            tbTitle.Text = title;
            // With no icon the title gets a small left margin in place of the icon's space.
            tbTitle.Margin = icon == null ? new Thickness(4, 0, 0, 0) : tbTitle.Margin;

            var btnMin = (Button)this.windowTemplate.FindName("btnMin1", this);
            btnMin.Click += (a, b) => { this.WindowState = WindowState.Minimized; };

            var btnMax = (Button)this.windowTemplate.FindName("btnMax1", this);
            btnMax.Click += (a, b) => {
                // Any minimised or maximised system state is reset first, so the size and position
                // written by SetMyWindowState apply to a normal window.
                this.WindowState =WindowState.Normal;
                SetMyWindowState(MyWindowState);
            };

            var btnClose = (Button)this.windowTemplate.FindName("btnClose1", this);
            btnClose.Click += (a, b) => { this.Close(); };

            var borderTitle = (Border)this.windowTemplate.FindName("borderTitleBar1", this);
            borderTitle.MouseMove += (sender, e) => {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            };
            // A double-click on the title bar acts like a click on the maximise button, but only
            // while that button is shown.
            borderTitle.MouseLeftButtonDown += (sender, e) => {
                if (this.IsDisplayMax && e.ClickCount >= 2)
                {
                    btnMax.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };

            if (!this.IsDisplayMin)//不显示最小化
            {
                btnMin.Visibility = Visibility.Collapsed;
            }

            var rectbtnMinLine = (Rectangle)this.windowTemplate.FindName("btnMinLine1", this);
            // The separator line next to the maximise button is hidden with it.
            if (!this.IsDisplayMax)//不显示最大化
            {
                rectbtnMinLine.Visibility = Visibility.Collapsed;
                btnMax.Visibility = Visibility.Collapsed;
            }
        }

        public void SetMyWindowState(MessageWindowState windowState)
        {
            var btnMax = (Button)this.windowTemplate.FindName("btnMax1", this);
            this.MyWindowState = windowState;
            switch (this.MyWindowState)
            {
                case MessageWindowState.Normal:
                    // The current bounds are saved before filling the work area so the Maximized
                    // branch can put the window back where it was.
                    RectSizeRestore = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
                    this.Top =SystemParameters.WorkArea.Top;
                    this.Left = SystemParameters.WorkArea.Left;
                    this.Width = SystemParameters.WorkArea.Width;
                    this.Height = SystemParameters.WorkArea.Height;
                    btnMax.Background = new ImageBrush(GetImageSource("Resources/xskin/icon/rest.png"));
                    MyWindowState = MessageWindowState.Maximized;
                    break;
                case MessageWindowState.Maximized:
                    this.Left = RectSizeRestore.Left;
                    this.Top= RectSizeRestore.Top;
                    this.Width = RectSizeRestore.Width;
                    this.Height = RectSizeRestore.Height;
                    btnMax.Background = new ImageBrush(GetImageSource("Resources/xskin/icon/max.png"));
                    MyWindowState = MessageWindowState.Normal;
                    break;
                default: break;
            }
        }

        /// <summary>
        /// 从Uri获取图片内容：图片Stream
        /// </summary>
        /// <param name="sourceUri">相对路径</param>
        /// <returns></returns>
        private ImageSource GetImageSource(string sourceUri)
        {
            // The relative path is resolved against the application's own resources, not the file
            // system.
            var imageUri = new System.Uri(sourceUri, UriKind.Relative);
            StreamResourceInfo streamInfo = System.Windows.Application.GetResourceStream(imageUri);
            var myImageSourceConverter = new ImageSourceConverter();
            ImageSource imagesource = (ImageSource)myImageSourceConverter.ConvertFrom(streamInfo.Stream);
            return imagesource;
        }
    }
}
