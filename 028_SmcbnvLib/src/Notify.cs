/*
 * Builds the notify panel shown to the user. GetNotify first resets the debug log and reads the
 * unit code into the static Ma_dvcs. LoadNotify then runs one stored procedure whose result sets
 * are each routed, by their "loai" value, to the alert, reminder or voucher loader. Each loader
 * marks permitted rows via NotifyHelper.CheckPermission and keeps the items whose IsNotify holds;
 * alerts also run a second batch that counts matching records and formats their text. A per-day
 * "show again" choice is saved and read back through the settings store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SmcbnvLib
{
    public sealed class Notify
    {
        #region LOG file
        /// <summary>
        /// Gates both WriteLog and ClearLog; while it is false, nothing touches the log file.
        /// </summary>
        public static bool IsDebug = false;
        /// <summary>
        /// The log lives in the user's temp folder and is appended to across calls until ClearLog
        /// deletes it.
        /// </summary>
        static readonly string Log_file_name = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"norlevel.log");


        /// <summary>
        /// Appends without adding a newline, so callers begin each entry with "\n". File errors are
        /// swallowed.
        /// </summary>
        internal static void WriteLog(string text)
        {
            try
            {
                if (!IsDebug) return;
                System.IO.File.AppendAllText(Log_file_name, text);
            }
            catch (Exception)
            {
            }
        }

        static void ClearLog()
        {
            try
            {
                if (!IsDebug) return;
                if (System.IO.File.Exists(Log_file_name)) System.IO.File.Delete(Log_file_name);
                // Writes a header with the same start date that the TNDN reminder window builds
                // on.
                WriteLog(string.Format("\nStartDate: {0:dd-MM-yyyy}", GarriLio.NgayTC.GetStartDate(DateTime.Today)));
            }
            catch (Exception)
            {
            }
        }
        #endregion




        /// <summary>
        /// Takes ma_dvcs from the first user info row; with no rows, the previous value (initially
        /// "") stays in place. Must run before LoadNotify and LoadDataCanhbao, which both send
        /// Ma_dvcs as a parameter.
        /// </summary>
        static void SetMa_dvcs()
        {
            if (DalnoLio.StartupBase.SysObj.UserInfo.Rows.Count == 0) return;
            var usr_info = DalnoLio.StartupBase.SysObj.UserInfo.Rows[0];
            Ma_dvcs = usr_info["ma_dvcs"].ToString().Trim();
        }
        static string Ma_dvcs = "";

        internal static readonly DalnoLio.MsgBoxEx Msg = new DalnoLio.MsgBoxEx("SmcbnvLib");      
        



        /// <summary>
        /// Returns the panel, or null when no tab has content or anything throws. Each item becomes
        /// a button that carries the item as its DataContext and its NotifyDisplayText as its
        /// content.
        /// </summary>
        public static Components.NotifyPanel GetNotify(UIElement tb)
        {
            try
            {
                ClearLog();

                SetMa_dvcs();
                var list = LoadNotify();
                var pnl = new Components.NotifyPanel();
                foreach (var notifyList in list)
                {
                    var groupItem = new Components.NotifyGroupItem();
                    groupItem.Loai = notifyList.Loai;
                    StackPanel buttons = new StackPanel();
                    foreach (var item in notifyList.Items)
                    {
                        Button btn = new Button();
                        btn.Content = item.NotifyDisplayText;
                        btn.DataContext = item;
                        buttons.Children.Add(btn);
                    }

                    // CB groups go to the Cb stack without a header, while NV and CT groups both
                    // go to the Nv stack and are told apart by their header. Empty groups are
                    // dropped, and any other Loai is ignored.
                    switch (notifyList.Loai)
                    {
                        case "CB":
                            if (buttons.Children.Count > 0)
                            {
                                groupItem.Content = buttons;
                                pnl.Cb.Children.Add(groupItem);
                            }
                            break;
                        case "NV":
                            if (buttons.Children.Count > 0)
                            {
                                groupItem.Header = DalnoLio.StartupBase.IsVie ? "Việc định kỳ" : "Periodic";
                                groupItem.Content = buttons;
                                pnl.Nv.Children.Add(groupItem);
                            }
                            break;
                        case "CT":
                            if (buttons.Children.Count > 0)
                            {
                                groupItem.Header = DalnoLio.StartupBase.IsVie ? "Việc sự vụ" : "Affairs";
                                groupItem.Content = buttons;
                                pnl.Nv.Children.Add(groupItem);
                            }
                            break;
                    }
                }

                // The optional element goes under the Tb tab, and its Loaded handler tidies it
                // once it enters the visual tree.
                if (tb != null)
                {
                    var f = tb as FrameworkElement;
                    f.Margin = new Thickness(10, 0, 0, 0);
                    f.VerticalAlignment = VerticalAlignment.Center;
                    f.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    f.Loaded += OnLoadedTb;
                    pnl.Tb.Children.Add(tb);
                }

                pnl.btnCb.IsEnabled = pnl.Cb.Children.Count > 0;
                pnl.btnNv.IsEnabled = pnl.Nv.Children.Count > 0;
                pnl.btnTb.IsEnabled = pnl.Tb.Children.Count > 0;


                // ShowPanel runs before the empty check, so it is called even when null is then
                // returned.
                pnl.ShowPanel();
                if (!pnl.btnCb.IsEnabled && !pnl.btnNv.IsEnabled && !pnl.btnTb.IsEnabled) return null;
                return pnl;
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Detaches itself after the first Loaded event, so later reloads do not repeat the
        /// cleanup.
        /// </summary>
        static void OnLoadedTb(object sender, RoutedEventArgs e)
        {
            FrameworkElement f = sender as FrameworkElement;
            Components.NotifyPanel.TbRemoveNotUseBtn(f);
            f.Loaded -= OnLoadedTb;
        }

        /// <summary>
        /// Each table is classified by its first row's "loai"; tables without that column default
        /// to CT, and empty tables are skipped. Lists that come back null or empty are left out of
        /// the result.
        /// </summary>
        private static List<NotifyList> LoadNotify()
        {
            List<NotifyList> items = new List<NotifyList>();
            SqlCommand sql = new SqlCommand("EXEC Smtlcbnv_GetNotify @Ma_dvcs");
            sql.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = Ma_dvcs;
            var ds = DalnoLio.Sql.ExcuteReader(sql,true);

            if (ds == null || ds.Tables.Count == 0) return items;
            foreach (DataTable tbl in ds.Tables)
            {
                if (tbl.Rows.Count == 0) continue;
                string loai = "CT";
                if (tbl.Columns.Contains("loai")) loai = tbl.Rows[0]["loai"].ToString();
                switch (loai)
                {
                    case "CB":
                        NotifyList cb = LoadCanhbao(tbl);
                        if (cb != null && cb.Count > 0) items.Add(cb);
                        break;
                    case "NV":
                        var nv = LoadNhacviec(tbl);
                        if (nv != null && nv.Count > 0) items.Add(nv);
                        break;
                    default:
                        var ct = LoadChungtu(tbl);
                        if (ct != null && ct.Count > 0) items.Add(ct);
                        break;
                }
            }
            return items;
            
        }

        
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        private static string GetCanhbaoCommandText(Canhbao cb)
        {
            switch (cb.Name)
            {
                case "SODUNOMAX":
                    return string.Format("EXEC Smtlcbnv_GetData;41 '{0}', @Ma_dvcs, '{1}';", SqlText(cb.Name), SqlText(cb.Dstk));
                case "SOHDQH":
                    return string.Format("EXEC Smtlcbnv_GetData;42 '{0}',  @Ma_dvcs, '{1}';", SqlText(cb.Name), cb.SoNgay);
                case "PODUNOMAX":
                    return string.Format("EXEC Smtlcbnv_GetData;51 '{0}',  @Ma_dvcs, '{1}';", SqlText(cb.Name), SqlText(cb.Dstk));
                case "POHDQH":
                    return string.Format("EXEC Smtlcbnv_GetData;52 '{0}',  @Ma_dvcs, {1};", SqlText(cb.Name), cb.SoNgay);
                case "INMIN":
                    return string.Format("EXEC Smtlcbnv_GetData;81 '{0}',  @Ma_dvcs;", SqlText(cb.Name));
                case "INMAX":
                    return string.Format("EXEC Smtlcbnv_GetData;82 '{0}',  @Ma_dvcs;", SqlText(cb.Name));
                case "INHSD":
                    return string.Format("EXEC Smtlcbnv_GetData;83 '{0}',  @Ma_dvcs, {1};",SqlText(cb.Name),cb.SoNgay);
            }
            return "";
        }


        /// <summary>
        /// Permission marks must be written before the Canhbao objects are built, since IsNotify
        /// reads can_view from the row.
        /// </summary>
        private static NotifyList LoadCanhbao(DataTable tbl)
        {
            NotifyHelper.CheckPermission("CB", tbl);
            List<Canhbao> items = new List<Canhbao>();
            foreach (DataRow r in tbl.Rows)
            {
                var cb = new Canhbao(r);
                if (cb.IsNotify) items.Add(cb);
            }
            return LoadDataCanhbao(items);
        }

        /// <summary>
        /// Runs one batch. It creates #datatmp for name, count0 and count1, plus three empty work
        /// tables shaped from ct00 and ct70 by WHERE 1 = 0, and lets the prepare call fill them. It
        /// then runs each alert's command and selects #datatmp. Returns null when no result set
        /// arrives, and the partly filled list on an exception.
        /// </summary>
        private static NotifyList LoadDataCanhbao(List<Canhbao> items)
        {
            NotifyList _result = new NotifyList("CB");
            if (items.Count == 0) return _result;
            try
            {
                string[] cmds = items.Select(x => GetCanhbaoCommandText(x)).ToArray();
                //Động số liệu trả về: name,count0,count1
                string cmd = "SELECT CAST(NULL as VARCHAR(512)) as name, CAST(NULL as INT) as count0, CAST(NULL as INT) as count1 INTO #datatmp;";
                cmd += "\nSELECT ma_kh,tk, ps_no as du_no_max, ps_no as chenh_lech_BH,ps_no as chenh_lech_MH INTO #dssdtmp FROM ct00 WHERE 1 = 0;";
                cmd += "\nSELECT ma_kho,ma_vt, lot_nbr,sl_nhap as  sl_ton,sl_nhap as  sl_min,sl_nhap as  sl_max INTO #TonVtTmp FROM ct70 WHERE 1 = 0;";///Tồn VT
                cmd += "\nSELECT ma_vt, lot_nbr, sl_nhap as sl_ton,CAST(NULL as Smalldatetime) as ngay_sd,  CAST(NULL as INT) as so_ngay_qh INTO #TonHsdTmp FROM ct70 WHERE 1 = 0;";///Tồn HSD
                cmd += "\nEXEC Smtlcbnv_GetData @Ma_dvcs, @Dstk, @Tonvt, @Tonhsd; --Prepare data\n";
                cmd += "\n" + string.Join("\n", cmds);
                cmd += "\nSELECT * FROM #datatmp;";

                //Lấy Dstk truyền xuống Store
                string dstk = string.Join(",", items.Where(a => !string.IsNullOrEmpty(a.Dstk)).Select(b => b.Dstk).ToArray());
                //Có cập nhật tồn vật tư
                var tonvt = items.Where(a => a.Name == "INMIN" || a.Name == "INMAX").Any();
                //Có cập nhật tồn hsd
                var tonhsd = items.Where(a => a.Name == "INHSD").Any();
                //truyền tham số
                SqlCommand com = new SqlCommand(cmd);
                com.Parameters.Add("@Ma_dvcs", SqlDbType.VarChar).Value = Ma_dvcs;
                com.Parameters.Add("@Dstk", SqlDbType.VarChar).Value = dstk;
                com.Parameters.Add("@Tonvt", SqlDbType.Bit).Value = tonvt;
                com.Parameters.Add("@Tonhsd", SqlDbType.Bit).Value = tonhsd;
                var ds = DalnoLio.Sql.ExcuteReader(com, true);
                if (ds == null || ds.Tables.Count == 0) return null;
                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    string name = r["name"].ToString();
                    int count0 = DalnoLio.Sys.Data.ToInt(r["count0"]);
                    int count1 = DalnoLio.Sys.Data.ToInt(r["count1"]);
                    // Rows that count nothing, or that name no pending alert, are skipped; each
                    // remaining row is matched to the first alert with that name.
                    if (count0 == 0 && count1 == 0) continue;
                    //Lặp qua danh sách items để lấy dữ liệu
                    Canhbao alert = items.FirstOrDefault(x => x.Name == name);
                    if (alert == null)
                    {
                        continue;
                    }
                    string[] textShows;
                    switch (name)
                    {
                        case "SOHDQH":
                        case "POHDQH":
                            // These notify texts hold two formats split by ';'. The first takes
                            // count0 on the original alert and the second takes count1 on a copy,
                            // so one setting can show two buttons.
                            textShows = alert[DalnoLio.StartupBase.IsVie ? "notify_text" : "notify_text2"].Split(new char[] { ';' });
                            if (count0 != 0)
                            {
                                alert.NotifyDisplayText = string.Format(textShows[0], count0);
                                _result.Items.Add(alert);
                            }
                            if (count1 != 0)
                            {
                                var secondAlert = alert.Copy();
                                secondAlert.NotifyDisplayText = string.Format(textShows[1], count1);
                                _result.Items.Add(secondAlert);
                            }
                            break;
                        default:
                            // Other alerts show only count0, formatted into the whole notify text.
                            if (count0 == 0) continue;
                            alert.NotifyDisplayText = string.Format(alert[DalnoLio.StartupBase.IsVie ? "notify_text" : "notify_text2"], count0);
                            _result.Items.Add(alert);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return _result;
        }


        public static NotifyList LoadNhacviec(DataTable tbl)
        {
            NotifyHelper.CheckPermission("NV", tbl);
            NotifyList items = new NotifyList("NV");
            try
            {
                foreach (DataRow r in tbl.Rows)
                {
                    var nv = new Nhacviec(r);
                    if (!nv.IsNotify) continue;
                    items.Items.Add(nv);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other loaders, failures here show a message box, and items added
                // before the failure are kept.
                MessageBox.Show(ex.Message);
            }
            return items;
        }

        private static NotifyList LoadChungtu(DataTable tbl)
        {
            NotifyHelper.CheckPermission("CT", tbl);
            NotifyList items = new NotifyList("CT");
            foreach (DataRow r in tbl.Rows)
            {
                var ct = new Chungtu(r);
                if (!ct.IsNotify) continue;
                items.Items.Add(ct);
            }

            return items;

        }

        #region Setting
        /// <summary>
        /// Stores the show flag and today's stamp as "flag;yyyyMMdd".
        /// </summary>
        internal static void SaveSetting(bool isShowAgain)
        {

            if (isShowAgain) DalnoLio.Sys.Setting["SHOW_NORLEVEL"] = string.Format("1;{0:yyyyMMdd}", DateTime.Today);
            else DalnoLio.Sys.Setting["SHOW_NORLEVEL"] = string.Format("0;{0:yyyyMMdd}", DateTime.Today);
        }


        /// <summary>
        /// Returns false only when the stored stamp equals today and its flag is not "1", or on an
        /// exception; a missing setting is seeded and the panel shows. So a "don't show again"
        /// choice lasts only for the rest of the day it was saved.
        /// </summary>
        public static bool IsShow()
        {
            try
            {
                if (!DalnoLio.Sys.Setting.IsHas("SHOW_NORLEVEL"))
                {
                    DalnoLio.Sys.Setting["SHOW_NORLEVEL"] = "1;20240901";
                    return true;
                }

                var v = DalnoLio.Sys.Setting["SHOW_NORLEVEL"];
                if (string.IsNullOrEmpty(v)) return true;
                var items = v.Split(new char[] { ';' });
                if (items.Length < 2) return true;
                if (items[1] != string.Format("{0:yyyyMMdd}", DateTime.Today)) return true;
                if (items[0] == "1") return true;
            }
            catch (Exception)
            {
            }
            return false;
        } 
        #endregion
    }
}
