using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ems.utilities.Functions
{
    /// <summary>
    /// Blob storage and token helpers of the controllers.
    /// </summary>
    public class Fnazurestorage
    {
        /// <summary>AES-256 with the key made from appSetting TokenEncryptionKey; the random IV leads the Base64 text.</summary>
        public string EncryptData(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = TokenKey();
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public string DecryptData(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = TokenKey();
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        /// <summary>The document's bytes, sent as the response body of a download.</summary>
        public byte[] ConvertDocumentToByteArray(MemoryStream document, string file_name, string extension)
        {
            return document.ToArray();
        }

        private static byte[] TokenKey()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["TokenEncryptionKey"]));
        }
    }
}
