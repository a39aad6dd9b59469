/*
 * Shapes invoice DataSets for an e-invoice partner and writes status, cancellation and log records
 * back to SQL Server. GetDataFromPartner, ColumnThaiSon and PrepareDataMInvoice2 change a DataSet
 * in place, mostly row 0 of the master table and the numbering of detail rows, and return the same
 * instance. They call lookup helpers such as GetMaLoaiHD and GetTenLoaiHD, which query catalogue
 * tables. The ma_loai "90" and xu_ly property "4" helpers rewrite table 1 of a DataSet, and
 * GetMaLoai90 builds line text from a template. The status, cancellation and log writers persist
 * results; the cancellation writers act only when EInfo.Partner is 4 and reset DestroyInfo after
 * each attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;

using DalnoLio;
using GarriLio;
using GarviDor;

using EvleRia;

using FastEInvoiceService;
using System.Security.Cryptography;
using System.Text;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase
    {
        #region Cap nhat huy tren he bao 

        /// <summary>
        /// Sends cancellation data for a batch of documents to the stored procedure
        /// UpdateDestroyInfoHL. isbs selects the longer call, which also passes the user, the flag
        /// and a reason from DestroyInfo.HuyTB.
        /// </summary>
        protected static void UpdateDestroyInfoHL(DataTable data, bool isbs)
        {
            // Each row of the default view, so its current filter and sort apply, gives
            // "ma_ct,stt_rec", trimmed and deduplicated, joined by semicolons. For example, rows
            // (HD1, A1), (HD1, A1) and (HD2, B7) give "HD1,A1;HD2,B7".
            var reclist = string.Join(";", (from x in data.DefaultView.Cast<DataRowView>()
                                            select x["ma_ct"].ToString().Trim() + "," + x["stt_rec"].ToString().Trim()).Distinct().ToArray());

            // Nothing is sent for an empty list or a partner other than 4. With isbs true,
            // DestroyInfo.IsExistInfo() must also hold; with isbs false the call goes ahead
            // without it.
            if (!string.IsNullOrEmpty(reclist) && EInfo.Partner == 4 && (DestroyInfo.IsExistInfo() || !isbs))
            {
                try
                {
                    //[dbo].[UpdateDestroyInfoHL]
                    //	@reclist varchar(max), --chuỗi thông tin ct, strt_rec duoc huy, ngan cach boi dau phay, them ngan cach boi dau cham phay
                    //	@user_id int = null,
                    //	@bs bit = null
                    //a,b;c,d

                    var command = new SqlCommand("exec [dbo].[UpdateDestroyInfoHL] @reclist");
                    // The short form passes only @reclist; per the procedure signature noted
                    // above, @user_id and @bs default to null there.
                    command.Parameters.Add("@reclist", SqlDbType.VarChar).Value = reclist;

                    if (isbs)
                    {
                        // With isbs the command text is replaced and three parameters are added.
                        // user_id comes from row 0 of SysObj.UserInfo and ly_do from row 0 of
                        // DestroyInfo.HuyTB, so both tables need at least one row at this point.
                        command.CommandText = "exec [dbo].[UpdateDestroyInfoHL] @reclist, @user_id, @bs, @ly_do";
                        command.Parameters.Add("@bs", SqlDbType.Bit).Value = isbs;
                        command.Parameters.Add("@user_id", SqlDbType.Int).Value = (int)StartupBase.SysObj.UserInfo.Rows[0]["user_id"];
                        command.Parameters.Add("@ly_do", SqlDbType.NVarChar).Value = DestroyInfo.HuyTB.Rows[0]["ly_do"].ToString().Trim();
                    }

                    Sql.ExcuteNonQuery(command);
                    // DestroyInfo is reset both here and in the catch, so the cancellation details
                    // serve a single call whether or not it succeeds; the exception is not passed
                    // to the caller.
                    DestroyInfo.Reset();
                }
                catch(Exception ex)
                {
                    DestroyInfo.Reset();
                }
            }

        }
        #endregion

        /// <summary>
        /// Normalises every table of ds in place and returns the same instance: first a pass over
        /// each column of each table, then a numbering pass over table 1.
        /// </summary>
        public static DataSet PrepareDataMInvoice2(DataSet ds)
        {

            for (int i = 0; i < ds.Tables.Count; i++)
            {
                for (int y = 0; y < ds.Tables[i].Columns.Count; y++)
                {
                    string ct = ds.Tables[i].Columns[y].ColumnName;
                    // Any column whose name contains "ngay_" (which covers ngay_hd and ngay_lct)
                    // has each non-empty value parsed with DateTime.Parse and written back as
                    // yyyy-MM-dd text. The column must accept strings, and a value Parse cannot
                    // read throws out of the method.
                    if (ct.Equals("ngay_hd") || ct.Equals("ngay_lct") || ct.Contains("ngay_"))
                    {
                        for (int z = 0; z < ds.Tables[i].Rows.Count; z++)
                        {
                            if (!string.IsNullOrEmpty(ds.Tables[i].Rows[z][y].ToString()))
                            {
                                string ngay = DateTime.Parse(ds.Tables[i].Rows[z][y].ToString()).ToString("yyyy-MM-dd");
                                ds.Tables[i].Rows[z][y] = ngay;
                            }
                        }
                    }

                    // Only row 0 changes: so_seri_hddt gets mau_hddt prefixed, or nothing when
                    // that column is absent. For example, mau_hddt "X" and so_seri_hddt "Y" give
                    // "XY".
                    if (ct.Equals("so_seri_hddt"))
                    {
                        string mahd = "";
                        string sevihd = "";

                        if (ds.Tables[i].Columns.Contains("mau_hddt"))
                            mahd = ds.Tables[i].Rows[0]["mau_hddt"].ToString().Trim();

                        if (ds.Tables[i].Columns.Contains("so_seri_hddt"))
                        {
                            sevihd = ds.Tables[i].Rows[0]["so_seri_hddt"].ToString().Trim();

                            ds.Tables[i].Rows[0]["so_seri_hddt"] = string.Format("{0}{1}", mahd, sevihd);
                        }
                    }

                    // In row 0, ma_so_thue is replaced by mst_lenhdd only when that column exists
                    // and holds non-blank text; otherwise the original tax code stays.
                    if (ct.Equals("ma_so_thue"))
                    {
                        string masothue = ds.Tables[i].Rows[0]["ma_so_thue"].ToString().Trim();

                        if (ds.Tables[i].Columns.Contains("mst_lenhdd"))
                        {
                            if (!string.IsNullOrEmpty(ds.Tables[i].Rows[0]["mst_lenhdd"].ToString().Trim()))
                            {
                                ds.Tables[i].Rows[0]["ma_so_thue"] = ds.Tables[i].Rows[0]["mst_lenhdd"].ToString().Trim();
                            }
                        }
                    }

                    // When Type_HD is "ISSUE", row 0's ten_kh in any table that has that column
                    // takes the trimmed ong_ba, or "" without an ong_ba column. This test sits in
                    // the column loop, so it is evaluated once per column with the same result.
                    if (Type_HD.Equals("ISSUE"))
                    {
                        if (ds.Tables[i].Columns.Contains("ten_kh"))
                        {
                            if (ds.Tables[i].Columns.Contains("ong_ba"))
                            {
                                ds.Tables[i].Rows[0]["ten_kh"] = ds.Tables[i].Rows[0]["ong_ba"].ToString().Trim();
                            }
                            else
                                ds.Tables[i].Rows[0]["ten_kh"] = "";
                        }
                    }

                    // Copies row 0's trimmed ong_ba into ong_ba_x when the table has both columns.
                    if (ct.Equals("ong_ba"))
                    {
                        string tenkh = ds.Tables[i].Rows[0]["ong_ba"].ToString().Trim();

                        if (ds.Tables[i].Columns.Contains("ong_ba_x"))
                        {
                            ds.Tables[i].Rows[0]["ong_ba_x"] = tenkh;
                        }
                    }

                }
            }

            // Commits the edits so far, so the rows no longer report a modified state to later
            // code.
            ds.AcceptChanges();

            // Table 1 is treated as the detail table, so ds needs at least two tables. stt_rec0
            // becomes a four-digit, 1-based row number; for example, the third row gets "0003".
            string fm_saudauphay0 = "{0:0000}";
            for (int e = 0; e < ds.Tables[1].Rows.Count; e++)
            {
                if (ds.Tables[1].Columns.Contains("stt_rec0"))
                {
                    ds.Tables[1].Rows[e]["stt_rec0"] = string.Format(fm_saudauphay0, (e + 1));
                }

                // A blank ma_vt is replaced by "-".
                if (ds.Tables[1].Columns.Contains("ma_vt"))
                    if (string.IsNullOrEmpty(ds.Tables[1].Rows[e]["ma_vt"].ToString().Trim()))
                        ds.Tables[1].Rows[e]["ma_vt"] = "-";

                // km_ck is reduced to a flag: a value that parses to a non-zero decimal becomes
                // "1"; zero and unparsable values are left as they were.
                if (ds.Tables[1].Columns.Contains("km_ck"))
                {
                    decimal kmlk;
                    kmlk = 0.00M;
                    decimal.TryParse(ds.Tables[1].Rows[e]["km_ck"].ToString().Trim(), out kmlk);
                    if (kmlk != 0)
                        ds.Tables[1].Rows[e]["km_ck"] = "1";
                }
            }

            ds.AcceptChanges();

            return ds;
        }
        /// <summary>
        /// Reads ma_hddt through the procedure GetMaHDDT. ma_ct is characters 1 to 3 of stt_rec, so
        /// "xHD1..." gives "HD1", and stt_rec needs at least four characters. Returns "" when the
        /// first result table is empty.
        /// </summary>
        public static string GetIdInvoice(string stt_rec)
        {
            string key = "";
            DataSet dt = new DataSet();
            SqlCommand sql = new SqlCommand();
            sql.CommandText = "EXEC GetMaHDDT @ma_ct, @stt_rec";
            sql.Parameters.Add("@ma_ct", SqlDbType.Char).Value = stt_rec.Substring(1, 3);
            sql.Parameters.Add("@stt_rec", SqlDbType.Char).Value = stt_rec;

            dt = Sql.ExcuteReader(sql);

            if (dt.Tables[0].Rows.Count > 0)
                key = dt.Tables[0].Rows[0]["ma_hddt"].ToString().Trim();

            return key;
        }

        /// <summary>
        /// StrExecute must hold "assembly file;type full name;method name". The file is loaded from
        /// the current working directory, with a backslash appended if the path lacks one. The type
        /// is instantiated with its parameterless constructor, and the public method is invoked on
        /// that instance with parameters. For example, "Ext.dll;Ns.Cls;Run" calls Run on a new
        /// Ns.Cls.
        /// </summary>
        public static object CallModule(string StrExecute, object[] parameters)
        {
            string lcStatus = Directory.GetCurrentDirectory();
            string[] gObj_RefModules = StrExecute.Split(';');
            lcStatus += (lcStatus.Substring(lcStatus.Length - 1, 1) == "\\") ? "" : "\\";
            Assembly A = Assembly.LoadFile(lcStatus + gObj_RefModules[0]);
            Type T = A.GetType(gObj_RefModules[1]);
            MethodInfo methodInfo = T.GetMethod(gObj_RefModules[2]);
            object ob = Activator.CreateInstance(T);
            return methodInfo.Invoke(ob, parameters);
        }

        /// <summary>
        /// Routes data by partner: 1 leaves it as is, 2 and 6 go through ColumnThaiSon, 3 goes
        /// through DataMinvoice, and any other value returns the input unchanged.
        /// </summary>
        protected static DataSet GetDataFromPartner(int Partner, int st, DataSet data)
        {
            switch (Partner)
            {
                case 1:
                    break;
                case 2:
                case 6:
                    // st picks the trang_thai_dc written to Master: 2 and 9 give 1, 3 gives 5, and
                    // 4 gives 3. Any other st leaves data untouched.
                    switch (st)
                    {
                        case 2:
                            data = ColumnThaiSon(data, 1);
                            break;

                        case 3:
                            data = ColumnThaiSon(data, 5);
                            break;

                        case 4:
                            data = ColumnThaiSon(data, 3);
                            break;

                        case 9:
                            data = ColumnThaiSon(data, 1);
                            break;
                    }
                    break;
                case 3:
                    data = DataMinvoice(data);
                    break;
            }

            return data;
        }
        /// <summary>
        /// Completes row 0 of the "Master" table and numbers the "detail" rows. Missing columns are
        /// added before they are written, so the method also works on tables that already carry
        /// some of them.
        /// </summary>
        private static DataSet ColumnThaiSon(DataSet dsData, int trang_thai_dc)
        {
            if (dsData.Tables.Contains("Master"))
            {
                if (dsData.Tables["Master"].Columns.Contains("loai_kh"))
                {
                    // A loai_kh of "0" clears ma_kh and ten_kh in row 0.
                    if (dsData.Tables["Master"].Rows[0]["loai_kh"].ToString().Equals("0"))
                    {
                        dsData.Tables["Master"].Rows[0]["ma_kh"] = string.Empty;
                        dsData.Tables["Master"].Rows[0]["ten_kh"] = string.Empty;
                    }
                }

                if (!dsData.Tables["Master"].Columns.Contains("ma_loai_hd"))
                {
                    dsData.Tables["Master"].Columns.Add("ma_loai_hd");
                }
                // ma_loai_hd and ten_loai_hd both come from mau_hddt through the dmmauhd then
                // dmloaihdthue lookups. Each is a separate query and yields "" when no row
                // matches.
                dsData.Tables["Master"].Rows[0]["ma_loai_hd"] = GetMaLoaiHD(dsData.Tables["Master"].Rows[0]["mau_hddt"].ToString());

                if (!dsData.Tables["Master"].Columns.Contains("ten_loai_hd"))
                {
                    dsData.Tables["Master"].Columns.Add("ten_loai_hd");
                }
                dsData.Tables["Master"].Rows[0]["ten_loai_hd"] = GetTenLoaiHD(dsData.Tables["Master"].Rows[0]["mau_hddt"].ToString());

                // ngay_hd is rewritten as yyyy-MM-dd; DateTime.Parse throws on text it cannot
                // read.
                if (dsData.Tables["Master"].Columns.Contains("ngay_hd"))
                    dsData.Tables["Master"].Rows[0]["ngay_hd"] = DateTime.Parse(dsData.Tables["Master"].Rows[0]["ngay_hd"].ToString().Trim()).ToString("yyyy-MM-dd").Replace('/', '-');

                if (!dsData.Tables["Master"].Columns.Contains("ma_dvcs"))
                {
                    dsData.Tables["Master"].Columns.Add("ma_dvcs");
                }
                // ma_dvcs and the three company columns below come from M_DVCS and the com fields,
                // not from the document.
                dsData.Tables["Master"].Rows[0]["ma_dvcs"] = M_DVCS;

                if (!dsData.Tables["Master"].Columns.Contains("ngay_xuat"))
                {
                    dsData.Tables["Master"].Columns.Add("ngay_xuat");
                }
                // ngay_xuat is derived from ngay_lct, so Master must contain ngay_lct.
                dsData.Tables["Master"].Rows[0]["ngay_xuat"] = DateTime.Parse(dsData.Tables["Master"].Rows[0]["ngay_lct"].ToString().Trim()).ToString("yyyy-MM-dd").Replace('/', '-');

                if (!dsData.Tables["Master"].Columns.Contains("mst_cty"))
                {
                    dsData.Tables["Master"].Columns.Add("mst_cty");
                }
                dsData.Tables["Master"].Rows[0]["mst_cty"] = com.M_MA_THUE;

                if (!dsData.Tables["Master"].Columns.Contains("ten_cty"))
                {
                    dsData.Tables["Master"].Columns.Add("ten_cty");
                }
                dsData.Tables["Master"].Rows[0]["ten_cty"] = com.M_TEN_CTY;

                if (!dsData.Tables["Master"].Columns.Contains("dia_chi_cty"))
                {
                    dsData.Tables["Master"].Columns.Add("dia_chi_cty");
                }
                dsData.Tables["Master"].Rows[0]["dia_chi_cty"] = com.M_DIA_CHI;

                if (!dsData.Tables["Master"].Columns.Contains("tam_ung"))
                {
                    dsData.Tables["Master"].Columns.Add("tam_ung", typeof(decimal));
                }
                // tam_ung is always reset to 0, and trang_thai_dc takes the value chosen by
                // GetDataFromPartner.
                dsData.Tables["Master"].Rows[0]["tam_ung"] = 0;

                if (!dsData.Tables["Master"].Columns.Contains("trang_thai_dc"))
                {
                    dsData.Tables["Master"].Columns.Add("trang_thai_dc", typeof(int));
                }
                dsData.Tables["Master"].Rows[0]["trang_thai_dc"] = trang_thai_dc;

                if (!dsData.Tables["Master"].Columns.Contains("user_name"))
                {
                    dsData.Tables["Master"].Columns.Add("user_name");
                }
                dsData.Tables["Master"].Rows[0]["user_name"] = SysObj.UserInfo.Rows[0]["user_name"];
                // The three "00" columns are only added, empty, when absent; no value is written
                // to them here.
                if (!dsData.Tables["Master"].Columns.Contains("so_ct_hddt00"))
                    dsData.Tables["Master"].Columns.Add("so_ct_hddt00");

                if (!dsData.Tables["Master"].Columns.Contains("mau_hddt00"))
                    dsData.Tables["Master"].Columns.Add("mau_hddt00");

                if (!dsData.Tables["Master"].Columns.Contains("so_seri_hddt00"))
                    dsData.Tables["Master"].Columns.Add("so_seri_hddt00");

                // sign and sent_mail are set only when their column is newly added; an existing
                // value is kept. sign is 0 when option M_IMPORT_HDDT is "1" and 1 otherwise.
                if (!dsData.Tables["Master"].Columns.Contains("sign"))
                {
                    dsData.Tables["Master"].Columns.Add("sign", typeof(int));
                    bool ky = (DalnoLio.StartupBase.SysObj.GetOption("M_IMPORT_HDDT").ToString().Trim().Equals("1"));
                    if (!ky)
                        dsData.Tables["Master"].Rows[0]["sign"] = 1;
                    else
                        dsData.Tables["Master"].Rows[0]["sign"] = 0;
                }

                if (!dsData.Tables["Master"].Columns.Contains("sent_mail"))
                {
                    dsData.Tables["Master"].Columns.Add("sent_mail", typeof(int));
                    dsData.Tables["Master"].Rows[0]["sent_mail"] = 1;
                }

                // For partner 2 with voucher HD3 or HD4, the three totals change sign, for example
                // 1000 becomes -1000. The casts need decimal values, not DBNull, and a second pass
                // over the same DataSet would flip them back.
                if (EInfo.Partner == 2)
                    if (VoucherCode.Equals("HD3") || VoucherCode.Equals("HD4"))
                    {
                        dsData.Tables["Master"].Rows[0]["t_tt"] = -(decimal)dsData.Tables["Master"].Rows[0]["t_tt"];
                        dsData.Tables["Master"].Rows[0]["t_thue"] = -(decimal)dsData.Tables["Master"].Rows[0]["t_thue"];
                        dsData.Tables["Master"].Rows[0]["t_tien"] = -(decimal)dsData.Tables["Master"].Rows[0]["t_tien"];
                    }
            }

            // Every detail row gets stt from 1 upward and t_thue copied from thue.
            if (dsData.Tables.Contains("detail"))
            {
                if (!dsData.Tables["detail"].Columns.Contains("stt"))
                    dsData.Tables["detail"].Columns.Add("stt", typeof(int));

                if (!dsData.Tables["detail"].Columns.Contains("thue_suat"))
                    dsData.Tables["detail"].Columns.Add("thue_suat", typeof(decimal));

                if (!dsData.Tables["detail"].Columns.Contains("t_thue"))
                    dsData.Tables["detail"].Columns.Add("t_thue", typeof(decimal));

                int countrow = dsData.Tables["detail"].Rows.Count;
                // Master's thue_suat is read even when per-line rates are used, so Master must
                // exist with that column whenever detail is present.
                decimal tsuat = DalnoLio.Sys.Data.ToDec(dsData.Tables["Master"].Rows[0]["thue_suat"]);

                bool tontai_normal = false;
                // When a loai_dc column exists, every detail row gets -1 there.
                if (dsData.Tables["detail"].Columns.Contains("loai_dc"))
                    tontai_normal = true;
                for (int i = 0; i < countrow; i++)
                {
                    dsData.Tables["detail"].Rows[i]["stt"] = i + 1;
                    // When IsNhieutsOfRun(VoucherCode) holds, each line keeps its own rate from
                    // thue_suati; otherwise all lines take the master rate.
                    if (IsNhieutsOfRun(VoucherCode))
                        dsData.Tables["detail"].Rows[i]["thue_suat"] = dsData.Tables["detail"].Rows[i]["thue_suati"];
                    else
                        dsData.Tables["detail"].Rows[i]["thue_suat"] = tsuat;


                    dsData.Tables["detail"].Rows[i]["t_thue"] = dsData.Tables["detail"].Rows[i]["thue"];
                    if (tontai_normal)
                        dsData.Tables["detail"].Rows[i]["loai_dc"] = -1;
                }
            }
            return dsData;
        }
        /// <summary>
        /// The argument is matched against dmmauhd.mau_hd despite its name; null is sent as DBNull.
        /// Returns ma_loai_hd_thue trimmed, or "" when nothing matches.
        /// </summary>
        public static string GetMaLoaiHD(string loai_hd_thue)
        {

            string ten = string.Empty;
            string sql = "SELECT ma_loai_hd_thue FROM dmloaihdthue WHERE loai_hd_thue = (SELECT loai_hd_thue FROM dmmauhd where mau_hd = @mau_hd)";
            SqlCommand command = new SqlCommand(sql);
            command.Parameters.Add("@mau_hd", SqlDbType.NVarChar).Value = (object)loai_hd_thue ?? DBNull.Value;
            DataSet dt = Sql.ExcuteReader(command);
            if (dt.Tables[0].Rows.Count > 0)
                ten = dt.Tables[0].Rows[0]["ma_loai_hd_thue"].ToString().Trim();
            return ten;
        }
        /// <summary>
        /// The option M_IP_TIEN is cached in ip_tien. An empty string means "not loaded", so an
        /// option whose value is empty is queried again on every read.
        /// </summary>
        public static string M_IP_TIEN
        {
            get
            {
                if (ip_tien != "") return ip_tien;
                ip_tien = DalnoLio.StartupBase.SysObj.GetOption("M_IP_TIEN").ToString();

                return ip_tien;
            }
        }
        /// <summary>
        /// Same caching as M_IP_TIEN, for option M_IP_TIEN_NT in ip_tien_nt.
        /// </summary>
        public static string M_IP_TIEN_NT
        {
            get
            {
                if (ip_tien_nt != "") return ip_tien_nt;
                ip_tien_nt = DalnoLio.StartupBase.SysObj.GetOption("M_IP_TIEN_NT").ToString();
                return ip_tien_nt;
            }
        }
        /// <summary>
        /// Returns the currency name from dmnt, or the code itself when dmnt has no row for it.
        /// </summary>
        public static string GetFcName(string ma_nt)
        {
            var cmd = new SqlCommand("SELECT ten_nt FROM dmnt WHERE ma_nt = @Ma_nt");
            cmd.Parameters.Add("@Ma_nt", SqlDbType.VarChar).Value = ma_nt;
            var dt = Sql.ExcuteReader(cmd);
            if (dt.Tables[0].Rows.Count > 0)
                return dt.Tables[0].Rows[0]["ten_nt"].ToString().Trim();
            return ma_nt;


        }
        /// <summary>
        /// Builds the ten_vt text for a ma_loai 90 line. By default it uses tien, the M_IP_TIEN
        /// number format and the base currency, with "VND" shown as "đồng". When ma_nt differs from
        /// the base and M_RELEASED_FC is "1", it uses tien_nt, M_IP_TIEN_NT and the dmnt name
        /// instead.
        /// </summary>
        public static string GetMaLoai90(decimal tien, decimal tien_nt, string ma_nt)
        {
            try
            {
                var f_nt = BaseCurrencyCode;
                if (f_nt == "VND") f_nt = "đồng";
                var f_ip = M_IP_TIEN;
                if (BaseCurrencyCode != ma_nt && M_RELEASED_FC == "1")
                {
                    tien = tien_nt;
                    f_ip = M_IP_TIEN_NT;
                    f_nt = GetFcName(ma_nt);
                }
                // f_ip is spliced in as a numeric format. For example, f_ip "#,##0" turns 150000
                // into "150,000" in the current culture.
                var tien0 = string.Format("{0:" + f_ip + "}", tien);
                // Once the template is cached in _dien_giai_loai_thue90, later calls skip the
                // database. The template takes {0} as the amount and {1} as the currency name.
                if (_dien_giai_loai_thue90 != "")
                    return string.Format(_dien_giai_loai_thue90, tien0, f_nt);

                // The built-in text is cached before the query, so it remains in use when dmloai
                // has no ma_loai '90' row or the query fails.
                _dien_giai_loai_thue90 = "Đã giảm {0} {1}, tương ứng 20% mức tỷ lệ % để tính thuế giá trị gia tăng theo Nghị quyết số 43/2022/QH15.";
                var sql = string.Format("SELECT noi_dung FROM dmloai WHERE ma_loai = '90'");
                DataSet dt = Sql.ExcuteReader(new SqlCommand(sql));
                if (dt.Tables[0].Rows.Count > 0)
                    _dien_giai_loai_thue90 = dt.Tables[0].Rows[0]["noi_dung"].ToString().Trim();

                return string.Format(_dien_giai_loai_thue90, tien0, f_nt);
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and tien is returned formatted with no
                // pattern. If the foreign-currency branch already ran, that value is tien_nt.
                ErrorLog.CatchMessage(ex);
            }

            return string.Format("{0}", tien);
        }
        /// <summary>
        /// For each master row, merges its detail lines with matching key and ma_loai "90" into one
        /// line cloned from the first of them. The new line has tien and thue 0, dvt "", thue_suati
        /// -1, text from GetMaLoai90, and xu_ly property "4". Master rows without such lines are
        /// skipped.
        /// </summary>
        public static void DieuChinhLoai90(DataSet data)
        {
            foreach (DataRow dataRow in data.Tables[0].Rows)
            {
                var stt_rec = dataRow["stt_rec"].ToString();
                var vat90 = data.Tables[1].Rows.Cast<DataRow>()
                    .Where(x => x["key"].ToString() == stt_rec && x["ma_loai"].ToString().Trim() == "90").ToArray();
                if (!vat90.Any()) continue; // khong phai hd giam 20%
                var detail90 = data.Tables[1].NewRow();
                detail90.ItemArray = vat90[0].ItemArray;
                detail90["tien"] = 0;
                detail90["thue"] = 0;
                detail90["dvt"] = "";
                if (data.Tables[1].Columns.Contains("thue_suati"))
                    detail90["thue_suati"] = -1;

                // The text uses the absolute total of the merged lines. For example, lines of -100
                // and -50 give 150 before the sign rule below.
                var tienDc = vat90.Sum(b => DalnoLio.Sys.Data.ToDec(b["tien"]));
                tienDc = Math.Abs(tienDc);
                // For document codes in the running engine's ds_ma_ct_dc_giam, the amount turns
                // negative again when any other line of the same invoice has a negative amount,
                // e.g. 150 becomes -150 next to a -2000 goods line.
                if (ds_ma_ct_dc_giam_of_run.Any(x => x.Equals(VoucherCode, StringComparison.OrdinalIgnoreCase)) &&
                    data.Tables[1].Rows.Cast<DataRow>().Where(x => x["key"].ToString() == stt_rec && x["ma_loai"].ToString().Trim() != "90")
                        .Any(b => DalnoLio.Sys.Data.ToDec(b["tien"]) < 0))
                    tienDc = -tienDc;
                detail90["ten_vt"] = GetMaLoai90(tienDc, tienDc, dataRow["ma_nt"].ToString().Trim());
                if (data.Tables[1].Columns.Contains("xu_ly"))
                    detail90["xu_ly"] = GetTinhChat("4");

                // n matching lines are removed and one summary line is appended at the end of
                // table 1, after all other lines.
                foreach (var dr in vat90) data.Tables[1].Rows.Remove(dr);
                data.Tables[1].Rows.Add(detail90);
            }
        }
        /// <summary>
        /// Partner 4 only, and table 1 needs xu_ly. Lines with xu_ly property "4", or with
        /// thue_suati already -9, get thue_suati -9 and thue 0. Run after DieuChinhLoai90, this
        /// turns that method's -1 rate into -9.
        /// </summary>
        public static void DieuchinhThueLoai4(DataSet data)
        {
            if (EInfo.Partner != 4) return;
            if (!data.Tables[1].Columns.Contains("xu_ly")) return;
            var tt4 = data.Tables[1].Rows.Cast<DataRow>()
                .Where(x => x["xu_ly"].ToString().Trim() == GetTinhChat("4") ||
                            (x.Table.Columns.Contains("thue_suati") &&
                             DalnoLio.Sys.Data.ToDec(x["thue_suati"]) == -9)).ToArray();
            if (!tt4.Any()) return;
            for (var ix = 0; ix < tt4.Length; ix++)
            {
                if (data.Tables[1].Columns.Contains("thue_suati"))
                    tt4[ix]["thue_suati"] = -9;
                if (data.Tables[1].Columns.Contains("thue"))
                    tt4[ix]["thue"] = 0;
            }

            // Commits table 1's changes, so these rows no longer report a modified state.
            data.Tables[1].AcceptChanges();
        }
        /// <summary>
        /// Renumbers stt in table 1 for partner 4. When M_STT_GHICHU is "1", every row is numbered.
        /// Otherwise property "4" rows get DBNull and the others are numbered consecutively; for
        /// example, normal, note, normal become 1, null, 2. That branch needs an xu_ly column.
        /// </summary>
        public static void CapnhatSttTinhchat4(DataSet data)
        {
            if (EInfo.Partner != 4) return;
            if (!data.Tables[1].Columns.Contains("stt")) return;
            var stt = 1;
            for (var i = 0; i < data.Tables[1].Rows.Count; i++)
            {
                if (M_STT_GHICHU == "1")
                    data.Tables[1].Rows[i]["stt"] = stt++;
                else
                {
                    if (data.Tables[1].Rows[i]["xu_ly"].ToString().Trim() == GetTinhChat("4"))
                        data.Tables[1].Rows[i]["stt"] = DBNull.Value;
                    else
                        data.Tables[1].Rows[i]["stt"] = stt++;
                }
            }
        }
        /// <summary>
        /// Returns dmqs.loai_hd_thue for ma_qs, or "" when there is no match; null is sent as
        /// DBNull.
        /// </summary>
        public static string GetMaLoaiHDSInvoice(string ma_qs)
        {
            string loai_hd_thue = string.Empty;
            string sql = "SELECT loai_hd_thue FROM dmqs WHERE ma_qs  = @ma_qs";
            SqlCommand command = new SqlCommand(sql);
            command.Parameters.Add("@ma_qs", SqlDbType.NVarChar).Value = (object)ma_qs ?? DBNull.Value;
            DataSet dt = Sql.ExcuteReader(command);
            if (dt.Tables[0].Rows.Count > 0)
                loai_hd_thue = dt.Tables[0].Rows[0]["loai_hd_thue"].ToString().Trim();
            return loai_hd_thue;
        }
        /// <summary>
        /// Uses the same mau_hd lookup chain as GetMaLoaiHD but returns ten_loai_hd_thue; a missing
        /// match gives "".
        /// </summary>
        public static string GetTenLoaiHD(string loai_hd_thue)
        {
            string ten = string.Empty;
            string sql = "SELECT ten_loai_hd_thue FROM dmloaihdthue WHERE loai_hd_thue = (SELECT loai_hd_thue FROM dmmauhd where mau_hd = @mau_hd)";
            SqlCommand command = new SqlCommand(sql);
            command.Parameters.Add("@mau_hd", SqlDbType.NVarChar).Value = (object)loai_hd_thue ?? DBNull.Value;
            DataSet dt = Sql.ExcuteReader(command);
            if (dt.Tables[0].Rows.Count > 0)
                ten = dt.Tables[0].Rows[0]["ten_loai_hd_thue"].ToString().Trim();
            return ten;
        }
        /// <summary>
        /// Sets tinh_trang_hddt, status, date (yyyymmdd, CONVERT style 112), time (hh:mi:ss, style
        /// 108) and user_id on the row keyed by stt_rec in table phName. The table name and numbers
        /// are formatted into the text; only stt_rec is a parameter. cmd is a class-level field
        /// shared with updateCho2 and updateCho3.
        /// </summary>
        protected static void updateCho(string _stt_rec, string phName, int tinh_trang, int status)
        {
            cmd = new SqlCommand(string.Format("UPDATE  {0} SET tinh_trang_hddt = {1},[status] = {2},[date] = CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]={3} WHERE stt_rec = @stt_rec"
                , phName, tinh_trang, status, M_USER_ID));
            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = (object)_stt_rec ?? DBNull.Value;
            Sql.ExcuteNonQuery(cmd);
        }
        /// <summary>
        /// Issues one UPDATE per source row; the target table comes from that row's m_phdbf and the
        /// key from its stt_rec. Every row gets the same tinh_trang and status.
        /// </summary>
        protected static void updateCho2(DataTable daFastSource, int tinh_trang, int status)
        {
            foreach (DataRow dr in daFastSource.Rows)
            {
                cmd = new SqlCommand(string.Format("UPDATE  {0} SET tinh_trang_hddt = {1},[status] = {2},[date] = CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]={3} WHERE stt_rec = @stt_rec"
                , dr["m_phdbf"].ToString().Trim(), tinh_trang, status, M_USER_ID));
                cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = dr["stt_rec"].ToString().Trim();
                Sql.ExcuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// -1 tells the overload to take each entry's own tinh_trang_hddt.
        /// </summary>
        protected static void updateCho3(List<object[]> tt0info)
        {
            updateCho3(tt0info, -1);
        }
        /// <summary>
        /// Each entry is {stt_rec, table name, tinh_trang_hddt, status}. With -1, row[2] is used
        /// per entry; any other value applies to all entries. A null status is written as NULL. For
        /// example, {"A1", "tbl", 2, null} with -1 sets tinh_trang_hddt 2 and status NULL on A1.
        /// </summary>
        protected static void updateCho3(List<object[]> tt0info, int tinh_trang_hddt_dc)
        {
            var tt0_ = tinh_trang_hddt_dc;
            foreach (var row in tt0info)
            {
                if (tinh_trang_hddt_dc == -1)
                    tt0_ = DalnoLio.Sys.Data.ToInt(row[2]);
                cmd = new SqlCommand(string.Format("UPDATE  {0} SET tinh_trang_hddt = {1},[status] = @status,[date] = CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]={2} WHERE stt_rec = @stt_rec"
                    , row[1].ToString().Trim(), tt0_, M_USER_ID));
                cmd.Parameters.AddWithValue("@status", row[3] ?? DBNull.Value);
                cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = row[0].ToString().Trim();
                Sql.ExcuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// Partner 4 only; with isbs, DestroyInfo must hold info. The extended call adds so_bb,
        /// ngay_bb and ly_do from row 0 of DestroyInfo.HuyTB, with a blank ngay_bb sent as NULL.
        /// DestroyInfo is reset after success and after failure.
        /// </summary>
        protected static void UpdateDestroyInfo(string _stt_rec, DateTime ngay_ct, int user_id, bool isbs)
        {
            if (EInfo.Partner != 4 || (!DestroyInfo.IsExistInfo() && isbs)) return;
            try
            {
                var sql = new SqlCommand("exec [dbo].[UpdateDestroyInfo] @stt_rec, @ngay_ct, @user_id, @bs");
                sql.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = _stt_rec;
                sql.Parameters.Add("@ngay_ct", SqlDbType.SmallDateTime).Value = ngay_ct;
                sql.Parameters.Add("@user_id", SqlDbType.Int).Value = user_id;
                sql.Parameters.Add("@bs", SqlDbType.Bit).Value = isbs;
                if (isbs)
                {
                    sql.CommandText = "exec [dbo].[UpdateDestroyInfo] @stt_rec, @ngay_ct, @user_id, @bs, @so_bb, @ngay_bb, @ly_do";
                    sql.Parameters.Add("@so_bb", SqlDbType.NVarChar).Value = DestroyInfo.HuyTB.Rows[0]["so_bb"].ToString().Trim();
                    if (string.IsNullOrEmpty(DestroyInfo.HuyTB.Rows[0]["ngay_bb"].ToString()))
                        sql.Parameters.Add("@ngay_bb", SqlDbType.DateTime).Value = DBNull.Value;
                    else
                        sql.Parameters.Add("@ngay_bb", SqlDbType.DateTime).Value = DalnoLio.Sys.Data.ToDate(DestroyInfo.HuyTB.Rows[0]["ngay_bb"]);
                    sql.Parameters.Add("@ly_do", SqlDbType.NVarChar).Value = DestroyInfo.HuyTB.Rows[0]["ly_do"].ToString().Trim();
                }
                Sql.ExcuteNonQuery(sql);
                DestroyInfo.Reset();

            }
            catch (Exception)
            {
                DestroyInfo.Reset();
            }
        }
        /// <summary>
        /// Inserts one invdatalogs row. Exceptions are caught and dropped, so the caller cannot
        /// tell whether the row was written.
        /// </summary>
        protected static void UpdateXML(string stt_rec, string xml, string hash_code, string ma_ct, string ma_qs, string so_ct, string ngay_ct, string so_ct0)
        {
            try
            {
                var objFileStream = new MemoryStream();
                var objBinaryWriter = new BinaryWriter(objFileStream);
                // BinaryWriter.Write(string) stores a 7-bit encoded length prefix followed by the
                // UTF-8 text, so inv_data holds those bytes rather than the bare XML.
                objBinaryWriter.Write(xml);

                var sql =
                    new SqlCommand(
                        "INSERT INTO invdatalogs (stt_rec, inv_data, hash_code, ma_ct, ma_qs, so_ct, ngay_ct, so_ct0, user_id, host_name) VALUES(@stt_rec, @Xml, @hash_code, @ma_ct, @ma_qs, @so_ct, @ngay_ct, @so_ct0, @user_id, @host_name)");
                sql.Parameters.Add("@stt_rec", SqlDbType.NVarChar).Value = stt_rec;
                sql.Parameters.Add("@Xml", SqlDbType.Image).Value = objFileStream.ToArray();
                sql.Parameters.Add("@hash_code", SqlDbType.NVarChar).Value = hash_code;
                sql.Parameters.Add("@ma_ct", SqlDbType.NVarChar).Value = ma_ct;
                sql.Parameters.Add("@ma_qs", SqlDbType.NVarChar).Value = ma_qs;
                sql.Parameters.Add("@so_ct", SqlDbType.NVarChar).Value = so_ct;
                // ngay_ct must be text DateTime.Parse can read; only the date part is kept.
                sql.Parameters.Add("@ngay_ct", SqlDbType.SmallDateTime).Value = DateTime.Parse(ngay_ct).Date;
                sql.Parameters.Add("@so_ct0", SqlDbType.NVarChar).Value = so_ct0;
                // user_id goes through Convert.ToInt16, so a value outside the Int16 range throws
                // and the insert is skipped by the catch.
                sql.Parameters.Add("@user_id", SqlDbType.Int).Value = Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString());
                sql.Parameters.Add("@host_name", SqlDbType.NVarChar).Value = Environment.MachineName;

                Sql.ExcuteNonQuery(sql);
                objBinaryWriter.Close();
                objFileStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds one dminvdatalogs row per call; nothing here checks for an existing stt_rec or
        /// hash.
        /// </summary>
        public static void UpdateDmDataLogs(string stt_rec, string hash_code)
        {
            var sql = new SqlCommand("INSERT INTO dminvdatalogs (stt_rec, hash_code) VALUES(@stt_rec, @hash_code)");
            sql.Parameters.Add("@stt_rec", SqlDbType.NVarChar).Value = stt_rec;
            sql.Parameters.Add("@hash_code", SqlDbType.NVarChar).Value = hash_code;

            Sql.ExcuteNonQuery(sql);
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes of input as 64 lowercase hex characters, two per
        /// byte; for example, byte 0x0A becomes "0a".
        /// </summary>
        public static string GetHashFromString(string input)
        {
            string hash = string.Empty;

            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] data = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sBuilder = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }

                hash = sBuilder.ToString();
            }

            return hash;
        }
    }
}
