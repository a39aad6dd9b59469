/*
 * Provides small reversible transforms for bytes and characters, together with a sampling routine,
 * an MD5 hex digest, table-driven character substitution and base encoding over a character table.
 * ReconstructPayload chains two of them: it adds the key to the data with ApplyKeyedAdd, then
 * thins the result with SampleBytes. ShiftPrintable and XorWithKey build their key the same way,
 * from the lowercased unit key followed by cDESkey. The only shared state is a set of read-only
 * static tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SysLib {

    /// <summary>
    /// 加密
    /// </summary>
    class SmEncrypt {
        #region
        //编码用字符表
        private static readonly char[] _allChar = "ZKDYTto1XfwcMU7ihqsPNb6QJ23F9l4uCxGHjIA8neLWR5pOvDyTSVry0a_mzEBg".ToArray();
        /// <summary>
        /// This length is the radix used by EncodeBase.
        /// </summary>
        private static readonly int _allCharLen = _allChar.Length;

        //字符加密的密匙
        internal static readonly string  cDESkey= "8(i#~@L]/`Iy'u*$?5_<>$7$G_AQ_U9aUk{3<+iMu?& kfv`Y0^qb-Gzc(?[S%g";

        /// <summary>
        /// For each i from 1, every character listed in ck[i] is replaced by the character ck[0][i
        /// - 1].
        /// </summary>
        private static readonly string[] ck = new string[] { "!@t", "ashep^rdyj695-@s7*", "MD@$", ")shfl5s7f63#lkts#f$", "13fl#f$pqo", "zlqodi", "#_=vk^w~","pld2_!X@#", "39^fldg-=sdv", "2!0fl$*g!Lgf", "phb@_k", "8ds_sh@", "t", "sfs7~jfl&d", "tn0E@"};
        #endregion
        /// <summary>
        /// 用默认UTF8编码将字符串转换成字节数组
        /// </summary>
        /// <param name="str">原串</param>
        /// <returns></returns>
        internal static byte[] EncodeUtf8(string str) {
            // UTF8Encoding built with no arguments emits no byte order mark and, when decoding,
            // replaces invalid bytes instead of throwing.
            System.Text.UTF8Encoding converter = new UTF8Encoding();
            return converter.GetBytes(str);
        }

        /// <summary>
        /// 用默认UTF8编码将字节数组转换成字符串
        /// </summary>
        /// <param name="byte1">原字节数组</param>
        /// <returns></returns>
        internal static string DecodeUtf8(byte[] byte1) {
            System.Text.UTF8Encoding converter = new UTF8Encoding();
            string str = converter.GetString(byte1);
            return str;
        }

        /// <summary>
        /// 用自定义密匙按字节加减，加密解密字节数组
        /// </summary>
        /// <param name="str_input">输入字节数组</param>
        /// <param name="str_key">输入密匙</param>
        /// <param name="str_type">加密方式</param>
        /// <returns></returns>
        internal static byte[] ApplyKeyedAdd(byte[] str_input, byte[] str_key, int str_type) {
            // Any positive type adds the key and zero or negative subtracts it, so calls with 1
            // and -1 undo each other. For example, 250 + 10 gives 260 % 256 = 4, and 4 - 10 + 256
            // gives back 250.
            str_type = str_type > 0 ? 1 : -1;
            byte[] str = new byte[str_input.Length];
            byte[] key = new byte[str_key.Length];
            // The inputs are copied, so the caller's arrays are left unchanged.
            Buffer.BlockCopy(str_input, 0, str, 0, str_input.Length);  //复制一份字符数组
            Buffer.BlockCopy(str_key, 0, key, 0, str_key.Length);
            byte bKey;
            for (int i = 0; i < str.Length; i++) {
                // The key repeats cyclically. An empty key makes i % key.Length throw
                // DivideByZeroException unless the input is also empty.
                bKey = key[i % key.Length];
                str[i] = (byte)((256 + str[i] + (str_type) * bKey) % 256);
            }
            return str;
        }

        /// <summary>
        /// 用单位密匙加密字符串
        /// </summary>
        /// <param name="text">目标字串</param>
        /// <param name="unitKey">单位密匙</param>
        /// <param name="direction">方向： 加密 = 0，解密 = 其他值 ，加密解密作用刚好相反</param>
        /// <returns></returns>
        internal static string ShiftPrintable(string text, string unitKey, int direction) {
            char[] ucs2Arr = text.ToCharArray();
            char[] keyArr = (Convert.ToString(unitKey).ToLower() + cDESkey).ToCharArray();
            // Direction 0 adds the key and any other value subtracts it.
            direction = direction == 0 ? 1 : -1;
            string result = "";
            int i = 0;
            for (i = 0; i < ucs2Arr.Length; i++) {
                char keyItem = keyArr[i % keyArr.Length];
                char ucs2Item = ucs2Arr[i];
                // The result wraps within the 224 codes from 32 to 255, and the (byte) casts keep
                // only the low 8 bits of each char. For example, 'A' (65) with key 'b' (98) gives
                // (33 + 66 + 224) % 224 + 32 = 131, and the reverse direction maps 131 back to 65.
                // Only characters coded 32 to 255 round-trip.
                char po = (char)((((byte)ucs2Item - 32 + direction * ((byte)keyItem - 32)) + 224) % 224 + 32);
                result += po;
            }
            return result;
        }

        /// <summary>
        /// 用单位密匙加密字符数组
        /// </summary>
        /// <param name="data">目标数组</param>
        /// <param name="unitKey">单位密匙</param>
        /// <returns></returns>
        internal static byte[] XorWithKey(byte[] data, string unitKey = "") {
            char[] keyArr = (Convert.ToString(unitKey).ToLower() + cDESkey).ToCharArray();
            byte[] result = new byte[data.Length];
            int i = 0;
            for (i = 0; i < data.Length; i++) {
                int keyItem = keyArr[i % keyArr.Length];
                int ss = data[i];
                // XOR with the same key undoes itself, so one method both encrypts and decrypts.
                // The cast keeps the low 8 bits of the key char.
                result[i] = (byte)(ss ^ keyItem);
            }
            return result;
        }

        /// <summary>
        /// 求二重余数加密
        /// </summary>
        /// <param name="data">传入字符数组</param>
        /// <param name="modulus">基本数</param>
        /// <returns></returns>
        internal static byte[] SampleBytes(byte[] data, int modulus) {
            List<byte> sampled = new List<byte>();
            int i = 0;
            byte prev = 0; byte next = 0;
            while (i < data.Length) {
                prev = data[i];
                next = (i + 1 < data.Length) ? data[i + 1] : (byte)0;
                sampled.Add(prev);
                if (next != 0) sampled.Add(next);
                // Each pass keeps two bytes and then skips 1 + (prev + next) % modulus further
                // bytes. For example, 10 and 20 with modulus 7 advance i by 3 + 2 = 5. A zero next
                // byte is not kept, the result cannot be inverted, and modulus 0 throws.
                i += 2 + 1 + (prev + next) % (modulus);
            }
            return sampled.ToArray();
        }

        /// <summary>
        /// md5 加密
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal static string ComputeMd5Hex(byte[] data) {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] result = md5.ComputeHash(data);
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < result.Length; i++) {
                // "X2" yields two uppercase hex digits per byte, so the 16-byte MD5 digest becomes
                // 32 characters.
                str.Append(result[i].ToString("X2"));
            }
            return str.ToString();
        }

        /// <summary>
        /// 还原前端 字符数组的加密 返回回去
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ApplyLookupTables(string text) {
            for (int i = 1; i < ck.Length; i++) {
                // Replacements run in order, so a later round can rewrite characters produced by
                // an earlier one.
                for (int j = 0; j < ck[i].Length; j++) text = text.Replace(ck[i][j], ck[0][i - 1]);
            }
            return text;
        }

        /// <summary>
        /// 用二重余数加密
        /// </summary>
        /// <param name="data">文件代码</param>
        /// <param name="key"></param>
        /// <param name="modulus"></param>
        /// <param name="option"></param>
        /// <returns></returns> 
        internal static byte[] ReconstructPayload(byte[] data, byte[] key, int modulus, int option) {
            // Inputs shorter than 3 bytes yield null rather than an array.
            if (data.Length < 3) return null; //文件头太短
            byte[] vc;
            byte[] result = ApplyKeyedAdd(data, key, 1);
            vc = SampleBytes(result, modulus);
            return vc;
        }

        /// <summary>
        /// 余数 
        /// </summary>
        /// <param name="divisor"></param>
        /// <returns></returns>
        internal static int HundredModulo(int divisor) {
            // A negative divisor gives -1 and zero throws DivideByZeroException. For example, 7
            // gives 100 % 7 = 2.
            if (divisor < 0) return -1;
            return 100 % divisor;
        }

        /// <summary>
        /// 按字符表进制编码
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal static string EncodeBase(long value) {
            List<long> digits = new List<long>();
            while (true) {
                // Digits are collected least significant first and then reversed. The loop
                // continues while value is at least the radix, so 0 encodes as the single
                // character _allChar[0]. A negative value would produce a negative index.
                long digit = value % (_allCharLen);
                digits.Add(digit);
                if (value > digit) value /= (_allCharLen); else break;
            }
            digits.Reverse();
            return (String.Concat(digits.Select(x => _allChar[x]).ToArray()));
        }
    }
}
