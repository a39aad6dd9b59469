using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using DalnoLio;

namespace SmqsLib
{
    /// <summary>
    /// Public entry points that take either a date, or a year and month, plus either a book code or
    /// its dmqs row. The code overloads look the row up on every call.
    /// </summary>
    public class Soct
    {
        #region Static

        /// <summary>
        /// Get next number
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>Number</returns>
        public static string GetNext(DateTime ngay, string ma_qs)
        {
            return GetNext(ngay.Year, ngay.Month, Func.GetInfo(ma_qs));
        }

        /// <summary>
        /// Get next number
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="r">Info</param>
        /// <returns>Number</returns>
        public static string GetNext(DateTime ngay, DataRow r)
        {
            return GetNext(ngay.Year, ngay.Month, r);
        }

        /// <summary>
        /// Get next number
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>Number</returns>
        public static string GetNext(int nam, int thang, string ma_qs)
        {
            return GetNext(nam, thang, Func.GetInfo(ma_qs));
        }

        /// <summary>
        /// Get next number
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <returns>Number</returns>
        public static string GetNext(int nam, int thang, DataRow r)
        {
            // With no book row there is no number, so the caller gets an empty string rather than
            // an exception.
            if (r == null)
                return "";

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            //Get period
            (int nam, int ky) period = Func.GetPeriod(loai_qs, cach_tang_so, nam, thang);

            //Get num
            int num = QsHelper.GetNext(period.nam, period.ky, ma_qs);
            // A counter result of 0 falls back to the book's so_ct1 column.
            if (num == 0)
                num = DalnoLio.Sys.Data.ToInt(r["so_ct1"]);

            //Return format sochung tu
            return Format(nam, thang, r, num);
        }

        /// <summary>
        /// Get last num
        /// </summary>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns></returns>
        public static int GetLastNum(string ma_qs)
        {
            return QsHelper.GetLastNum(ma_qs);
        }

        /// <summary>
        /// Update curso_ct
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="curso_ct">Curso_ct</param>
        /// <returns>Number</returns>
        public static string GetUpdate(DateTime ngay, string ma_qs, string curso_ct)
        {
            // When curso_ct is blank this behaves like GetNext. Otherwise the number is kept and
            // only the period parts are reformatted for the date.
            return GetUpdate(ngay.Year, ngay.Month, Func.GetInfo(ma_qs), curso_ct);
        }

        /// <summary>
        /// Update curso_ct
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="r">Info</param>
        /// <param name="curso_ct">Curso_ct</param>
        /// <returns>Number</returns>
        public static string GetUpdate(DateTime ngay, DataRow r, string curso_ct)
        {
            return GetUpdate(ngay.Year, ngay.Month, r, curso_ct);
        }

        /// <summary>
        /// Update curso_ct
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="curso_ct">Curso_ct</param>
        /// <returns>Number</returns>
        public static string GetUpdate(int nam, int thang, string ma_qs, string curso_ct)
        {
            return GetUpdate(nam, thang, Func.GetInfo(ma_qs), curso_ct);
        }

        /// <summary>
        /// Update curso_ct
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <param name="curso_ct">Curso_ct</param>
        /// <returns>Number</returns>
        public static string GetUpdate(int nam, int thang, DataRow r, string curso_ct)
        {
            // An empty or whitespace current number is treated as "none yet" and a new one is
            // issued.
            if (curso_ct == null || curso_ct.Trim() == "")
                return GetNext(nam, thang, r);

            if (r == null)
                return "";

            //Get num
            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();
            // Books that are not per period never reformat, so the typed number is returned
            // unchanged.
            if (loai_qs != "2")
                return curso_ct;

            // The number is parsed back out of curso_ct and then re-rendered with this date's
            // month, quarter and year.
            int num = GetNumber(r, curso_ct);

            //Return format sochung tu
            return Format(nam, thang, r, num);
        }

