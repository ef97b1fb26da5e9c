using System;
using System.Text;

namespace BRILELIN.InvoicePush.Helper
{
    /// <summary>
    /// Base64 of UTF-8 text.
    /// </summary>
    public static class Base64Helper
    {
        public static string Base64Encode(string source)
        {
            // null is treated as empty, so it encodes to "".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(source ?? string.Empty));
        }

        public static string Base64Decode(string result)
        {
            // Invalid Base64 throws FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(result ?? string.Empty));
        }
    }
}
