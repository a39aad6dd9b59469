/*
 * Builds the invoice DataSet that the e-invoice step consumes. CreateStruct lays out an empty
 * Master table and detail table whose columns depend on the mode value st, the partner number and
 * several EInvoiceProcessor settings. PrepareData then fills them from a source DataSet whose
 * table 0 holds headers and table 1 holds lines. It keeps tagged headers and their lines, turns
 * each line into a detail row, adds discount, note and extra text rows per header, and builds one
 * Master row per header with totals, rates and text fields. All state is in static fields shared
 * with GetThueSuat, so CreateStruct has to run before each PrepareData call. The filled data then
 * passes through option-driven column copying, optional multi-rate steps, an external
 * CustomizeData method loaded through Process, and three final EInvoiceProcessor adjustments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace SMPHHD
{
    /// <summary>
    /// All members are static and share one set of tables, so only one CreateStruct and PrepareData
    /// sequence at a time can use them without the runs overwriting each other.
    /// </summary>
    public class InvData2
    {
        /// <summary>
        /// Master table created by CreateStruct. PrepareData adds one row per tagged header, in
        /// TablePH order, and its INVOICES fix-up reads dtMaster.Rows[i] by the same index, so the
        /// table must be empty when PrepareData starts.
        /// </summary>
        public static DataTable dtMaster;
        /// <summary>
        /// Detail table created by CreateStruct. PrepareData appends each header's item rows, then
        /// its discount, note and extra text rows, all linked to the header through the key column,
        /// which holds the header's stt_rec.
        /// </summary>
        public static DataTable dtDetail;
        /// <summary>
        /// Holds Master as table 0 and detail as table 1, plus the option table when the partner is
        /// 4. PrepareData reassigns this field with the results of DataCustomize, DataCustomize2,
        /// the multi-rate steps and the external CustomizeData, so callers should read the field
        /// after PrepareData rather than keep an earlier reference.
        /// </summary>
        public static DataSet data;
        /// <summary>
        /// Tagged header rows copied out of the source DataSet; PrepareData edits these copies
        /// (customer names, ma_thue) and leaves the source rows as they were.
        /// </summary>
        public static DataTable TablePH = null;
        /// <summary>
        /// Lines of the tagged headers; GetThueSuat reads them, and PrepareData rewrites them in
        /// place (default tax codes, loai 90 sign changes) before building detail rows from them.
        /// </summary>
        public static DataTable TableCT = null;
        /// <summary>
        /// Name/value option table built only for partner 4; PrepareData creates it anew on each
        /// call and adds it to data.
        /// </summary>
        public static DataTable TableOption = null;
        /// <summary>
        /// When not empty, PrepareData writes it as the invoiceKey option row for partner 4; this
        /// class only reads it.
        /// </summary>
        public static string InvoiceKey = string.Empty;
        /// <summary>
        /// Rebuilds data, dtMaster and dtDetail with the column layout that PrepareData fills. st
        /// selects mode columns: 9 adds a cancellation note, 3 and 4 add adjusted-invoice reference
        /// columns, and 3 also adds loai_dc to the detail. The other choices read EInvoiceProcessor
        /// settings and EvleRia.EInfo.Partner, so those must already hold the values PrepareData
        /// will see. PrepareData writes several conditional columns under matching tests, and
        /// writing to a column that does not exist throws.
        /// </summary>
        public static void CreateStruct(int st)
        {
            // DataCustomize and DataCustomize2 find these tables by the names Master and detail,
            // so the names must stay as they are.
            dtMaster = new DataTable("Master");
            dtDetail = new DataTable("detail");
            data = new DataSet();
            data.Tables.Add(dtMaster);
            data.Tables.Add(dtDetail);

            // Columns added by name alone are string columns; PrepareData therefore stores dates
            // such as ngay_hd as preformatted dd/MM/yyyy text.
            dtMaster.Columns.Add("key");
            dtMaster.Columns.Add("stt_rec");
            dtMaster.Columns.Add("ma_kh");
            dtMaster.Columns.Add("ten_kh");
            dtMaster.Columns.Add("ten_kh_thue");
            dtMaster.Columns.Add("ong_ba");
            dtMaster.Columns.Add("ma_so_thue");
            dtMaster.Columns.Add("dia_chi");
            dtMaster.Columns.Add("dien_thoai");
            dtMaster.Columns.Add("hinh_thuc_tt");
            dtMaster.Columns.Add("ht_tt0");
            dtMaster.Columns.Add("tk_nh");

            dtMaster.Columns.Add("ngay_hd");
            dtMaster.Columns.Add("ngay_lct");
            // Money totals are decimal columns. PrepareData assigns decimals or numeric text and
            // the DataTable converts the text; text that does not convert raises an error at
            // assignment.
            dtMaster.Columns.Add("t_tt", typeof(decimal));
            dtMaster.Columns.Add("t_tien", typeof(decimal));
            // Per-rate tax totals for multi-rate mode. Each starts at 0 through DefaultValue, and
            // PrepareData overwrites all of them from the call-wide accumulators under the same
            // M_NHIEU_TS test.
            if (EInvoiceProcessor.M_NHIEU_TS == 1)
            {
                DataColumn cT_thuefree = new DataColumn("t_thuefree", typeof(decimal));
                cT_thuefree.DefaultValue = 0;
                DataColumn cT_thue0 = new DataColumn("t_thue0", typeof(decimal));
                cT_thue0.DefaultValue = 0;
                DataColumn cT_thue5 = new DataColumn("t_thue5", typeof(decimal));
                cT_thue5.DefaultValue = 0;
                DataColumn cT_thue35 = new DataColumn("t_thue35", typeof(decimal));
                cT_thue35.DefaultValue = 0;
                DataColumn cT_thue07 = new DataColumn("t_thue07", typeof(decimal));
                cT_thue07.DefaultValue = 0;
                DataColumn cT_thue8 = new DataColumn("t_thue8", typeof(decimal));
                cT_thue8.DefaultValue = 0;

                DataColumn cT_thue8_vnpt = new DataColumn("t_thue8_vnpt", typeof(decimal));
                cT_thue8_vnpt.DefaultValue = 0;
                DataColumn cT_thue10_vnpt = new DataColumn("t_thue10_vnpt", typeof(decimal));
                cT_thue10_vnpt.DefaultValue = 0;

                dtMaster.Columns.Add(cT_thuefree);
                dtMaster.Columns.Add(cT_thue0);
                dtMaster.Columns.Add(cT_thue5);
                dtMaster.Columns.Add(cT_thue35);
                dtMaster.Columns.Add(cT_thue07);
                dtMaster.Columns.Add(cT_thue8);
                dtMaster.Columns.Add(cT_thue8_vnpt);
                dtMaster.Columns.Add(cT_thue10_vnpt);
            }

            dtMaster.Columns.Add("t_thue", typeof(decimal));
            dtMaster.Columns.Add("t_ck", typeof(decimal));
            dtMaster.Columns.Add("thue_suat", typeof(decimal));
            // ky receives the month number of ngay_lct, 1 to 12, or 0 when that date is blank.
            dtMaster.Columns.Add("ky", typeof(decimal));
            dtMaster.Columns.Add("t_tt_in_word");
            dtMaster.Columns.Add("t_tt_in_word2");

            dtMaster.Columns.Add("dien_giai");
            dtMaster.Columns.Add("loai_hd");
            dtMaster.Columns.Add("e_mail");
            dtMaster.Columns.Add("ten_nh");
            dtMaster.Columns.Add("mau_hddt");
            dtMaster.Columns.Add("so_seri_hddt");
            dtMaster.Columns.Add("so_ct_hddt");
            dtMaster.Columns.Add("fax");
            dtMaster.Columns.Add("ma_nt");
            dtMaster.Columns.Add("loai_kh");
            dtMaster.Columns.Add("user_name");
            dtMaster.Columns.Add("ma_tt");
            dtMaster.Columns.Add("ma_hddt");
            dtMaster.Columns.Add("ghi_chu0");
            dtMaster.Columns.Add("gc_thue");
            dtMaster.Columns.Add("ghi_chu_hddt");
            dtMaster.Columns.Add("gc_dc_hddt");
            // ty_gia receives the header rate, the ty_giaf or ty_gia_hd rate, or 1, depending on
            // currency and partner rules in PrepareData.
            dtMaster.Columns.Add("ty_gia", typeof(decimal));
            // st 9 adds ghi_chu_huy; st 3 and 4 add the adjusted-invoice fields (date, number, id,
            // note and original date).
            if (st.Equals(9))
                dtMaster.Columns.Add("ghi_chu_huy");
            if (st.Equals(4) || st.Equals(3))
            {
                dtMaster.Columns.Add("ngay_ct_dc");
                dtMaster.Columns.Add("so_ct_dc");
                dtMaster.Columns.Add("id_ct_dc");
                dtMaster.Columns.Add("ghi_chu_dc");
                dtMaster.Columns.Add("ngay_hddt0");
            }
            // Columns for ISSUE documents; PrepareData copies each one from the TablePH column of
            // the same name without a Contains check, so ISSUE headers must carry all of them.
            if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
            {
                dtMaster.Columns.Add("so_lenhdd");
                dtMaster.Columns.Add("ngay_lenhdd");
                dtMaster.Columns.Add("cua_lenhdd");
                dtMaster.Columns.Add("viec_lenhdd");
                dtMaster.Columns.Add("mst_lenhdd");
                dtMaster.Columns.Add("nvc_lenhdd");
                dtMaster.Columns.Add("hd_lenhdd");
                dtMaster.Columns.Add("phuong_tien_lenhdd");

                dtMaster.Columns.Add("tenkho_x_lenhdd");
                dtMaster.Columns.Add("tenkho_n_lenhdd");
                dtMaster.Columns.Add("dc_kho_x_lenhdd");
                dtMaster.Columns.Add("dc_kho_n_lenhdd");
                dtMaster.Columns.Add("tennguoi_n_lenhdd");
            }
            // reason exists only for partner 4 INVOICES runs with st 3 or 4; PrepareData fills it
            // only when both dtMaster and TablePH have the column.
            if (EInvoiceProcessor.Type_HD == "INVOICES")
            {
                if (EvleRia.EInfo.Partner == 4)
                { 
                    if (st == 3 || st == 4) dtMaster.Columns.Add("reason");
                } 
            }

            // Partner 4, not in preview, INVOICES, st 3 or 4: the same combination PrepareData
            // tests before writing loai_dieu_chinh and the *00 original-invoice columns, so both
            // tests must change together.
            if (EvleRia.EInfo.Partner == 4 && EvleRia.EInfo.IsPreview != 1 && (st == 3 || st == 4) && EInvoiceProcessor.Type_HD.Equals("INVOICES"))
            {
                if (!dtMaster.Columns.Contains("loai_dieu_chinh"))
                    dtMaster.Columns.Add("loai_dieu_chinh", typeof(int));
                if (!dtMaster.Columns.Contains("ngay_hddt00"))
                    dtMaster.Columns.Add("ngay_hddt00");
                if (!dtMaster.Columns.Contains("so_ct_hddt00"))
                    dtMaster.Columns.Add("so_ct_hddt00");
                if (!dtMaster.Columns.Contains("mau_hddt00"))
                    dtMaster.Columns.Add("mau_hddt00");
                if (!dtMaster.Columns.Contains("so_seri_hddt00"))
                    dtMaster.Columns.Add("so_seri_hddt00");
            }

            // The detail key holds the header's stt_rec; DataCustomize, the per-rate discount
            // grouping and DataCustomize2 all use it to find an invoice's lines.
            dtDetail.Columns.Add("key");

            // With M_STT_GHICHU equal to "1" no stt column is created, and PrepareData skips
            // writing stt under the same test.
            if (EInvoiceProcessor.M_STT_GHICHU != "1")
                dtDetail.Columns.Add("stt", typeof(int));
            dtDetail.Columns.Add("stt_rec0");
            dtDetail.Columns.Add("ma_vt");
            dtDetail.Columns.Add("ten_vt");
            dtDetail.Columns.Add("dvt");
            dtDetail.Columns.Add("so_luong", typeof(decimal));
            dtDetail.Columns.Add("so_luong_nhap", typeof(decimal));
            dtDetail.Columns.Add("gia", typeof(decimal));
            dtDetail.Columns.Add("tien", typeof(decimal));
            dtDetail.Columns.Add("thue", typeof(decimal));
            dtDetail.Columns.Add("tl_ck", typeof(decimal));
            dtDetail.Columns.Add("ck", typeof(decimal));
            dtDetail.Columns.Add("km_ck", typeof(decimal));
            dtDetail.Columns.Add("tang_giam", typeof(bool));
            dtDetail.Columns.Add("t_tt",typeof(decimal));
            // thue_suati is added when the partner is 4 or any row of DsTrans table 0 has a
            // multi-rate voucher code. The break stops after the first hit because adding the same
            // column name twice would throw. With an empty DsTrans table 0 and another partner,
            // the column is not created.
            foreach (System.Data.DataRow dr in EInvoiceProcessor.DsTrans.Tables[0].Rows)
            {
                if (EvleRia.EInfo.Partner == 4 || EInvoiceProcessor.IsNhieuts(dr["ma_ct"].ToString().Trim()))
                {
                    dtDetail.Columns.Add("thue_suati", typeof(decimal));
                    break;
                }
            }
            // loai_dc exists only in st 3; PrepareData leaves it empty.
            if (st.Equals(3))
            {
                dtDetail.Columns.Add("loai_dc", typeof(int));
            }

            // xu_ly is created only for partners listed in NCC635, and every write to it in
            // PrepareData sits under the same NCC635 test.
            if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
            {
                dtDetail.Columns.Add("xu_ly");
            }

            // ma_loai is always present in the detail; PrepareData sets it to "90" only for lines
            // whose source ma_loai is 90.
            dtDetail.Columns.Add("ma_loai");
        }

        /// <summary>
        /// Returns the highest rate among the TableCT lines whose stt_rec equals the header's,
        /// after mapping the codes M_KHONG_THUE, M_KO_TINH_THUE and M_THUE_THUHO to -1, -2 and -3.
        /// The result starts at -3. A header whose lines all carry M_THUE_THUHO gives -3, lines all
        /// at M_KHONG_THUE give -1, and a 10 line among 5 lines gives 10. PrepareData must fill
        /// TableCT first; it also sees the KT/-1 defaults PrepareData wrote.
        /// </summary>
        public static decimal GetThueSuat(DataRow dr)
        {
            decimal num = -3;
            // CopyToDataTable throws InvalidOperationException when no line matches, so the header
            // needs at least one line in TableCT. The stt_rec comparison is exact, without
            // trimming.
            DataTable tmpDT = TableCT.AsEnumerable().Where(x => x.Field<string>("stt_rec") == dr["stt_rec"].ToString()).CopyToDataTable();
            for (int i = 0; i < tmpDT.Rows.Count; i++)
            {
                decimal tmpse = 0;
                string ma_thue_i = tmpDT.Rows[i]["ma_thue_i"].ToString().Trim();
                string thue_suat = tmpDT.Rows[i]["thue_suati"].ToString().Trim();
                // The three checks run in sequence, so if two configured codes were equal the
                // later check decides. A blank ma_thue_i keeps the line's own rate text.
                if (!string.IsNullOrEmpty(ma_thue_i) && ma_thue_i == EInvoiceProcessor.M_KHONG_THUE.Trim()) thue_suat = "-1";
                if (!string.IsNullOrEmpty(ma_thue_i) && ma_thue_i == EInvoiceProcessor.M_KO_TINH_THUE.Trim()) thue_suat = "-2";
                if (!string.IsNullOrEmpty(ma_thue_i) && ma_thue_i == EInvoiceProcessor.M_THUE_THUHO.Trim()) thue_suat = "-3";
                // A rate that does not parse, including an empty one, leaves tmpse at 0, so that
                // line counts as rate 0 and beats every negative special value.
                decimal.TryParse(thue_suat, out tmpse);
                if (tmpse > num)
                    num = tmpse;
            }
            return num;
        }

        /// <summary>
        /// Fills dtMaster and dtDetail from ds. Table 0 holds headers with a bool tag column, and
        /// table 1 holds lines keyed by stt_rec. The passes are: select tagged headers and their
        /// lines, normalise names and missing tax codes, build detail rows per header while summing
        /// per-rate tax, then build one Master row per header, then run the customising steps in a
        /// fixed order. st selects the mode: 3 negates decrease documents, 2 and 4 drive
        /// loai_vc_dc, 3 and 4 fill adjustment references. CreateStruct must already have run with
        /// the same st.
        /// </summary>
        public static void PrepareData(DataSet ds, int st)
        {
            DataSet dsFilter = new DataSet();
            // Only headers whose tag is true are kept; Field<bool> needs tag to be a non-null
            // bool. CopyToDataTable throws when no header is tagged, so the caller must tag at
            // least one.
            TablePH = ds.Tables[0].AsEnumerable().Where(x => x.Field<bool>("tag")).CopyToDataTable();
            // Keeps lines whose stt_rec text equals that of any tagged header; the inner Any
            // rescans TablePH for each line. An empty result also throws here, so at least one
            // tagged header must have lines.
            TableCT = ds.Tables[1].Rows.Cast<DataRow>().Where(a => TablePH.Rows.Cast<DataRow>().Any(b => a["stt_rec"].ToString() == b["stt_rec"].ToString())).CopyToDataTable();

            // For ISSUE runs whose current VoucherCode is PXV or PXE, customer names in the header
            // copies become "-". The Master loop later applies a similar rule per row using each
            // row's own ma_ct.
            if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                if (EInvoiceProcessor.VoucherCode.Equals("PXV") || EInvoiceProcessor.VoucherCode.Equals("PXE"))
                {
                    for (int i = 0; i < TablePH.Rows.Count; i++)
                    {
                        if (TablePH.Columns.Contains("ten_kh"))
                            TablePH.Rows[i]["ten_kh"] = "-";
                        if (TablePH.Columns.Contains("ten_kh2"))
                            TablePH.Rows[i]["ten_kh2"] = "-";
                    }
                    TablePH.AcceptChanges();
                }

            if (EInvoiceProcessor.Type_HD.Equals("INVOICES"))
            {
                // For these voucher codes ten_kh is overwritten with ten_kh_hddt when TablePH has
                // both columns. The outer loop runs once per header, and the inner loop rewrites
                // every header with the same ma_ct, so repeated codes simply repeat the same copy.
                string[] hoadontable = new string[] { "HDA", "HD1", "HDS", "HD3", "HD8", "HD4", "PNF", "HD5", "HDR", "PXF" };
                foreach (DataRow drPh in TablePH.Rows)
                {
                    string ma_ct_tmp = drPh["ma_ct"].ToString();
                    if (hoadontable.Any(x => x == ma_ct_tmp))
                    {
                        for (int i = 0; i < TablePH.Rows.Count; i++)
                        {
                            if (TablePH.Columns.Contains("ten_kh") && TablePH.Rows[i]["ma_ct"].ToString().Equals(ma_ct_tmp))
                                if (TablePH.Columns.Contains("ten_kh_hddt"))
                                    TablePH.Rows[i]["ten_kh"] = TablePH.Rows[i]["ten_kh_hddt"];
                        }
                        TablePH.AcceptChanges();
                    }
                }
            }

            // These accumulators are declared once per call, not once per header. The running rate
            // maximum, the chosen tax code per voucher code and the per-rate tax sums therefore
            // build up across every tagged header, and the Master loop writes the same totals into
            // every Master row.
            string tmpMa_nt0 = "";
            Dictionary<string, string> tmpMa_thue = new Dictionary<string, string>();
            decimal tmpthue_suat = 0;
            decimal tmpThue_suat_max = 0;
            decimal tmpThue35 = 0;
            decimal tmpThue0 = 0;
            // tmpThue7 is not a sum. It holds the special code (-1, -2 or -3) of the last line
            // seen with one of the three special tax codes, and stays -1 when no such line
            // appears.
            decimal tmpThue7 = -1;

            decimal tmpThue5 = 0;
            decimal tmpThue07 = 0;

            decimal tmpThue8 = 0;

            decimal tmpThue8_vnpt = 0;
            decimal tmpThue10_vnpt = 0;

            // dsFilter copies are taken after the customer-name changes above but before the
            // tax-code defaulting and loai 90 sign changes below. DataCustomize, DataCustomize2
            // and the extra text rows therefore read line values without those later edits.
            dsFilter.Tables.Clear();
            dsFilter.Tables.Add(TablePH.Copy());
            dsFilter.Tables.Add(TableCT.Copy());

            // Partner 4 gets an option table. It holds invoiceKey when set, then either an empty
            // voucherBook with form and serial, or a voucherBook with empty form and serial,
            // depending on the first element GetQsEx returns for the series code.
            if (EvleRia.EInfo.Partner == 4)
            {
                TableOption = new DataTable("option");
                TableOption.Columns.Add("name");
                TableOption.Columns.Add("value");
                if (InvoiceKey != string.Empty)
                    TableOption.Rows.Add("invoiceKey", InvoiceKey);
                // The series code comes from the first row of ds table 0, tagged or not, and is
                // also stored in EInvoiceProcessor.M_MA_QS.
                EInvoiceProcessor.M_MA_QS = ds.Tables[0].Rows[0]["ma_qs"].ToString().Trim();
                object[] tmp = EvleRia.FInvoice.GetQsEx(EInvoiceProcessor.M_MA_QS);
                // When tmp[0] converts to true, elements 2 and 3 become invoiceForm and
                // invoiceSerial; otherwise element 1 becomes voucherBook. Each (string) cast
                // requires that element to be a string or null.
                if (DalnoLio.Sys.Data.ToBool(tmp[0]))
                {
                    TableOption.Rows.Add("voucherBook", "");
                    TableOption.Rows.Add("invoiceForm", (string)tmp[2]);
                    TableOption.Rows.Add("invoiceSerial", (string)tmp[3]);
                }
                else
                {
                    TableOption.Rows.Add("voucherBook", (string)tmp[1]);
                    TableOption.Rows.Add("invoiceForm", "");
                    TableOption.Rows.Add("invoiceSerial", "");
                }
                // Adding a second table named option to the same DataSet throws a duplicate-name
                // error, one more reason data must come fresh from CreateStruct on every call.
                data.Tables.Add(TableOption);
            }

            // In INVOICES runs a line with neither a tax code nor a rate becomes code KT with rate
            // -1. For partner 4 adjustment vouchers HD7 and PX7 the code stays blank and the rate
            // becomes -9, which never wins the maximum in GetThueSuat because that starts at -3.
            // AcceptChanges only resets row states; the new values stay.
            if (EInvoiceProcessor.Type_HD.Equals("INVOICES"))
            {
                foreach (DataRow drPh in TablePH.Rows)
                {
                    string ma_ct_tmp = drPh["ma_ct"].ToString().Trim();
                    string key_tmp_drPh = drPh["stt_rec"].ToString().Trim();

                    foreach (DataRow drCt in TableCT.Rows)
                    {
                        if (!drCt["stt_rec"].ToString().Trim().Equals(key_tmp_drPh))
                            continue;
                        if (string.IsNullOrEmpty(drCt["ma_thue_i"].ToString().Trim())
                            && string.IsNullOrEmpty(drCt["thue_suati"].ToString().Trim()))
                        {
                            if (!(EvleRia.EInfo.Partner == 4 && (ma_ct_tmp == "HD7" || ma_ct_tmp == "PX7")))
                            {
                                drCt["ma_thue_i"] = "KT";
                                drCt["thue_suati"] = -1;
                            }
                            else
                                drCt["thue_suati"] = -9;
                        }
                    }
                }
                TableCT.AcceptChanges();
            }

            // isLoai90 is fixed for the whole call. When TableCT has ma_loai, lines of type 90 get
            // their amounts negated and tax zeroed in TableCT, and their detail rows are marked
            // with ma_loai 90.
            bool isLoai90 = TableCT.Columns.Contains("ma_loai");
            // TableCT cannot be empty here because its CopyToDataTable would already have thrown,
            // so this test passes whenever execution reaches it.
            int tmprow = TableCT.Rows.Count;
            if (tmprow > 0)
            {
                foreach (DataRow drPH in TablePH.Rows)
                {
                    string ma_ct_tmp = drPH["ma_ct"].ToString().Trim();
                    string stt_rec_tmp = drPH["stt_rec"].ToString().Trim();

                    // tmpMa_thue keeps one chosen tax code per voucher code, starting empty, so
                    // headers that share a ma_ct share one entry.
                    if (!tmpMa_thue.ContainsKey(ma_ct_tmp))
                        tmpMa_thue[ma_ct_tmp] = "";

                    // irow numbers this header's item lines from 1 and advances on every line,
                    // even when stt is not written.
                    int irow = 1;
                    for (int i = 0; i < tmprow; i++)
                    {
                        if (!TableCT.Rows[i]["stt_rec"].ToString().Trim().Equals(stt_rec_tmp))
                            continue;

                        // Type 90 lines are changed in TableCT itself: tien2 and tien_nt2 change
                        // sign, and thue and thue_nt become 0. This runs before the detail row is
                        // built, so a detail row reading tien2 gets the negated amount while
                        // dsFilter keeps the original. Example: tien2 500 becomes -500 with tax 0.
                        if (isLoai90 && TableCT.Rows[i]["ma_loai"].ToString().Trim() == "90")
                        {
                            if (TableCT.Columns.Contains("tien2"))
                                TableCT.Rows[i]["tien2"] = -DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["tien2"]);
                            if (TableCT.Columns.Contains("tien_nt2"))
                                TableCT.Rows[i]["tien_nt2"] = -DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["tien_nt2"]);
                            if (TableCT.Columns.Contains("thue"))
                                TableCT.Rows[i]["thue"] = 0;
                            if (TableCT.Columns.Contains("thue_nt"))
                                TableCT.Rows[i]["thue_nt"] = 0;
                        }

                        // For multi-rate voucher codes, only a line whose rate is at least the
                        // highest seen so far updates the chosen code. That maximum is
                        // tmpthue_suat, which starts at 0 and is shared by all headers. A line at
                        // -1 or -9 is skipped here.
                        if (EInvoiceProcessor.IsNhieuts(ma_ct_tmp) && DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue_suati"]) >= tmpthue_suat)
                        {
                            tmpthue_suat = DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue_suati"]);
                            // A blank code sets the entry to KT only while nothing has been
                            // chosen, and never for partner 4 adjustment vouchers HD7/PX7.
                            if (string.IsNullOrEmpty(TableCT.Rows[i]["ma_thue_i"].ToString().Trim()) && tmpMa_thue[ma_ct_tmp] == "")
                            {
                                if (!(EvleRia.EInfo.Partner == 4 && (ma_ct_tmp == "HD7" || ma_ct_tmp == "PX7")))
                                    tmpMa_thue[ma_ct_tmp] = "KT";
                            }
                            else
                            {
                                // Code "00" is taken only when the current entry does not parse to
                                // a positive number, so "00" never replaces an already chosen "05"
                                // or "10".
                                if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim() == "00")
                                {
                                    decimal.TryParse(tmpMa_thue[ma_ct_tmp], out decimal decmathue);
                                    if (decmathue > 0) { }
                                    else
                                        tmpMa_thue[ma_ct_tmp] = TableCT.Rows[i]["ma_thue_i"].ToString().Trim();
                                }    
                                else
                                {
                                    // Other codes are compared numerically with the current entry,
                                    // and non-numeric text such as KT parses as 0. Entry "05" with
                                    // line "10" gives 10 >= 5, so "10" is taken. Entry "10" with
                                    // line "05" keeps "10". Entry "KT" with line "08" gives 8 > 0,
                                    // so "08" is taken. Equal numbers replace the entry unless it
                                    // is "00".
                                    decimal.TryParse(TableCT.Rows[i]["ma_thue_i"].ToString().Trim(), out decimal nowtax);
                                    decimal.TryParse(tmpMa_thue[ma_ct_tmp], out decimal maxtax);
                                    if (nowtax == maxtax && tmpMa_thue[ma_ct_tmp] != "00")
                                        tmpMa_thue[ma_ct_tmp] = TableCT.Rows[i]["ma_thue_i"].ToString().Trim();
                                    else
                                    {
                                        if (nowtax > 0 && nowtax >= maxtax)
                                            tmpMa_thue[ma_ct_tmp] = TableCT.Rows[i]["ma_thue_i"].ToString().Trim();
                                    }    
                                }
                            }
                            tmpThue_suat_max = DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                            // For HD4 and HD5 the header's ma_thue is overwritten by each line
                            // that passes the rate test, so the last such line decides the value
                            // left in TablePH.
                            if (ma_ct_tmp.Equals("HD4") || ma_ct_tmp.Equals("HD5"))
                                TablePH.Rows[TablePH.Rows.IndexOf(drPH)]["ma_thue"] = TableCT.Rows[i]["ma_thue_i"];
                        }

                        // Each matching line becomes one detail row; any field not set below stays
                        // DBNull.
                        DataRow dr = dtDetail.NewRow();
                        if (TableCT.Columns.Contains("ma_vt"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["ma_vt"].ToString().Trim()))
                                dr["ma_vt"] = TableCT.Rows[i]["ma_vt"].ToString().Trim();
                        }

                        // xu_ly defaults to "1". Decrease vouchers (HD3, HD4, PNF, HD5) without an
                        // stt_rec_hdb become "3", and loai_vt 81 lines become "4", which wins
                        // because it runs last. Later steps may still set "2" for km_ck lines or
                        // re-decide HD7/PX7 lines.
                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            dr["xu_ly"] = "1";
                            if ((ma_ct_tmp == "HD3" || ma_ct_tmp == "HD4" || ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5") && string.IsNullOrEmpty(TableCT.Rows[i]["stt_rec_hdb"].ToString().Trim()))
                                dr["xu_ly"] = "3";
                            if (TableCT.Columns.Contains("loai_vt"))
                                if (TableCT.Rows[i]["loai_vt"].ToString().Trim().Equals("81"))
                                    dr["xu_ly"] = "4";
                        }

                        // The line rate is copied only when not blank. The three special codes map
                        // to -1, -2 and -3 as in GetThueSuat. Other values are stored as text and
                        // converted by the decimal column, so they must be numeric.
                        if (EvleRia.EInfo.Partner == 4 || EInvoiceProcessor.IsNhieuts(ma_ct_tmp))
                            if (TableCT.Columns.Contains("thue_suati"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["thue_suati"].ToString().Trim()))
                                {
                                    if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_KHONG_THUE))
                                        dr["thue_suati"] = -1; // Khong chiu thue
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_KO_TINH_THUE))
                                        dr["thue_suati"] = -2; // Khong tinh thue
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_THUE_THUHO))
                                        dr["thue_suati"] = -3;
                                    else
                                        dr["thue_suati"] = TableCT.Rows[i]["thue_suati"].ToString().Trim();
                                }
                            }

                        // Line tax is copied from thue, or from thue_nt when the header currency
                        // differs from BaseCurrencyCode and M_RELEASED_FC is "1". The same
                        // foreign-currency test picks the _nt columns for price, amount and
                        // discount below.
                        if (TableCT.Columns.Contains("thue"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["thue"].ToString().Trim()))
                            {
                                if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    dr["thue"] = TableCT.Rows[i]["thue_nt"].ToString().Trim();
                                else
                                    dr["thue"] = TableCT.Rows[i]["thue"].ToString().Trim();
                            }
                            // Per-rate sums depend on M_TACHGOP_3507. At 0, lines with rate 3.5 go
                            // to the 5 bucket and rate 7 to the 8 bucket; otherwise the
                            // M_THUE_TS_35 and M_THUE_TS_07 codes get their own buckets. In both
                            // modes code "10" adds to tmpThue8 and tmpThue10_vnpt. So tax 80 on an
                            // "8" line and 100 on a "10" line give tmpThue8 180, tmpThue8_vnpt 80
                            // and tmpThue10_vnpt 100. The sums always read the base-currency thue
                            // column.
                            if (EInvoiceProcessor.M_TACHGOP_3507 == 0)
                            {
                                if (TableCT.Columns.Contains("ma_thue_i"))
                                {
                                    if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_KHONG_THUE))
                                    {// Khong chiu thue
                                        tmpThue7 = -1;
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_KO_TINH_THUE))
                                    {// Khong tinh thue
                                        tmpThue7 = -2;
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_THUE_THUHO))
                                    {// Thue thu ho
                                        tmpThue7 = -3;
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("00"))
                                        tmpThue0 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("05") || TableCT.Rows[i]["thue_suati"].ToString().Trim().Equals("3.5"))
                                        tmpThue5 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("8"))
                                    {
                                        tmpThue8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                        tmpThue8_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("10") || TableCT.Rows[i]["thue_suati"].ToString().Trim().Equals("7"))
                                    {
                                        tmpThue8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                        tmpThue10_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    }
                                }
                            }
                            else
                            {
                                if (TableCT.Columns.Contains("ma_thue_i"))
                                {
                                    if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_KHONG_THUE))
                                    {// Khong chiu thue
                                        tmpThue7 = -1;
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_KO_TINH_THUE))
                                    {// Khong tinh thue
                                        tmpThue7 = -2;
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_THUE_THUHO))
                                    {// Thue thu ho
                                        tmpThue7 = -3;
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("00"))
                                        tmpThue0 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_THUE_TS_35))
                                        tmpThue35 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("05"))
                                        tmpThue5 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(EInvoiceProcessor.M_THUE_TS_07))
                                        tmpThue07 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("8"))
                                    {
                                        tmpThue8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                        tmpThue8_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    }
                                    else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("10"))
                                    {
                                        tmpThue8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                        tmpThue10_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    }
                                }
                            }
                        }
                        // For HD1, HDR, HD4, HDS and HD5 the item name comes from the line
                        // description dien_giaii; other vouchers use ten_vt.
                        if (ma_ct_tmp.Equals("HD1") || ma_ct_tmp.Equals("HDR") || ma_ct_tmp.Equals("HD4") || ma_ct_tmp.Equals("HDS") || ma_ct_tmp.Equals("HD5"))
                            dr["ten_vt"] = TableCT.Rows[i]["dien_giaii"].ToString().Trim();
                        else
                            dr["ten_vt"] = TableCT.Rows[i]["ten_vt"].ToString().Trim();

                        // Every voucher except HD4 and HD5 reads quantity, price and amount from
                        // whichever of the plain or "2" columns exists. HD4 and HD5 take the else
                        // branch, which reads the "2" columns directly.
                        if (!ma_ct_tmp.Equals("HD4") && !ma_ct_tmp.Equals("HD5"))
                        {
                            dr["dvt"] = TableCT.Rows[i]["dvt"].ToString().Trim();
                            dr["key"] = TableCT.Rows[i]["stt_rec"].ToString().Trim();
                            dr["stt_rec0"] = TableCT.Rows[i]["stt_rec0"].ToString().Trim();
                            // so_luong_nhap is 0 on every item row built in either branch;
                            // discount and text rows leave it DBNull.
                            dr["so_luong"] = 0;
                            dr["so_luong_nhap"] = 0;
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["so_luong"].ToString().Trim()))
                                dr["so_luong"] = DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["so_luong"]);
                            dr["gia"] = 0;
                            // Price uses gia2 when TableCT has that column and gia otherwise, and
                            // a blank source keeps 0. Amount follows the same rule with tien2 and
                            // tien.
                            if (TableCT.Columns.Contains("gia2"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia2"].ToString().Trim()))
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                        dr["gia"] = TableCT.Rows[i]["gia_nt2"];
                                    else
                                        dr["gia"] = TableCT.Rows[i]["gia2"];
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia"].ToString().Trim()))
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                        dr["gia"] = TableCT.Rows[i]["gia_nt"];
                                    else
                                        dr["gia"] = TableCT.Rows[i]["gia"];
                                }
                            }
                            dr["tien"] = 0;
                            if (TableCT.Columns.Contains("tien2"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                        dr["tien"] = TableCT.Rows[i]["tien_nt2"];
                                    else
                                        dr["tien"] = TableCT.Rows[i]["tien2"];
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien"].ToString().Trim()))
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                        dr["tien"] = TableCT.Rows[i]["tien_nt"];
                                    else
                                        dr["tien"] = TableCT.Rows[i]["tien"];
                                }
                            }

                            // ISSUE runs override price and amount. With system variable
                            // M_ADD_GIA_PX not "1" the plain gia/tien columns win; otherwise
                            // gia2/tien2. Each override applies only when its source is not blank.
                            if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                            {
                                if (!((string)DalnoLio.StartupBase.SysObj.GetSysVar("M_ADD_GIA_PX")).Equals("1"))
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    {
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia"].ToString().Trim()))
                                            dr["gia"] = TableCT.Rows[i]["gia_nt"];
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien"].ToString().Trim()))
                                            dr["tien"] = TableCT.Rows[i]["tien_nt"];
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia"].ToString().Trim()))
                                            dr["gia"] = TableCT.Rows[i]["gia"];
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien"].ToString().Trim()))
                                            dr["tien"] = TableCT.Rows[i]["tien"];
                                    }
                                }
                                else
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    {
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia2"].ToString().Trim()))
                                            dr["gia"] = TableCT.Rows[i]["gia_nt2"];
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                                            dr["tien"] = TableCT.Rows[i]["tien_nt2"];
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia2"].ToString().Trim()))
                                            dr["gia"] = TableCT.Rows[i]["gia2"];
                                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                                            dr["tien"] = TableCT.Rows[i]["tien2"];
                                    }
                                }
                            }

                            // tl_ck is copied unchanged. ck is parsed, using ck_nt in
                            // foreign-currency release, and stays 0 when ck_nt is missing or the
                            // text does not parse.
                            dr["tl_ck"] = 0;
                            if (TableCT.Columns.Contains("tl_ck"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["tl_ck"].ToString().Trim()))
                                    dr["tl_ck"] = TableCT.Rows[i]["tl_ck"];
                            }
                            dr["ck"] = 0;
                            if (TableCT.Columns.Contains("ck"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["ck"].ToString().Trim()))
                                {
                                    decimal tmpck = 0;
                                    if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    {
                                        if (TableCT.Columns.Contains("ck_nt"))
                                            decimal.TryParse(TableCT.Rows[i]["ck_nt"].ToString().Trim(), out tmpck);
                                    }
                                    else
                                        decimal.TryParse(TableCT.Rows[i]["ck"].ToString().Trim(), out tmpck);
                                    dr["ck"] = tmpck;
                                }
                            }
                            // km_ck is stored through TryToDec. For NCC635 partners a km_ck of 1,
                            // 2, 3 or 4 marks the row with xu_ly "2", replacing the "1", "3" or
                            // "4" set earlier.
                            dr["km_ck"] = 0;

                            if (TableCT.Columns.Contains("km_ck"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                {
                                    dr["km_ck"] = DalnoLio.Sys.Data.TryToDec(TableCT.Rows[i]["km_ck"]);
                                    if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                                    {
                                        string[] tmpKM_CK = new string[] { "1", "2", "3", "4" };
                                        if (tmpKM_CK.Any(x => x == TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                        {
                                            dr["xu_ly"] = "2";
                                        }
                                    }    
                                }
                            }        
                        }
                        else
                        {
                            // HD4 and HD5 lines always read so_luong, gia2/gia_nt2 and
                            // tien2/tien_nt2 through TryParse, so blank or non-numeric values
                            // become 0. tl_ck and ck are not set here and stay DBNull unless the
                            // st 3 negation later writes ck.
                            dr["dvt"] = TableCT.Rows[i]["dvt"].ToString().Trim();
                            dr["key"] = TableCT.Rows[i]["stt_rec"].ToString().Trim();
                            dr["stt_rec0"] = TableCT.Rows[i]["stt_rec0"].ToString().Trim();
                            decimal tmpdec = 0;
                            decimal.TryParse(TableCT.Rows[i]["so_luong"].ToString().Trim(), out tmpdec);
                            dr["so_luong"] = tmpdec;
                            dr["so_luong_nhap"] = 0;
                            decimal tmpgia = 0;
                            if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                decimal.TryParse(TableCT.Rows[i]["gia_nt2"].ToString().Trim(), out tmpgia);
                            else
                                decimal.TryParse(TableCT.Rows[i]["gia2"].ToString().Trim(), out tmpgia);
                            dr["gia"] = tmpgia;

                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                            {
                                decimal tmptien = 0;
                                if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    decimal.TryParse(TableCT.Rows[i]["tien_nt2"].ToString().Trim(), out tmptien);
                                else
                                    decimal.TryParse(TableCT.Rows[i]["tien2"].ToString().Trim(), out tmptien);
                                dr["tien"] = tmptien;
                            }
                            else
                                dr["tien"] = 0;
                            dr["km_ck"] = 0;

                            if (TableCT.Columns.Contains("km_ck"))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                {
                                    dr["km_ck"] = DalnoLio.Sys.Data.TryToDec(TableCT.Rows[i]["km_ck"]);
                                    if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                                    {
                                        string[] tmpKM_CK = new string[] { "1", "2", "3", "4" };
                                        if (tmpKM_CK.Any(x => x == TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                        {
                                            dr["xu_ly"] = "2";
                                        }
                                    }
                                }
                            }
                        }
                        // tang_giam marks increase (true) or decrease (false). HD3, HD4, PNF and
                        // HD5 are false, and HD8 and HDR are true. HD7/PX7 follow the header's
                        // is_dc_tang/is_dc_giam flags and are false when neither is "1". Other
                        // vouchers, and HD7/PX7 without both flag columns, leave it DBNull.
                        switch (ma_ct_tmp)
                        {
                            case "HD3":
                            case "HD4":
                            case "PNF":
                            case "HD5":
                                dr["tang_giam"] = false;
                                break;
                            case "HD8":
                            case "HDR":
                                dr["tang_giam"] = true;
                                break;
                            case "HD7":
                            case "PX7":
                                if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                                {
                                    if (drPH["is_dc_tang"].ToString().Trim() == "1")
                                        dr["tang_giam"] = true;
                                    else if (drPH["is_dc_giam"].ToString().Trim() == "1")
                                        dr["tang_giam"] = false;
                                    else
                                        dr["tang_giam"] = false;
                                }
                                break;
                        }

                        // For NCC635 partners, an HD7/PX7 line with zero quantity, price, amount
                        // and tax gets "4"; any non-zero value makes it "1". The decimal casts
                        // succeed because the non-HD4/HD5 branch assigned all three of those
                        // fields.
                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                            if (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7"))
                            {
                                dr["xu_ly"] = "4";
                                if (!((decimal)dr["so_luong"] == 0 && (decimal)dr["gia"] == 0 && (decimal)dr["tien"] == 0)
                                    || DalnoLio.Sys.Data.ToDec(dr["thue"]) != 0)
                                    dr["xu_ly"] = "1";
                            }

                        // In st 3, decrease documents are sent with negative values: HD3, HD4,
                        // PNF, HD5, and HD7/PX7 when is_dc_giam is set. PNF and HD5 negate
                        // quantity, the others price, so quantity times price keeps the amount's
                        // sign. Quantity 2, price 100, amount 200 become 2, -100, -200. Tax and
                        // discount are negated too, and a DBNull parses as 0 and is written back
                        // as 0.
                        if (st == 3)
                        {
                            if (ma_ct_tmp == "HD3" || ma_ct_tmp == "HD4" || ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5"
                                || ((ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) && drPH["is_dc_giam"].ToString().Trim() == "1"))
                            {
                                if (ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5")
                                {
                                    decimal tmpslh = 0;
                                    decimal.TryParse(dr["so_luong"].ToString().Trim(), out tmpslh);
                                    dr["so_luong"] = -tmpslh;
                                }
                                else
                                {
                                    decimal tmpslh = 0;
                                    decimal.TryParse(dr["gia"].ToString().Trim(), out tmpslh);
                                    dr["gia"] = -tmpslh;
                                }
                                decimal tmpth = 0;
                                decimal.TryParse(dr["tien"].ToString().Trim(), out tmpth);
                                dr["tien"] = -tmpth;
                                decimal tmpn = 0;
                                decimal.TryParse(dr["thue"].ToString().Trim(), out tmpn);
                                dr["thue"] = -tmpn;
                                decimal tmpck = 0;
                                decimal.TryParse(dr["ck"].ToString().Trim(), out tmpck);
                                dr["ck"] = -tmpck;
                            }
                        }

                        // Partners 5 and 1 get a per-line total t_tt = amount - discount + tax,
                        // with blanks parsed as 0. Amount 1000, discount 50 and tax 95 give 1045.
                        // It runs after the st 3 sign change, so decrease lines get a negative
                        // total.
                        if (EvleRia.EInfo.Partner == 5 || EvleRia.EInfo.Partner == 1)
                        {
                            decimal tmptongtien = 0;
                            decimal tongthue = 0;
                            decimal tmpck = 0;
                            decimal tong = 0;
                            decimal.TryParse(dr["tien"].ToString(), out tmptongtien);
                            decimal.TryParse(dr["thue"].ToString(), out tongthue);
                            decimal.TryParse(dr["ck"].ToString(), out tmpck);
                            tong = tmptongtien - tmpck + tongthue;
                            dr["t_tt"] = tong;
                        }

                        if (isLoai90 && TableCT.Rows[i]["ma_loai"].ToString().Trim() == "90")
                            dr["ma_loai"] = "90";

                        // stt numbers item rows only; the discount, note and extra text rows added
                        // after this loop carry no stt.
                        if (EInvoiceProcessor.M_STT_GHICHU != "1")
                            dr["stt"] = irow;
                        irow++;
                        dtDetail.Rows.Add(dr);
                    }
                    // After a header's items, a discount row may follow (never for partner 2).
                    // t_ck and t_ck_nt come from the header. When M_TEMP_SUM_KM is "1" on HDA
                    // vouchers, they are replaced by the t_ck_kem_km values if those columns
                    // exist.
                    if (EvleRia.EInfo.Partner != 2)
                        if (TablePH.Columns.Contains("t_ck"))
                            if (!string.IsNullOrEmpty(drPH["t_ck"].ToString().Trim()))
                            {
                                decimal t_ck = DalnoLio.Sys.Data.ToDec(drPH["t_ck"]);
                                decimal t_ck_nt = 0;
                                if (TablePH.Columns.Contains("t_ck_nt"))
                                    if (!string.IsNullOrEmpty(drPH["t_ck_nt"].ToString().Trim()))
                                        decimal.TryParse(drPH["t_ck_nt"].ToString().Trim(), out t_ck_nt);
                                if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_ck_kem_km"))
                                    decimal.TryParse(drPH["t_ck_kem_km"].ToString().Trim(), out t_ck);
                                if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_ck_kem_km_nt"))
                                    decimal.TryParse(drPH["t_ck_kem_km_nt"].ToString().Trim(), out t_ck_nt);

                                // The row is added only when M_THEM_CK_HDDT is "1", or it is "2"
                                // with M_MUTI_TAX_HDDT "0", and one of the discounts is non-zero.
                                // With M_MUTI_TAX_HDDT "1" and M_THEM_CK_HDDT "2", INVOICES runs
                                // get per-rate discount rows near the end of this method instead.
                                if (EInvoiceProcessor.M_THEM_CK_HDDT == "1" || (EInvoiceProcessor.M_MUTI_TAX_HDDT == "0" && EInvoiceProcessor.M_THEM_CK_HDDT == "2"))
                                {
                                    if (t_ck != 0 || t_ck_nt != 0)
                                    {
                                        DataRow ckrow = dtDetail.NewRow();
                                        // The row's name is the header's gc_thue when M_TEN_CK is
                                        // "1" and gc_thue is filled; otherwise it is the fixed
                                        // discount label.
                                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && drPH["gc_thue"].ToString().Trim() != "")
                                            ckrow["ten_vt"] = drPH["gc_thue"].ToString().Trim();
                                        else
                                            ckrow["ten_vt"] = "(Chiết khấu)";
                                        ckrow["key"] = drPH["stt_rec"].ToString().Trim();

                                        // Decrease documents get the discount negated here
                                        // whatever st is, unlike item lines, which are negated
                                        // only in st 3. tien and ck both carry the amount, in
                                        // foreign or base currency by the usual test.
                                        if ((ma_ct_tmp.Equals("HD3") || ma_ct_tmp.Equals("HD4") || ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5")
                                            || ((ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) && drPH["is_dc_giam"].ToString().Trim() == "1"))
                                        {
                                            t_ck_nt = -t_ck_nt;
                                            t_ck = -t_ck;
                                        }
                                        if (EInvoiceProcessor.BaseCurrencyCode != drPH["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                        {
                                            ckrow["tien"] = t_ck_nt;
                                            ckrow["ck"] = t_ck_nt;
                                        }
                                        else
                                        {
                                            ckrow["tien"] = t_ck;
                                            ckrow["ck"] = t_ck;
                                        }

                                        // For NCC635 partners the row gets xu_ly "4". With
                                        // M_THEM_CK_HDDT "1" its ck is reset to 0, so only tien
                                        // carries the amount.
                                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                                        {
                                            ckrow["xu_ly"] = "4";
                                            if (EInvoiceProcessor.M_THEM_CK_HDDT == "1")
                                                ckrow["ck"] = 0;
                                        }
                                        dtDetail.Rows.Add(ckrow);
                                    }
                                }
                            }

                    // Partner 4 headers with xu_ly_hddt "1" and a non-empty gc_dc_hddt get an
                    // extra text row holding that note, numbered one past the header's highest
                    // line number.
                    if (EvleRia.EInfo.Partner == 4)
                    {
                        if (TablePH.Columns.Contains("gc_dc_hddt") && TablePH.Columns.Contains("xu_ly_hddt"))
                        {
                            if (drPH["xu_ly_hddt"].ToString().Trim().Equals("1") && !string.IsNullOrEmpty(drPH["gc_dc_hddt"].ToString().Trim()))
                            {
                                // The highest stt_rec0 among this header's TableCT lines is found
                                // with the default comparer, which orders zero-padded text
                                // correctly. "0003" parses to 3, becomes 4 and is padded to
                                // "0004". A non-numeric value parses as 0 and gives "0001".
                                string tmpStt_rec0 = TableCT.Select().Where(x => x["stt_rec"].ToString().Trim().Equals(drPH["stt_rec"].ToString().Trim())).Max(x => x["stt_rec0"]).ToString().Trim();
                                int tmpSo = 0;
                                int.TryParse(tmpStt_rec0, out tmpSo);
                                tmpSo++;
                                tmpStt_rec0 = tmpSo.ToString().PadLeft(4, '0');
                                DataRow gcrow = dtDetail.NewRow();
                                gcrow["stt_rec0"] = tmpStt_rec0;
                                gcrow["ten_vt"] = drPH["gc_dc_hddt"].ToString();
                                gcrow["key"] = drPH["stt_rec"].ToString().Trim();
                                if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                                {
                                    gcrow["xu_ly"] = "4";
                                    gcrow["thue"] = 0;
                                    gcrow["tien"] = 0;
                                    gcrow["ck"] = 0;
                                    if (dtDetail.Columns.Contains("thue_suati"))
                                        gcrow["thue_suati"] = 0;
                                }
                                dtDetail.Rows.Add(gcrow);
                            }
                        }
                    }

                    // M_ADD_PO_HDDT lists extra text rows as ';'-separated entries. In each entry,
                    // the part after '=' is a source and a field name separated by ':'. "x=PH:f"
                    // reads field f from the header, and "x=CT:f" takes the largest f among the
                    // header's lines. The part before '=' is not used. An entry without '=' or ':'
                    // throws IndexOutOfRangeException. The option is read again for every header.
                    string addPoHddt = ((string)DalnoLio.StartupBase.SysObj.GetOption("M_ADD_PO_HDDT")).Trim();
                    if (!string.IsNullOrEmpty(addPoHddt))
                    {
                        string[] addPoArray = addPoHddt.Split(';');
                        foreach (string s in addPoArray)
                        {
                            // Any source other than PH is handled as a line field.
                            bool isPH = s.Split('=')[1].Split(':')[0].Equals("PH");
                            string fieldName = s.Split('=')[1].Split(':')[1];
                            if (isPH)
                            {
                                string tmpValue = string.Empty;
                                // The header value comes from the dsFilter copy matched by trimmed
                                // stt_rec, and stays empty when no copy matches.
                                foreach (DataRow drFilter in dsFilter.Tables[0].Rows)
                                {
                                    if (drPH["stt_rec"].ToString().Trim().Equals(drFilter["stt_rec"].ToString().Trim()))
                                    {
                                        tmpValue = drFilter[fieldName].ToString();
                                        break;
                                    }
                                }
                                DataRow porow = dtDetail.NewRow();
                                porow["ten_vt"] = tmpValue;
                                porow["key"] = drPH["stt_rec"].ToString().Trim();
                                if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                                {
                                    porow["xu_ly"] = "4";
                                    porow["thue"] = 0;
                                    porow["tien"] = 0;
                                    porow["ck"] = 0;
                                    if (dtDetail.Columns.Contains("thue_suati"))
                                        porow["thue_suati"] = 0;
                                }
                                // The row is added only when the value is non-empty. For NCC635
                                // partners it is a text row with zero amounts and xu_ly "4".
                                if (!string.IsNullOrEmpty(tmpValue))
                                    dtDetail.Rows.Add(porow);
                            }
                            else
                            {
                                // SQL Server takes the maximum. SELECT INTO with a false condition
                                // creates an empty temp table shaped like ph81.dien_giai. Each
                                // line value is inserted through a numbered parameter (@p0, @p1,
                                // ...), MAX picks the largest, and the same batch drops the table.
                                string sql = "SELECT dien_giai INTO #TmpMax FROM ph81 WHERE 1 = 0;";
                                DataTable dtPo = dsFilter.Tables[1].Clone();
                                dsFilter.Tables[1].AsEnumerable().Where(x => x.Field<string>("stt_rec") == drPH["stt_rec"].ToString().Trim()).CopyToDataTable(dtPo, LoadOption.PreserveChanges);
                                SqlCommand cmd = new SqlCommand();
                                int paramIndex = 0;
                                foreach (DataRow drPo in dtPo.Rows)
                                {
                                    if (dsFilter.Tables[1].Columns.Contains(fieldName))
                                    {
                                        // Parameter numbering restarts for each entry and counts
                                        // only lines whose field exists in dsFilter's line table.
                                        string paramName = "@p" + paramIndex;
                                        paramIndex++;
                                        sql += string.Format("INSERT INTO #TmpMax VALUES({0});", paramName);
                                        cmd.Parameters.AddWithValue(paramName, drPo[fieldName].ToString());
                                    }
                                }
                                sql += "SELECT MAX(dien_giai) FROM #TmpMax;DROP TABLE #TmpMax";
                                cmd.CommandText = sql;
                                // A new connection on the default connection string is opened for
                                // every CT entry of every header and closed after Fill.
                                SqlConnection conn = new SqlConnection(DalnoLio.StartupBase.SysObj.DEFAULT_CONNECTION_STRING);
                                conn.Open();
                                cmd.Connection = conn;
                                SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                                DataSet dsMax = new DataSet();
                                adapter.Fill(dsMax);
                                conn.Close();
                                // The MAX query returns one row even when nothing was inserted.
                                // Its value is then NULL, ToString gives an empty string, and no
                                // row is added.
                                if (dsMax.Tables[0].Rows.Count > 0)
                                {
                                    string tmpMax = dsMax.Tables[0].Rows[0][0].ToString();
                                    DataRow maxrow = dtDetail.NewRow();
                                    maxrow["ten_vt"] = tmpMax;
                                    maxrow["key"] = drPH["stt_rec"].ToString().Trim();
                                    if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                                    {
                                        maxrow["xu_ly"] = "4";
                                        maxrow["thue"] = 0;
                                        maxrow["tien"] = 0;
                                        maxrow["ck"] = 0;
                                        if (dtDetail.Columns.Contains("thue_suati"))
                                            maxrow["thue_suati"] = 0;
                                    }
                                    if (!string.IsNullOrEmpty(tmpMax))
                                        dtDetail.Rows.Add(maxrow);
                                }
                            }
                        }
                    }
                }
            }
            // Master rows are built only after all headers' detail rows, so the per-rate
            // accumulators already hold their final call-wide values.
            if (TablePH.Rows.Count > 0)
            {
                // For partner 4 in st 2 or 4, loai_vc_dc is added here rather than in
                // CreateStruct, and only when it is not already present.
                if (EvleRia.EInfo.Partner == 4)
                    if (st == 2 || st == 4)
                        if (!dtMaster.Columns.Contains("loai_vc_dc"))
                            dtMaster.Columns.Add(new DataColumn("loai_vc_dc", System.Type.GetType("System.Int32")));

                // i indexes both TablePH and dtMaster. The row built here is added at position i,
                // which the INVOICES customer fix-up after the Add relies on.
                for (int i = 0; i < TablePH.Rows.Count; i++)
                {
                    DataRow dr = dtMaster.NewRow();
                    DataRow drPH = TablePH.Rows[i];
                    tmpMa_nt0 = TablePH.Rows[i]["ma_nt"].ToString().Trim();
                    string ma_ct_tmp = drPH["ma_ct"].ToString().Trim();
                    string stt_rec_tmp = drPH["stt_rec"].ToString().Trim();

                    if (EvleRia.EInfo.Partner == 4)
                    {
                        if (ma_ct_tmp == "HD3" || ma_ct_tmp == "HD4" || ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5"
                            || ((ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) && drPH["is_dc_giam"].ToString().Trim() == "1"))
                            if ((st == 2 || st == 4) && dtMaster.Columns.Contains("loai_vc_dc"))
                                dr["loai_vc_dc"] = 9;

                        // For partner 4 INVOICES runs outside preview, st 3 looks up the original
                        // invoice. DieuChinhInfo maps this header's stt_rec (stt_rec_hd) to an
                        // stt_rec_dc, and VoucherTable supplies that voucher's date, number, form
                        // and serial. st 4 always sets loai_dieu_chinh to 4. st 3 with no
                        // VoucherTable or no match leaves it empty.
                        if (EvleRia.EInfo.IsPreview != 1 && EInvoiceProcessor.Type_HD.Equals("INVOICES"))
                        {
                            if (EInvoiceProcessor.VoucherTable != null && st == 3)
                            {
                                // The lambda repeats the DieuChinhInfo lookup for every
                                // VoucherTable row. Without a mapping tmpsstrec is empty, so only
                                // a VoucherTable row with an empty stt_rec could match.
                                DataRow[] tmpDataRow = EInvoiceProcessor.VoucherTable.Rows.Cast<DataRow>().Where(x => {
                                    string tmpstt_rec = TablePH.Rows[i]["stt_rec"].ToString().Trim();
                                    DataRow[] tmptmpDataRow = EInvoiceProcessor.DieuChinhInfo.Rows.Cast<DataRow>().Where(y => y["stt_rec_hd"].ToString().Trim() == tmpstt_rec).ToArray();
                                    string tmpsstrec = "";
                                    if (tmptmpDataRow.Length != 0)
                                        tmpsstrec = tmptmpDataRow.ToArray<DataRow>()[0]["stt_rec_dc"].ToString().Trim();
                                    return x["stt_rec"].ToString().Trim() == tmpsstrec;
                                }).ToArray();

                                if (tmpDataRow.Length != 0)
                                {
                                    // loai_dieu_chinh is 1 for decrease vouchers and 2 for
                                    // HD8/HDR. HD7/PX7 get 2 when is_dc_tang is "1", 1 when
                                    // is_dc_giam is "1", and 3 otherwise or when the flag columns
                                    // are missing. Any other voucher keeps the initial 1.
                                    int loai_dieu_chinh_value = 1;
                                    switch (ma_ct_tmp)
                                    {
                                        case "HD3":
                                        case "HD4":
                                        case "PNF":
                                        case "HD5":
                                            loai_dieu_chinh_value = 1;
                                            break;
                                        case "HD8":
                                        case "HDR":
                                            loai_dieu_chinh_value = 2;
                                            break;
                                        case "HD7":
                                        case "PX7":
                                            if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                                            {
                                                if (TablePH.Rows[i]["is_dc_tang"].ToString().Trim() == "1")
                                                    loai_dieu_chinh_value = 2;
                                                else if (TablePH.Rows[i]["is_dc_giam"].ToString().Trim() == "1")
                                                    loai_dieu_chinh_value = 1;
                                                else
                                                    loai_dieu_chinh_value = 3;
                                            }    
                                            else
                                            {
                                                loai_dieu_chinh_value = 3;
                                            }
                                            break;
                                    }
                                    dr["loai_dieu_chinh"] = loai_dieu_chinh_value;
                                    // In ToString("dd/MM/yyyy") the '/' stands for the current
                                    // culture's date separator, so some cultures produce dashes;
                                    // Replace turns them back into '/'. Every date in this method
                                    // is formatted this way.
                                    dr["ngay_hddt00"] = DateTime.Parse(tmpDataRow[0]["ngay_ct"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                                    dr["so_ct_hddt00"] = tmpDataRow[0]["so_ct_hddt"].ToString().Trim();
                                    dr["mau_hddt00"] = tmpDataRow[0]["mau_hddt"].ToString().Trim();
                                    dr["so_seri_hddt00"] = tmpDataRow[0]["so_seri_hddt"].ToString().Trim();
                                }
                            }
                            else if (st == 4)
                                dr["loai_dieu_chinh"] = 4;
                        }
                    }

                    // key and stt_rec both hold the trimmed header id, the same value the detail
                    // rows carry as key.
                    dr["key"] = stt_rec_tmp;
                    dr["stt_rec"] = stt_rec_tmp;

                    // ISSUE runs of PXV/PXE send "-" as the customer code, and the name below
                    // follows the same rule; all other cases copy the header values.
                    if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                        if (ma_ct_tmp.Equals("PXV") || ma_ct_tmp.Equals("PXE"))
                        {
                            dr["ma_kh"] = "-";
                        }
                        else
                            dr["ma_kh"] = TablePH.Rows[i]["ma_kh"].ToString().Trim();
                    else
                        dr["ma_kh"] = TablePH.Rows[i]["ma_kh"].ToString().Trim();

                    dr["ong_ba"] = TablePH.Rows[i]["ong_ba"].ToString().Trim();
                    // When isrecieve_mail_hddt is true, ong_ba becomes a fixed notice text, and
                    // tax code and address are blanked below. bool.Parse needs "True" or "False"
                    // text; DBNull gives an empty string and throws FormatException.
                    if (TablePH.Columns.Contains("isrecieve_mail_hddt") && bool.Parse(TablePH.Rows[i]["isrecieve_mail_hddt"].ToString().Trim()))
                        dr["ong_ba"] = "Người mua không lấy hóa đơn";
                    // HD7/PX7 adjustment vouchers take name, tax code and address from the
                    // header's _dc columns instead of the plain ones.
                    if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                        if (ma_ct_tmp.Equals("PXV") || ma_ct_tmp.Equals("PXE"))
                        {
                            dr["ten_kh"] = "-";
                        }
                        else
                            dr["ten_kh"] = (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) ?
                            TablePH.Rows[i]["ten_kh_dc"].ToString().Trim() : TablePH.Rows[i]["ten_kh"].ToString().Trim();
                    else
                        dr["ten_kh"] = (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) ?
                        TablePH.Rows[i]["ten_kh_dc"].ToString().Trim() : TablePH.Rows[i]["ten_kh"].ToString().Trim();

                    if (TablePH.Columns.Contains("ten_kh_thue"))
                    {
                        dr["ten_kh_thue"] = TablePH.Rows[i]["ten_kh_thue"].ToString().Trim();
                    }
                    else
                        dr["ten_kh_thue"] = string.Empty;

                    // ISSUE runs copy the *_lenhdd fields one to one. ngay_lenhdd stays empty when
                    // blank and is otherwise reformatted as dd/MM/yyyy.
                    if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                    {
                        dr["so_lenhdd"] = TablePH.Rows[i]["so_lenhdd"].ToString().Trim();
                        if (string.IsNullOrEmpty(TablePH.Rows[i]["ngay_lenhdd"].ToString().Trim()))
                            dr["ngay_lenhdd"] = string.Empty;
                        else
                            dr["ngay_lenhdd"] = DateTime.Parse(TablePH.Rows[i]["ngay_lenhdd"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                        dr["cua_lenhdd"] = TablePH.Rows[i]["cua_lenhdd"].ToString().Trim();
                        dr["viec_lenhdd"] = TablePH.Rows[i]["viec_lenhdd"].ToString().Trim();
                        dr["mst_lenhdd"] = TablePH.Rows[i]["mst_lenhdd"].ToString().Trim();
                        dr["nvc_lenhdd"] = TablePH.Rows[i]["nvc_lenhdd"].ToString().Trim();
                        dr["hd_lenhdd"] = TablePH.Rows[i]["hd_lenhdd"].ToString().Trim();
                        dr["phuong_tien_lenhdd"] = TablePH.Rows[i]["phuong_tien_lenhdd"].ToString().Trim();

                        dr["tenkho_x_lenhdd"] = TablePH.Rows[i]["tenkho_x_lenhdd"].ToString().Trim();
                        dr["tenkho_n_lenhdd"] = TablePH.Rows[i]["tenkho_n_lenhdd"].ToString().Trim();
                        dr["dc_kho_x_lenhdd"] = TablePH.Rows[i]["dc_kho_x_lenhdd"].ToString().Trim();
                        dr["dc_kho_n_lenhdd"] = TablePH.Rows[i]["dc_kho_n_lenhdd"].ToString().Trim();
                        dr["tennguoi_n_lenhdd"] = TablePH.Rows[i]["tennguoi_n_lenhdd"].ToString().Trim();
                    }

                    // reason is taken from the first TablePH row for every Master row.
                    if (dtMaster.Columns.Contains("reason") && TablePH.Columns.Contains("reason"))
                        dr["reason"] = TablePH.Rows[0]["reason"].ToString().Trim();

                    // When xu_ly_hddt is "2", gc_dc_hddt is sent as "2", then the character with
                    // code 255, then the header's untrimmed note. Otherwise it stays empty.
                    if (TablePH.Columns.Contains("gc_dc_hddt") && TablePH.Columns.Contains("xu_ly_hddt"))
                    {
                        if (TablePH.Rows[i]["xu_ly_hddt"].ToString().Trim().Equals("2"))
                        {
                            dr["gc_dc_hddt"] = string.Format("2{0}{1}", (char.ConvertFromUtf32(255)), TablePH.Rows[i]["gc_dc_hddt"].ToString());
                        }
                    }

                    if (TablePH.Columns.Contains("ma_hddt"))
                    {
                        dr["ma_hddt"] = TablePH.Rows[i]["ma_hddt"].ToString().Trim();
                    }

                    if (TablePH.Columns.Contains("tk_nh"))
                    dr["tk_nh"] = TablePH.Rows[i]["tk_nh"].ToString().Trim();
                    // ngay_ct feeds ngay_hd. DateTime.Parse reads the cell's text in the current
                    // culture, the same culture that produced it.
                    if (TablePH.Columns.Contains("ngay_ct"))
                        dr["ngay_hd"] = DateTime.Parse(TablePH.Rows[i]["ngay_ct"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                    if (TablePH.Columns.Contains("ngay_lct"))
                        dr["ngay_lct"] = DateTime.Parse(TablePH.Rows[i]["ngay_lct"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                    if (TablePH.Columns.Contains("ma_so_thue"))
                    {
                        dr["ma_so_thue"] = (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) ?
                            TablePH.Rows[i]["ma_so_thue_dc"].ToString().Trim() : TablePH.Rows[i]["ma_so_thue"].ToString().Trim();
                        if (TablePH.Columns.Contains("isrecieve_mail_hddt") && bool.Parse(TablePH.Rows[i]["isrecieve_mail_hddt"].ToString().Trim()))
                            dr["ma_so_thue"] = "";
                    }

                    if (TablePH.Columns.Contains("dia_chi"))
                    {
                        dr["dia_chi"] = (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) ?
                            TablePH.Rows[i]["dia_chi_dc"].ToString().Trim() : TablePH.Rows[i]["dia_chi"].ToString().Trim();
                        if (TablePH.Columns.Contains("isrecieve_mail_hddt") && bool.Parse(TablePH.Rows[i]["isrecieve_mail_hddt"].ToString().Trim()))
                            dr["dia_chi"] = "";
                    }

                    if (TablePH.Columns.Contains("dien_thoai"))
                    dr["dien_thoai"] = TablePH.Rows[i]["dien_thoai"].ToString().Trim();
                    if (TablePH.Columns.Contains("ten_nh"))
                        dr["ten_nh"] = TablePH.Rows[i]["ten_nh"].ToString().Trim();
                    if (TablePH.Columns.Contains("loai_kh"))
                        dr["loai_kh"] = TablePH.Rows[i]["loai_kh"].ToString().Trim();
                    // e_mail starts from option M_EMAIL_RELEASED, which is also stored back into
                    // EInvoiceProcessor, with ';' turned into ','. If isrecieve_mail_hddt is
                    // false, the header's e_mail is appended, with a comma added unless one
                    // already ends the option text or starts the header text. Option "a;b" and
                    // header "c" give "a,b,c".
                    if (TablePH.Columns.Contains("e_mail"))
                    {
                        EInvoiceProcessor.M_EMAIL_RELEASED = ((string)DalnoLio.StartupBase.SysObj.GetOption("M_EMAIL_RELEASED")).Trim();
                        string tmp_email_dc_hddt = EInvoiceProcessor.M_EMAIL_RELEASED;
                        tmp_email_dc_hddt = tmp_email_dc_hddt.Replace(";", ",").Trim();
                        if (TablePH.Columns.Contains("isrecieve_mail_hddt") && !bool.Parse(TablePH.Rows[i]["isrecieve_mail_hddt"].ToString().Trim()))
                        {
                            string tmp_email_drph_hddt = TablePH.Rows[i]["e_mail"].ToString().Trim();
                            // With an empty option LastIndexOf returns -1 and Length - 1 is also
                            // -1, so no comma is added and the header text stands alone.
                            if (tmp_email_dc_hddt.LastIndexOf(",") != tmp_email_dc_hddt.Length - 1 && tmp_email_drph_hddt.IndexOf(",") != 0)
                                tmp_email_dc_hddt += ",";
                            tmp_email_dc_hddt += tmp_email_drph_hddt;
                        }
                        // At most one leading and one trailing comma are removed.
                        if (tmp_email_dc_hddt.IndexOf(",") == 0)
                            tmp_email_dc_hddt = tmp_email_dc_hddt.Substring(1, tmp_email_dc_hddt.Length - 1);
                        if (tmp_email_dc_hddt.Length > 1 && tmp_email_dc_hddt.LastIndexOf(",") == tmp_email_dc_hddt.Length - 1)
                            tmp_email_dc_hddt = tmp_email_dc_hddt.Substring(0, tmp_email_dc_hddt.Length - 1);
                        dr["e_mail"] = tmp_email_dc_hddt;
                        // Without the isrecieve_mail_hddt column the option text is discarded and
                        // only the header's own e_mail is sent.
                        if (!TablePH.Columns.Contains("isrecieve_mail_hddt"))
                            dr["e_mail"] = TablePH.Rows[i]["e_mail"].ToString().Trim();
                    }
                    // user_name is the current user from the first row of UserInfo, written only
                    // when TablePH has a user_name column; the header's own value is not used.
                    if (TablePH.Columns.Contains("user_name"))
                        dr["user_name"] = DalnoLio.StartupBase.SysObj.UserInfo.DefaultView[0]["user_name"].ToString().Trim();
                    if (TablePH.Columns.Contains("ghi_chu0"))
                        dr["ghi_chu0"] = TablePH.Columns.Contains("ghi_chu0") ? TablePH.Rows[i]["ghi_chu0"].ToString().Trim() : string.Empty;
                        if (TablePH.Columns.Contains("gc_thue"))
                        dr["gc_thue"] = TablePH.Columns.Contains("gc_thue") ? TablePH.Rows[i]["gc_thue"].ToString().Trim() : string.Empty;
                    // PXF vouchers replace gc_thue with the header's ghi_chu, or empty text when
                    // that column is missing.
                    if (ma_ct_tmp.Equals("PXF"))
                        dr["gc_thue"] = TablePH.Columns.Contains("ghi_chu") ? TablePH.Rows[i]["ghi_chu"].ToString().Trim() : string.Empty;
                    // For st 2, 3 and 4, form and serial come from EInvoiceProcessor.qshdddt split
                    // on '|', used only when it has exactly two parts: "A|B" gives form A and
                    // serial B. Other st values copy mau_hddt0 and so_seri_hddt0. DataCustomize
                    // later overwrites these on the first Master row.
                    if (TablePH.Columns.Contains("mau_hddt0"))
                        dr["mau_hddt"] = st.Equals(2) || st.Equals(3) || st.Equals(4) ? EInvoiceProcessor.qshdddt.Split('|').Count() == 2 ? EInvoiceProcessor.qshdddt.Split('|')[0] : string.Empty : TablePH.Rows[i]["mau_hddt0"].ToString().Trim();
                    if (TablePH.Columns.Contains("so_seri_hddt0"))
                        dr["so_seri_hddt"] = st.Equals(2) || st.Equals(3) || st.Equals(4) ? EInvoiceProcessor.qshdddt.Split('|').Count() == 2 ? EInvoiceProcessor.qshdddt.Split('|')[1] : string.Empty : TablePH.Rows[i]["so_seri_hddt0"].ToString().Trim();
                    if (TablePH.Columns.Contains("so_ct_hddt0"))
                        dr["so_ct_hddt"] = TablePH.Rows[i]["so_ct_hddt0"].ToString().Trim();
                    if (TablePH.Columns.Contains("fax"))
                        dr["fax"] = TablePH.Rows[i]["fax"].ToString().Trim();
                    // A foreign-currency header not released in foreign currency (M_RELEASED_FC
                    // not "1") is sent in BaseCurrencyCode; otherwise it keeps its own ma_nt.
                    if (TablePH.Columns.Contains("ma_nt"))
                    {
                        if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC != "1")
                            dr["ma_nt"] = EInvoiceProcessor.BaseCurrencyCode;
                        else
                            dr["ma_nt"] = TablePH.Rows[i]["ma_nt"].ToString().Trim();
                    }
                    // With no usable ty_gia_hd (missing, blank or 0), partners 4, 1 and 5 in
                    // foreign-currency release get ty_giaf. Otherwise they get ty_gia, forced to 1
                    // for a foreign currency on a VND base. With ty_gia_hd set, foreign on a VND
                    // base in release gets ty_giaf, foreign on VND otherwise 1, and every other
                    // case ty_gia_hd. Nothing is written without a ty_gia column.
                    decimal ty_gia_hd = 0;
                    if (TablePH.Columns.Contains("ty_gia_hd"))
                        decimal.TryParse(TablePH.Rows[i]["ty_gia_hd"].ToString().Trim(), out ty_gia_hd);
                    if (ty_gia_hd == 0)
                    {
                        if (TablePH.Columns.Contains("ty_gia"))
                        {
                            if (((EvleRia.EInfo.Partner == 4 || EvleRia.EInfo.Partner == 1 || EvleRia.EInfo.Partner == 5)) && EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                dr["ty_gia"] = TablePH.Rows[i]["ty_giaf"];
                            else
                            {
                                dr["ty_gia"] = TablePH.Rows[i]["ty_gia"];
                                if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.BaseCurrencyCode == "VND")
                                    dr["ty_gia"] = 1;
                            }
                        }
                    }
                    else
                    {
                        if (TablePH.Columns.Contains("ty_gia"))
                        {
                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.BaseCurrencyCode.Equals("VND") && EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                dr["ty_gia"] = TablePH.Rows[i]["ty_giaf"];
                            else
                            {
                                dr["ty_gia"] = TablePH.Rows[i]["ty_gia"];
                                if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.BaseCurrencyCode == "VND")
                                    dr["ty_gia"] = 1;
                                else
                                {
                                    if (TablePH.Columns.Contains("ty_gia_hd"))
                                        dr["ty_gia"] = TablePH.Rows[i]["ty_gia_hd"];
                                }
                            }
                        }
                    }
                    if (TablePH.Columns.Contains("ht_tt0"))
                        dr["ht_tt0"] = TablePH.Rows[i]["ht_tt0"].ToString().Trim();
                    if (TablePH.Columns.Contains("ht_tt"))
                        dr["hinh_thuc_tt"] = TablePH.Rows[i]["ht_tt"].ToString().Trim();

                    // t_tien starts at 0. With option M_IN_TIEN_HANG "1" it is the after-discount
                    // total t_tien_sau_ck, or the kem_km variant for HDA when M_TEMP_SUM_KM is
                    // "1". Otherwise HD1/HDR use tien_hg and other vouchers use t_tien2. Blank
                    // sources leave 0.
                    dr["t_tien"] = 0;

                    if (((string)DalnoLio.StartupBase.SysObj.GetOption("M_IN_TIEN_HANG")).Trim().Equals("1"))
                    {
                        if (TablePH.Columns.Contains("t_tien_sau_ck"))
                            if (!string.IsNullOrEmpty(TablePH.Rows[i]["t_tien_sau_ck"].ToString().Trim()))
                            {
                                if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                {
                                    if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km_nt"))
                                        dr["t_tien"] = TablePH.Rows[i]["t_th_sau_ck_kem_km_nt"];
                                    else
                                        dr["t_tien"] = TablePH.Rows[i]["t_tien_sau_ck_nt"];
                                }
                                else
                                {
                                    if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km"))
                                        dr["t_tien"] = TablePH.Rows[i]["t_th_sau_ck_kem_km"];
                                    else
                                        dr["t_tien"] = TablePH.Rows[i]["t_tien_sau_ck"];
                                }
                            }
                    }
                    else
                    {
                        if (ma_ct_tmp.Equals("HD1") || ma_ct_tmp.Equals("HDR"))
                        {
                            if (!string.IsNullOrEmpty(TablePH.Rows[i]["tien_hg"].ToString().Trim()))
                            {
                                if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    dr["t_tien"] = TablePH.Rows[i]["tien_hg_nt"];
                                else
                                    dr["t_tien"] = TablePH.Rows[i]["tien_hg"];
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(TablePH.Rows[i]["t_tien2"].ToString().Trim()))
                                if (TablePH.Columns.Contains("t_tien2"))
                                {
                                    if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                    {
                                        // For HDA with M_TEMP_SUM_KM "1", the discount is added
                                        // back to the kem_km after-discount total: 900 after
                                        // discount plus t_ck 100 gives 1000.
                                        if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km_nt"))
                                        {
                                            decimal t_ck_nt = 0;
                                            if (TablePH.Columns.Contains("t_ck_nt"))
                                                t_ck_nt = DalnoLio.Sys.Data.ToDec(TablePH.Rows[i]["t_ck_nt"]);
                                            dr["t_tien"] = DalnoLio.Sys.Data.ToDec(TablePH.Rows[i]["t_th_sau_ck_kem_km_nt"]) + t_ck_nt;
                                        }
                                        else
                                            dr["t_tien"] = TablePH.Rows[i]["t_tien_nt2"];
                                    }
                                    else
                                    {
                                        if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km"))
                                        {
                                            decimal t_ck = 0;
                                            if (TablePH.Columns.Contains("t_ck"))
                                                t_ck = DalnoLio.Sys.Data.ToDec(TablePH.Rows[i]["t_ck"]);
                                            dr["t_tien"] = DalnoLio.Sys.Data.ToDec(TablePH.Rows[i]["t_th_sau_ck_kem_km"]) + t_ck;
                                        }
                                        else
                                            dr["t_tien"] = TablePH.Rows[i]["t_tien2"];
                                    }
                                }
                        }
                    }

                    // ISSUE runs then overwrite t_tien and also set t_tt from t_tien or t_tien2,
                    // chosen by the same M_ADD_GIA_PX test used for the lines. That t_tt survives
                    // only when the header has no usable t_tt.
                    if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                    {
                        if (!((string)DalnoLio.StartupBase.SysObj.GetSysVar("M_ADD_GIA_PX")).Equals("1"))
                        {
                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                            {
                                dr["t_tien"] = TablePH.Rows[i]["t_tien_nt"];
                                dr["t_tt"] = TablePH.Rows[i]["t_tien_nt"];
                            }
                            else
                            {
                                dr["t_tien"] = TablePH.Rows[i]["t_tien"];
                                dr["t_tt"] = TablePH.Rows[i]["t_tien"];
                            }
                        }
                        else
                        {
                            if (TablePH.Columns.Contains("t_tien2"))
                            {
                                if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                                {
                                    dr["t_tien"] = TablePH.Rows[i]["t_tien_nt2"];
                                    dr["t_tt"] = TablePH.Rows[i]["t_tien_nt2"];
                                }
                                else
                                {
                                    dr["t_tien"] = TablePH.Rows[i]["t_tien2"];
                                    dr["t_tt"] = TablePH.Rows[i]["t_tien2"];
                                }

                            }

                        }
                    }

                    // ky is the month of ngay_lct, 1 to 12; the cast requires ngay_lct to be a
                    // DateTime column.
                    dr["ky"] = 0;
                    if (!string.IsNullOrEmpty(TablePH.Rows[i]["ngay_lct"].ToString().Trim()))
                        dr["ky"] = ((DateTime)TablePH.Rows[i]["ngay_lct"]).Month;

                    // Multi-rate vouchers take the highest line rate from GetThueSuat. Others copy
                    // the header thue_suat, or -9 when it is blank, and keep 0 when the column is
                    // missing. The tax-code checks further down may still replace the value with
                    // -1, -2 or -3.
                    dr["thue_suat"] = 0;
                    if (EInvoiceProcessor.IsNhieuts(ma_ct_tmp))
                        dr["thue_suat"] = GetThueSuat(TablePH.Rows[i]);
                    else
                    {
                        if (TablePH.Columns.Contains("thue_suat"))
                            if (!string.IsNullOrEmpty(TablePH.Rows[i]["thue_suat"].ToString().Trim()))
                                dr["thue_suat"] = TablePH.Rows[i]["thue_suat"];
                            else
                                dr["thue_suat"] = -9;
                    }

                    // t_thue is the header tax, in foreign or base currency, with the kem_km
                    // variant for HDA. In multi-tax mode (M_MUTI_TAX_HDDT "1") the HDA value is
                    // instead the sum of line tax over this header's lines with km_ck 0, 3 or 4.
                    // That sum is read from TableCT, where loai 90 lines already carry tax 0.
                    // Field<string> requires km_ck and stt_rec to be string columns.
                    dr["t_thue"] = 0;
                    if (TablePH.Columns.Contains("t_thue"))
                        if (!string.IsNullOrEmpty(TablePH.Rows[i]["t_thue"].ToString().Trim()))
                        {
                            decimal t_thue1 = 0;
                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                            {
                                if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_thue_kem_km_nt"))
                                {
                                    if (EInvoiceProcessor.M_MUTI_TAX_HDDT == "1")
                                    {
                                        if (TableCT.Columns.Contains("km_ck"))
                                            t_thue1 = TableCT.AsEnumerable()
                                                .Where(b => b.Field<string>("km_ck") == "0" || b.Field<string>("km_ck") == "3" || b.Field<string>("km_ck") == "4")
                                                .Where(b => b.Field<string>("stt_rec").ToString().Trim() == TablePH.Rows[i]["stt_rec"].ToString().Trim())
                                                .Sum(x => x.Field<decimal>("thue_nt"));
                                    }
                                    else
                                        decimal.TryParse(TablePH.Rows[i]["t_thue_kem_km_nt"].ToString().Trim(), out t_thue1);
                                }
                                else
                                    decimal.TryParse(TablePH.Rows[i]["t_thue_nt"].ToString().Trim(), out t_thue1);
                                dr["t_thue"] = t_thue1;
                            }
                            else
                            {
                                if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_thue_kem_km"))
                                {
                                    if (EInvoiceProcessor.M_MUTI_TAX_HDDT == "1")
                                    {
                                        if (TableCT.Columns.Contains("km_ck"))
                                            t_thue1 = TableCT.AsEnumerable()
                                                .Where(b => b.Field<string>("km_ck") == "0" || b.Field<string>("km_ck") == "3" || b.Field<string>("km_ck") == "4")
                                                .Where(b => b.Field<string>("stt_rec").ToString().Trim() == TablePH.Rows[i]["stt_rec"].ToString().Trim())
                                                .Sum(x => x.Field<decimal>("thue"));
                                    }
                                    else
                                        decimal.TryParse(TablePH.Rows[i]["t_thue_kem_km"].ToString().Trim(), out t_thue1);
                                }
                                else
                                    decimal.TryParse(TablePH.Rows[i]["t_thue"].ToString().Trim(), out t_thue1);
                                dr["t_thue"] = t_thue1;
                            }
                        }

                    // Every Master row gets the same per-rate totals, gathered across all headers
                    // of this call; t_thuefree gets the last special code seen, or -1.
                    if (EInvoiceProcessor.M_NHIEU_TS == 1)
                    {
                        dr["t_thuefree"] = tmpThue7;
                        dr["t_thue0"] = tmpThue0;
                        dr["t_thue5"] = tmpThue5;
                        dr["t_thue35"] = tmpThue35;
                        dr["t_thue07"] = tmpThue07;
                        dr["t_thue8"] = tmpThue8;

                        dr["t_thue8_vnpt"] = tmpThue8_vnpt;
                        dr["t_thue10_vnpt"] = tmpThue10_vnpt;
                    }

                    // t_ck is the header discount, or t_ck_nt in foreign-currency release (0 when
                    // that column is missing). Blank or bad text parses as 0.
                    dr["t_ck"] = 0;
                    if (TablePH.Columns.Contains("t_ck"))
                        if (!string.IsNullOrEmpty(TablePH.Rows[i]["t_ck"].ToString().Trim()))
                        {
                            decimal t_ck1 = 0;
                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                            {
                                if (TablePH.Columns.Contains("t_ck_nt"))
                                    decimal.TryParse(TablePH.Rows[i]["t_ck_nt"].ToString().Trim(), out t_ck1);
                            }
                            else
                                decimal.TryParse(TablePH.Rows[i]["t_ck"].ToString().Trim(), out t_ck1);
                            dr["t_ck"] = t_ck1;
                        }

                    // The t_tt set by the ISSUE branch is saved first (DBNull parses as 0), then
                    // t_tt is rebuilt from the header. The saved value is used when the header has
                    // no t_tt column or its t_tt is blank.
                    decimal.TryParse(dr["t_tt"].ToString(), out decimal t_tt_tmp);
                    dr["t_tt"] = 0;
                    if (TablePH.Columns.Contains("t_tt"))
                    {
                        if (!string.IsNullOrEmpty(TablePH.Rows[i]["t_tt"].ToString().Trim()))
                        {
                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[i]["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                            {
                                if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_tt_kem_km_nt"))
                                {
                                    // For HDA in multi-tax mode the total comes from this row's
                                    // own fields: t_tien + t_thue, minus t_ck unless
                                    // M_IN_TIEN_HANG is "1", because t_tien is then already after
                                    // discount. t_tien 1000, t_thue 90 and t_ck 100 give 990.
                                    if (EInvoiceProcessor.M_MUTI_TAX_HDDT == "1")
                                    {
                                        decimal tmptthue = 0;
                                        decimal tmpttglsdt = 0;
                                        decimal tmpttglsdts = 0;
                                        decimal.TryParse(dr["t_thue"].ToString(), out tmptthue);
                                        decimal.TryParse(dr["t_tien"].ToString(), out tmpttglsdt);
                                        decimal.TryParse(dr["t_ck"].ToString(), out tmpttglsdts);
                                        if (((string)DalnoLio.StartupBase.SysObj.GetOption("M_IN_TIEN_HANG")).Trim().Equals("1"))
                                            dr["t_tt"] = tmpttglsdt + tmptthue;
                                        else
                                            dr["t_tt"] = tmpttglsdt + tmptthue - tmpttglsdts;
                                    }
                                    else
                                        dr["t_tt"] = TablePH.Rows[i]["t_tt_kem_km_nt"];
                                }
                                else
                                    dr["t_tt"] = TablePH.Rows[i]["t_tt_nt"];
                            }
                            else
                            {
                                if (EInvoiceProcessor.M_TEMP_SUM_KM == "1" && ma_ct_tmp.Equals("HDA") && TablePH.Columns.Contains("t_tt_kem_km"))
                                {
                                    if (EInvoiceProcessor.M_MUTI_TAX_HDDT == "1")
                                    {
                                        decimal tmptthue = 0;
                                        decimal tmpttglsdt = 0;
                                        decimal tmpttglsdts = 0;
                                        decimal.TryParse(dr["t_thue"].ToString(), out tmptthue);
                                        decimal.TryParse(dr["t_tien"].ToString(), out tmpttglsdt);
                                        decimal.TryParse(dr["t_ck"].ToString(), out tmpttglsdts);
                                        if (((string)DalnoLio.StartupBase.SysObj.GetOption("M_IN_TIEN_HANG")).Trim().Equals("1"))
                                            dr["t_tt"] = tmpttglsdt + tmptthue;
                                        else
                                            dr["t_tt"] = tmpttglsdt + tmptthue - tmpttglsdts;
                                    }
                                    else
                                        dr["t_tt"] = TablePH.Rows[i]["t_tt_kem_km"];
                                }
                                else
                                    dr["t_tt"] = TablePH.Rows[i]["t_tt"];
                            }
                        }
                        else
                            dr["t_tt"] = t_tt_tmp;
                    }
                    else
                        dr["t_tt"] = t_tt_tmp;

                    // loai_hd is 2 by default and 3 for decrease vouchers. HD7/PX7 get 2 or 3 from
                    // the is_dc_tang/is_dc_giam flags, and 4 when neither is "1" or the flag
                    // columns are missing.
                    int newValueLoai_HD = 2;
                    if (ma_ct_tmp.Equals("HD3") || ma_ct_tmp.Equals("HD4") || ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5")
                        newValueLoai_HD = 3;
                    else if (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7"))
                    {
                        newValueLoai_HD = 4;
                        if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                            if (TablePH.Rows[i]["is_dc_tang"].ToString().Trim() == "1")
                                newValueLoai_HD = 2;
                            else if (TablePH.Rows[i]["is_dc_giam"].ToString().Trim() == "1")
                                newValueLoai_HD = 3;
                            else
                                newValueLoai_HD = 4;
                    }
                    dr["loai_hd"] = newValueLoai_HD;

                    // For single-rate vouchers the tax code comes from the header's ma_thue, with
                    // blank becoming KT except for partner 4 HD7/PX7. Multi-rate vouchers keep the
                    // code chosen during the line pass. The entry is shared by all headers with
                    // this ma_ct and is overwritten on each one.
                    if (TablePH.Columns.Contains("ma_thue") && !EInvoiceProcessor.IsNhieuts(ma_ct_tmp))
                        tmpMa_thue[ma_ct_tmp] = (!(EvleRia.EInfo.Partner == 4
                            && (ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")))
                            && string.IsNullOrEmpty(TablePH.Rows[i]["ma_thue"].ToString().Trim())) ? "KT" : TablePH.Rows[i]["ma_thue"].ToString().Trim();
                    // The chosen code overrides thue_suat: M_KHONG_THUE gives -1, M_KO_TINH_THUE
                    // -2, M_THUE_THUHO -3. For partner 1 the first two also set t_thue from
                    // M_TIEN_0_THUE. That gives -1 when the setting is empty and 0 when it is set
                    // but not an integer.
                    if (!string.IsNullOrEmpty(tmpMa_thue[ma_ct_tmp]) && tmpMa_thue[ma_ct_tmp].Equals(EInvoiceProcessor.M_KHONG_THUE))
                    {
                        dr["thue_suat"] = -1;
                        if (EvleRia.EInfo.Partner.Equals(1))
                        {
                            int tmpKP = -1;
                            if (EInvoiceProcessor.M_TIEN_0_THUE != string.Empty)
                                int.TryParse(EInvoiceProcessor.M_TIEN_0_THUE, out tmpKP);
                            dr["t_thue"] = tmpKP;
                        }
                    }
                    if (!string.IsNullOrEmpty(tmpMa_thue[ma_ct_tmp]) && tmpMa_thue[ma_ct_tmp].Equals(EInvoiceProcessor.M_KO_TINH_THUE))
                    {
                        dr["thue_suat"] = -2;
                        if (EvleRia.EInfo.Partner.Equals(1))
                        {
                            int tmpKP = -1;
                            if (EInvoiceProcessor.M_TIEN_0_THUE != string.Empty)
                                int.TryParse(EInvoiceProcessor.M_TIEN_0_THUE, out tmpKP);
                            dr["t_thue"] = tmpKP;
                        }
                    }
                    if (!string.IsNullOrEmpty(tmpMa_thue[ma_ct_tmp]) && tmpMa_thue[ma_ct_tmp].Equals(EInvoiceProcessor.M_THUE_THUHO))
                    {
                        dr["thue_suat"] = -3;
                    }
                    // For partner 4 in st 2 or 4, HD3, HD4, and HD7/PX7 with is_dc_giam put the
                    // whole t_tien into t_ck once loai_vc_dc is 9. PNF and HD5 are not in this
                    // list.
                    if (EvleRia.EInfo.Partner == 4 && (ma_ct_tmp == "HD3" || ma_ct_tmp == "HD4" || ((ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) && drPH["is_dc_giam"].ToString().Trim() == "1")) && (st == 2 || st == 4))
                        if (dtMaster.Columns.Contains("loai_vc_dc") && dtMaster.Columns.Contains("t_ck"))
                            if (DalnoLio.Sys.Data.ToInt(dr["loai_vc_dc"]) == 9)
                            {
                                dr["t_ck"] = dr["t_tien"];
                            }

                    // In st 3, decrease documents get their totals negated to match their negated
                    // detail lines; blank values become 0.
                    if (st == 3)
                    {
                        if (ma_ct_tmp == "HD3" || ma_ct_tmp == "HD4" || ma_ct_tmp == "PNF" || ma_ct_tmp == "HD5"
                            || ((ma_ct_tmp.Equals("HD7") || ma_ct_tmp.Equals("PX7")) && drPH["is_dc_giam"].ToString().Trim() == "1"))
                        {
                            if (dtMaster.Columns.Contains("t_tien"))
                            {
                                decimal tmpt_tien = 0;
                                decimal.TryParse(dr["t_tien"].ToString().Trim(), out tmpt_tien);
                                dr["t_tien"] = -tmpt_tien;
                            }
                            if (dtMaster.Columns.Contains("t_tt"))
                            {
                                decimal tmpt_tt = 0;
                                decimal.TryParse(dr["t_tt"].ToString().Trim(), out tmpt_tt);
                                dr["t_tt"] = -tmpt_tt;
                            }
                            if (dtMaster.Columns.Contains("t_thue"))
                            {
                                decimal tmpt_thue = 0;
                                decimal.TryParse(dr["t_thue"].ToString().Trim(), out tmpt_thue);
                                dr["t_thue"] = -tmpt_thue;
                            }
                            if (dtMaster.Columns.Contains("t_ck"))
                            {
                                decimal tmpt_ck = 0;
                                decimal.TryParse(dr["t_ck"].ToString().Trim(), out tmpt_ck);
                                dr["t_ck"] = -tmpt_ck;
                            }
                        }
                    }

                    // M_READ_FC must hold integer text, and any non-zero value turns the flag on.
                    // int.Parse throws on blank or non-numeric text.
                    EInvoiceProcessor.M_READ_FC = !int.Parse(((string)DalnoLio.StartupBase.SysObj.GetOption("M_READ_FC")).Trim()).Equals(0);
                    // Both calls pass the language, the TableNTInfo rows, the currency (VND when
                    // ma_nt is blank), t_tt as a double and the M_READ_FC flag. t_tt is already
                    // negated here for st 3 decreases.
                    object[] argsss = { EInvoiceProcessor.M_READ_LAN, EInvoiceProcessor.DsTrans.Tables["TableNTInfo"].Rows, (tmpMa_nt0.Trim().Equals("") ? "VND" : tmpMa_nt0), Convert.ToDouble(dr["t_tt"].ToString()), EInvoiceProcessor.M_READ_FC };
                    // The second call uses the other language: M_READ_LAN "V" gives "E", and any
                    // other value gives "V".
                    string language = EInvoiceProcessor.M_READ_LAN.Equals("V") ? "E" : "V";
                    object[] argsss2 = { language, EInvoiceProcessor.DsTrans.Tables["TableNTInfo"].Rows, (tmpMa_nt0.Trim().Equals("") ? "VND" : tmpMa_nt0), Convert.ToDouble(dr["t_tt"].ToString()), EInvoiceProcessor.M_READ_FC };
                    // CallModule runs the same module for both languages, and the text of each
                    // result fills t_tt_in_word and t_tt_in_word2.
                    dr["t_tt_in_word"] = EInvoiceProcessor.CallModule("LorlaNor.dll;LorlaNor.DocSo;Read", argsss).ToString();
                    dr["t_tt_in_word2"] = EInvoiceProcessor.CallModule("LorlaNor.dll;LorlaNor.DocSo;Read", argsss2).ToString();

                    dtMaster.Rows.Add(dr);
                    // For INVOICES the row just added is adjusted by loai_kh through
                    // dtMaster.Rows[i]. Type "0" shows ten_kh_thue as the name, blanked when it
                    // equals a non-empty ong_ba. Type "1" with tax code "-" blanks the tax code,
                    // and also the name when it equals a non-empty ong_ba.
                    if (EInvoiceProcessor.Type_HD.Equals("INVOICES"))
                    {
                        string tmp_loai_kh = dtMaster.Rows[i]["loai_kh"].ToString().Trim();
                        switch (tmp_loai_kh)
                        {
                            case "0":
                                dtMaster.Rows[i]["ten_kh"] = dtMaster.Rows[i]["ten_kh_thue"].ToString().Trim();
                                if (!dtMaster.Rows[i]["ong_ba"].ToString().Trim().Equals(string.Empty))
                                {
                                    if (dtMaster.Rows[i]["ong_ba"].ToString().Trim() == dtMaster.Rows[i]["ten_kh_thue"].ToString().Trim())
                                    {
                                        dtMaster.Rows[i]["ten_kh"] = string.Empty;
                                    }
                                }
                                break;
                            case "1":
                                string tmp_ma_so_thue = dtMaster.Rows[i]["ma_so_thue"].ToString().Trim();
                                if (tmp_ma_so_thue.Equals("-"))
                                {
                                    if (dtMaster.Rows[i]["ong_ba"].ToString().Trim().Equals(string.Empty))
                                    {
                                        dtMaster.Rows[i]["ma_so_thue"] = string.Empty;
                                    }
                                    else
                                    {
                                        if (dtMaster.Rows[i]["ten_kh"].ToString().Trim() == dtMaster.Rows[i]["ong_ba"].ToString().Trim())
                                            dtMaster.Rows[i]["ten_kh"] = string.Empty;
                                        dtMaster.Rows[i]["ma_so_thue"] = string.Empty;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            // DataCustomize copies option-listed extra columns and sets the first Master row's
            // form, serial and number; it needs at least one Master row.
            data = DataCustomize(data, dsFilter);

            // The multi-tax step runs after the column copying and before the per-rate discount
            // rows, which read a thue_sau_ck_tmp column from the detail.
            if (EInvoiceProcessor.M_MUTI_TAX_HDDT == "1") data = EInvoiceProcessor.PrepareDataTax(data, st);

            // With multi-tax on, M_THEM_CK_HDDT "2" and INVOICES, the discount is sent as one row
            // per tax rate per invoice, and the single header discount row was not built earlier.
            if (EInvoiceProcessor.M_MUTI_TAX_HDDT == "1" && EInvoiceProcessor.M_THEM_CK_HDDT == "2" && EInvoiceProcessor.Type_HD == "INVOICES")
            {
                data = EInvoiceProcessor.PrepareDataTaxBeforeDiscount(data);
                // New rows go into TableDT, a clone of the detail table, and are copied into
                // data.Tables[1] through ItemArray after the loop, because a row created by one
                // table cannot be added to another.
                DataTable TableDT = data.Tables[1].Clone();
                foreach (DataRow dr in data.Tables[0].Rows)
                {
                    string tmpStt_rec = dr["key"].ToString().Trim();
                    DataTable dtmp = data.Tables[1].Clone();
                    // dtmp receives this invoice's detail rows by key; Field<string> requires key
                    // to be a string column.
                    data.Tables[1].AsEnumerable().Where(x => x.Field<string>("key") == tmpStt_rec).CopyToDataTable(dtmp, LoadOption.PreserveChanges);
                    foreach (DataRow dr2 in dtmp.Rows)
                    {
                        // ck becomes a decimal with blanks as 0, so the Sum(ck) calls below return
                        // a number.
                        decimal tmpck = 0;
                        decimal.TryParse(dr2["ck"].ToString(), out tmpck);
                        dr2["ck"] = tmpck;
                    }
                    // Rows are grouped by thue_suati 0, 3.5, 5, 7, 8, 10, -1 and -2; lines at any
                    // other value, such as -3 or -9, get no discount row. The (decimal) casts
                    // require every row of this invoice to carry a decimal thue_suati.
                    var ck0 = dtmp.Select().Where(x => (decimal)x["thue_suati"] == 0);
                    var ck35 = dtmp.Select().Where(x => (decimal)x["thue_suati"] == 3.5M);
                    var ck5 = dtmp.Select().Where(x => (decimal)x["thue_suati"] == 5);
                    var ck7 = dtmp.Select().Where(x => (decimal)x["thue_suati"] == 7);
                    var ck8 = dtmp.Select().Where(x => (decimal)x["thue_suati"] == 8);
                    var ck10 = dtmp.Select().Where(x => (decimal)x["thue_suati"] == 10);
                    var ckkkt = dtmp.Select().Where(x => (decimal)x["thue_suati"] == -1);
                    var cktxkc = dtmp.Select().Where(x => (decimal)x["thue_suati"] == -2);

                    int tmpround = int.Parse(((string)DalnoLio.StartupBase.SysObj.GetSysVar("M_ROUND")).Trim());
                    if (EInvoiceProcessor.BaseCurrencyCode != dr["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                        tmpround = int.Parse(((string)DalnoLio.StartupBase.SysObj.GetSysVar("M_ROUND_NT")).Trim());

                    // Each rate block adds one row. tien and ck are the summed line discount, and
                    // thue is the summed line tax minus the summed thue_sau_ck_tmp. Lines at 0
                    // with ck 100, thue 500 and thue_sau_ck_tmp 490 give a row with tien 100, ck
                    // 100 and thue 10. The row is added only when the summed discount is non-zero.
                    if (ck0.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();

                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = 0;
                        // Compute uses the same rate as the group test above, so the sums cover
                        // exactly the rows that were counted.
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = 0"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = 0"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 0"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = "3";
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (ck35.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = 3.5;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = 3.5"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = 3.5"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 3.5"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            // Rates 3.5, 7 and 8 take xu_ly from
                            // EInvoiceProcessor.GetTinhChat("3"); the other rates write "3"
                            // directly.
                            tmpDataRow["xu_ly"] = EInvoiceProcessor.GetTinhChat("3");
                        }

                        // Partner 5 also gets quantity and price 0 on the 3.5 and 7 rows; the
                        // other rate rows leave them DBNull.
                        if (EvleRia.EInfo.Partner == 5)
                        {
                            tmpDataRow["so_luong"] = 0;
                            tmpDataRow["gia"] = 0;
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (ck5.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = 5;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = 5"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = 5"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 5"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = "3";
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (ck7.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = 7;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = 7"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = 7"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 7"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = EInvoiceProcessor.GetTinhChat("3");
                        }

                        if (EvleRia.EInfo.Partner == 5)
                        {
                            tmpDataRow["so_luong"] = 0;
                            tmpDataRow["gia"] = 0;
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (ck8.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = 8;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = 8"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = 8"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 8"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = EInvoiceProcessor.GetTinhChat("3");
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (ck10.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = 10;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = 10"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = 10"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 10"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = "3";
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (ckkkt.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = -1;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = -1"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = -1"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = -1"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = "3";
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                    if (cktxkc.Count() > 0)
                    {
                        DataRow tmpDataRow = TableDT.NewRow();
                        if (EInvoiceProcessor.M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            tmpDataRow["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            tmpDataRow["ten_vt"] = "(Chiết khấu)";
                        tmpDataRow["key"] = tmpStt_rec;
                        tmpDataRow["thue_suati"] = -2;
                        decimal ck = Convert.ToDecimal(dtmp.Compute("Sum(ck)", "thue_suati = -2"));
                        decimal thue = Convert.ToDecimal(dtmp.Compute("Sum(thue)", "thue_suati = -2"));
                        decimal thue_sau_ck_tmp = Convert.ToDecimal(dtmp.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = -2"));
                        tmpDataRow["tien"] = ck;
                        tmpDataRow["ck"] = ck;
                        decimal thuePhai = thue - thue_sau_ck_tmp;
                        tmpDataRow["thue"] = thuePhai;

                        if (EInvoiceProcessor.NCC635.Any(x => x == EvleRia.EInfo.Partner))
                        {
                            tmpDataRow["xu_ly"] = "3";
                        }

                        if (ck != 0)
                            TableDT.Rows.Add(tmpDataRow);
                    }
                }
                foreach (DataRow drtable in TableDT.Rows)
                    data.Tables[1].Rows.Add(drtable.ItemArray);
            }
            // DataCustomize2 applies the M_CUST_HDDT mappings from dsFilter after every detail
            // row, including the per-rate discount rows, exists.
            data = DataCustomize2(data, dsFilter);

            // dicInput passes st and the voucher code as text to the external CustomizeData
            // method.
            Dictionary<string, string> dicInput = new Dictionary<string, string>();
            dicInput.Add("st", st.ToString());
            dicInput.Add("M_MA_CT", EInvoiceProcessor.VoucherCode);
            try
            {
                string path0 = DalnoLio.StartupBase.SysObj.M_StartUp_Path;
                string assemblyName = "SMPHHD0";
                string className = "SMPHHD0";
                string methodName = "CustomizeData";
                object[] parameterFunctions = new object[] { EInvoiceProcessor.dsSource0, data, dicInput };
                // Process returns null when SMPHHD0.dll is missing or any step of the call fails,
                // and data then stays as it was; a non-null result replaces data.
                object o = Process(path0, assemblyName, className, methodName, parameterFunctions);
                if (o != null)
                {
                    data = (DataSet)o;
                }
            }
            catch (Exception ex)
            {
                // Process catches its own errors, so besides the startup path lookup only the cast
                // of a non-DataSet result can throw here; the error is logged and data is kept.
                GarviDor.ErrorLog.CatchMessage(ex);
            }

            // These three adjustments run last and in this order, after the external step, so they
            // see its changes.
            EInvoiceProcessor.DieuChinhLoai90(data);
            EInvoiceProcessor.DieuchinhThueLoai4(data);
            EInvoiceProcessor.CapnhatSttTinhchat4(data);
        }

        /// <summary>
        /// Loads path\assembyName.dll, creates assembyName.className through its public
        /// parameterless constructor and calls methodName on it, choosing the overload by the
        /// runtime types of the arguments. Returns the method's result. It returns null when the
        /// file is missing, in which case a line goes to assembly_log.txt in path. It also returns
        /// null when the type, method or constructor is not found or any step throws, including the
        /// called method; those failures are not logged.
        /// </summary>
        public static object Process(string path, string assembyName, string className, string methodName, object[] parameters)
        {
            object objReturn = null;

            System.Reflection.MethodInfo mymethodinfo = null;
            System.Reflection.ConstructorInfo constructorClass = null;
            Type myType = null;
            object obj = null;
            Type[] paramType = null;

            int len = 0;

            try
            {
                //load assemly file
                if (!System.IO.File.Exists(path + @"\" + assembyName + ".dll"))
                {
                    // The log line is the current time followed directly by the file name; the
                    // file opens in append mode and is created if absent.
                    using (StreamWriter logFile = new StreamWriter(path + @"\assembly_log.txt", true))
                    {
                        logFile.WriteLine(DateTime.Now.ToString() + assembyName + ".dll is not exist.");
                    }
                    return null;
                }

                // GetType returns null when assembyName.className is not in the assembly; the
                // GetMethod call below then throws, and the result is null.
                myType = System.Reflection.Assembly.LoadFrom(path + @"\" + assembyName + ".dll").GetType(assembyName + "." + className);

                // paramType has one slot per argument. A null argument leaves its slot null, and
                // GetMethod throws ArgumentNullException for a type array that contains null, so
                // any null argument means no call and a null result.
                paramType = new Type[parameters.GetUpperBound(0) + 1];

                //find sustem type of parameters
                foreach (object p in parameters)
                {
                    if (p != null) paramType[len] = p.GetType();
                    len += 1;
                }

                //get method info
                mymethodinfo = myType.GetMethod(methodName, paramType);
                //find constructor
                constructorClass = myType.GetConstructor(Type.EmptyTypes);
                //create new object instance
                obj = constructorClass.Invoke(null);
                //calling method
                objReturn = mymethodinfo.Invoke(obj, parameters);
            }
            catch (Exception)
            {
            }
            finally { mymethodinfo = null; constructorClass = null; obj = null; myType = null; paramType = null; }
            // objReturn is still null when anything failed before Invoke returned.
            return objReturn;
        }

        /// <summary>
        /// Copies extra header and line columns into Master and detail. M_INV_CUS_PH and
        /// M_INV_CUS_CT are ';'-separated column names. Each missing column is added with the type
        /// of the same column in dsFilter, then filled from the dsFilter row with the same stt_rec
        /// (for lines, also the same stt_rec0). Finally Master row 0 gets mau_hddt from
        /// EInvoiceProcessor.pattern, so_seri_hddt from EInvoiceProcessor.serial and so_ct_hddt
        /// from the first dsFilter header.
        /// </summary>
        private static DataSet DataCustomize(DataSet data0, DataSet dsFilter)
        {
            string conTrolString = ((string)DalnoLio.StartupBase.SysObj.GetOption("M_INV_CUS_PH")).Trim();
            string conTrolStringCT = ((string)DalnoLio.StartupBase.SysObj.GetOption("M_INV_CUS_CT")).Trim();
            string[] conTrolArrayPH = conTrolString.Split(';');
            string[] conTrolArrayCT = conTrolStringCT.Split(';');
            // Split returns at least one element even for an empty string, so only the emptiness
            // check skips an unset option.
            if (conTrolArrayPH.Count() > 0 && conTrolString != string.Empty)
            {
                if (data0.Tables.Contains("Master"))
                {
                    foreach (string s in conTrolArrayPH)
                    {
                        if (!data0.Tables["Master"].Columns.Contains(s))
                        {
                            // Every listed name must exist in dsFilter's header table; otherwise
                            // Columns[s] is null and reading DataType throws.
                            Type typeCustomColumn = dsFilter.Tables[0].Columns[s].DataType;
                            data0.Tables["Master"].Columns.Add(s, typeCustomColumn);
                        }
                    }
                    for (int i = 0; i < data0.Tables["Master"].Rows.Count; i++)
                    {
                        foreach (string s in conTrolArrayPH)
                        {
                            if (data0.Tables["Master"].Columns.Contains(s))
                            {
                                List<DataRow> rowsFilter = new List<DataRow>();
                                // The first dsFilter header with the same trimmed stt_rec supplies
                                // the value; with no match the Master cell keeps its value.
                                rowsFilter = dsFilter.Tables[0].Select().Where(x => x["stt_rec"].ToString().Trim() == data0.Tables["Master"].Rows[i]["stt_rec"].ToString().Trim()).ToList();
                                if (rowsFilter.Count > 0)
                                    data0.Tables["Master"].Rows[i][s] = rowsFilter.FirstOrDefault()[s];
                            }
                        }
                    }
                }
            }
            if (conTrolArrayCT.Count() > 0 && conTrolStringCT != string.Empty)
            {
                if (data0.Tables.Contains("detail"))
                {
                    int soRowCT = data0.Tables["detail"].Rows.Count;
                    foreach (string s in conTrolArrayCT)
                    {
                        if (!data0.Tables["detail"].Columns.Contains(s))
                        {
                            Type typeCustomColumn = dsFilter.Tables[1].Columns[s].DataType;
                            data0.Tables["detail"].Columns.Add(s, typeCustomColumn);
                        }
                    }
                    for (int i = 0; i < soRowCT; i++)
                    {
                        foreach (string s in conTrolArrayCT)
                        {
                            if (data0.Tables["detail"].Columns.Contains(s))
                            {
                                List<DataRow> rowsFilter = new List<DataRow>();
                                // Detail rows match on key and stt_rec0. Rows built without
                                // stt_rec0, such as discount and text rows, compare as empty text
                                // and match only a dsFilter line whose stt_rec0 is also empty.
                                rowsFilter = dsFilter.Tables[1].Select().Where(x => x["stt_rec"].ToString().Trim() == data0.Tables["detail"].Rows[i]["key"].ToString().Trim() && x["stt_rec0"].ToString().Trim() == data0.Tables["detail"].Rows[i]["stt_rec0"].ToString().Trim()).ToList();
                                if (rowsFilter.Count > 0)
                                    data0.Tables["detail"].Rows[i][s] = rowsFilter.FirstOrDefault()[s];
                            }
                        }
                    }

                }
            }
            // These three fields are set only on Master row 0, which must exist; other Master rows
            // keep the values from PrepareData's loop.
            if (!data0.Tables["Master"].Columns.Contains("mau_hddt"))
            {
                Type typeCustomColumn = dsFilter.Tables[0].Columns["mau_hddt"].DataType;
                data0.Tables["Master"].Columns.Add("mau_hddt", typeCustomColumn);
            }
            data0.Tables["Master"].Rows[0]["mau_hddt"] = EInvoiceProcessor.pattern;
            if (!data0.Tables["Master"].Columns.Contains("so_seri_hddt"))
            {
                Type typeCustomColumn = dsFilter.Tables[0].Columns["so_seri_hddt"].DataType;
                data0.Tables["Master"].Columns.Add("so_seri_hddt", typeCustomColumn);
            }
            data0.Tables["Master"].Rows[0]["so_seri_hddt"] = EInvoiceProcessor.serial;
            if (!data0.Tables["Master"].Columns.Contains("so_ct_hddt"))
            {
                Type typeCustomColumn = dsFilter.Tables[0].Columns["so_ct_hddt"].DataType;
                data0.Tables["Master"].Columns.Add("so_ct_hddt", typeCustomColumn);
            }
            data0.Tables["Master"].Rows[0]["so_ct_hddt"] = dsFilter.Tables[0].Rows[0]["so_ct_hddt"];
            return data0;
        }

        /// <summary>
        /// Applies M_CUST_HDDT, ';'-separated entries of the form code=PH?target:source or
        /// code=CT?target:source, where code is a voucher code or ALL. PH entries copy a header
        /// field into a column of Master row 0. CT entries first rewrite target in dsFilter's lines
        /// from source, then copy target into matching detail rows. A temporary ma_ct column
        /// carries the voucher code for the code test. An empty option returns data0 unchanged.
        /// </summary>
        private static DataSet DataCustomize2(DataSet data0, DataSet dsFilter)
        {
            string conTrolStringCT = ((string)DalnoLio.StartupBase.SysObj.GetOption("M_CUST_HDDT")).Trim();
            if (!string.IsNullOrEmpty(conTrolStringCT))
            {
                // ma_ct is filled from dsFilter by stt_rec; a Master row with no match keeps
                // DBNull.
                if (!data0.Tables["Master"].Columns.Contains("ma_ct")) data0.Tables["Master"].Columns.Add("ma_ct");
                if (!data0.Tables["detail"].Columns.Contains("ma_ct")) data0.Tables["detail"].Columns.Add("ma_ct");

                foreach (DataRow dr in data0.Tables["Master"].Rows)
                {
                    foreach (DataRow dr2 in dsFilter.Tables[0].Rows)
                    {
                        if (dr["stt_rec"].ToString().Equals(dr2["stt_rec"].ToString()))
                        {
                            dr["ma_ct"] = dr2["ma_ct"];
                            break;
                        }
                    }
                }
                foreach (DataRow dr in data0.Tables["detail"].Rows)
                {
                    foreach (DataRow dr2 in dsFilter.Tables[1].Rows)
                    {
                        // There is no break here, so the last dsFilter line with the same stt_rec
                        // decides the detail row's ma_ct.
                        if (dr["key"].ToString().Equals(dr2["stt_rec"].ToString()))
                        {
                            dr["ma_ct"] = dr2["ma_ct"];
                        }
                    }
                }
                data0.AcceptChanges();
                bool isLoai90 = dsFilter.Tables[1].Columns.Contains("ma_loai");

                string[] conTrolArrayCT = conTrolStringCT.Split(';');
                foreach (string s in conTrolArrayCT)
                {
                    // "HDA=PH?c:f" sets Master column c from header field f only when row 0's
                    // voucher is HDA. Anything other than PH before '?' is treated as CT. An entry
                    // missing '=', '?' or ':' throws IndexOutOfRangeException.
                    string maephm = s.Split('=')[0];
                    bool bareph = s.Split('=')[1].Split('?')[0].Equals("PH");
                    string columnC = s.Split('=')[1].Split('?')[1].Split(':')[0];
                    string fieldD = s.Split('=')[1].Split('?')[1].Split(':')[1];
                    if (bareph)
                    {
                        // PH values always come from dsFilter's first header, go to Master row 0,
                        // and are written only when non-empty; the code test uses row 0's ma_ct.
                        string valuetorow = dsFilter.Tables[0].Rows[0][fieldD].ToString();
                        if (maephm.Equals("ALL"))
                        {
                            if (!string.IsNullOrEmpty(valuetorow))
                                data0.Tables["Master"].Rows[0][columnC] = valuetorow;
                        }
                        else
                        {
                            if (maephm.Equals(data0.Tables["Master"].Rows[0]["ma_ct"].ToString()))
                            {
                                if (!string.IsNullOrEmpty(valuetorow))
                                    data0.Tables["Master"].Rows[0][columnC] = valuetorow;
                            }
                        }
                    }
                    else
                    {
                        // CT entries change dsFilter's line rows, not the source DataSet. target
                        // is overwritten with the source field's text when that is non-empty and
                        // the code matches. The rewrite is skipped unless target exists in both
                        // tables and source exists in dsFilter.
                        foreach (DataRow drDbinr in dsFilter.Tables[1].Rows)
                        {
                            if (data0.Tables["detail"].Columns.Contains(columnC) && dsFilter.Tables[1].Columns.Contains(columnC) && dsFilter.Tables[1].Columns.Contains(fieldD))
                            {
                                string valuetorow = drDbinr[fieldD].ToString();
                                if (maephm.Equals("ALL"))
                                {
                                    if (!string.IsNullOrEmpty(valuetorow))
                                        drDbinr[columnC] = valuetorow;
                                }
                                else
                                {
                                    // maephm.Equals(object) is true only for a string cell with
                                    // exactly the same text; nothing is trimmed.
                                    if (maephm.Equals(drDbinr["ma_ct"]))
                                    {
                                        if (!string.IsNullOrEmpty(valuetorow))
                                            drDbinr[columnC] = valuetorow;
                                    }
                                }
                            }
                        }
                        dsFilter.Tables[1].AcceptChanges();

                        // The target column is then copied, empty values included, from every
                        // dsFilter line of each Master header into the detail row with the same
                        // key and stt_rec0.
                        foreach (DataRow dr in data0.Tables["Master"].Rows)
                        {
                            string stt_rec_tmp = dr["stt_rec"].ToString();
                            DataTable DtTemp = dsFilter.Tables[1].Clone();
                            dsFilter.Tables[1].AsEnumerable().Where(x => x.Field<string>("stt_rec") == stt_rec_tmp).CopyToDataTable(DtTemp, LoadOption.PreserveChanges);

                            foreach (DataRow dr2 in data0.Tables["detail"].Rows)
                            {
                                foreach (DataRow dr3 in DtTemp.Rows)
                                {
                                    if (dr2["key"].ToString().Equals(dr3["stt_rec"].ToString()))
                                    {
                                        if (dr2["stt_rec0"].ToString().Equals(dr3["stt_rec0"].ToString()))
                                        {
                                            dr2[columnC] = dr3[columnC];
                                        }
                                    }
                                }
                            }
                        }
                        data0.Tables["detail"].AcceptChanges();
                    }
                }

                // The temporary ma_ct columns are removed before returning, so callers never see
                // them in Master or detail.
                data0.Tables["Master"].Columns.Remove("ma_ct");
                data0.Tables["detail"].Columns.Remove("ma_ct");
                data0.AcceptChanges();
                return data0;
            }
            else
                return data0;
        }
    }
}
