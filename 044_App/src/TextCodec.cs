using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace App
{
    /// <summary>
    /// Contains shared encoding functions.
    /// </summary>
    internal class TextCodec
    {

        private static readonly char[] constantRate_sys = "G0X5,m-;1EstBgj=C_D->yi<Tke6zCL92q U8v3S?a4f.cIulr$:Jw+dHn(R@p&7WOQ%AKYbZP[V".ToArray();
        private static readonly int constantRate_sys_count = constantRate_sys.Length;

        /// <summary>
        /// Convert a string to a byte array
        /// </summary>
        /// <param name="inputTxt">string to be converted to byte array</param>
        /// <returns>byte array</returns>
        internal static byte[] ToUtf8Bytes(string inputTxt)
        {
            UTF8Encoding uTF8Encoding = new UTF8Encoding();
            return uTF8Encoding.GetBytes(inputTxt);
        }

        /// <summary>
        /// Convert a byte array to a string
        /// </summary>
        /// <param name="uTF8Byte">byte array to be converted to string</param>
        /// <returns>string</returns>
        internal static string FromUtf8Bytes(byte[] uTF8Byte)
        {
            string strTemp = "";
            UTF8Encoding uTF8Encoding = new UTF8Encoding();
            if (uTF8Byte != null)
                strTemp = uTF8Encoding.GetString(uTF8Byte);
            return strTemp;
        }

        /// <summary>
        /// Returns a random value below the given limit
        /// </summary>
        internal static int RandomBelow(int ConstantRate)
        {
            Random Rnd = new Random();
            int Iterations = 30 + Rnd.Next(50);
            int i, Total = 0;
            for (i = 0; i < Iterations; i++)
            {
                Total += Rnd.Next(ConstantRate);
            }
            return Total % ConstantRate;
        }

        /// <summary>
        /// Shifts each byte by the key to encrypt or decrypt the data
        /// </summary>
        internal static byte[] ApplyKeyStream(byte[] inputTxt, byte[] key, int Mode)
        {
            Mode = (Mode > 0 ? +1 : -1);
            byte[] encryptedTxt = new byte[inputTxt.Length];
            byte[] keybuf = new byte[key.Length];
            Buffer.BlockCopy(inputTxt, 0, encryptedTxt, 0, inputTxt.Length);
            Buffer.BlockCopy(key, 0, keybuf, 0, key.Length);

            int kKey = 0;

            for (int iIndex = 0; iIndex < encryptedTxt.Length; iIndex++)
            {
                kKey = keybuf[iIndex % keybuf.Length];
                encryptedTxt[iIndex] = (byte)((256 + encryptedTxt[iIndex] + Mode * kKey) % 256);
            }
            return encryptedTxt;
        }

        /// <summary>
        /// Pads the byte array with random filler bytes
        /// </summary>
        internal static byte[] RunLengthEncode(byte[] text, int ConstantRate)
        {
            List<byte> Enc64 = new List<byte>();
            int iIndex = 0;

            int ilength = 0;
            byte ch = 0;
            byte cl = 0;
            iIndex = 0;

            while (iIndex < text.Length)
            {
                ch = text[iIndex];
                cl = (iIndex + 1 >= text.Length) ? (byte)0 : text[iIndex + 1];

                if (cl != 0)
                {
                    Enc64.Add(ch);
                    Enc64.Add(cl);
                    //Now add bunch of random value as Js decode using % of two values
                    for (ilength = 1; ilength <= 1 + (ch + cl) % ConstantRate; ilength++)
                        Enc64.Add((byte)(32 + RandomBelow(224)));
                }
                else Enc64.Add(ch);

                iIndex += 2;
            }
            return Enc64.ToArray();
        }


        /// <summary>
        /// Removes the random filler bytes
        /// </summary>
        internal static byte[] RunLengthDecode(byte[] text, int ConstantRate)
        {
            List<byte> Dec64 = new List<byte>();
            int iIndex = 0;

            byte ch = 0;
            byte cl = 0;

            for (iIndex = 0; iIndex < text.Length;)
            {
                ch = text[iIndex];
                cl = (iIndex + 1 >= text.Length) ? (byte)0 : text[iIndex + 1];
                Dec64.Add(ch);
                if (cl != 0)
                    Dec64.Add(cl);
                iIndex = iIndex + 2 + 1 + (ch + cl) % ConstantRate;
            }
            return Dec64.ToArray();
        }


        /// <summary>
        /// Convert data to an MD5 hash
        /// </summary>
        internal static string ComputeMd5Hex(byte[] text)
        {
            if (text == null)
                return "";
            MD5 md5Hash;
            md5Hash = new MD5CryptoServiceProvider();
            byte[] md5HashT = md5Hash.ComputeHash(text);
            StringBuilder stringBuild = new StringBuilder();

            for (int i = 0; i < md5HashT.Length; i++)
            {
                stringBuild.Append(md5HashT[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            }

            return stringBuild.ToString();
        }


        /// <summary>
        /// Returns the padded and key-shifted data
        /// </summary>
        internal static byte[] PackBytes(byte[] text, byte[] key, int ConstantRate)
        {
            if (text.Length == 0)
                return (new byte[0]);
            byte[] encryptedStr;
            byte[] enc64;
            enc64 = RunLengthEncode(text, ConstantRate);
            encryptedStr = ApplyKeyStream(enc64, key, 0);
            return encryptedStr;
        }

        /// <summary>
        /// Returns the data restored from its padded and key-shifted form
        /// </summary>
        internal static byte[] UnpackBytes(byte[] text, byte[] sRateU, int ConstantRate, int wKeyCon)
        {
            if (text.Length < 3)
                return null;
            byte[] decryptedStr;
            byte[] back2Enc64;
            back2Enc64 = ApplyKeyStream(text, sRateU, 1);
            decryptedStr = RunLengthDecode(back2Enc64, ConstantRate);

            return decryptedStr;
        }

        /// <summary>
        /// Write the encoded text to a file on disk
        /// </summary>
        internal static void SaveEncodedFile(string filePath, string strQRTZ, byte[] text, int ConstantRate)
        {
            try
            {
                string dirfile = Path.Combine(filePath);
                byte[] encryptedStr = PackBytes(ToUtf8Bytes(dirfile), text, 5);
                FileStream saveFileStream = new FileStream(strQRTZ, FileMode.Create, FileAccess.ReadWrite);
                BinaryWriter binaryWrite = new BinaryWriter(saveFileStream);
                binaryWrite.Write(encryptedStr);
                binaryWrite.Close();
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Convert a text to a DataTable object
        /// </summary>
        internal static DataTable ParseXmlTable(string inputTxt)
        {
            StringReader stringRead = new StringReader(inputTxt);
            DataTable QRTZdataTable = new DataTable();
            try
            {
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                QRTZdataTable.ReadXml(XmlReader.Create(stringRead, readerSettings));
            }

            catch (Exception)
            {
                QRTZdataTable = null;
            }

            return QRTZdataTable;
        }

        /// <summary>
        /// Pads the string with random filler characters
        /// </summary>
        internal static string RunLengthEncode(string text, int ConstantRate)
        {
            string Enc64 = "";
            string fill = "";
            int iIndex = 0;

            int ilength = 0;
            byte ch = 0;
            byte cl = 0;
            iIndex = 0;

            while (iIndex < text.Length)
            {
                ch = (byte)SafeSubstring(text, iIndex, 1).ToCharArray()[0];
                cl = SafeSubstring(text, iIndex + 1, 1).Length <= 0 ? (byte)0 : (byte)SafeSubstring(text, iIndex + 1, 1).ToCharArray()[0];
                fill = "";
                if (cl != 0)
                {
                    //Now add bunch of random value as Js decode using % of two values
                    for (ilength = 1; ilength <= 1 + (ch + cl) % ConstantRate; ilength++)
                        fill = fill + (char)(32 + RandomBelow(224));
                    Enc64 = Enc64 + SafeSubstring(text, iIndex, 2) + fill;
                }
                else Enc64 = Enc64 + SafeSubstring(text, iIndex, 1);
                iIndex += 2;

            }
            return Enc64;
        }


        /// <summary>
        /// Removes the random filler characters
        /// </summary>
        internal static string RunLengthDecode(string text, int ConstantRate)
        {
            string Dec64 = "";
            int iIndex = 0;

            byte ch = 0;
            byte cl = 0;

            for (iIndex = 0; iIndex < text.Length;)
            {
                Dec64 = Dec64 + SafeSubstring(text, iIndex, 2);
                ch = (byte)text.Substring(iIndex, 1).ToCharArray()[0];
                cl = string.IsNullOrEmpty(SafeSubstring(text, iIndex + 1, 1)) ? (byte)0 : (byte)SafeSubstring(text, iIndex + 1, 1).ToCharArray()[0];
                iIndex = iIndex + 2 + 1 + (ch + cl) % ConstantRate;
            }
            return Dec64;
        }


        /// <summary>
        /// Shifts each character by the key to encrypt or decrypt the string
        /// </summary>
        internal static string ApplyTextKey(string inputTxt, string key, int Mode)
        {
            Mode = (Mode == 0 ? +1 : -1);
            string encryptedTxt = "";
            string keybuf;
            keybuf = key;

            int kKey = 0;

            for (int iIndex = 0; iIndex < inputTxt.Length; iIndex++)
            {
                kKey = keybuf.Substring(iIndex % keybuf.Length, 1).ToCharArray()[0];
                encryptedTxt = encryptedTxt + (char)((((byte)inputTxt.Substring(iIndex, 1).ToCharArray()[0] - 32) + Mode * ((byte)kKey - 32) + 224) % 224 + 32);
            }
            return encryptedTxt;
        }

        /// <summary>
        /// Returns the padded, marked and key-shifted text with a random prefix
        /// </summary>
        internal static string PackText(string text, string key, int ConstantRate)
        {
            string encryptedStr = "";
            if (string.IsNullOrEmpty(text.Trim()))
                return "";
            string mixStr;
            char rndChar = (char)(65 + RandomBelow(60));
            string firstChar = rndChar.ToString();
            rndChar = (char)(65 + RandomBelow(60));
            mixStr = firstChar + rndChar.ToString();
            encryptedStr = RunLengthEncode(text, ConstantRate);
            encryptedStr = mixStr + encryptedStr.Substring(0, encryptedStr.Length - 1) + StringTable.GetString(13828) + encryptedStr.Substring(encryptedStr.Length - 1, 1);
            encryptedStr = ApplyTextKey(encryptedStr, key, 0);

            return encryptedStr;
        }

        /// <summary>
        /// Returns the text restored from its packed form
        /// </summary>
        internal static string UnpackText(string text, string key, int ConstantRate, int wKeyCon)
        {
            text = text.Trim();
            if (text.Length < 3)
                return "";
            string decryptedStr = "";
            decryptedStr = ApplyTextKey(text, key, 1);
            if (decryptedStr.Substring(decryptedStr.Length - 2, 1).ToCharArray()[0] != 233)
                decryptedStr = StringTable.GetString(13831);
            else
            {
                decryptedStr = SafeSubstring(decryptedStr, 0, decryptedStr.Length - 2) + SafeSubstring(decryptedStr, decryptedStr.Length - 1, 1);
                decryptedStr = SafeSubstring(decryptedStr, 2);
                decryptedStr = RunLengthDecode(decryptedStr, ConstantRate);
            }

            return decryptedStr;
        }

        /// <summary>
        /// Returns a substring that is cut at the end of the string
        /// </summary>
        internal static string SafeSubstring(string text, int startIndex, int length)
        {
            string result = "";
            string source = text;
            int start = startIndex;
            int count;
            if (startIndex + length <= text.Length)
                count = length;
            else
                count = Math.Max(0, text.Length - startIndex);
            result = source.Substring(start, count);
            return result;
        }

        /// <summary>
        /// Returns the rest of the string from the given position
        /// </summary>
        internal static string SafeSubstring(string text, int startIndex)
        {
            return SafeSubstring(text, startIndex, text.Length);
        }

        /// <summary>
        /// Convert a string to Base64
        /// </summary>
        internal static string ToBase64(string plainText)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainBytes);
        }

        /// <summary>
        /// Convert a Base64 text back to a string
        /// </summary>
        internal static string FromBase64(string encodedText)
        {
            byte[] encodedBytes = Convert.FromBase64String(encodedText);
            return Encoding.UTF8.GetString(encodedBytes);
        }

        /// <summary>
        /// Convert a number to a text using the character table as digits
        /// </summary>
        internal static string ToBaseString(long value)
        {
            List<long> digits = new List<long>();
            while (true)
            {
                long digit = value % constantRate_sys_count;
                digits.Add(digit);
                if (value <= digit)
                    break;
                value /= constantRate_sys_count;
            }
            digits.Reverse();
            return new string(digits.Select(d => constantRate_sys[d]).ToArray());
        }
    }
}
