/*
 * Static helpers that turn strings into Base64 ciphertext and back with Triple DES, and into an
 * MD5 hex digest. Encrypt and Decrypt derive their key from the shared key field, so text
 * encrypted under one value of key decrypts only while key holds that same value.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace EvleRia
{
    public class CryptoDES
    {
        /// <summary>
        /// Public and writable; changing it changes the derived key for all later Encrypt and
        /// Decrypt calls.
        /// </summary>
        public static string key = "<ENCRYPTION_KEY>";

        public static string Encrypt(string strText)
        {
            byte[] bytes;
            byte[] bytes2 = Encoding.UTF8.GetBytes(strText);
            MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
            // MD5 gives 16 bytes, which TripleDES accepts as a two-part key.
            bytes = mD5CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(key));
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = bytes;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            ICryptoTransform cryptoTransform = tripleDESCryptoServiceProvider.CreateEncryptor();
            // PKCS7 pads to the 8-byte block size and always adds at least one byte, so 5 input
            // bytes give 8 cipher bytes (12 Base64 characters) and 8 give 16 (24 characters).
            byte[] inArray = cryptoTransform.TransformFinalBlock(bytes2, 0, bytes2.Length);
            return Convert.ToBase64String(inArray, 0, inArray.Length);
        }

        public static string Decrypt(string strText)
        {
            // Null or empty input returns an empty string instead of throwing, while text that is
            // not valid Base64 throws FormatException at the conversion.
            if (string.IsNullOrEmpty(strText))
            {
                return "";
            }
            byte[] bytes;
            byte[] inputBuffer = Convert.FromBase64String(strText);
            MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
            bytes = mD5CryptoServiceProvider.ComputeHash(Encoding.UTF8.GetBytes(key));
            TripleDESCryptoServiceProvider tripleDESCryptoServiceProvider = new TripleDESCryptoServiceProvider();
            tripleDESCryptoServiceProvider.Key = bytes;
            tripleDESCryptoServiceProvider.Mode = CipherMode.ECB;
            tripleDESCryptoServiceProvider.Padding = PaddingMode.PKCS7;
            ICryptoTransform cryptoTransform = tripleDESCryptoServiceProvider.CreateDecryptor();
            byte[] bytes2 = cryptoTransform.TransformFinalBlock(inputBuffer, 0, inputBuffer.Length);
            return Encoding.UTF8.GetString(bytes2);
        }

        public static string GetHashCode(string s)
        {
            var md5Provider = new MD5CryptoServiceProvider();
            // Bytes come from code page 1252, so characters outside it are replaced before
            // hashing. The result is 32 lowercase hex characters.
            var bytes = md5Provider.ComputeHash(Encoding.GetEncoding(1252).GetBytes(s));
            var stringBuilder = new StringBuilder();
            for (var i = 0; i < bytes.Length; i++)
                stringBuilder.Append(bytes[i].ToString("x2"));
            return stringBuilder.ToString();
        }
    }
}
