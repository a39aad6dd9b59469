/*
 * Models a periodic reminder read from a settings row, whose "content" packs IsCheck, TuNgay and
 * SoNgay as "flag;start;days". The row constructor also builds the display text by passing the
 * localized notify text to NotifyHelper.GetText. IsNotify computes a date window for the current
 * month, or a name-specific one for GTTHANG, GTQUY and TNDN. It reports true only while today lies
 * inside that window and the row carries the can_view mark from NotifyHelper.CheckPermission.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace SmcbnvLib
{
    public sealed class Nhacviec : INorlevel
    {
        public string Name { get; set; }

        public bool IsCheck { get; set; }

        /// <summary>
        /// Từ ngày trong 1 tháng
        /// </summary>
        public int TuNgay { get; set; }

        /// <summary>
        /// Trigger cho đến X ngày tính từ ngày TuNgay. 
        /// </summary>
        public int SoNgay { get; set; }

        DataRow Row { get; set; }

        #region NORLEVEL Info
        
        bool IsCanView
        {
            get { return this["can_view"] == "OK"; }
        } 
        #endregion

        Nhacviec() { }

        public Nhacviec(string name, string data)
        {
            Name = name;
            Text = data;
        }

        public Nhacviec(DataRow r)
        {
            Row = r;
            Name = this["name"];
            Text = this["content"];
            // IsVie picks notify_text, otherwise notify_text2; GetText then fills month, quarter
            // or year placeholders according to Name.
            NotifyDisplayText = NotifyHelper.GetText(Name, this[DalnoLio.StartupBase.IsVie ? "notify_text" : "notify_text2"]);
        }
        public string this[string key]
        {
            get { return GetValue(key); }
        }

        string GetValue(string key)
        {
            try
            {
                return Row[key].ToString().Trim();
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Example: "1;5;10" gives IsCheck true, TuNgay 5 and SoNgay 10. Null or fewer than three
        /// parts leave the object unchanged, and an unparsable number keeps its old value.
        /// </summary>
        public string Text
        {
            get
            {
                if (string.IsNullOrEmpty(Name)) return "";
                List<string> items = new List<string>();
                items.Add(IsCheck ? "1" : "0");
                items.Add(TuNgay.ToString());
                items.Add(SoNgay.ToString());
                return string.Join(";", items);
            }
            set
            {
                if (value == null) return;
                string[] items = value.Split(new char[] { ';' });
                if (items.Length < 3) return;
                IsCheck = items[0] == "1";
                int temp;
                if (int.TryParse(items[1], out temp)) TuNgay = temp;
                if (int.TryParse(items[2], out temp)) SoNgay = temp;
            }
        }

        public string NotifyDisplayText { get; private set; }

        public bool IsNotify
        {
            get
            {
                if (!IsCheck || SoNgay < 1) return false;
                try
                {
                    DateTime today = DateTime.Today;
                    // TuNgay is checked against the current month even for the named cases below,
                    // where it acts as a day offset instead, so values outside 1..days-in-month
                    // turn the reminder off for every name.
                    if (TuNgay < 1 || TuNgay > DateTime.DaysInMonth(today.Year, today.Month)) return false;
                    DateTime startDt = new DateTime(today.Year, today.Month, TuNgay);
                    // Default window: TuNgay 5 and SoNgay 10 give a start on the 5th and an end on
                    // the 15th. The check below treats the end as exclusive, so days 5 through 14
                    // notify.
                    DateTime endDt = startDt.AddDays(SoNgay);

                    switch (Name)
                    {
                        case "GTTHANG":
                            {
                                DateTime d2 = new DateTime(today.Year, today.Month, 20);
                                // Anchored on the 20th: TuNgay 5 and SoNgay 10 give a start on the
                                // 16th and an end on the 26th, so TuNgay counts the days up to and
                                // including the 20th.
                                DateTime d = d2.AddDays(-TuNgay).AddDays(1);
                                startDt = d;
                                endDt = d.AddDays(SoNgay);
                                break;
                            }
                        case "GTQUY":
                            {
                                DateTime hanBC = NotifyHelper.GetHanBCQuy(today);//lấy ngày cuối của tháng BC
                                // Same offset rule, measured back from the last day of the
                                // quarter's reporting month; for example, in August the anchor is
                                // July 31.
                                DateTime d = hanBC.AddDays(-TuNgay).AddDays(1);
                                startDt = d;
                                endDt = d.AddDays(SoNgay);
                                break;
                            }
                        case "TNDN":
                            {
                                // The anchor is three months after the date GetStartDate returns
                                // for today, less one day.
                                DateTime d4 = GarriLio.NgayTC.GetStartDate(today).AddMonths(3);
                                DateTime d3 = d4.AddDays(-1);//lấy ngày cuối cùng của tháng
                                DateTime d = d3.AddDays(-TuNgay).AddDays(1);
                                startDt = d;
                                endDt = d.AddDays(SoNgay);
                                break;
                            }
                    }
                    if (Notify.IsDebug)
                        Notify.WriteLog(string.Format("\n{0} - {1}: {2:dd-MM-yyyy} - {3:dd-MM-yyyy}", Name, NotifyDisplayText, startDt, endDt));

                    if (startDt > today||today>=endDt) return false;

                    return IsCanView;
                }
                catch (Exception)
                {
                }
                // Any exception, for example from a date outside the valid range, hides the
                // reminder.
                return false;
            }
        }


        #region Sự kiện menu

        public void OnClick(object sender, EventArgs e)
        {
            NotifyHelper.CallMenu(this);
        }

        #endregion
    }
}
