using System;
using System.Security.Cryptography;
using System.Text;

namespace BRILELIN.InvoicePush.Helper
{
    public static class CommonHelper
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// A random string of letters and digits of the given length (the dynamic password).
        /// </summary>
        public static string GetRandomString(int length)
        {
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            var builder = new StringBuilder(length);
            foreach (var value in bytes)
            {
                builder.Append(Characters[value % Characters.Length]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The bytes of Base64 content.
        /// </summary>
        public static byte[] GetBase64Content(string content)
        {
            return Convert.FromBase64String(content.Trim('\0', ' ', '\r', '\n'));
        }
    }
}
