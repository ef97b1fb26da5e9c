using System.Security.Cryptography;
using System.Text;

namespace BRILELIN.Common.Library
{
    public static class Common
    {
        /// <summary>
        /// AES-128-CBC (PKCS7) of the UTF-8 text; the key is the MD5 of the given key text and the
        /// IV is zero, so the same text and key always give the same bytes (the delivery link).
        /// </summary>
        public static byte[] EncryptString(string data, string key)
        {
            using (var md5 = MD5.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty));
                aes.IV = new byte[16];
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var bytes = Encoding.UTF8.GetBytes(data ?? string.Empty);
                using (var encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
