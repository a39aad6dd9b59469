using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalnoLio
{
    /// <summary>
    /// Session values and conversions shared by the modules. Option, Var and Setting are both
    /// indexable (Sys.Option["M_NH"]) and carry the named values the modules read
    /// (Sys.Option.M_MA_THUE, Sys.Var.M_ROUND).
    /// </summary>
    public static class Sys
    {
        public static readonly OptionValues Option = new OptionValues();
        public static readonly VarValues Var = new VarValues();
        public static LocalSetting Setting = new LocalSetting(Path.Combine(Env.AppPath, "Setting.xml"));

        /// <summary>Drops every cached value, so the next read asks the SysObject again.</summary>
        public static void Reset()
        {
            Option.Clear();
            Var.Clear();
            PaswordSetting.Reset();
        }

        /// <summary>Values read by name: first from what the program loaded, then from the SysObject; cached until Reset.</summary>
        public abstract class ValueTable
        {
            readonly Dictionary<string, object> cache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            protected abstract object Load(string name);

            /// <summary>A name nobody holds reads as an empty string.</summary>
            public object this[string name]
            {
                get
                {
                    object value;
                    if (cache.TryGetValue(name, out value)) return value;
                    value = Load(name);
                    if (value == null) return "";
                    cache[name] = value;
                    return value;
                }
                set { cache[name] = value; }
            }

            public void Clear()
            {
                cache.Clear();
            }

            protected string Str(string name)
            {
                return this[name].ToString().Trim();
            }
        }

        /// <summary>Options (dmopt): StartupBase.Options, else SysObj.GetOption.</summary>
        public sealed class OptionValues : ValueTable
        {
            protected override object Load(string name)
            {
                object value;
                if (StartupBase.Options.TryGetValue(name, out value) && value != null) return value;
                return StartupBase.SysObj == null ? null : StartupBase.SysObj.GetOption(name);
            }

            public string M_2DVT_CK { get { return Str("M_2DVT_CK"); } }
            public string M_CDKH13 { get { return Str("M_CDKH13"); } }
            public string M_LOOKUP_TYPE { get { return Str("M_LOOKUP_TYPE"); } }
            public string M_TON_KHO13 { get { return Str("M_TON_KHO13"); } }
            public string M_TON_KHO13_2DVT { get { return Str("M_TON_KHO13_2DVT"); } }
            public string M_MA_NT0 { get { return Str("M_MA_NT0"); } }
            public string M_MA_THUE { get { return Str("M_MA_THUE"); } }
            public string M_QL_LOT_CK { get { return Str("M_QL_LOT_CK"); } }
            public string M_IP_TY_GIA { get { return Str("M_IP_TY_GIA"); } }
            public string M_KIEU_SO_AM { get { return Str("M_KIEU_SO_AM"); } }
            public string M_PHONE { get { return Str("M_PHONE"); } }
            public string M_TK_NH { get { return Str("M_TK_NH"); } }
        }

        /// <summary>System variables (sysvar): SysObj.GetSysVar.</summary>
        public sealed class VarValues : ValueTable
        {
            protected override object Load(string name)
            {
                return StartupBase.SysObj == null ? null : StartupBase.SysObj.GetSysVar(name);
            }

            public int M_ROUND { get { return Data.ToInt(this["M_ROUND"]); } }
            public int M_ROUND_NT { get { return Data.ToInt(this["M_ROUND_NT"]); } }
            public int M_ROUND_GIA { get { return Data.ToInt(this["M_ROUND_GIA"]); } }
            public int M_ROUND_GIA_NT { get { return Data.ToInt(this["M_ROUND_GIA_NT"]); } }
            public string M_FORMAT_STT_REC0 { get { return Str("M_FORMAT_STT_REC0"); } }
            public string M_FAST_VER { get { return Str("M_FAST_VER"); } }
            public string CustomMsgBox { get { return Str("CustomMsgBox"); } }
            public object M_THANG1 { get { return this["M_THANG1"]; } }
            public object M_THANG2 { get { return this["M_THANG2"]; } }
            public object M_KY1 { get { return this["M_KY1"]; } }
            public object M_KY2 { get { return this["M_KY2"]; } }
            public object M_NAM_THANG1 { get { return this["M_NAM_THANG1"]; } }
            public object M_NAM_THANG2 { get { return this["M_NAM_THANG2"]; } }
            public object M_NAM_KY1 { get { return this["M_NAM_KY1"]; } }
            public object M_NAM_KY2 { get { return this["M_NAM_KY2"]; } }
        }

        /// <summary>Settings kept in a local file as name/value pairs; a set value is written at once.</summary>
        public class LocalSetting
        {
            readonly string fileName;
            DataTable table;

            public LocalSetting(string fileName)
            {
                this.fileName = fileName;
            }

            DataTable Table
            {
                get
                {
                    if (table != null) return table;
                    table = new DataTable("Setting");
                    table.Columns.Add("name", typeof(string));
                    table.Columns.Add("value", typeof(string));
                    table.PrimaryKey = new[] { table.Columns[0] };
                    if (File.Exists(fileName)) table.ReadXml(fileName);
                    return table;
                }
            }

            public bool IsHas(string name)
            {
                return Table.Rows.Find(name) != null;
            }

            /// <summary>A name never set reads as an empty string.</summary>
            public string this[string name]
            {
                get
                {
                    DataRow row = Table.Rows.Find(name);
                    return row == null ? "" : row["value"].ToString();
                }
                set
                {
                    DataRow row = Table.Rows.Find(name);
                    if (row == null) Table.Rows.Add(name, value);
                    else row["value"] = value;
                    Save();
                }
            }

            public void Save()
            {
                Table.WriteXml(fileName, XmlWriteMode.WriteSchema);
            }
        }

        public static class Env
        {
            /// <summary>Folder of the running program, ending with a separator.</summary>
            public static string AppPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        }

        /// <summary>Logged-in user, from SysObj.UserInfo.</summary>
        public static class User
        {
            public static int M_User_Id { get { return Data.ToInt(StartupBase.SysObj.UserInfo.Rows[0]["user_id"]); } }
            public static string M_User_Name { get { return StartupBase.SysObj.UserInfo.Rows[0]["user_name"].ToString().Trim(); } }
        }

        /// <summary>Registration of the company, the content column of SysObj.RegInfo read by position.</summary>
        public static class Reg
        {
            static string Row(int index)
            {
                DataTable tbl = StartupBase.SysObj == null ? null : StartupBase.SysObj.RegInfo;
                if (tbl == null || tbl.Rows.Count <= index) return "";
                return tbl.Rows[index]["content"].ToString().Trim();
            }

            public static string M_TEN_CTY { get { return Row(0); } }
            public static string M_TEN_CTY2 { get { return Row(1); } }
            public static string M_DIA_CHI { get { return Row(2); } }
            public static string M_DIA_CHI2 { get { return Row(3); } }
            public static string ComType { get { return Row(10); } }
            /// <summary>Not registered unless row 6 reads "true", as ComInfo.FromTable checks.</summary>
            public static bool IsDemo { get { return !Row(6).ToUpper().Equals("TRUE"); } }
            /// <summary>Licensed per unit when the registration's row 12 holds "1".</summary>
            public static bool IsLicByUnit()
            {
                return Row(12) == "1";
            }
        }

        public static class RegInfo
        {
            public static ComInfo LoadReginfo(string ma_dvcs)
            {
                return ComInfo.FromTable(StartupBase.SysObj == null ? null : StartupBase.SysObj.RegInfo, ma_dvcs);
            }
        }

        /// <summary>Lenient conversions of cell values: null, DBNull and unreadable text give 0, false or MinValue.</summary>
        public static class Data
        {
            public static decimal ToDec(object value)
            {
                if (value == null || value == DBNull.Value) return 0;
                try { return Convert.ToDecimal(value); }
                catch (Exception) { return 0; }
            }

            public static decimal TryToDec(object value)
            {
                return ToDec(value);
            }

            public static int ToInt(object value)
            {
                return (int)Math.Truncate(ToDec(value));
            }

            public static int TryToInt(string value)
            {
                return ToInt(value);
            }

            /// <summary>True for true, a non-zero number, "1" or "true" in any case.</summary>
            public static bool ToBool(object value)
            {
                if (value == null || value == DBNull.Value) return false;
                if (value is bool) return (bool)value;
                string s = value.ToString().Trim();
                bool b;
                if (bool.TryParse(s, out b)) return b;
                return ToDec(s) != 0;
            }

            public static DateTime ToDate(object value)
            {
                if (value == null || value == DBNull.Value) return DateTime.MinValue;
                try { return Convert.ToDateTime(value); }
                catch (Exception) { return DateTime.MinValue; }
            }

            public static byte[] ReadAllBytes(string fileName)
            {
                return File.ReadAllBytes(fileName);
            }

            /// <summary>MD5 of the text's UTF-8 bytes as 32 lowercase hex digits.</summary>
            public static string GetMd5Hash(string text)
            {
                using (MD5 md5 = MD5.Create())
                    return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }

            /// <summary>MD5 of the file as 32 lowercase hex digits, as dmfile.hash_code holds it.</summary>
            public static string GetMD5HashFromFile(string fileName)
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream file = File.OpenRead(fileName))
                    return Hex(md5.ComputeHash(file));
            }

            /// <summary>The password hash that userinfo.password holds.</summary>
            public static string GetPasswordMd5Hash(string password)
            {
                return PaswordSetting.Encrypt(password);
            }

            static string Hex(byte[] bytes)
            {
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }

            /// <summary>Currencies and their exchange rates (dmnt, dmtgnt).</summary>
            public static class Dmnt
            {
                /// <summary>
                /// The rate of the currency: 1 for the base currency, else the latest rate of the
                /// exchange-rate list up to today; the given rate when the list has none.
                /// </summary>
                public static decimal GetRate(string ma_nt, decimal ty_gia)
                {
                    if ((ma_nt ?? "").Trim() == StartupBase.M_MA_NT0) return 1;
                    SqlCommand command = new SqlCommand("SELECT TOP 1 ty_gia FROM dmtgnt WHERE ma_nt = @ma_nt AND ngay_ct <= @ngay ORDER BY ngay_ct DESC");
                    command.Parameters.Add("@ma_nt", SqlDbType.VarChar).Value = (ma_nt ?? "").Trim();
                    command.Parameters.Add("@ngay", SqlDbType.SmallDateTime).Value = DateTime.Today;
                    decimal rate = ToDec(Sql.ExcuteScalar(command));
                    return rate != 0 ? rate : ty_gia;
                }
            }
        }

        public static class Func
        {
            /// <summary>
            /// What the tax portal holds on a tax code, one "key"/"value" row each (status,
            /// tinh_trang, ...); null when the look-up fails.
            /// </summary>
            public static DataTable GetMstInfo(string mst)
            {
                DataTable info = SysLib.SysUtil.TaxStatusService.GetInfo(mst);
                if (info == null) return null;
                info.Columns[0].ColumnName = "key";
                info.Columns[1].ColumnName = "value";
                return info;
            }
        }
    }
}
