using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using DalnoLio;

namespace SmqsLib
{
    /// <summary>
    /// Static helpers that build and expand document-number formats. The codes compared here are
    /// strings: loai_qs "2" means numbering per period, cach_tang_so "1" is monthly, "2" quarterly
    /// and "3" yearly.
    /// </summary>
    public class Func
    {
        #region Static

        /// <summary>
        /// Get format string
        /// </summary>
        /// <param name="strExpr1">Expr1</param>
        /// <param name="strExpr2">Expr2</param>
        /// <param name="append_zero">Append 0 string</param>
        /// <param name="zero_len">Length of number</param>
        /// <returns>Format string</returns>
        public static string GetFormat(string strExpr1, string strExpr2, string append_zero, int zero_len)
        {
            // With no padding the number prints with no leading zeros, and a zero prints as an
            // empty string under "#".
            string strFormat = "{0:#}";
            //Luu y bat so ky ta 0 cho phan so
            if (append_zero == "1" && zero_len > 0)
                strFormat = "{0:" + (new string('0', zero_len)) + "}";

            // The prefix and suffix are joined around the placeholder as they stand, so a literal
            // brace in either would break string.Format later.
            return strExpr1 + strFormat + strExpr2;
        }

        /// <summary>
        /// Get number string
        /// </summary>
        /// <param name="format">Format string</param>
        /// <param name="loai_qs">Loai_qs</param>
        /// <param name="cach_tang_so">Cach_tang_so</param>
        /// <param name="nam">Nam</param>
        /// <param name="thang">Thang</param>
        /// <param name="so">So</param>
        /// <returns>So ct</returns>
        public static string GetSo(
            string format, string loai_qs, string cach_tang_so, int nam, int thang, int so)
        {
            // Books that are not per period skip placeholder expansion, so any [MM], [Q] or [YY]
            // in the suffix stays as literal text.
            if (loai_qs == "" || loai_qs == "1")
                return string.Format(format, so);

            //Loai so: Ky
            string MM = string.Format("{0:00}", thang);
            // Two-digit year: 2024 becomes "2024" and then "24". A year under 1000 still pads to
            // four digits first.
            string YY = string.Format("{0:0000}", nam).Substring(2);
            // Only the placeholder that matches the restart mode is replaced. In a quarterly book
            // an [MM] stays unexpanded, and yearly mode ("3") expands only [YY].
            switch (cach_tang_so)
            {
                case "1":
                    format = format.Replace("[MM]", MM);
                    break;
                case "2":
                    format = format.Replace("[Q]", GetQuy(thang).ToString());
                    break;
            }
            // [YY] is expanded for every per-period mode, and only after the mode-specific
            // placeholder.
            format = format.Replace("[YY]", YY);
            // For example, a prefix "PC", a suffix "/[MM]/[YY]", zero_len 4, month 3, year 2024
            // and number 7 give "PC0007/03/24".
            string retVal = string.Format(format, so);
            return retVal;
        }

        /// <summary>
        /// Get expr2
        /// </summary>
        /// <param name="loai_qs">Loai_qs</param>
        /// <param name="cach_tang_so">Cach_tang_so</param>
        /// <param name="nam">Nam</param>
        /// <param name="thang">Thang</param>
        /// <param name="expr2">Expr2</param>
        /// <returns>Expr2</returns>
        public static string GetExpr2(string loai_qs, string cach_tang_so, int nam, int thang, string expr2)
        {
            // Unlike GetSo, an empty loai_qs also returns the suffix unexpanded, because only "2"
            // is treated as per period here.
            if (loai_qs != "2")
                return expr2;

            //Loai so: Ky
            int ky = thang;
            if (cach_tang_so == "2")
                ky = Func.GetQuy(thang);

            // Month and quarter both travel in ky, so the overload below decides by cach_tang_so
            // which placeholder ky fills.
            string retVal = GetExpr2(cach_tang_so, nam, ky, expr2);
            return retVal;
        }

