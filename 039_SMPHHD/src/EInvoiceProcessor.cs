/*
 * Holds the state for e-invoice processing in static fields and loads it from system options. Run
 * rebuilds six empty tracking tables, each with ma_ct, stt_rec and so_ct columns, plus a one-row
 * date table, and then reads options into fields that the other methods use. For example,
 * M_KT_NGAY_HDDT switches the isDateHDDT checks on, and M_MUTI_TAX_HDDT extends the voucher-code
 * list. The isDateHDDT overloads query fixed pairs of voucher codes and tables to find issued
 * invoices dated after a given date. ProcessEI overloads fill in default flags and forward to a
 * fuller overload. JoinMail and SplitMail merge comma-separated address lists. Run must come
 * before the first read of List_ct_nhieu_ts, because that read caches the list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using DalnoLio;
using GarviDor;
using GarriLio;
using EvleRia;
using System.Linq;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase

    {
        protected static DataRow Command_strbrw;
        public static int M_TACHGOP_3507;
        protected static string ma_ctDieuChinh;
        public static DataTable VoucherTable = new DataTable();
        public static DataSet dsSource0 = new DataSet();
        public static DataRow DmctInfo = null;
        public static DateTime M_ngay_ct0;
        public static string BaseCurrencyCode;
        public static int M_USER_ID;

        /// <summary>
        /// Run replaces this with a table named TbInfo that has one row, with today's date as both
        /// StartDate and EndDate.
        /// </summary>
        public static DataTable dtInfo = new DataTable();
        public static DataSet DsTrans = new DataSet();
        public static DataTable dtVoucherEdit_hddt;
        /// <summary>
        /// This table and the five after it are recreated empty by Run with the same three columns,
        /// ma_ct, stt_rec and so_ct.
        /// </summary>
        public static DataTable dtVoucherEdit_postct00;
        public static DataTable dtVoucherEdit_sdhddt;
        public static DataTable dtVoucher_released;
        public static DataTable dtCheck_DC;
        public static DataTable dtCheck_TT;




        public static DataTable getTagHDDT;
        public static string M_MUTI_TAX_HDDT;
        public static string M_STT_GHICHU;
        public static DateTime M_DATE_PH_HDDT = DateTime.Now;
        public static int _getst = 0;
        public static DataTable daDmPostHDDT = null;

        /// <summary>
        /// Built once and cached in _CtNhieuTs, so later changes to M_MUTI_TAX_HDDT have no effect.
        /// It holds the five fixed codes, followed by the semicolon-separated codes of system
        /// variable M_MA_CT_NHIEU_TS when M_MUTI_TAX_HDDT is "1". For example, a variable of
        /// "HD2;HD3" gives HD1, HD4, HD5, HDR, HDS, HD2, HD3.
        /// </summary>
        public static string[] List_ct_nhieu_ts
        {
            get
            {
                if (_CtNhieuTs != null) return _CtNhieuTs;

                List<string> list = new List<string>();

                list.AddRange(@"HD1;HD4;HD5;HDR;HDS".Split(';'));

                if (M_MUTI_TAX_HDDT == "1")
                    list.AddRange(DalnoLio.StartupBase.SysObj.GetSysVar("M_MA_CT_NHIEU_TS").ToString().Trim().Split(';'));

                _CtNhieuTs = list.ToArray();

                return _CtNhieuTs;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the cached array, so a code with extra spaces or
        /// other casing does not match.
        /// </summary>
        public static bool IsNhieuts(string ma_ct)
        {
            return List_ct_nhieu_ts.Contains(ma_ct);
        }

        /// <summary>
        /// Loads the e-invoice settings into static fields. Any exception is passed on to the
        /// caller; a failing option leaves every later field at its previous value and the steps
        /// after it are skipped.
        /// </summary>
        public static void Run()
        {
            // These two assignments happen before the try block, so they are in place even if a
            // later option read throws.
            IsNhieutsOfRun = IsNhieuts;
            ds_ma_ct_dc_giam_of_run = ds_ma_ct_dc_giam;
            try
            {
                StartupBase.SysObj.SynchroFile(".", "EvreDex.Crypto.dll");

                // Every call builds the tracking tables anew, which discards any rows added after
                // an earlier Run.
                dtVoucherEdit_hddt = new DataTable();

                dtVoucherEdit_hddt.Columns.Add("ma_ct", typeof(string));
                dtVoucherEdit_hddt.Columns.Add("stt_rec", typeof(string));
                dtVoucherEdit_hddt.Columns.Add("so_ct", typeof(string));


                dtVoucherEdit_postct00 = new DataTable();

                dtVoucherEdit_postct00.Columns.Add("ma_ct", typeof(string));
                dtVoucherEdit_postct00.Columns.Add("stt_rec", typeof(string));
                dtVoucherEdit_postct00.Columns.Add("so_ct", typeof(string));

                dtVoucherEdit_sdhddt = new DataTable();

                dtVoucherEdit_sdhddt.Columns.Add("ma_ct", typeof(string));
                dtVoucherEdit_sdhddt.Columns.Add("stt_rec", typeof(string));
                dtVoucherEdit_sdhddt.Columns.Add("so_ct", typeof(string));

                dtVoucher_released = new DataTable();
                dtVoucher_released.Columns.Add("ma_ct", typeof(string));
                dtVoucher_released.Columns.Add("stt_rec", typeof(string));
                dtVoucher_released.Columns.Add("so_ct", typeof(string));


                dtCheck_DC = new DataTable();
                dtCheck_DC.Columns.Add("ma_ct", typeof(string));
                dtCheck_DC.Columns.Add("stt_rec", typeof(string));
                dtCheck_DC.Columns.Add("so_ct", typeof(string));


                dtCheck_TT = new DataTable();
                dtCheck_TT.Columns.Add("ma_ct", typeof(string));
                dtCheck_TT.Columns.Add("stt_rec", typeof(string));
                dtCheck_TT.Columns.Add("so_ct", typeof(string));

                dtInfo = new DataTable();
                dtInfo.TableName = "TbInfo";
                dtInfo.Columns.Add("StartDate", typeof(DateTime));
                dtInfo.Columns.Add("EndDate", typeof(DateTime));
                dtInfo.Rows.Add(DateTime.Now.Date, DateTime.Now.Date);

                StartupBase.M_LAN = StartupBase.SysObj.GetOption("M_LAN").ToString();
                BaseCurrencyCode = StartupBase.SysObj.GetOption("M_MA_NT0").ToString();
                // The user id text is parsed as a 16-bit integer, so a value outside -32768 to
                // 32767 throws OverflowException. UserInfo must have at least one row.
                M_USER_ID = Convert.ToInt16(StartupBase.SysObj.UserInfo.Rows[0]["user_id"].ToString());
                // A direct cast, so the system variable must hold a boxed DateTime; any other type
                // throws InvalidCastException.
                M_ngay_ct0 = (DateTime)StartupBase.SysObj.GetSysVar("M_NGAY_KY1");


                // Both options are cast directly to string rather than converted, so a non-string
                // value throws InvalidCastException.
                M_SD_HDDT = (string)DalnoLio.StartupBase.SysObj.GetOption("M_SD_HDDT");
                M_SD_TOKEN = (string)DalnoLio.StartupBase.SysObj.GetOption("M_SD_TOKEN");
                // int.Parse runs after Trim; empty or non-numeric option text throws
                // FormatException and stops Run here.
                M_KT_NGAY_HDDT = int.Parse(StartupBase.SysObj.GetOption("M_KT_NGAY_HDDT").ToString().Trim());
                M_IMPORT_HDDT = int.Parse(StartupBase.SysObj.GetOption("M_IMPORT_HDDT").ToString().Trim());
                M_KHONG_THUE = StartupBase.SysObj.GetOption("M_KHONG_THUE").ToString().Trim();
                M_KO_TINH_THUE = StartupBase.SysObj.GetOption("M_KO_TINH_THUE").ToString().Trim();
                M_THUE_THUHO = StartupBase.SysObj.GetOption("M_THUE_THUHO").ToString().Trim();
                M_THUE_TS_35 = StartupBase.SysObj.GetOption("M_THUE_TS_35").ToString().Trim();
                M_THUE_TS_07 = StartupBase.SysObj.GetOption("M_THUE_TS_07").ToString().Trim();
                M_TACHGOP_3507 = int.Parse(StartupBase.SysObj.GetOption("M_TACHGOP_3507").ToString().Trim());
                // Only partner 1 reads M_TIEN_0_THUE; for any other partner the field is set to an
                // empty string.
                if (EvleRia.EInfo.Partner.Equals(1))
                    M_TIEN_0_THUE = StartupBase.SysObj.GetOption("M_TIEN_0_THUE").ToString().Trim();
                else
                    M_TIEN_0_THUE = string.Empty;

                M_THEM_CK_HDDT = StartupBase.SysObj.GetOption("M_THEM_CK_HDDT").ToString().Trim();
                M_PH_HDDT_HD4 = StartupBase.SysObj.GetSysVar("M_PH_HDDT_HD4").ToString().Trim();
                M_RELEASED_FC = StartupBase.SysObj.GetOption("M_RELEASED_FC").ToString().Trim();
                M_READ_LAN = StartupBase.SysObj.GetOption("M_READ_LAN").ToString().Trim();
                M_NGAY_KY_HD = StartupBase.SysObj.GetOption("M_NGAY_KY_HD").ToString().Trim();
                // For partner 1 with token signing on, the signing-date option is forced to "0"
                // whatever its stored value.
                if (EInfo.Partner == 1 && M_SD_TOKEN == "1") M_NGAY_KY_HD = "0";

                M_MUTI_TAX_HDDT = StartupBase.SysObj.GetOption("M_MUTI_TAX_HDDT").ToString().Trim();
                M_STT_GHICHU = StartupBase.SysObj.GetOption("M_STT_GHICHU").ToString().Trim();
                // Read through Sys.Option rather than GetOption, and an empty value defaults to
                // "1".
                M_TEN_CK = Sys.Option["M_TEN_CK"].ToString();
                if (string.IsNullOrEmpty(M_TEN_CK))
                    M_TEN_CK = "1";

                // The only option with a fallback: any exception while reading it sets "0", and
                // Run carries on.
                try
                {
                    M_TEMP_SUM_KM = StartupBase.SysObj.GetOption("M_TEMP_SUM_KM").ToString().Trim();
                }
                catch
                {
                    M_TEMP_SUM_KM = "0";
                }


                M_NHIEU_TS = 0;
                // Token use is turned off unless e-invoicing is "1". This overrides the value read
                // earlier from M_SD_TOKEN.
                if (!M_SD_HDDT.Equals("1"))
                    M_SD_TOKEN = "0";
                M_EDIT_DC_TT = int.Parse(StartupBase.SysObj.GetOption("M_EDIT_DC_TT").ToString().Trim());
            }
            catch (Exception)
            {
                // A bare throw rethrows the exception with its original stack trace.
                throw;

            }
        }





        private static bool isDateHDDT(string _so_seri, string _ngay_ct, string _mau_hddt)
        {
            if (M_KT_NGAY_HDDT == 1)
            {
                string listCtNotInId = @"HDA;HD1;HDS;PXF;HD7;HD3;PNF;HD4;HD5;HD8;PXD;PXE;PXV;PX7";
                string listCtType = "PH81;PH21;PH68;PH86;PH27;PH23;ph76;PH24;ph25;PH28;PH84;PH85;PH95;PH67";

                string[] vct_type = listCtType.Split(';');
                string[] vct_id = listCtNotInId.Split(';');
                string str_command = string.Empty;
                for (int i = 0; i < vct_type.Length; i++)
                {
                    // The first placeholder becomes a label such as "HDA - PH81" in the result
                    // column; the second is the table name.
                    str_command += string.Format(@"SELECT TOP 1 stt_rec,'{0}' FROM {1} 
                                               WHERE so_seri=@so_seri 
                                               AND tinh_trang_hddt<>0 
                                               AND mau_hddt =@mau_hddt 
                                               AND ISNULL(so_seri_hddt,'')<>'' 
                                               AND ISNULL(so_ct_hddt,'')<>'' 
                                               AND convert(varchar,ngay_ct,111) > CONVERT(VARCHAR,CONVERT(SMALLDATETIME,@ngay_ct,103),111)",
                                                vct_id[i] + @" - " + vct_type[i], vct_type[i]);
                    // UNION ALL goes only between blocks, never after the last one.
                    if (i < vct_type.Length - 1)
                        str_command += "\n\t UNION ALL \n";
                }

                SqlCommand cmd = new SqlCommand(str_command);
                // Null arguments are sent as empty strings, so every parameter has a value.
                cmd.Parameters.AddWithValue("@so_seri", (object)_so_seri ?? string.Empty);
                cmd.Parameters.AddWithValue("@mau_hddt", (object)_mau_hddt ?? string.Empty);
                cmd.Parameters.AddWithValue("@ngay_ct", (object)_ngay_ct ?? string.Empty);
                DataSet dts = Sql.ExcuteReader(cmd);
                // A single row from any table means a later issued invoice exists, so the check
                // fails.
                if (dts.Tables[0].Rows.Count > 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Batch form. Each entry of vclist is read as series, template, date and voucher code at
        /// indexes 0 to 3. Entries are grouped by code, and each group becomes one SELECT against
        /// its paired table, with one OR-ed condition per entry.
        /// </summary>
        private static bool isDateHDDT(string[][] vclist)
        {
            if (M_KT_NGAY_HDDT == 1)
            {
                string listCtNotInId = @"HDA;HD1;HDS;PXF;HD7;HD3;PNF;HD4;HD5;HD8;PXD;PXE;PXV;PX7";
                string listCtType = "PH81;PH21;PH68;PH86;PH27;PH23;ph76;PH24;ph25;PH28;PH84;PH85;PH95;PH67";

                Dictionary<string, string> PhCtPairs = new Dictionary<string, string>();

                string[] vct_type = listCtType.Split(';');
                string[] vct_id = listCtNotInId.Split(';');

                // The fourteen codes are distinct, so Add does not throw here.
                for (var i = 0; i < vct_type.Length; i++)
                    PhCtPairs.Add(vct_id[i], vct_type[i]);

                List<SqlParameter> prms = new List<SqlParameter>();

                // The lambdas run when ToArray forces them, so prms is fully filled before the
                // command is built.
                string[] pcom = vclist.GroupBy(x => x[3]).Select(x =>
                {
                    string ma_ct = x.Key;
                    // A code outside the fourteen listed throws KeyNotFoundException. The lookup
                    // is case-sensitive.
                    string ph = PhCtPairs[x.Key];
                    string pcom0 = string.Format(@"SELECT TOP 1 stt_rec,'{0}' FROM {1} 
                                               where tinh_trang_hddt<>0 
                                               AND ISNULL(so_seri_hddt,'')<>'' 
                                               AND ISNULL(so_ct_hddt,'')<>''", ma_ct + " - " + ph, ph);

                    string pcom1 = string.Join(" OR ", x.Select(y =>
                    {
                        // n is the parameter count before this entry adds three, so suffixes go 0,
                        // 3, 6. For example, the second entry uses @so_seri3, @mau_hddt3 and
                        // @ngay_ct3, which keeps names unique across groups.
                        int n = prms.Count;
                        // The series is converted with ToString, so a null series throws
                        // NullReferenceException; the template and date fall back to empty
                        // strings.
                        prms.Add(new SqlParameter("@so_seri" + n, y[0].ToString()));
                        prms.Add(new SqlParameter("@mau_hddt" + n, (object)y[1] ?? string.Empty));
                        prms.Add(new SqlParameter("@ngay_ct" + n, (object)y[2] ?? string.Empty));
                        return string.Join(" AND ", new[] {
                    "so_seri = @so_seri" + n,
                    "mau_hddt = @mau_hddt" + n,
                    "convert(varchar,ngay_ct,111) > CONVERT(VARCHAR,CONVERT(SMALLDATETIME,@ngay_ct" + n + ",103),111)"
                    });
                    }).ToArray());
                    // An empty condition list becomes 1 = 0, so that block matches nothing.
                    if (pcom1 != string.Empty)
                        pcom0 += " AND (" + pcom1 + ")";
                    else
                        pcom0 += " AND  1 = 0";

                    return pcom0;
                }).ToArray();

                string str_command = string.Join("\n\t UNION ALL \n", pcom);

                SqlCommand cmd = new SqlCommand(str_command);
                cmd.Parameters.AddRange(prms.ToArray());
                DataSet dts = Sql.ExcuteReader(cmd);
                if (dts.Tables[0].Rows.Count > 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Both invoice holders get the same key before processing, which runs through the overload
        /// with preview set to false.
        /// </summary>
        public static void ResignInvoices(int st, DataSet dsSource, string msbm, string type_hd)
        {
            InvData.InvoiceKey = msbm;
            InvData2.InvoiceKey = msbm;
            ProcessEI(st, dsSource, type_hd, false);
        }

        /// <summary>
        /// If only one address list is present, it is returned unchanged and not deduplicated. If
        /// both are present, they are joined with a comma and deduplicated by SplitMail. For
        /// example, "a,b" and "b" give "a,b,b", which becomes "a,b".
        /// </summary>
        public static string JoinMail(string e_mail1, string e_mail2)
        {
            string tmpmail = "";
            if (string.IsNullOrEmpty(e_mail1) && string.IsNullOrEmpty(e_mail2))
                return tmpmail;
            else if (string.IsNullOrEmpty(e_mail1))
                return tmpmail += e_mail2;
            else if (string.IsNullOrEmpty(e_mail2))
                return tmpmail += e_mail1;
            else
                return SplitMail(string.Format("{0},{1}", e_mail1, e_mail2));
        }
        /// <summary>
        /// Splits on commas, puts one row per part, keeps the distinct values with ToTable(true,
        /// ...), then rejoins them trimmed. Duplicates are found before trimming, so "a" and " a"
        /// both stay and come out as "a,a".
        /// </summary>
        public static string SplitMail(string e_mail)
        {
            string tmpmail = "";
            string[] _email = e_mail.Split(',');
            DataTable dt = new DataTable();
            dt.Columns.Add("e_mail");
            foreach (string mail in _email)
            {
                DataRow dr = dt.NewRow();
                dr["e_mail"] = mail;
                dt.Rows.Add(dr);
            }
            dt.AcceptChanges();
            DataView dv = new DataView(dt);
            DataTable dtemil = dv.ToTable(true, "e_mail");
            for (int j = 0; j < dtemil.Rows.Count; j++)
            {
                // A comma follows every address except the last, so the result has no trailing
                // comma.
                if (j != dtemil.Rows.Count - 1)
                    tmpmail += string.Format("{0},", dtemil.Rows[j]["e_mail"].ToString().Trim());
                else
                    tmpmail += dtemil.Rows[j]["e_mail"].ToString().Trim();
            }
            return tmpmail;
        }

        /// <summary>
        /// Uses the non-package path and drops the error flag.
        /// </summary>
        public static void ProcessEI(int st, DataSet dsSource, string _type_hd)
        {
            bool _is_error = false;
            ProcessEI(st, dsSource, _type_hd, false, ref _is_error);
        }

        /// <summary>
        /// Clears the caller's error flag first. Preview is fixed to false, and the output
        /// dictionary is created here and discarded.
        /// </summary>
        public static void ProcessEI(int st, DataSet dsSource, string _type_hd, bool _is_package, ref bool _is_error)
        {
            _is_error = false;
            Dictionary<string, object> output = new Dictionary<string, object>();
            ProcessEI(st, dsSource, _type_hd, false, _is_package, ref output, ref _is_error);
        }

        /// <summary>
        /// Passes the preview flag through with package set to false; the error flag and output are
        /// discarded.
        /// </summary>
        public static void ProcessEI(int st, DataSet dsSource, string _type_hd, bool IsPreview)
        {
            bool _is_error = false;
            Dictionary<string, object> output = new Dictionary<string, object>();
            ProcessEI(st, dsSource, _type_hd, IsPreview, false, ref output, ref _is_error);
        }


    }
}
