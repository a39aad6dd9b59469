/*
 * Maps calendar dates to and from a fiscal year whose first day is the system date M_NGAY_DN, read
 * afresh through StartDate on each call. Period bounds shift a calendar month by the start month,
 * while year and period lookups step a date back by it.
 */
using System;
using DalnoLio;

namespace GarriLio
{
    public class NgayTC
    {
        private static DateTime _ngay_ct0;
        public static DateTime StartDate
        {
            get
            {
                try
                {
                    // A missing or non-DateTime value throws here; the error is swallowed and the
                    // last cached value, initially DateTime.MinValue, is returned.
                    _ngay_ct0 = (DateTime)Sys.Var["M_NGAY_DN"];
                }
                catch (Exception) { }
                return _ngay_ct0;
            }
        }

        // Ngày đầu kỳ.
        public static DateTime StartOfPeriod(int year, int period)
        {
            // Example: start 1 April, year 2024, period 1 gives 1 January plus 3 months, so 1
            // April 2024; a period outside 1–12 throws.
            if (StartDate.Month > 1)
                return new DateTime(year, period, StartDate.Day).AddMonths(StartDate.Month - 1);
            else
                return new DateTime(year, period, StartDate.Day);
        }

        // Ngày cuối kỳ.
        public static DateTime EndOfPeriod(int year, int period)
        {
            if (StartDate.Month > 1)
            {
                var date = new DateTime(year, period, StartDate.Day).AddMonths(StartDate.Month);
                return date.AddDays(-1);
            }
            else
            {
                var date = new DateTime(year, period, StartDate.Day).AddMonths(1);
                return date.AddDays(-1);
            }
        }

        // Lấy ngày đầu năm tài chính.
        public static DateTime GetStartDate(DateTime date)
        {
            // Zero-padded MMdd strings compare in calendar order, so dates on or after the start
            // month and day fall in this fiscal year.
            if (date.ToString("MMdd").CompareTo(StartDate.ToString("MMdd")) >= 0)
                return new DateTime(date.Year, StartDate.Month, StartDate.Day);
            else
                return new DateTime(date.Year - 1, StartDate.Month, StartDate.Day);
        }

        // Lấy năm tài chính.
        public static int GetYearOfDate(DateTime date)
        {
            DateTime dauNam = GetStartDate(date);
            // Example: start 1 April, date 15 March 2025; 15 is not below 1, so it steps back 2
            // months to January 2025.
            if (date.Day < dauNam.Day)
                return date.AddMonths(-dauNam.Month).Year;
            else
                return date.AddMonths(-dauNam.Month + 1).Year;
        }

        // Lấy tháng tài chính.
        public static int GetPeriodOfDate(DateTime date)
        {
            DateTime dauNam = GetStartDate(date);
            if (date.Day < dauNam.Day)
                return date.AddMonths(-dauNam.Month).Month;
            else
                return date.AddMonths(-dauNam.Month + 1).Month;
        }
    }
}