        /// <summary>
        /// Get expr2
        /// </summary>
        /// <param name="cach_tang_so">Cach_tang_so</param>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="expr2">Expr2</param>
        /// <returns>Expr2</returns>
        public static string GetExpr2(string cach_tang_so, int nam, int ky, string expr2)
        {
            string YY = string.Format("{0:0000}", nam).Substring(2);
            switch (cach_tang_so)
            {
                case "1":
                    // Here ky is a month. It is zero-padded to two digits, so 3 becomes "03".
                    expr2 = expr2.Replace("[MM]", string.Format("{0:00}", ky));
                    break;
                case "2":
                    // Here ky is a quarter from 1 to 4 and is written without padding.
                    expr2 = expr2.Replace("[Q]", string.Format("{0}", ky));
                    break;
            }
            expr2 = expr2.Replace("[YY]", YY);
            return expr2;
        }

        /// <summary>
        /// Get quy from thang
        /// </summary>
        /// <param name="thang">Month</param>
        /// <returns>Period</returns>
        public static int GetQuy(int thang)
        {
            // Months 1–3 map to quarter 1, 4–6 to quarter 2, 7–9 to quarter 3, and 10–12 to
            // quarter 4.
            if (thang >= 1 && thang <= 3)
                return 1;
            else if (thang >= 4 && thang <= 6)
                return 2;
            else if (thang >= 7 && thang <= 9)
                return 3;
            else if (thang >= 10 && thang <= 12)
                return 4;

            // Out-of-range months give quarter 0, which is the same key used for yearly counters.
            return 0;
        }

        /// <summary>
        /// Get Period (nam, thang, quy, ngay)
        /// </summary>
        /// <param name="loai_qs">Loai quy so</param>
        /// <param name="cach_tang_so">Cach tang so</param>
        /// <param name="ngay">Date</param>
        /// <returns>Period</returns>
        public static (int nam, int ky) GetPeriod(string loai_qs, string cach_tang_so, DateTime ngay)
        {
            return GetPeriod(loai_qs, cach_tang_so, ngay.Year, ngay.Month);
        }

        /// <summary>
        /// Get Period (nam, thang, quy, ngay)
        /// </summary>
        /// <param name="loai_qs">Loai quy so</param>
        /// <param name="cach_tang_so">Cach tang so</param>
        /// <param name="nam">Nam</param>
        /// <param name="thang">Thang</param>
        /// <returns>Period</returns>
        public static (int nam, int ky) GetPeriod(string loai_qs, string cach_tang_so, int nam, int thang)
        {
            // Books that are not per period use the single counter key (0, 0), so there is one
            // running sequence for all time.
            if (loai_qs != "2")
                return (0, 0);

            switch (cach_tang_so)
            {
                case "1":
                    return (nam, thang);
                case "2":
                    return (nam, GetQuy(thang));
                // Yearly restart keeps the year and uses period 0, so each year has its own
                // counter.
                case "3":
                    return (nam, 0);
            }

            // An unknown restart mode falls back to the shared key (0, 0), the same as a book that
            // is not per period.
            return (0, 0);
        }

        /// <summary>
        /// Get dmqs info
        /// </summary>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>Row info</returns>
        public static DataRow GetInfo(string ma_qs)
        {
            // The book code is matched as given and is not trimmed, while callers later trim the
            // columns they read.
            SqlCommand cmd = new SqlCommand("SELECT * FROM dmqs WHERE ma_qs = @Ma_qs");
            cmd.Parameters.Add("@Ma_qs", SqlDbType.NVarChar).Value = ma_qs;
            DataSet ds = Sql.ExcuteReader(cmd);
            // When no book matches, this returns null. Every DataRow overload in Soct tests for
            // that null before reading columns.
            if (ds.Tables[0].Rows.Count > 0)
                return ds.Tables[0].Rows[0];
            else
                return null;
        }
        #endregion Static
    }
}
