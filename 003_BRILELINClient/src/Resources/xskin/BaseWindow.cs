namespace BRILELIN.Client.Resources.xskin
{
    public enum MessageWindowState
    {
        Normal,
        Maximized,
    }

    public enum BaseWindowState
    {
        Normal,
        Maximized,
    }

    /// <summary>
    /// The skinned borderless window of the client's screens: MessageWindow's style, title bar and
    /// work-area maximise, with the state named BaseWindowState.
    /// </summary>
    public class BaseWindow : MessageWindow
    {
        protected new BaseWindowState MyWindowState
        {
            get { return (BaseWindowState)base.MyWindowState; }
            set { base.MyWindowState = (MessageWindowState)value; }
        }

        /// <summary>
        /// The argument is the state being left, as for MessageWindow.
        /// </summary>
        public void SetMyWindowState(BaseWindowState windowState)
        {
            SetMyWindowState((MessageWindowState)windowState);
        }
    }
}
