namespace BRILELIN.InvoicePush.DataObjects
{
    public static class APPConfig
    {
        /// <summary>
        /// The client's folder (that of its registered exe, with a trailing separator).
        /// </summary>
        public static string DZFPPath { get; set; }
    }
}
