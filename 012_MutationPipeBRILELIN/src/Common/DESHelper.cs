/*
 * Encrypts text with Triple DES and returns the ciphertext as Base64. The key, plaintext and IV
 * are read as UTF-8 bytes, and any exception turns into an empty string instead of reaching the
 * caller.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MutationPipeBRILELIN.Common
{
    public sealed class DESHelper
    {

        /// <summary>
        /// 3DES加密
        /// </summary>
        /// <param name="aStrString"></param>
        /// <param name="aStrKey"></param>
        /// <param name="mode"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static string Encrypt3Des(string aStrString, string aStrKey, CipherMode mode = CipherMode.ECB, string iv = "12345678")
        {
            try
            {
                TripleDESCryptoServiceProvider DES3 = new TripleDESCryptoServiceProvider();
                // The UTF-8 key must come to 16 or 24 bytes, the sizes TripleDES accepts; any
                // other length throws here, and the catch then returns string.Empty.
                DES3.Key = Encoding.UTF8.GetBytes(aStrKey);

                DES3.Mode = mode;
                // The iv argument is only read in CBC mode, where it must encode to 8 bytes; in
                // ECB mode it is ignored.
                if (mode == CipherMode.CBC)
                    DES3.IV = Encoding.UTF8.GetBytes(iv);

                ICryptoTransform DESEncrypt = DES3.CreateEncryptor();

                byte[] Buffer = Encoding.UTF8.GetBytes(aStrString);

                return Convert.ToBase64String(DESEncrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
