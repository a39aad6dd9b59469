using System;
using DalnoLio;

namespace GarriLio
{
    public class NgayTC
    {
        #region  ngay chung tu

        /// <summary>
        /// Cached copy of the start date; it stays at the last value read successfully.
        /// </summary>
        static DateTime _ngay_ct0;
        public static DateTime StartDate
        {
            get
            {
                // If the setting is missing or is not a DateTime, the previous value is returned.
                // Before any successful read that is default(DateTime), i.e. 1 January.
                try
                {
                    _ngay_ct0 = (DateTime)Sys.Var["M_NGAY_DN"];
                }
                catch (Exception)
                {
                }
                return _ngay_ct0;
            }
        }

        /// <summary>
        /// The period is used as a calendar month (1..12) and then shifted by the start month. With
        /// a 1 April start, year 2020, period 12 gives 1 Dec 2020 + 3 months = 1 Mar 2021.
        /// StartDate.Day must exist in that month.
        /// </summary>
        public static DateTime StartOfPeriod(int year, int period)
        {
            if (StartDate.Month > 1)
            {
                return new DateTime(year, period, StartDate.Day).AddMonths(StartDate.Month - 1);
            }
            return new DateTime(year, period, StartDate.Day);
        }

        /// <summary>
        /// With a 1 April start, period 1 gives 1 Jan + 4 months - 1 day = 30 Apr.
        /// </summary>
        public static DateTime EndOfPeriod(int year, int period)
        {
            if (StartDate.Month > 1)
                return new DateTime(year, period, StartDate.Day).AddMonths(StartDate.Month).AddDays(-1);
            return new DateTime(year, period, StartDate.Day).AddMonths(1).AddDays(-1);
        }

        public static DateTime GetStartDate(DateTime date)
        {
            // "MMdd" is zero-padded, so string order matches day-of-year order. With a 1 April
            // start, 15 Mar 2021 ("0315" < "0401") gives 1 Apr 2020.
            if (date.ToString("MMdd").CompareTo(StartDate.ToString("MMdd")) >= 0) return new DateTime(date.Year, StartDate.Month, StartDate.Day);
            return new DateTime(date.Year - 1, StartDate.Month, StartDate.Day);
        }
        /// <summary>
        /// Tra ra nam cua ngay. Tuy theo tuy chon ngay bat dau nam tai chinh ma tra ra ket qua
        /// </summary>
        public static int GetYearOfDate(DateTime date)
        {
            // The fiscal year takes the calendar year in which it starts. With a 1 April start, 15
            // Mar 2021 shifts back 3 months to 15 Dec 2020, so the result is 2020.
            DateTime startDate = GetStartDate(date);
            if (date.Day < startDate.Day)
                return date.AddMonths(-startDate.Month).Year;
            return date.AddMonths(-startDate.Month + 1).Year;
        }
        /// <summary>
        /// Tra ra thang cua ngay. Tuy theo tuy chon ngay bat dau nam tai chinh ma tra ra ket qua
        /// voi ngay bat dau nam tai chinh khac 1 thi chu y den ngay 1, 2 cua thang
        /// </summary>
        public static int GetPeriodOfDate(DateTime date)
        {
            DateTime startDate = GetStartDate(date);
            if (date.Day < startDate.Day)
                return date.AddMonths(-startDate.Month).Month;
            return date.AddMonths(-startDate.Month + 1).Month;
        }
        #endregion
    }
}
