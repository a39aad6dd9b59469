using System.Security.Cryptography;
using System.Text;

namespace DataAnalysis
{
    /// <summary>
    /// The e-invoice key pair (RSA, keys in .NET XML form) and the MD5 form of a text.
    /// </summary>
    public class Crypto
    {
        public static void CreateRSAKeys(ref string publicKey, ref string privateKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                publicKey = rsa.ToXmlString(false);
                privateKey = rsa.ToXmlString(true);
            }
        }

        /// <summary>MD5 of the UTF-8 text as 32 lowercase hex digits.</summary>
        public static string Encode(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
