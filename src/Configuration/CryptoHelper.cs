using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace InstalatorCore.Configuration
{
    /// <summary>
    /// Decrypts the local catalog: AES in CBC mode with PKCS7 padding, the 16-byte IV in front of
    /// the cipher text.
    /// </summary>
    public static class CryptoHelper
    {
        private const string CATALOG_KEY_PLACEHOLDER = "CATALOG_KEY_PLACEHOLDER";

        internal static byte[] Key
        {
            get
            {
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(CATALOG_KEY_PLACEHOLDER));
            }
        }

        public static string DecryptStringFromBytes(byte[] cipherText)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Key;
                aes.IV = cipherText.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherText, 16, cipherText.Length - 16));
            }
        }
    }
}
