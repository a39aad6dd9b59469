/*
 * Runs the feedback step for the current menu. If the menu is in the cached lookup, a feedback
 * dialog is shown, then an alert for users whose grade is not 9100. It also supplies the string
 * decryption that Info uses for the stored sender password.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;
using System.Windows;


namespace TallaVia
{
    public class StartUp : DalnoLio.StartupBase
    {
        static string PublicKey = "N9K@R]y[/WLu,?NFP`0})00u";
        internal static FastFeedBack.UpdateLookup CachedUpdateLookup = new FastFeedBack.UpdateLookup();
        public override void Run()
        {
            Namespace = "TallaVia";
            FeedBack(Menu_Id);
        }
        void FeedBack(string Menu_id)
        {
            // Rows.Find searches by the table's primary key, so dt2 must have one. A null row
            // means the menu is not listed, and only the alert can appear.
            DataRow row = StartUp.CachedUpdateLookup.dt2.Rows.Find(Menu_id);
            if (row == null)
            {
                if (StartUp.CachedUpdateLookup.Login.UserGrade != "9100")
                    new frmAlert().ShowDialog();
            }
            else
            {
                frmFeedBack fb = frmFeedBack.NewInstance;
                fb.ShowDialog();
                if (StartUp.CachedUpdateLookup.Login.UserGrade != "9100")
                    new frmAlert().ShowDialog();
            }
        }




        public static string DecryptString(string stringToDecrypt)
        {
            bool useHashing = true;
            byte[] keyArray;
            // Input that is not valid Base64 throws FormatException before any decryption.
            byte[] toDecryptArray = Convert.FromBase64String(stringToDecrypt);
            TripleDESCryptoServiceProvider tdes;
            ICryptoTransform cTransform;
            byte[] Results;

            if (useHashing == true)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();


                // The MD5 hash is 16 bytes long, which TripleDES accepts as a key.
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(PublicKey));
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(PublicKey);

            tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            // ECB takes no IV, so the key alone decrypts every value. A wrong key or damaged data
            // usually fails the PKCS7 padding check with a CryptographicException.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            cTransform = tdes.CreateDecryptor();
            Results = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);

            return UTF8Encoding.UTF8.GetString(Results);
        }
    }
}
