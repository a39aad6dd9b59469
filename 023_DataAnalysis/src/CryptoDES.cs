/*
 * Encrypts and decrypts strings with Triple DES in ECB mode with PKCS7 padding, using a key
 * derived from the static key field. Encrypt turns UTF-8 text into Base64 ciphertext and Decrypt
 * reverses it. Both must therefore see the same key value.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DataAnalysis
{
    public class CryptoDES
    {
        public static string Encrypt(string strText)
        {
            var UseHashing = true;
            byte[] keyArray;
            var toEncryptArray = Encoding.UTF8.GetBytes(strText);
            // UseHashing is fixed to true, so the key bytes are the MD5 hash of the key text's
            // UTF-8 bytes. That hash is 16 bytes, a length TripleDES accepts as a key.
            if (UseHashing)
            {
                var hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            else
            {
                keyArray = Encoding.UTF8.GetBytes(key);
            }

            var tdes = new TripleDESCryptoServiceProvider();


            tdes.Key = keyArray;

            tdes.Mode = CipherMode.ECB;

            tdes.Padding = PaddingMode.PKCS7;


            var cTransform = tdes.CreateEncryptor();
            var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static string Decrypt(string strText)
        {
            // Null or empty input returns an empty string before Base64 decoding is attempted.
            if (string.IsNullOrEmpty(strText)) return "";
            var UseHashing = true;
            byte[] keyArray;
            var toEncryptArray = Convert.FromBase64String(strText);
            if (UseHashing)
            {
                var hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            else
            {
                keyArray = Encoding.UTF8.GetBytes(key);
            }

            var tdes = new TripleDESCryptoServiceProvider();

            tdes.Key = keyArray;

            tdes.Mode = CipherMode.ECB;

            tdes.Padding = PaddingMode.PKCS7;
            var cTransform = tdes.CreateDecryptor();
            var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Both methods read this at each call. Text encrypted under one value cannot be decrypted
        /// correctly under another.
        /// </summary>
        public static string key = "<encryption-key>";
    }
}
