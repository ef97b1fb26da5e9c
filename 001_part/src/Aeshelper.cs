/*
 * Encrypts and decrypts text with AES (Rijndael, 128-bit block) in CBC mode with PKCS7 padding,
 * using the UTF-8 bytes of a key string and a fixed IV. The two directions are not symmetric in
 * form. Encrypt returns raw cipher bytes, while Decrypt expects Base64 text and returns the UTF-8
 * plaintext.
 */
namespace 增值税电子普通发票软件
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    internal class AesHelper
    {
        private const string PublicKey = "YOUR_AES_KEY_16B";
        private const string Iv = "YOUR_AES_KEY_16B";

        public static byte[] Encrypt(string str)
        {
            return Encrypt(str, "YOUR_AES_KEY_16B");
        }

        public static string Decrypt(string str)
        {
            return Decrypt(str, "");
        }

        /// <summary>
        /// The UTF-8 key must come to 16, 24 or 32 bytes, or setting Key throws a
        /// CryptographicException. Equal plaintext and key always give equal ciphertext, because
        /// the IV never changes.
        /// </summary>
        public static byte[] Encrypt(string str, string key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            byte[] buffer2 = Encoding.UTF8.GetBytes(str);
            RijndaelManaged managed = new RijndaelManaged();
            managed.Key = bytes;
            managed.Mode = CipherMode.CBC;
            managed.Padding = PaddingMode.PKCS7;
            managed.IV = Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B");
            ICryptoTransform transform = managed.CreateEncryptor();
            return transform.TransformFinalBlock(buffer2, 0, buffer2.Length);
        }

        public static string Decrypt(string str, string key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            // Input that is not valid Base64 throws a FormatException here, before any decryption
            // is tried.
            byte[] inputBuffer = Convert.FromBase64String(str);
            RijndaelManaged managed = new RijndaelManaged();
            managed.Key = bytes;
            managed.Mode = CipherMode.CBC;
            managed.Padding = PaddingMode.PKCS7;
            managed.IV = Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B");
            ICryptoTransform transform = managed.CreateDecryptor();
            byte[] buffer3 = transform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
            return Encoding.UTF8.GetString(buffer3);
        }
    }
}