        /// <summary>
        /// Get soct formats
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <param name="num">Number</param>
        /// <returns>Soct</returns>
        public static string Format(int nam, int thang, DataRow r, int num)
        {
            // Every column read below must exist in the dmqs row, or the indexer throws.
            if (r == null)
                return "";

            //Get num            
            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            string strExpr1 = r["expr1"].ToString().Trim();
            string strExpr2 = r["expr2"].ToString().Trim();
            string append_zero = r["append_zero"].ToString().Trim();
            // zero_len only pads when append_zero is "1". See Func.GetFormat.
            int zero_len = DalnoLio.Sys.Data.ToInt(r["zero_len"]);

            string format = Func.GetFormat(strExpr1, strExpr2, append_zero, zero_len);
            string retVal = Func.GetSo(format, loai_qs, cach_tang_so, nam, thang, num);
            return retVal;
        }

        /// <summary>
        /// Check valid format
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <returns>Valid or not (True/False)</returns>
        public static bool IsValid(DateTime ngay, string ma_qs, string so_ct)
        {
            return IsValid(ngay.Year, ngay.Month, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Check valid format
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        /// <returns>Valid or not (True/False)</returns>
        public static bool IsValid(int nam, int thang, DataRow r, string so_ct)
        {
            // With no book, or no number typed, the check passes. Only a number that exists is
            // compared against the format.
            if (r == null)
                return true;

            if (string.IsNullOrEmpty(so_ct))
                return true;

            so_ct = so_ct.Trim();
            // Validation is a round trip: parse the number, re-render it for this date, and
            // require an exact match. For example, "PC0007/03/24" is valid for March 2024 but not
            // for April.
            int num = GetNumber(r, so_ct);
            string soct = Format(nam, thang, r, num);
            return so_ct == soct;
        }

        /// <summary>
        /// Check exist
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <returns>Exist or not (True/False)</returns>
        public static bool IsExist(string stt_rec, string ma_qs, string so_ct)
        {
            return QsHelper.IsExist(stt_rec, ma_qs, so_ct);
        }

        /// <summary>
        /// Get last so_ct
        /// </summary>
        /// <param name="ma_qs">Ma_qs</param>
        /// <returns>So_ct</returns>
        public static string GetLastSoct(string ma_qs)
        {
            return QsHelper.GetLastSoct(ma_qs);
        }

        /// <summary>
        /// Get number from quy so, so_ct
        /// </summary>
        /// <param name="ma_qs">Ma quy so</param>
        /// <param name="so_ct">So chung tu</param>
        /// <returns>Number</returns>
        public static int GetNumber(string ma_qs, string so_ct)
        {
            return GetNumber(Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Get number from quy so, so_ct
        /// </summary>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So chung tu</param>
        /// <returns>Number</returns>
        public static int GetNumber(DataRow r, string so_ct)
        {
            if (r == null)
                return 0;

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();
            string strExpr1 = r["expr1"].ToString().Trim();
            string strExpr2 = r["expr2"].ToString().Trim();

            return GetNumber(ma_qs, so_ct, loai_qs, cach_tang_so, strExpr1, strExpr2);
        }

        /// <summary>
        /// Get number from quy so, so_ct
        /// </summary>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        /// <param name="loai_qs">Loai_qs</param>
        /// <param name="cach_tang_so">cach_tang_so</param>
        /// <param name="strExpr1">StrExpr1</param>
        /// <param name="strExpr2">StrExpr2</param>
        /// <returns>Number</returns>
        public static int GetNumber(
            string ma_qs,
            string so_ct,
            string loai_qs,
            string cach_tang_so,
            string strExpr1,
            string strExpr2
            )
        {
            // Throws on a null so_ct. The DataRow callers pass their argument through without a
            // null check.
            so_ct = so_ct.Trim();
            // The suffix is stripped using fixed placeholder values rather than the document's
            // real date, so only the suffix's length matters, not its text.
            int nam = 2024, ky = 1;
            //Cat expr1
            if (strExpr1 != "" && so_ct.StartsWith(strExpr1))
                so_ct = so_ct.Substring(strExpr1.Length);

            //Cat expr2
            if (loai_qs == "" || loai_qs == "1")
            {
                // The fixed suffix is removed only when it actually ends the string.
                if (strExpr2 != "" && so_ct.EndsWith(strExpr2))
                    so_ct = so_ct.Substring(0, so_ct.Length - strExpr2.Length);
            }
            else if (loai_qs == "2")
            {
                //Loai so: Ky
                string MM = string.Format("{0:00}", ky);
                string YY = string.Format("{0:0000}", nam).Substring(2);
                switch (cach_tang_so)
                {
                    case "1":
                        strExpr2 = strExpr2.Replace("[MM]", MM);
                        break;
                    case "2":
                        strExpr2 = strExpr2.Replace("[Q]", Func.GetQuy(ky).ToString());
                        break;
                }
                strExpr2 = strExpr2.Replace("[YY]", YY);
                // The expanded suffix's length is cut from the end without comparing its text.
                // With "/[MM]/[YY]" that removes 6 characters, so "0007/03/24" leaves "0007".
                if (strExpr2 != "" && so_ct.Length > strExpr2.Length)
                    so_ct = so_ct.Substring(0, so_ct.Length - strExpr2.Length);
            }
            // Whatever remains is parsed as the number. Non-numeric leftovers go to TryToInt.
            return DalnoLio.Sys.Data.TryToInt(so_ct);
        }


        /// <summary>
        /// Delete soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        public static void Delete(string stt_rec)
        {
            QsHelper.Delete(stt_rec);
        }

        /// <summary>
        /// Delete soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_qs">Ma_qs</param>
        public static void Delete(string stt_rec, string ma_qs)
        {
            QsHelper.Delete(stt_rec, ma_qs);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ngay">Ngay_ct</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void Save(string stt_rec, string ma_ct, DateTime ngay, string ma_qs, string so_ct)
        {
            Save(stt_rec, ma_ct, ngay.Year, ngay.Month, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ngay">Ngay_ct</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void Save(string stt_rec, string ma_ct, DateTime ngay, DataRow r, string so_ct)
        {
            Save(stt_rec, ma_ct, ngay.Year, ngay.Month, r, so_ct);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void Save(string stt_rec, string ma_ct, int nam, int thang, string ma_qs, string so_ct)
        {
            Save(stt_rec, ma_ct, nam, thang, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void Save(string stt_rec, string ma_ct, int nam, int thang, DataRow r, string so_ct)
        {
            if (r == null)
                return;

            // Save records the used number and also advances the period counter for the date. The
            // overload without a date records only the number.
            int num = GetNumber(r, so_ct);

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            //Get period
            (int nam, int ky) period = Func.GetPeriod(loai_qs, cach_tang_so, nam, thang);

            // Book rows that are not per period store under the counter key (0, 0).
            QsHelper.Add(stt_rec, ma_ct, period.nam, period.ky, ma_qs, so_ct, num);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void Save(string stt_rec, string ma_ct, string ma_qs, string so_ct)
        {
            Save(stt_rec, ma_ct, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Save soct
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void Save(string stt_rec, string ma_ct, DataRow r, string so_ct)
        {
            if (r == null)
                return;

            // The period and type values read below are not used. Only the number and the book
            // code are passed on.
            int num = GetNumber(r, so_ct);

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            QsHelper.Save(stt_rec, ma_ct, ma_qs, so_ct, num);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ngay">Ngay_ct</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void Insert(string stt_rec, string ma_ct, DateTime ngay, string ma_qs, string so_ct)
        {
            Insert(stt_rec, ma_ct, ngay.Year, ngay.Month, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ngay">Ngay_ct</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void Insert(string stt_rec, string ma_ct, DateTime ngay, DataRow r, string so_ct)
        {
            Insert(stt_rec, ma_ct, ngay.Year, ngay.Month, r, so_ct);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void Insert(string stt_rec, string ma_ct, int nam, int thang, string ma_qs, string so_ct)
        {
            Insert(stt_rec, ma_ct, nam, thang, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void Insert(string stt_rec, string ma_ct, int nam, int thang, DataRow r, string so_ct)
        {
            if (r == null)
                return;

            // This uses InsertDmqssoct in place of AddDmqssoct, for numbers that already existed,
            // and still feeds the period counter.
            int num = GetNumber(r, so_ct);

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            //Get period
            (int nam, int ky) period = Func.GetPeriod(loai_qs, cach_tang_so, nam, thang);

            QsHelper.Insert(stt_rec, ma_ct, period.nam, period.ky, ma_qs, so_ct, num);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void Insert(string stt_rec, string ma_ct, string ma_qs, string so_ct)
        {
            Insert(stt_rec, ma_ct, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Insert soct saved before
        /// </summary>
        /// <param name="stt_rec">Stt_rec</param>
        /// <param name="ma_ct">Ma_ct</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void Insert(string stt_rec, string ma_ct, DataRow r, string so_ct)
        {
            if (r == null)
                return;

            // The period and type values read below are not used. No counter is touched by this
            // overload.
            int num = GetNumber(r, so_ct);

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            QsHelper.Insert(stt_rec, ma_ct, ma_qs, so_ct, num);
        }

        /// <summary>
        /// Update all last num
        /// </summary>
        /// <param name="ma_qs">Ma quy so</param>
        public static void UpdateAllLastNum(string ma_qs)
        {
            UpdateAllLastNum(Func.GetInfo(ma_qs));
        }

        /// <summary>
        /// Update all last num
        /// </summary>
        /// <param name="r">Info</param>
        public static void UpdateAllLastNum(DataRow r)
        {
            QsHelper.UpdateAllLastNum(r);
        }

        /// <summary>
        /// Update num
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="ky">Period</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so">Number</param>
        public static void Update(int nam, int ky, string ma_qs, int so)
        {
            QsHelper.Update(nam, ky, ma_qs, so);
        }

        /// <summary>
        /// Add num
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void AddLast(DateTime ngay, string ma_qs, string so_ct)
        {
            AddLast(ngay.Year, ngay.Month, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Add num
        /// </summary>
        /// <param name="ngay">Date</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void AddLast(DateTime ngay, DataRow r, string so_ct)
        {
            AddLast(ngay.Year, ngay.Month, r, so_ct);
        }

        /// <summary>
        /// Add num
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="ma_qs">Ma_qs</param>
        /// <param name="so_ct">So_ct</param>
        public static void AddLast(int nam, int thang, string ma_qs, string so_ct)
        {
            AddLast(nam, thang, Func.GetInfo(ma_qs), so_ct);
        }

        /// <summary>
        /// Add num
        /// </summary>
        /// <param name="nam">Year</param>
        /// <param name="thang">Month</param>
        /// <param name="r">Info</param>
        /// <param name="so_ct">So_ct</param>
        public static void AddLast(int nam, int thang, DataRow r, string so_ct)
        {
            if (r == null)
                return;

            // This only moves the counter for the period. No voucher record is written.
            int num = GetNumber(r, so_ct);

            string ma_qs = r["ma_qs"].ToString().Trim();
            string loai_qs = r["loai_qs"].ToString().Trim();
            string cach_tang_so = r["cach_tang_so"].ToString().Trim();

            (int nam, int ky) period = Func.GetPeriod(loai_qs, cach_tang_so, nam, thang);
            QsHelper.AddLast(period.nam, period.ky, ma_qs, so_ct, num);
        }
        #endregion Static
    }
}
