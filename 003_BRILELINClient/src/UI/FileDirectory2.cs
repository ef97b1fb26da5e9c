namespace BRILELIN.Client.UI
{
    /// <summary>
    /// The folder view of the main window, sized to the host it fills.
    /// </summary>
    public class FileDirectory2 : FileDirectory
    {
        public FileDirectory2(double width, double height)
        {
            Size = new System.Drawing.Size((int)width, (int)height);
        }
    }
}
