/*
 * Holds the password policy read from the dmpass table, cached in a static instance that Setting
 * loads on first use and Reset clears. Load reads name/value rows into the numeric fields, derives
 * MinLength from Level and sets IsNewPassword when userinfo has a strongpas column. A database
 * failure leaves the defaults. The helpers test password content, and Encrypt hashes a password
 * with MD5, lower-casing it first when Level is 0.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace DalnoLio
{

    public class PaswordSetting
    {
        public static PaswordSetting Setting
        {
            get
            {
                // Load never returns null, so the cached instance is reused until Reset.
                if (_setting != null) return _setting;
                _setting = Load();
                return _setting;
            }
        }

        public static void Reset()
        { 
            _setting = null;
        }
        public int MinLength = 0;
        public int MaxLength = 0;
        public int Level = 0;
        public int MinuteLock = 0;//Number of minute to lock the account 0. No lock
        public int SpecialCharecter = 0;
        public int ChangePassLogin = 0;// 0 - Disable, Enforce user to change password after login
        public int ChangePassAfter = 0;// 0 - disable, change password after  {0} day
        public bool IsNewPassword = false;
        public int ErrorCount = 5;// 0- unlimit

        /// <summary>
        /// Characters counted as special by IsHasSpecialChar and IsStrongPass; space and double
        /// quote are not among them.
        /// </summary>
        private static readonly char[] ListSpecialCharacters = "~`!@#$%^&*()_+|-=\\<>?,./;':[]{}".ToCharArray();

        public bool IsHasUpperAndLower(string str)
        {
            // Fails when no letter changes case: "AB1" fails here, "ab1" fails on the next line,
            // "Ab1" passes.
            if (str == str.ToUpper()) return false;
            if (str == str.ToLower()) return false;
            if (str.ToUpper() == str.ToLower()) return false;

            return true;
        }

        public bool IsHasUpper(string str)
        {
            // True when lower-casing changes the string, that is when it holds an upper-case
            // letter.
            if (str == str.ToLower()) return false;
            return true;
        }

        public bool IsHasSpecialChar(string str)
        {
            return str.ToCharArray().Any(x => ListSpecialCharacters.Any(y => x == y));
        }

        public bool IsHasNumAndChar(string str)
        {
            char[] ch = str.ToCharArray();
            // Needs at least one digit and one non-digit: "123" and "abc" fail, "a1" passes, and
            // an empty string fails with a count of 0.
            int numCount = ch.Count(x => char.IsDigit(x));
            if (numCount == 0 || numCount == ch.Length) return false;
            return true;
        }
        /// <summary>
        /// Combines mixed case, a special character, and a mix of digits and other characters; e.g.
        /// "Abc#12" passes, "abc#12" fails on case.
        /// </summary>
        public static bool IsStrongPass(string str)
        {
            if (str == str.ToUpper()) return false;
            if (str == str.ToLower()) return false;
            if (str.ToUpper() == str.ToLower()) return false;

            if (!str.ToCharArray().Any(x => ListSpecialCharacters.Any(y => x == y))) return false;

            char[] ch = str.ToCharArray();
            int numCount = ch.Count(x => char.IsDigit(x));
            if (numCount == 0 || numCount == ch.Length) return false;
            return true;
        }

        static PaswordSetting _setting = null;

        public static PaswordSetting Load()
        {
            PaswordSetting setting = new PaswordSetting();
            DataSet ds = null;
            // The SELECT runs only if the dmpass table exists.
            string sql = "IF EXISTS(SELECT * FROM sys.objects WHERE name = 'dmpass' AND type = 'U')\r\n\t                                                        SELECT * FROM dmpass ORDER BY stt";
            try
            {
                // If the query fails, ds stays null. The loop below then throws, its catch returns
                // the defaults, and IsNewPassword stays false.
                ds = Sql.ExcuteReader(new SqlCommand(sql));
                
            }
            catch (System.Exception)
            {
            }
            try
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Names and values are trimmed and unknown names are ignored; rows come in stt
                    // order, so a repeated name keeps its last value.
                    string name = dr["name"].ToString().Trim();
                    string value = dr["value"].ToString().Trim();

                    switch (name)
                    {
                        // A missing row keeps the default, but a value that fails to parse sets
                        // the field to 0, because TryParse writes 0 on failure; ERRCOUNT "x" turns
                        // 5 into 0.
                        case "MINLEN":int.TryParse(value, out setting.MinLength); break;
                        case "MAXLEN":int.TryParse(value, out setting.MaxLength); break;
                        case "LEVEL":int.TryParse(value, out setting.Level);break;
                        
                        case "MINUTELOCK":int.TryParse(value, out setting.MinuteLock);break;
                        case "CHANGEPASSAFTER":int.TryParse(value, out setting.ChangePassAfter);break;
                        case "CHANGEPASSLOGIN":int.TryParse(value, out setting.ChangePassLogin);break;
                        
                        case "ERRCOUNT":int.TryParse(value, out setting.ErrorCount);break;
                    }
                }
                // A positive Level overrides MINLEN: Level 1 gives 3, Level 2 or more gives 8.
                // Level 0 or below keeps the loaded MinLength.
                if (setting.Level > 0)
                {
                    if (setting.Level < 2)
                        setting.MinLength = 3;
                    else
                        setting.MinLength = 8;

                }
                
                sql = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'userinfo' AND COLUMN_NAME = 'strongpas'";
                ds = Sql.ExcuteReader(new SqlCommand(sql));
                // The query returns one row only when userinfo has a strongpas column.
                setting.IsNewPassword = ds.Tables[0].Rows.Count > 0;
                
                
            }
            catch (System.Exception)
            {
            }

            
            return setting;
        }
        /// <summary>
        /// Reads Setting, so the first call loads the policy from the database.
        /// </summary>
        internal static string Encrypt(string password)
        {
            // At Level 0 the hash ignores case: "Secret" and "secret" hash the same.
            if (Setting.Level == 0) 
                password = password.ToLower();

            // UTF-16 little-endian bytes, two per character, are hashed.
            UnicodeEncoding encoder = new UnicodeEncoding();
            byte[] bytes = encoder.GetBytes(password);

            MD5CryptoServiceProvider cryptoService = new MD5CryptoServiceProvider();
            byte[] md5Data = cryptoService.ComputeHash(bytes);
            // The 16 hash bytes become upper-case hex pairs joined by hyphens, 47 characters in
            // all.
            return BitConverter.ToString(md5Data);

          
        }

    }

         
}
