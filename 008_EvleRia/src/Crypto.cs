using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvreDex.Crypto
{
    /// <summary>
    /// Partner 4's portal envelope: RSA (keys in .NET XML form) for the identifiers and keys, AES
    /// under the network key for the data.
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// AES-256 with the SHA-256 of key; the random IV leads the Base64 text.
        /// </summary>
        public static string AESEncrypt(string plainText, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey(key);
                aes.GenerateIV();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    byte[] cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] all = new byte[aes.IV.Length + cipher.Length];
                    aes.IV.CopyTo(all, 0);
                    cipher.CopyTo(all, aes.IV.Length);
                    return Convert.ToBase64String(all);
                }
            }
        }

        public static string AESDecrypt(string cipherText, string key)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey(key);
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, iv.Length, all.Length - iv.Length));
            }
        }

        public static string RSAEncrypt(string publicKey, string plainText)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(plainText), false));
            }
        }

        public static string RSADecrypt(string privateKey, string cipherText)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(cipherText), false));
            }
        }

        private static byte[] AesKey(string key)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        }
    }
}
