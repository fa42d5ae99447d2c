using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace elriDor
{
    /// <summary>
    /// AES-256-CBC with PKCS7 padding. The key is the SHA-256 of the key string and the IV the MD5
    /// of it, so the same plain text and key always give the same Base64 cipher text (encrypted
    /// values are matched in SQL). An empty cipher text (a missing value) decrypts to "".
    /// </summary>
    public class AESEncDecryption
    {
        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? "");
            using (SHA256 sha = SHA256.Create()) aes.Key = sha.ComputeHash(keyBytes);
            using (MD5 md5 = MD5.Create()) aes.IV = md5.ComputeHash(keyBytes);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        public string AesEncryptString(string plainText, string key)
        {
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText ?? "");
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string AesDecryptString(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return "";
            }
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
