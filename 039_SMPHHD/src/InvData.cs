/*
 * Reshapes one voucher's header and line rows into a two-table DataSet, "Master" and "detail",
 * which is held in static fields and replaced by later steps. CreateStruct defines the empty
 * tables. Their columns depend on the status code st, EInfo.Partner, Type_HD and several tax
 * settings. PrepareData, which must run after CreateStruct with the same st, fills one master row
 * and one detail row per line, then appends discount, note and footer rows. It then passes the set
 * through DataCustomize, optional tax splitting, DataCustomize2, an optional PrepareDataSInvoice
 * reshaping, an external assembly hook called through Process, and three EInvoiceProcessor steps.
 * All state is static, so each PrepareData call replaces what the previous one built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using LorlaNor;
using System.Data.SqlClient;
using System.Windows.Forms;
using DalnoLio;
using System.Reflection;
using EvleRia;
using static SMPHHD.EInvoiceProcessor;

namespace SMPHHD
{
    /// <summary>
    /// Every member is static, so one set of tables is shared by all callers. Preparing a second
    /// voucher overwrites dtMaster, dtDetail, data, TablePH and TableCT from the first.
    /// </summary>
    public class InvData
    {
        /// <summary>
        /// Created empty by CreateStruct. PrepareData adds exactly one row to it, and only when the
        /// filtered header copy has at least one row. PrepareData may also add the loai_vc_dc
        /// column.
        /// </summary>
        public static DataTable dtMaster;
        /// <summary>
        /// Receives one row per source line, in source order. Discount rows, note rows and footer
        /// rows follow after them. DataCustomize depends on that order because it copies columns by
        /// row position.
        /// </summary>
        public static DataTable dtDetail;
        /// <summary>
        /// Holds Master and detail after CreateStruct; partner 4 adds the option table. PrepareData
        /// reassigns it to whatever each post-processing step returns. PrepareDataSInvoice replaces
        /// it with a new set of differently named tables.
        /// </summary>
        public static DataSet data;
        /// <summary>
        /// After PrepareData this is a detached copy of the caller's header rows for one stt_rec.
        /// Later code reads only Rows[0] and ignores any further rows.
        /// </summary>
        public static DataTable TablePH;
        /// <summary>
        /// A detached copy of the caller's line rows for one stt_rec. GetThueSuat reads it, so it
        /// is only meaningful after PrepareData has run. DataCustomize2 rules can change its
        /// values.
        /// </summary>
        public static DataTable TableCT;
        /// <summary>
        /// Built only for partner 4. It holds name/value rows and is added to data, so data must
        /// not already contain a table named "option".
        /// </summary>
        public static DataTable TableOption;
        /// <summary>
        /// When not empty, it is sent as the "invoiceKey" option row for partner 4. It is never
        /// reset here, so a value set for one invoice carries over to the next.
        /// </summary>
        public static string InvoiceKey = string.Empty;

        /// <summary>
        /// This field and the following six, plus dtMetadata, are recreated by each
        /// PrepareDataSInvoice call. They become the tables of the set that the call returns.
        /// </summary>
        public static DataTable dtGeneralInvoiceInfo;
        public static DataTable dtBuyerInfo;
        public static DataTable dtSellerInfo;
        public static DataTable dtPayments;
        public static DataTable dtItemInfo;
        public static DataTable dtSummarizeInfo;
        public static DataTable dtTaxBreakdowns;
        /// <summary>
        /// Created only when Type_HD is "ISSUE". Otherwise it keeps whatever an earlier call left,
        /// and that table is not part of the new set.
        /// </summary>
        public static DataTable dtMetadata;
        /// <summary>
        /// Set by PrepareData for partner 7 with st 3 to "1" or "2". PrepareDataSInvoice reads it
        /// only when loai_dc is "1", and every branch that sets loai_dc to "1" also sets this
        /// value.
        /// </summary>
        public static string dc_tgiam_sinvoice = string.Empty;

        /// <summary>
        /// Recreates data, dtMaster and dtDetail from scratch, discarding earlier contents. Columns
        /// added without a type are string columns. Some columns exist only for a given st,
        /// partner, Type_HD or setting. PrepareData writes those columns under matching conditions
        /// or after a Contains check, so both methods must change together. For example, st 3 adds
        /// ngay_ct_dc, so_ct_dc and id_ct_dc to Master and an int loai_dc column to detail.
        /// </summary>
        public static void CreateStruct(int st)
        {
            // The names "Master" and "detail" are looked up by string in DataCustomize,
            // DataCustomize2 and PrepareDataSInvoice. Renaming them breaks those lookups.
            dtMaster = new DataTable("Master");
            dtDetail = new DataTable("detail");

            data = new DataSet();
            data.Tables.Add(dtMaster);
            data.Tables.Add(dtDetail);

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

            dtMaster.Columns.Add("t_tt", typeof(decimal));

            dtMaster.Columns.Add("t_tien", typeof(decimal));
            // The same condition, preview mode with partner 1, guards the only write to
            // stt_rec_dc. That write happens only for st 3 or 4, so the column and its writer stay
            // in step.
            if ((EInfo.IsPreview == 1) && EInfo.Partner == 1 && (st == 3 || st == 4))
                dtMaster.Columns.Add("stt_rec_dc");
            // Eight decimal bucket columns default to 0, so the row has values before PrepareData
            // writes the totals near its end. The names stand as given. The "8" bucket collects
            // both 8 and 10 lines, while the two _vnpt columns keep them apart.
            if (M_NHIEU_TS == 1)
            {
                var tmp1 = new System.Data.DataColumn("t_thuefree", typeof(System.Decimal));
                tmp1.DefaultValue = 0;
                var tmp2 = new System.Data.DataColumn("t_thue0", typeof(System.Decimal));
                tmp2.DefaultValue = 0;
                var tmp3 = new System.Data.DataColumn("t_thue5", typeof(System.Decimal));
                tmp3.DefaultValue = 0;
                var tmp4 = new System.Data.DataColumn("t_thue35", typeof(System.Decimal));
                tmp4.DefaultValue = 0;
                var tmp5 = new System.Data.DataColumn("t_thue07", typeof(System.Decimal));
                tmp5.DefaultValue = 0;
                var tmp6 = new System.Data.DataColumn("t_thue8", typeof(System.Decimal));
                tmp6.DefaultValue = 0;
                var tmp7 = new System.Data.DataColumn("t_thue8_vnpt", typeof(System.Decimal));
                tmp7.DefaultValue = 0;
                var tmp8 = new System.Data.DataColumn("t_thue10_vnpt", typeof(System.Decimal));
                tmp8.DefaultValue = 0;
                dtMaster.Columns.Add(tmp1);
                dtMaster.Columns.Add(tmp2);
                dtMaster.Columns.Add(tmp3);
                dtMaster.Columns.Add(tmp4);
                dtMaster.Columns.Add(tmp5);
                dtMaster.Columns.Add(tmp6);
                dtMaster.Columns.Add(tmp7);
                dtMaster.Columns.Add(tmp8);
            }
            dtMaster.Columns.Add("t_thue", typeof(decimal));
            dtMaster.Columns.Add("t_ck", typeof(decimal));
            dtMaster.Columns.Add("thue_suat", typeof(decimal));
            // Receives the month number of the header ngay_lct, from 1 to 12, or 0 when that value
            // is blank.
            dtMaster.Columns.Add("ky", typeof(decimal));
            // Both word columns receive the string returned by CallModule for t_tt. The first uses
            // language M_READ_LAN and the second uses the other of "V" and "E".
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
            // A decimal column, so values copied from ty_gia, ty_giaf or ty_gia_hd must convert to
            // decimal. The constant 1 written for base-currency "VND" also fits.
            dtMaster.Columns.Add("ty_gia", typeof(decimal));
            // Present only for st 9. Nothing in this class writes to it.
            if(st.Equals(9))
                dtMaster.Columns.Add("ghi_chu_huy");
            // st 3 and st 4 get the columns that refer to an earlier invoice. PrepareData fills
            // them for partners 5 and 7, and PrepareDataSInvoice parses ngay_ct_dc with the exact
            // format "yyyy-MM-dd".
            if (st.Equals(4) || st.Equals(3))
            {
                dtMaster.Columns.Add("ngay_ct_dc");
                dtMaster.Columns.Add("so_ct_dc");
                dtMaster.Columns.Add("id_ct_dc");
                dtMaster.Columns.Add("ghi_chu_dc");
                dtMaster.Columns.Add("ngay_hddt0");
                dtMaster.Columns.Add("ngay_hddt00");
            }
            
            //Sinvoice
            dtMaster.Columns.Add("ma_loai_hd");
            // Boolean flags that PrepareData sets to true only for partner 7.
            dtMaster.Columns.Add("trang_thai_tt", typeof(bool));
            dtMaster.Columns.Add("cho_phep_tra_cuu", typeof(bool));
            dtMaster.Columns.Add("trang_thai_dc");
            dtMaster.Columns.Add("ghi_chu_dc_tt");
            // Partner 1 writes int values 2, 3 or 4 here, which the decimal column accepts.
            // Partner 7 writes the strings "1" or "2", so the column type differs by partner.
            if (EInfo.Partner != 1)
            {
                dtMaster.Columns.Add("loai_dc");
            }
            else
            {
                dtMaster.Columns.Add("loai_dc", typeof(decimal));
            }
            // After PrepareData, holds a copy of t_tien taken after the st 3 sign flip.
            dtMaster.Columns.Add("t_tien_1", typeof(decimal));
            dtMaster.Columns.Add("t_thue_dc", typeof(decimal));
            // These partner-7 flags exist for st 3 only. PrepareDataSInvoice creates same-named
            // columns in summarizeInfo and sets them itself.
            if (EInfo.Partner == 7)
            {
                if (st.Equals(3))
                {
                    dtMaster.Columns.Add("total_amount_pos", typeof(bool));
                    dtMaster.Columns.Add("total_tax_amount_pos", typeof(bool));
                    dtMaster.Columns.Add("thue_am_duong", typeof(bool));
                    dtMaster.Columns.Add("ck_dc", typeof(decimal));
                    dtMaster.Columns.Add("ck_am_duong", typeof(bool));
                }
            }
            // ISSUE adds thirteen order columns. PrepareData reads the same names from the header
            // without checking for them, so an ISSUE source table must carry all of them.
            if (Type_HD.Equals("ISSUE"))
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
            // Only partner 4, INVOICES, st 3 or 4. The value is copied only when both Master and
            // the header have a reason column.
            if (Type_HD == "INVOICES")
            {
                if (EInfo.Partner == 4)
                {
                    if (st == 3 || st == 4)
                        dtMaster.Columns.Add("reason");
                }
            }

            // Detail key holds the voucher stt_rec and matches the Master key. The tax-split step
            // in PrepareData groups detail rows by it.
            dtDetail.Columns.Add("key");
            // A 1-based position taken from PrepareData's counter i_count. Note and footer rows
            // leave it null, except the partner-7 discount row.
            dtDetail.Columns.Add("stt", typeof(int));
            dtDetail.Columns.Add("stt_rec0");
            dtDetail.Columns.Add("ma_vt");
            dtDetail.Columns.Add("ten_vt");
            dtDetail.Columns.Add("dvt");
            // so_luong is decimal, so the raw source objects assigned to it must convert. The st 3
            // sign flip negates it for PNF and HD5.
            dtDetail.Columns.Add("so_luong", typeof(decimal));
            dtDetail.Columns.Add("so_luong_nhap", typeof(decimal));
            dtDetail.Columns.Add("gia", typeof(decimal));
            dtDetail.Columns.Add("tien", typeof(decimal));
            dtDetail.Columns.Add("thue", typeof(decimal));
            dtDetail.Columns.Add("tl_ck", typeof(decimal));
            dtDetail.Columns.Add("ck", typeof(decimal));
            dtDetail.Columns.Add("km_ck", typeof(decimal));
            // Left null for voucher codes that the switch in PrepareData does not list.
            dtDetail.Columns.Add("tang_giam", typeof(bool));
            dtDetail.Columns.Add("t_tt", typeof(decimal));

            // Exactly matches the condition PrepareData uses when it writes thue_suati. The
            // tax-split step casts every value to decimal, so the column must exist whenever that
            // step runs.
            if ((EInfo.Partner == 4) || (EInvoiceProcessor.IsNhieuts(EInvoiceProcessor.VoucherCode)))
                dtDetail.Columns.Add("thue_suati", typeof(decimal));
            // An int loai_dc exists in detail for st 3 only. This class never writes to it.
            if (st.Equals(3))
                dtDetail.Columns.Add("loai_dc", typeof(int));
            // xu_ly is int for partner 7 and string otherwise. Values from GetTinhChat are stored
            // through either type, and PrepareDataSInvoice's itemInfo table expects int.
            if (EInfo.Partner == 7)
                dtDetail.Columns.Add("xu_ly", typeof(int));
            else
            dtDetail.Columns.Add("xu_ly");
            // Filled only with "90", and only for lines whose source ma_loai is "90".
            dtDetail.Columns.Add("ma_loai");
        }
        /// <summary>
        /// Returns the largest thue_suati among TableCT lines with the same stt_rec as dr. The
        /// search starts from 0, so negative codes never win. A voucher whose lines are all -1
        /// returns 0, while lines at 5, 10 and -1 give 10. PrepareData must have set TableCT first.
        /// </summary>
        public static decimal GetThueSuat(DataRow dr)
        {
            decimal thue_suat;
            thue_suat = 0;

            // CopyToDataTable throws InvalidOperationException when no line matches. Field<string>
            // needs stt_rec to be a string column.
            DataTable DtCP = TableCT.AsEnumerable().Where(x => x.Field<string>("stt_rec") == dr["stt_rec"].ToString()).CopyToDataTable();
            for (int i = 0; i < DtCP.Rows.Count; i++)
            {
                decimal thue_suat_tmp = DtCP.Rows[i]["thue_suati"].ToDec();
                if (thue_suat_tmp > thue_suat)
                    thue_suat = thue_suat_tmp;
            }
            return thue_suat;
        }
        /// <summary>
        /// Builds one master row and its detail rows in dtMaster and dtDetail for the voucher
        /// stt_rec. Header rows come from ds.Tables[0] and lines from ds.Tables[1]. The steps run
        /// in order: clean up names and tax codes, build detail rows while summing tax by rate,
        /// append extra rows, fill the master row, then post-process. Later steps read values
        /// written by earlier ones, for example t_tt uses t_tien, t_thue and t_ck.
        /// </summary>
        public static void PrepareData(DataSet ds, string stt_rec, int st)
        {
            // Holds the two filtered copies. DataCustomize, DataCustomize2 and the footer-row code
            // read from it.
            DataSet dsFilter = new DataSet();
            TablePH = ds.Tables[0];
            TableCT = ds.Tables[1];
            // The row filter stays set on the caller's tables after this method returns. Only the
            // copies made on the next lines drop it.
            TablePH.DefaultView.RowFilter = "stt_rec= '" + stt_rec + "'";
            TableCT.DefaultView.RowFilter = "stt_rec= '" + stt_rec + "'";
            // ToTable copies only the rows that pass the filter and keeps the source table names.
            // DataCustomize2 later finds the copies as "tbMain" and "tbDetail", so the caller's
            // tables must use those names.
            TablePH = TablePH.DefaultView.ToTable();
            TableCT = TableCT.DefaultView.ToTable();
            // Passed to the number reader, with "VND" used when it is blank.
            string ma_nt0 = "";
            // The invoice-wide tax code. The multi-rate branch chooses it line by line; otherwise
            // it comes from the header ma_thue. The special codes then set thue_suat and t_thue.
            string c_ma_thue = String.Empty;
            // The highest line rate seen in the multi-rate branch. It starts at 0, so it never
            // drops below 0.
            decimal t_thue_suat = 0;
            // Starts at -1 and is overwritten by -1, -2 or -3 for each line carrying a special tax
            // code, so the last such line wins. It is written to t_thuefree even when no line has
            // a special code.
            decimal c_thue_suat = -1;
            // Running tax sums per rate bucket. They add the source thue column, not thue_nt, even
            // when the invoice is issued in foreign currency.
            decimal c_thue_suat_0 = 0; decimal c_thue_suat_5 = 0;
            decimal c_thue_suat_35 = 0; decimal c_thue_suat_07 = 0;
            decimal c_thue_suat_8 = 0;
            decimal c_thue_suat_8_vnpt = 0;
            decimal c_thue_suat_10_vnpt = 0;
            // check hoa don xuat kho
            if (Type_HD.Equals("ISSUE"))
            {
                // Stock-issue vouchers PXV and PXE replace ten_kh and ten_kh2 with "-" in the
                // header copy. The master row applies the same rule to ten_kh and ma_kh.
                if (VoucherCode.Equals("PXV") || VoucherCode.Equals("PXE"))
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
            }
            if (Type_HD.Equals("INVOICES"))
            {
                // For these voucher codes, ten_kh takes the value of ten_kh_hddt. The nested ifs
                // without braces mean the copy happens only when both columns exist.
                string[] lstcttd = { "HDA", "HD1", "HD3", "PNF", "HD8", "HD4","HD5", "PNF", "HDR","PXF" };
                if (lstcttd.Any(x => x == VoucherCode))
                {
                    for (int i = 0; i < TablePH.Rows.Count; i++)
                    {
                        if (TablePH.Columns.Contains("ten_kh"))
                        if (TablePH.Columns.Contains("ten_kh_hddt"))
                        TablePH.Rows[i]["ten_kh"] = TablePH.Rows[i]["ten_kh_hddt"];
                    }
                    TablePH.AcceptChanges();
                }
            }
            dsFilter.Tables.Clear();
            dsFilter.Tables.Add(TablePH);
            dsFilter.Tables.Add(TableCT);
            // Partner 4 sends a name/value option table. It is added to data, so CreateStruct must
            // have run since the last PrepareData. Otherwise adding a second "option" table throws
            // DuplicateNameException.
            if (EInfo.Partner == 4 )
            {
                TableOption = new DataTable("option");
                TableOption.Columns.Add("name");
                TableOption.Columns.Add("value");

                if(InvoiceKey != string.Empty)
                TableOption.Rows.Add("invoiceKey", InvoiceKey);
                // Reads ma_qs from the first row of the caller's unfiltered header table and
                // stores it in EInvoiceProcessor.M_MA_QS before the lookup.
                EInvoiceProcessor.M_MA_QS = ds.Tables[0].Rows[0]["ma_qs"].ToString().Trim(); 
                // The flag in arr[0] selects which options get values. When true, invoiceForm and
                // invoiceSerial come from arr[2] and arr[3] and voucherBook is empty. When false,
                // voucherBook comes from arr[1] and the other two are empty.
                object[] arr = FInvoice.GetQsEx(EInvoiceProcessor.M_MA_QS);
                if (DalnoLio.Sys.Data.ToBool(arr[0]))
                {
                    TableOption.Rows.Add("voucherBook", "");
                    TableOption.Rows.Add("invoiceForm", (string)arr[2]); // lay thong tin ki hieu
                    TableOption.Rows.Add("invoiceSerial", (string)arr[3]);
                }
                else
                {
                    TableOption.Rows.Add("voucherBook", (string)arr[1]);
                    TableOption.Rows.Add("invoiceForm", ""); // lay thong tin ki hieu
                    TableOption.Rows.Add("invoiceSerial", "");
                }
                data.Tables.Add(TableOption);
            }
            // Bu sung bao thue
            if (Type_HD.Equals("INVOICES"))
            {
                // A line with both ma_thue_i and thue_suati blank gets code "KT" and rate -1. The
                // exception is partner 4 with HD7 or PX7: such a line gets rate -9 and keeps the
                // blank code. Both columns must exist in TableCT for INVOICES.
                foreach (DataRow dr in TableCT.Rows)
                {
                    
                    if (string.IsNullOrEmpty(dr["ma_thue_i"].ToString().Trim()) 
                        && string.IsNullOrEmpty(dr["thue_suati"].ToString().Trim()))
                    {
                        // By De Morgan, this branch is skipped only when the partner is 4 and the
                        // code is HD7 or PX7.
                        if (!(EInfo.Partner == 4) || !(VoucherCode == "HD7" || VoucherCode == "PX7"))
                        {
                            dr["ma_thue_i"] = "KT";
                            dr["thue_suati"] = -1;
                        }
                        else
                            dr["thue_suati"] = -9;
                    }
                }
                TableCT.AcceptChanges();
            }

            // True only when both km_ck and ma_thue_i columns exist. The multi-rate branch reads
            // km_ck only under this flag.
            bool km_rckup = TableCT.Columns.Contains("km_ck") && TableCT.Columns.Contains("ma_thue_i");
            // When ma_loai exists, lines with value "90" are negated, lose their tax, and are
            // marked "90" in detail.
            bool chk_cot_Nhom_hang = TableCT.Columns.Contains("ma_loai");
            // With no lines, all detail, discount, note and footer rows are skipped. The master
            // row below is still built when the header has a row.
            if (TableCT.Rows.Count > 0)
            {
                // A 1-based line counter written to stt. It advances only for source lines, so the
                // partner-7 discount row receives the next number.
                var i_count = 1;
                for (int i = 0; i < TableCT.Rows.Count; i++)
                {
                    // Changes TableCT itself before its values are copied: tien2 and tien_nt2 are
                    // negated and thue and thue_nt set to 0. A tien2 of 500 becomes -500, and that
                    // negative amount then reaches the detail row.
                    if (chk_cot_Nhom_hang && TableCT.Rows[i]["ma_loai"].ToString().Trim() == "90")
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

                    // The multi-rate branch tracks the top rate in t_thue_suat and chooses
                    // c_ma_thue by comparing each line's code with the code chosen so far.
                    if (EInvoiceProcessor.IsNhieuts(EInvoiceProcessor.VoucherCode))
                    {
                        // Outside partner 4, a line with km_ck "1" or "2" is recoded to "KT"
                        // before its rate is compared. The KT code later maps its detail
                        // thue_suati to -1.
                        if(!(EInfo.Partner == 4) && km_rckup)
                        {
                            string checkkmck = TableCT.Rows[i]["km_ck"].ToString().Trim();
                            if (checkkmck == "1" || checkkmck == "2")
                                TableCT.Rows[i]["ma_thue_i"] = "KT";
                            
                        }    
                        decimal c_thue_suat_tmp = DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue_suati"]);
                        // Uses >= so that a later line at the same top rate can still replace
                        // c_ma_thue. Lines below the current top rate never affect the code.
                        if (c_thue_suat_tmp >= t_thue_suat)
                        {
                            t_thue_suat = c_thue_suat_tmp;
                            // A blank line code with no code chosen yet gives "KT". For partner 4
                            // with HD7 or PX7 the code stays empty.
                            if (String.IsNullOrEmpty(TableCT.Rows[i]["ma_thue_i"].ToString().Trim())
                                && String.IsNullOrEmpty(c_ma_thue))
                            {
                                if (!(EInfo.Partner == 4) || !(VoucherCode == "HD7" || VoucherCode == "PX7"))
                                    c_ma_thue = "KT";
                            }
                            else
                            {
                                // Code "00" is taken only if the current code does not parse to a
                                // positive number. Current "10" stays "10"; current "KT" fails to
                                // parse, tests as 0, and becomes "00".
                                if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim() == "00")
                                {
                                    decimal test = 0;
                                    decimal.TryParse(c_ma_thue,out test);
                                    if (test > 0)
                                    {
                                        // khong gan
                                    }
                                    else
                                    c_ma_thue = TableCT.Rows[i]["ma_thue_i"].ToString().Trim();
                                }
                                else
                                {
                                    // TryParse sets its output to 0 when parsing fails, so codes
                                    // like "KT" or blank count as 0 in these comparisons.
                                    decimal num_1 = 0;
                                    decimal num_2 = 0;
                                    decimal.TryParse(TableCT.Rows[i]["ma_thue_i"].ToString().Trim(), out num_1);
                                    decimal.TryParse(c_ma_thue, out num_2);
                                    // Equal numeric values switch to the line's code unless the
                                    // current code is "00". For example, current blank and line
                                    // "KT" both count as 0, so the result becomes "KT".
                                    if (num_1 == num_2 && c_ma_thue != "00")
                                        c_ma_thue = TableCT.Rows[i]["ma_thue_i"].ToString().Trim();
                                    else
                                    {
                                        // Otherwise the line's code wins only if its number is
                                        // positive and not below the current one. Current "05"
                                        // with line "10" becomes "10"; current "05" with line "KT"
                                        // stays "05".
                                        if (num_1 > 0 && num_1 >= num_2)
                                            c_ma_thue = TableCT.Rows[i]["ma_thue_i"].ToString().Trim();
                                    }
                                }
                            }

                            // For HD4 and HD5, each line that reaches this point writes its own
                            // ma_thue_i into the header's ma_thue, so the last one wins. The
                            // header copy must have a ma_thue column.
                            if (VoucherCode.Equals("HD4") || VoucherCode.Equals("HD5"))
                                TablePH.Rows[0]["ma_thue"] = TableCT.Rows[i]["ma_thue_i"];
                        }
                    }

                    // The new row is not yet part of dtDetail. Columns not written stay DBNull
                    // until the row is added at the end of the iteration.
                    DataRow datarowdetail = dtDetail.NewRow();
                    // ma_vt is copied trimmed only when it is non-blank. Otherwise it stays null.
                    if (TableCT.Columns.Contains("ma_vt"))
                    {
                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["ma_vt"].ToString().Trim()))
                            datarowdetail["ma_vt"] = TableCT.Rows[i]["ma_vt"].ToString().Trim();
                    }

                    // For partners listed in NCC635, xu_ly starts from GetTinhChat("1"). A
                    // reduction voucher without stt_rec_hdb switches to "3", and loai_vt "81"
                    // switches to "4". Later steps can still replace it: the km_ck check and the
                    // HD7/PX7 check run afterwards and win.
                    if (NCC635.Any(x => x == EInfo.Partner))
                    {
                        datarowdetail["xu_ly"] = GetTinhChat("1");
                        // check giam hang hay bo ban hang khuyen mai
                        if ((VoucherCode == "HD3" || VoucherCode == "HD4" || VoucherCode == "HD5" || VoucherCode == "PNF") && string.IsNullOrEmpty(TableCT.Rows[i]["stt_rec_hdb"].ToString().Trim()))
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        // The stt_rec_hdb read on the line before has no column check, so
                        // reduction vouchers for these partners must carry that column.
                        if (TableCT.Columns.Contains("loai_vt"))
                            if (TableCT.Rows[i]["loai_vt"].ToString().Trim().Equals("81"))
                                datarowdetail["xu_ly"] = GetTinhChat("4");
                    }
                    // Uses the same condition that creates the detail thue_suati column in
                    // CreateStruct. Special tax codes map to -1, -2 and -3; any other code copies
                    // the source rate text, which the decimal column parses.
                    if ((EInfo.Partner == 4) || (EInvoiceProcessor.IsNhieuts(EInvoiceProcessor.VoucherCode)))
                    {
                        if (TableCT.Columns.Contains("thue_suati"))
                        {
                            // A blank source rate leaves the detail thue_suati null. The later
                            // tax-split cast requires a value, so this case matters there.
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["thue_suati"].ToString().Trim()))
                            {
                                if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_KHONG_THUE))
                                    datarowdetail["thue_suati"] = -1;
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_KO_TINH_THUE))
                                    datarowdetail["thue_suati"] = -2;
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_THUE_THUHO))
                                    datarowdetail["thue_suati"] = -3;
                                else
                                    datarowdetail["thue_suati"] = TableCT.Rows[i]["thue_suati"].ToString().Trim();
                            }
                        }
                    }
                    // Tax per line, plus the rate bucket sums below. The bucket sums run only when
                    // the line table has a thue column, so without it the totals stay 0.
                    if (TableCT.Columns.Contains("thue"))
                    {
                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["thue"].ToString().Trim()))
                        {
                            // The foreign-currency test used throughout: the partner is 4, 1, 5, 3
                            // or 7; the header ma_nt differs from BaseCurrencyCode; and
                            // M_RELEASED_FC is "1". When it holds, the *_nt source columns are
                            // used instead of the base-currency ones.
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                datarowdetail["thue"] = TableCT.Rows[i]["thue_nt"].ToString().Trim();
                            else
                             datarowdetail["thue"] = TableCT.Rows[i]["thue"].ToString().Trim();
                            
                        }
                        // lap thue suat
                        if (M_TACHGOP_3507 == 0)
                        {
                            // Mode M_TACHGOP_3507 = 0 merges rates: "05" lines and lines whose
                            // rate text is exactly "3.5" share the 5 bucket. "8" and "10" lines,
                            // and rate text "7", all add to the 8 bucket. For lines at "8" with
                            // tax 80 and "10" with tax 100, t_thue8 becomes 180, _8_vnpt 80 and
                            // _10_vnpt 100.
                            if (TableCT.Columns.Contains("ma_thue_i"))
                            {
                                // The special codes are tested first. A line with one of them sets
                                // c_thue_suat and adds to no bucket.
                                if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_KHONG_THUE))
                                {
                                    c_thue_suat = -1;
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_KO_TINH_THUE))
                                {
                                    c_thue_suat = -2;
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_THUE_THUHO))
                                {
                                    c_thue_suat = -3;
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("00"))
                                    c_thue_suat_0 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("05")
                                    || TableCT.Rows[i]["thue_suati"].ToString().Trim().Equals("3.5"))
                                    c_thue_suat_5 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("8"))
                                {
                                    c_thue_suat_8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    c_thue_suat_8_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("10") || TableCT.Rows[i]["thue_suati"].ToString().Trim().Equals("7"))
                                {
                                    c_thue_suat_8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    c_thue_suat_10_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                }
                            }
                        }
                        else
                        {
                            // Any other mode keeps 3.5 and 0.7 separate, using the codes held in
                            // M_THUE_TS_35 and M_THUE_TS_07. Unlike mode 0, it matches by code
                            // only and never by rate text.
                            if (TableCT.Columns.Contains("ma_thue_i"))
                            {
                                if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_KHONG_THUE))
                                {
                                    c_thue_suat = -1;
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_KO_TINH_THUE))
                                {
                                    c_thue_suat = -2;
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_THUE_THUHO))
                                {
                                    c_thue_suat = -3;
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("00"))
                                    c_thue_suat_0 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_THUE_TS_35))
                                    c_thue_suat_35 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("05"))
                                    c_thue_suat_5 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals(M_THUE_TS_07))
                                    c_thue_suat_07 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("8"))
                                {
                                    c_thue_suat_8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    c_thue_suat_8_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                }
                                else if (TableCT.Rows[i]["ma_thue_i"].ToString().Trim().Equals("10"))
                                {
                                    c_thue_suat_8 += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                    c_thue_suat_10_vnpt += DalnoLio.Sys.Data.ToDec(TableCT.Rows[i]["thue"]);
                                }
                            }
                        }
                    }

                    // YEU CAU CUA VNPT: fix nhu nay se bi sai QD cu
                    if (VoucherCode.Equals("HDR") || VoucherCode.Equals("HD4") || VoucherCode.Equals("HD5"))
                        datarowdetail["ten_vt"] = TableCT.Rows[i]["dien_giaii"].ToString().Trim();
                    else
                        datarowdetail["ten_vt"] = TableCT.Rows[i]["ten_vt"].ToString().Trim();
                    // The item name comes from dien_giaii for HDR, HD4 and HD5 and from ten_vt
                    // otherwise. Then HD4 and HD5 take the short else path below: they read
                    // so_luong, gia2 and tien2 without column checks and never set tl_ck or ck.
                    if (!VoucherCode.Equals("HD4") && !VoucherCode.Equals("HD5"))
                    {
                        datarowdetail["dvt"] = TableCT.Rows[i]["dvt"].ToString().Trim();
                        datarowdetail["key"] = TableCT.Rows[i]["stt_rec"].ToString().Trim();
                        datarowdetail["stt_rec0"] = TableCT.Rows[i]["stt_rec0"].ToString().Trim();
                        // Quantity defaults to 0. A non-blank source value is copied as the raw
                        // object into the decimal column.
                        datarowdetail["so_luong"] = 0;
                        datarowdetail["so_luong_nhap"] = 0;
                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["so_luong"].ToString().Trim()))
                            datarowdetail["so_luong"] = TableCT.Rows[i]["so_luong"];

                        datarowdetail["gia"] = 0;
                        // When the source has a gia2 column, price comes only from it. A blank
                        // gia2 leaves price at 0 and does not fall back to gia.
                        if (TableCT.Columns.Contains("gia2"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia2"].ToString().Trim()))
                            {
                                if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                    datarowdetail["gia"] = TableCT.Rows[i]["gia_nt2"];
                                else
                                {
                                    // Parsing uses the current culture. Text that fails to parse
                                    // gives 0, not an exception.
                                    decimal c_gia2 = 0;
                                    decimal.TryParse(TableCT.Rows[i]["gia2"].ToString().Trim(), out c_gia2);
                                    datarowdetail["gia"] = c_gia2;
                                }
                            }
                        }
                        else
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia"].ToString().Trim()))
                        {
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                datarowdetail["gia"] = TableCT.Rows[i]["gia_nt"];
                            else
                            {
                                decimal gia = 0;
                                decimal.TryParse(TableCT.Rows[i]["gia"].ToString().Trim(), out gia);
                                datarowdetail["gia"] = gia;
                            }
                            
                                
                        }

                        datarowdetail["tien"] = 0;
                        // Amount follows the same rule as price: tien2 is used when that column
                        // exists, and tien only otherwise. A blank value leaves 0.
                        if (TableCT.Columns.Contains("tien2"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                            {
                                if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                    datarowdetail["tien"] = TableCT.Rows[i]["tien_nt2"];
                                else
                                {
                                    decimal tien = 0;
                                    decimal.TryParse(TableCT.Rows[i]["tien2"].ToString().Trim(), out tien);
                                    datarowdetail["tien"] = tien;
                                }
                            }
                        }
                        else
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien"].ToString().Trim()))
                        {
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                datarowdetail["tien"] = TableCT.Rows[i]["tien_nt"];
                            else
                            {
                                decimal tien = 0;
                                decimal.TryParse(TableCT.Rows[i]["tien"].ToString().Trim(), out tien);
                                datarowdetail["tien"] = tien;
                            }
                            
                        }
                        // For ISSUE, this block replaces the price and amount chosen above. When
                        // the system variable M_ADD_GIA_PX is not "1", it uses gia and tien (or
                        // the _nt columns); when it is "1", it uses gia2 and tien2 (or _nt2). Each
                        // value is replaced only when its source is non-blank, and the columns are
                        // read without checks.
                        if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                        {
                            if (!((object)DalnoLio.StartupBase.SysObj.GetSysVar("M_ADD_GIA_PX")).ToString().Equals("1"))
                            {
                                if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                {
                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia"].ToString().Trim()))
                                        datarowdetail["gia"] = TableCT.Rows[i]["gia_nt"];
                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien"].ToString().Trim()))
                                        datarowdetail["tien"] = TableCT.Rows[i]["tien_nt"];
                                }
                                    
                                else
                                {
                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia"].ToString().Trim()))
                                        datarowdetail["gia"] = TableCT.Rows[i]["gia"];

                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien"].ToString().Trim()))
                                        datarowdetail["tien"] = TableCT.Rows[i]["tien"];
                                }
                            }
                            else
                            {
                                if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                {
                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia2"].ToString().Trim()))
                                        datarowdetail["gia"] = TableCT.Rows[i]["gia_nt2"];

                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                                        datarowdetail["tien"] = TableCT.Rows[i]["tien_nt2"];
                                }
                                    
                                else
                                {
                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["gia2"].ToString().Trim()))
                                        datarowdetail["gia"] = TableCT.Rows[i]["gia2"];

                                    if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                                        datarowdetail["tien"] = TableCT.Rows[i]["tien2"];
                                }
                            }
                        }
                        // Discount rate is copied as the raw object when non-blank and defaults to
                        // 0.
                        datarowdetail["tl_ck"] = 0;
                        if (TableCT.Columns.Contains("tl_ck"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["tl_ck"].ToString().Trim()))
                                datarowdetail["tl_ck"] = TableCT.Rows[i]["tl_ck"];
                        }
                        datarowdetail["ck"] = 0;
                        if (TableCT.Columns.Contains("ck"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["ck"].ToString().Trim()))
                            {
                                // In foreign-currency mode the amount comes from ck_nt. It stays 0
                                // when that column is missing, even though ck has a value.
                                decimal ck = 0;
                                if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                {
                                    if (TableCT.Columns.Contains("ck_nt"))
                                        decimal.TryParse(TableCT.Rows[i]["ck_nt"].ToString().Trim(), out ck);
                                }
                                else
                                    decimal.TryParse(TableCT.Rows[i]["ck"].ToString().Trim(), out ck);

                                datarowdetail["ck"] = ck;
                            }
                        }
                        // For partners listed in NCC635, km_ck values "1" to "4" set xu_ly to
                        // GetTinhChat("2"). This replaces the value set earlier in the loop.
                        datarowdetail["km_ck"] = 0;
                        if (TableCT.Columns.Contains("km_ck"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["km_ck"].ToString().Trim()))
                            {
                                datarowdetail["km_ck"] = TableCT.Rows[i]["km_ck"];
                                // kiem tra hinh thuc khuyen mai
                                if (NCC635.Any(x => x == EInfo.Partner))
                                {
                                    string[] arr_km = { "1", "2", "3", "4" };
                                    if (arr_km.Any(x => x == TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                    {
                                        datarowdetail["xu_ly"] = GetTinhChat("2");
                                    }
                                }
                            }
                        }



                    }
                    else
                    {
                        
                        // HD4 and HD5 path. dvt, stt_rec, stt_rec0, so_luong, gia2 and tien2 must
                        // all exist in the line table because none is checked.
                        datarowdetail["dvt"] = TableCT.Rows[i]["dvt"].ToString().Trim();
                        
                        datarowdetail["key"] = TableCT.Rows[i]["stt_rec"].ToString().Trim();
                        datarowdetail["stt_rec0"] = TableCT.Rows[i]["stt_rec0"].ToString().Trim();
                        decimal so_luong = 0;
                        decimal.TryParse(TableCT.Rows[i]["so_luong"].ToString().Trim(),out so_luong);
                        datarowdetail["so_luong"] = so_luong;
                        datarowdetail["so_luong_nhap"] = 0;

                        // Unlike the main path, price is read straight from gia_nt2 or gia2 with
                        // no blank check. A blank or unparseable value gives 0.
                        decimal gia2 = 0;
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                            decimal.TryParse(TableCT.Rows[i]["gia_nt2"].ToString().Trim(), out gia2);
                        else
                        decimal.TryParse(TableCT.Rows[i]["gia2"].ToString().Trim(), out gia2);
                        datarowdetail["gia"] = gia2;
                        // The blank check looks at tien2 even in foreign-currency mode. A blank
                        // tien2 gives 0 without reading tien_nt2.
                        if (!string.IsNullOrEmpty(TableCT.Rows[i]["tien2"].ToString().Trim()))
                        {
                            decimal tien = 0;
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                decimal.TryParse(TableCT.Rows[i]["tien_nt2"].ToString().Trim(), out tien);
                            else
                                decimal.TryParse(TableCT.Rows[i]["tien2"].ToString().Trim(), out tien);
                            datarowdetail["tien"] = tien;
                        }
                        else
                            datarowdetail["tien"] = 0;
                        // Also for HD4 and HD5, km_ck is stored as the TryToDec result of its
                        // trimmed text. The same NCC635 km_ck rule for xu_ly applies.
                        datarowdetail["km_ck"] = 0;
                        if (TableCT.Columns.Contains("km_ck"))
                        {
                            if (!string.IsNullOrEmpty(TableCT.Rows[i]["km_ck"].ToString().Trim()))
                            {
                                if (!string.IsNullOrEmpty(TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                    datarowdetail["km_ck"] = TableCT.Rows[i]["km_ck"].ToString().Trim().TryToDec();
                                // kiem tra hinh thuc khuyen mai
                                if (NCC635.Any(x => x == EInfo.Partner))
                                {
                                    string[] arr_km = { "1", "2", "3", "4" };
                                    if (arr_km.Any(x => x == TableCT.Rows[i]["km_ck"].ToString().Trim()))
                                    {
                                        datarowdetail["xu_ly"] = GetTinhChat("2");
                                    }
                                }
                            }
                        }
                    }

                    // Reduction codes HD3, HD4, PNF and HD5 give false; HD8 and HDR give true. HD7
                    // and PX7 give true only when the header is_dc_tang is "1", and false
                    // otherwise. Codes not listed, or HD7/PX7 without both flag columns, leave it
                    // null.
                    switch (VoucherCode)
                    {
                        case "HD3":
                            datarowdetail["tang_giam"] = false;
                            break;
                        case "HD4":
                            datarowdetail["tang_giam"] = false;
                            break;
                        case "PNF":
                            datarowdetail["tang_giam"] = false;
                            break;
                        case "HD5":
                            datarowdetail["tang_giam"] = false;
                            break;
                        case "HD8":
                            datarowdetail["tang_giam"] = true;
                            break;
                        case "HDR":
                            datarowdetail["tang_giam"] = true;
                            break;
                        case "HD7":
                            if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                            {
                                if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                    datarowdetail["tang_giam"] = true;
                                else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                {
                                    datarowdetail["tang_giam"] = false;
                                }
                                else
                                    datarowdetail["tang_giam"] = false;
                            }
                            break;
                        case "PX7":
                            if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                            {
                                if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                    datarowdetail["tang_giam"] = true;
                                else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                {
                                    datarowdetail["tang_giam"] = false;
                                }
                                else
                                    datarowdetail["tang_giam"] = false;
                            }
                            break;
                    }
                    
                    // Runs last among the xu_ly rules, so for HD7 and PX7 its result is final. A
                    // line with quantity, price, amount and tax all zero gets GetTinhChat("4");
                    // any non-zero value, such as an amount of 100, gets GetTinhChat("1").
                    if (NCC635.Any(x => x == EInfo.Partner))
                    {
                        if ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")))
                        {
                            datarowdetail["xu_ly"] = GetTinhChat("4");
                            decimal so_luong_check = DalnoLio.Sys.Data.ToDec(datarowdetail["so_luong"]);
                            decimal gia_check = DalnoLio.Sys.Data.ToDec(datarowdetail["gia"]);
                            decimal tien_check = DalnoLio.Sys.Data.ToDec(datarowdetail["tien"]);
                            decimal thue_check = DalnoLio.Sys.Data.ToDec(datarowdetail["thue"]);
                            if ((!(so_luong_check == 0) || !(gia_check == 0) || !(tien_check == 0)) || thue_check != 0)
                                datarowdetail["xu_ly"] = GetTinhChat("1");
                        }
                    }

                    #region VNPT_2
                    // For partners 5 and 1, t_tt = tien - ck + thue. For example, 1000 - 50 + 95 =
                    // 1045. A null field prints as an empty string, which fails TryParse and
                    // counts as 0.
                    if (EInfo.Partner == 5 || EInfo.Partner == 1)
                    {
                        decimal total_2_tien = 0;
                        decimal total_2_thue = 0;
                        decimal total_2_ck = 0;
                        decimal total_2 = 0;
                        decimal.TryParse(datarowdetail["tien"].ToString(), out total_2_tien);
                        decimal.TryParse(datarowdetail["thue"].ToString(), out total_2_thue);
                        decimal.TryParse(datarowdetail["ck"].ToString(), out total_2_ck);
                        total_2 = total_2_tien - total_2_ck + total_2_thue;
                        datarowdetail["t_tt"] = total_2;
                    }
                    #endregion
                    // stt takes the running position. Extra rows added after this loop are not
                    // numbered by it, except the partner-7 discount row.
                    datarowdetail["stt"] = i_count;
                    // The st 3 sign flip applies to partners 4, 1 and 5. The condition !(p != 4 &&
                    // p != 1) || p == 5 reduces to exactly that set.
                    if (st == 3)
                    {
                        #region Dieu chinh giam HD
                        // Dieu chinh giam
                        if (!(EInfo.Partner != 4 && EInfo.Partner != 1) || EInfo.Partner == 5)
                        {
                            // Reduction vouchers are HD3, HD4, PNF and HD5, plus HD7 or PX7 when
                            // the header is_dc_giam is "1". That flag is read without a column
                            // check, and only for HD7 and PX7.
                            if ((VoucherCode == "HD3") || (VoucherCode == "HD4") || (VoucherCode == "PNF") || (VoucherCode == "HD5")
                                || ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")) && TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1"))
                            {
                                // PNF and HD5 negate the quantity; the other reduction codes
                                // negate the price. All of them also negate tien, thue and ck.
                                // Price 200 and amount 1000 become -200 and -1000.
                                if (VoucherCode == "PNF" || VoucherCode == "HD5")
                                {
                                    decimal so_luong_ck = 0;
                                    decimal.TryParse(datarowdetail["so_luong"].ToString().Trim(), out so_luong_ck);
                                    datarowdetail["so_luong"] = (-(so_luong_ck));
                                }
                                else
                                {
                                    decimal gia_ck = 0;
                                    decimal.TryParse(datarowdetail["gia"].ToString().Trim(), out gia_ck);
                                    datarowdetail["gia"] = (-(gia_ck));
                                }
                                decimal tien_ck = 0;
                                decimal.TryParse(datarowdetail["tien"].ToString().Trim(), out tien_ck);
                                datarowdetail["tien"] = (-(tien_ck));

                                decimal thue_ck = 0;
                                decimal.TryParse(datarowdetail["thue"].ToString().Trim(), out thue_ck);
                                datarowdetail["thue"] = (-(thue_ck));

                                decimal ck_ck = 0;
                                decimal.TryParse(datarowdetail["ck"].ToString().Trim(), out ck_ck);
                                datarowdetail["ck"] = (-(ck_ck));
                            }
                        }
                        #endregion
                    }

                    #region VNPT_2
                    // Recomputes t_tt after the sign flip so the line total matches the negated
                    // parts. The earlier example gives -1000 - (-50) + (-95) = -1045.
                    if (EInfo.Partner == 5 || EInfo.Partner == 1)
                    {
                        decimal total_2_tien = 0;
                        decimal total_2_thue = 0;
                        decimal total_2_ck = 0;
                        decimal total_2 = 0;
                        decimal.TryParse(datarowdetail["tien"].ToString(), out total_2_tien);
                        decimal.TryParse(datarowdetail["thue"].ToString(), out total_2_thue);
                        decimal.TryParse(datarowdetail["ck"].ToString(), out total_2_ck);
                        total_2 = total_2_tien - total_2_ck + total_2_thue;
                        datarowdetail["t_tt"] = total_2;
                    }
                    #endregion
                    // Marks the detail row "90" so later steps can find lines that were negated
                    // and stripped of tax above.
                    if (chk_cot_Nhom_hang)
                        if (TableCT.Rows[i]["ma_loai"].ToString().Trim() == "90")
                            datarowdetail["ma_loai"] = "90";

                    // The row joins dtDetail only here, after every field above is set. The
                    // counter then moves on.
                    dtDetail.Rows.Add(datarowdetail);
                    i_count = i_count + 1;
                }

                // Adds one discount row built from the header total, for every partner except 2.
                // It needs a non-blank header t_ck.
                if (!(EInfo.Partner == 2))
                    if (TablePH.Columns.Contains("t_ck"))
                        if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_ck"].ToString().Trim()))
                        {
                            decimal t_ck = DalnoLio.Sys.Data.ToDec(TablePH.Rows[0]["t_ck"]);
                            decimal t_ck_nt = 0;
                            if (TablePH.Columns.Contains("t_ck_nt"))
                            {
                                if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_ck_nt"].ToString().Trim()))
                                    decimal.TryParse(TablePH.Rows[0]["t_ck_nt"].ToString().Trim(), out t_ck_nt);
                            }
                            // With M_TEMP_SUM_KM "1" on HDA, the discount comes from t_ck_kem_km
                            // and t_ck_kem_km_nt instead. TryParse writes 0 on failure, so a blank
                            // value there replaces the header discount with 0.
                            if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_ck_kem_km"))
                                decimal.TryParse(TablePH.Rows[0]["t_ck_kem_km"].ToString().Trim(), out t_ck);
                            if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_ck_kem_km_nt"))
                                decimal.TryParse(TablePH.Rows[0]["t_ck_kem_km_nt"].ToString().Trim(), out t_ck_nt);
                            // The row is added when M_THEM_CK_HDDT is "1", or when M_MUTI_TAX_HDDT
                            // is "0" and M_THEM_CK_HDDT is "2", or for partner 7. At least one of
                            // the two amounts must also be non-zero.
                            if (M_THEM_CK_HDDT == "1" || (M_MUTI_TAX_HDDT == "0" && M_THEM_CK_HDDT == "2") || EInfo.Partner == 7)
                            {
                                if (t_ck != 0 || t_ck_nt != 0)
                                {
                                    // The item name is the header gc_thue when M_TEN_CK is "1" and
                                    // gc_thue is non-empty. Otherwise it is the fixed text "(Chiết
                                    // khấu)".
                                    DataRow datarowdetail = dtDetail.NewRow();
                                    if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && TablePH.Rows[0]["gc_thue"].ToString().Trim() != "")
                                        datarowdetail["ten_vt"] = TablePH.Rows[0]["gc_thue"].ToString().Trim();
                                    else
                                        datarowdetail["ten_vt"] = "(Chiết khấu)";
                                    // The key comes from the first line of TableCT. Its default
                                    // view has no filter, so the line table must not be empty,
                                    // which the enclosing Rows.Count check ensures.
                                    datarowdetail["key"] = TableCT.DefaultView[0]["stt_rec"].ToString().Trim();

                                    // For st 3 with partner 4 or 1 and a reduction voucher, both
                                    // discount amounts are negated, so 50 becomes -50. Partner 5's
                                    // lines were negated above but its discount row is not negated
                                    // here.
                                    if (st == 3 && (EInfo.Partner == 4 || EInfo.Partner == 1))
                                    {
                                        if ((VoucherCode == "HD3" || VoucherCode == "HD4" || VoucherCode == "PNF" || VoucherCode == "HD5")
                                            || ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")) && TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1"))
                                        {
                                            t_ck_nt = -t_ck_nt;
                                            t_ck = -t_ck;
                                        }
                                    }

                                    // Uses the same foreign-currency test. tien and ck both
                                    // receive the whole discount amount.
                                    if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                    EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                    (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                    EInvoiceProcessor.M_RELEASED_FC == "1")
                                    {
                                        datarowdetail["tien"] = t_ck_nt;
                                        datarowdetail["ck"] = t_ck_nt;
                                    }
                                        
                                    else
                                    {
                                        datarowdetail["tien"] = t_ck;
                                        datarowdetail["ck"] = t_ck;
                                    }

                                    // Partner 7 numbers the discount row after the last line, sets
                                    // its tax to 0, sets xu_ly to GetTinhChat("3") and sets
                                    // tang_giam to false.
                                    if (EInfo.Partner == 7)
                                    {
                                        if (dtDetail.Columns.Contains("stt"))
                                        {
                                            datarowdetail["stt"] = i_count;
                                        }
                                        datarowdetail["thue"] = 0;
                                        datarowdetail["xu_ly"] = GetTinhChat("3");
                                        datarowdetail["tang_giam"] = false;

                                    }
                                    // Runs after the partner-7 block, so for partners listed in
                                    // NCC635 it sets the final xu_ly. With M_MUTI_TAX_HDDT "0" and
                                    // M_THEM_CK_HDDT "2", partner 4 gets "4" and others get "3";
                                    // every other setting gets "4".
                                    if (NCC635.Any(x => x == EInfo.Partner))
                                    {
                                        if (M_MUTI_TAX_HDDT == "0" && M_THEM_CK_HDDT == "2")
                                        {
                                            if (EInfo.Partner == 4)
                                                datarowdetail["xu_ly"] = GetTinhChat("4");
                                            else
                                                datarowdetail["xu_ly"] = GetTinhChat("3");
                                        }
                                        else
                                            datarowdetail["xu_ly"] = GetTinhChat("4");
                                    }
                                        

                                    dtDetail.Rows.Add(datarowdetail);
                                }
                            }
                        }
                // Partner 4 adds a note row holding the header gc_dc_hddt when xu_ly_hddt is "1"
                // and the note is non-blank.
                if (EInfo.Partner.Equals(4))
                {
                    if (TablePH.Columns.Contains("gc_dc_hddt") && TablePH.Columns.Contains("xu_ly_hddt"))
                    {
                        if (TablePH.Rows[0]["xu_ly_hddt"].ToString().Trim().Equals("1") && !string.IsNullOrEmpty(TablePH.Rows[0]["gc_dc_hddt"].ToString().Trim()))
                        {
                            // The note's stt_rec0 is the highest existing stt_rec0 plus one,
                            // padded to four digits: "0007" becomes "0008". The maximum compares
                            // values as strings, which orders correctly only for equal-width
                            // codes. A non-numeric maximum parses as 0 and gives "0001".
                            string max_stt_rec = TableCT.Select().Max(x => x["stt_rec0"]).ToString().Trim();
                            int tam_value = 0;
                            int.TryParse(max_stt_rec, out tam_value);
                            tam_value = tam_value + 1;
                            max_stt_rec = tam_value.ToString().PadLeft(4, '0');
                            DataRow datarowdetail = dtDetail.NewRow();
                            datarowdetail["stt_rec0"] = max_stt_rec;
                            datarowdetail["ten_vt"] = TablePH.Rows[0]["gc_dc_hddt"].ToString().Trim();
                            datarowdetail["key"] = TablePH.Rows[0]["stt_rec"].ToString().Trim();
                            // Amounts and rate are set to 0 only for partners listed in NCC635.
                            // Otherwise they stay null, and stt is never set for this row.
                            if (NCC635.Any(x => x == EInfo.Partner))
                            {
                                datarowdetail["xu_ly"] = GetTinhChat("4");
                                datarowdetail["thue"] = 0;
                                datarowdetail["tien"] = 0;
                                datarowdetail["ck"] = 0;
                                if(dtDetail.Columns.Contains("thue_suati"))
                                datarowdetail["thue_suati"] = 0;
                            }
                            dtDetail.Rows.Add(datarowdetail);
                        }
                    }
                }    
                // tien ich bo sung cau hinh nhieu thong tin cho phan footer PH
                string tmp_fiel_hddt = ((object)DalnoLio.StartupBase.SysObj.GetOption("M_ADD_PO_HDDT")).ToString().Trim();
                // Skipped entirely for partner 6.
                if (!string.IsNullOrEmpty(tmp_fiel_hddt) && !(EInfo.Partner == 6))
                {
                    string[] split_array = tmp_fiel_hddt.Split(';');
                    // PH=var1;CT=var2:Detail1	
                    foreach (string x in split_array)
                    {
                        string vitrigan = x.Split('=')[0];
                        bool headerORdetail = x.Split('=')[1].Split(':')[0].Equals("PH");
                        string columnName = x.Split('=')[1].Split(':')[1];
                        if (headerORdetail)
                        {
                            // Reads the header copy. A missing column throws ArgumentException. An
                            // empty value builds a row but does not add it.
                            string tmp = dsFilter.Tables[0].Rows[0][columnName].ToString();
                            DataRow datarowdetail = dtDetail.NewRow();
                            datarowdetail["ten_vt"] = tmp;
                            datarowdetail["key"] = TableCT.DefaultView[0]["stt_rec"].ToString().Trim();
                            if (NCC635.Any(x1 => x1 == EInfo.Partner))
                            {
                                datarowdetail["xu_ly"] = GetTinhChat("4");
                                datarowdetail["thue"] = 0;
                                datarowdetail["tien"] = 0;
                                datarowdetail["ck"] = 0;
                                if (dtDetail.Columns.Contains("thue_suati"))
                                    datarowdetail["thue_suati"] = 0;
                            }
                            if(!string.IsNullOrEmpty(tmp))
                            dtDetail.Rows.Add(datarowdetail);
                        }
                        else
                        {
                            #region get max value
                            // SELECT INTO with WHERE 1 = 0 creates an empty temp table with the
                            // column definition of ph81.dien_giai. Each line's value is inserted
                            // through a numbered parameter, so values travel as parameters and not
                            // as SQL text.
                            string sql_ = "SELECT dien_giai INTO #TmpMax FROM ph81 WHERE 1 = 0;";
                            SqlCommand cmd = new SqlCommand();
                            int param_index = 0;

                            // If the line table lacks the column, no rows are inserted and MAX
                            // returns one NULL row. That row prints as empty, so no footer row is
                            // added.
                            foreach (DataRow dr in dsFilter.Tables[1].Rows)
                            {
                                if (dsFilter.Tables[1].Columns.Contains(columnName))
                                {
                                    sql_ += string.Format("INSERT INTO #TmpMax VALUES(@p{0});", param_index);
                                    cmd.Parameters.AddWithValue("@p" + param_index, dr[columnName].ToString());
                                    param_index++;
                                }
                            }
                            // Only the final SELECT returns a result set, so the adapter's first
                            // table holds the single maximum value. The temp table is dropped in
                            // the same batch.
                            sql_ += "SELECT MAX(dien_giai) FROM #TmpMax;DROP TABLE #TmpMax";
                            string connectionString = DalnoLio.StartupBase.SysObj.DEFAULT_CONNECTION_STRING;
                            // get max value
                            SqlConnection conn;
                            SqlDataAdapter adap;

                            // Opens a new connection on the default connection string for each CT
                            // entry and closes it after Fill.
                            conn = new SqlConnection(connectionString);
                            cmd.CommandText = sql_;
                            conn.Open();
                            cmd.Connection = conn;
                            adap = new SqlDataAdapter(cmd);
                            DataSet getIDSet = new DataSet();
                            adap.Fill(getIDSet);
                            conn.Close();
                            // An aggregate query always returns one row. Empty text is filtered
                            // out below.
                            if (getIDSet.Tables[0].Rows.Count > 0)
                            {
                                string tmp = getIDSet.Tables[0].Rows[0][0].ToString();
                                DataRow datarowdetail = dtDetail.NewRow();
                                datarowdetail["ten_vt"] = tmp;
                                datarowdetail["key"] = TableCT.DefaultView[0]["stt_rec"].ToString().Trim();
                                if (NCC635.Any(x1 => x1 == EInfo.Partner))
                                {
                                    datarowdetail["xu_ly"] = GetTinhChat("4");
                                    datarowdetail["thue"] = 0;
                                    datarowdetail["tien"] = 0;
                                    datarowdetail["ck"] = 0;
                                    if (dtDetail.Columns.Contains("thue_suati"))
                                        datarowdetail["thue_suati"] = 0;
                                }
                                if (!string.IsNullOrEmpty(tmp))
                                    dtDetail.Rows.Add(datarowdetail);
                            }   
                            #endregion
                        }
                    }
                }
            }
            // The master row and everything after it in this block need a header row. Without one,
            // DataCustomize still reads Master Rows[0] and throws.
            if (TablePH.Rows.Count > 0)
            {
                // Partner 4 reduction vouchers with st 2 or 4 get an int loai_vc_dc column
                // defaulting to 9. It is added before NewRow below, so the new row picks up the 9.
                // The later t_ck = t_tien rule depends on that value.
                if (EInfo.Partner == 4)
                    if ((VoucherCode == "HD3") || (VoucherCode == "HD4") || (VoucherCode == "PNF") || (VoucherCode == "HD5")
                        || ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")) && TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1"))
                        if (st == 2 || st == 4)
                        {
                            DataColumn tmp_loai_hd = new DataColumn("loai_vc_dc", typeof(int));
                            tmp_loai_hd.DefaultValue = 9;
                            if (!dtMaster.Columns.Contains("loai_vc_dc"))
                                dtMaster.Columns.Add(tmp_loai_hd);
                        }
                DataRow empRow = dtMaster.NewRow();
                ma_nt0 = TablePH.Rows[0]["ma_nt"].ToString().Trim();
                // key and stt_rec both hold the voucher number. The tax-split step matches detail
                // rows to this master key.
                empRow["key"] = TablePH.Rows[0]["stt_rec"].ToString().Trim();
                empRow["stt_rec"] = TablePH.Rows[0]["stt_rec"].ToString().Trim();
                if (Type_HD.Equals("ISSUE"))
                {
                    if (EInvoiceProcessor.VoucherCode.Equals("PXV") || VoucherCode.Equals("PXE"))
                    {
                        empRow["ma_kh"] = "-";
                    }
                    else
                        empRow["ma_kh"] = TablePH.Rows[0]["ma_kh"].ToString().Trim();
                }
                else
                    empRow["ma_kh"] = TablePH.Rows[0]["ma_kh"].ToString().Trim();
                // When isrecieve_mail_hddt is true, ong_ba gets a fixed sentence, and ma_so_thue
                // and dia_chi are cleared below. bool.Parse accepts only "True" or "False" in any
                // case, so values such as "1" or blank throw FormatException.
                empRow["ong_ba"] = TablePH.Rows[0]["ong_ba"].ToString().Trim();
                if (TablePH.Columns.Contains("isrecieve_mail_hddt") && bool.Parse(TablePH.Rows[0]["isrecieve_mail_hddt"].ToString().Trim()))
                    empRow["ong_ba"] = "Người mua không lấy hóa đơn";
                
                // HD7 and PX7 take the buyer name from ten_kh_dc. Tax number and address follow
                // the same pattern with their _dc columns further down.
                if (Type_HD.Equals("ISSUE"))
                {
                    if(EInvoiceProcessor.VoucherCode.Equals("PXV") || VoucherCode.Equals("PXE"))
                    {
                        empRow["ten_kh"] = "-";
                    }
                    else
                        empRow["ten_kh"] = (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7") ? TablePH.Rows[0]["ten_kh_dc"].ToString().Trim() : TablePH.Rows[0]["ten_kh"].ToString().Trim());
                }
                else
                    empRow["ten_kh"] = (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7") ? TablePH.Rows[0]["ten_kh_dc"].ToString().Trim() : TablePH.Rows[0]["ten_kh"].ToString().Trim());
                if (TablePH.Columns.Contains("ten_kh_thue"))
                {
                    empRow["ten_kh_thue"] = TablePH.Rows[0]["ten_kh_thue"].ToString().Trim();
                }
                else
                {
                    empRow["ten_kh_thue"] = string.Empty;
                }

                // Copies the order fields for ISSUE. All thirteen source columns must exist in the
                // header.
                if (Type_HD.Equals("ISSUE"))
                {
                    #region lenhdd
                    //Table:Master(so_lenhdd, ngay_lenhdd, cua_lenhdd, viec_lenhdd, mst_lenhdd, nvc_lenhdd, hd_lenhdd, phuong_tien_lenhdd,
                    //tenkho_x_lenhdd, tenkho_n_lenhdd, dc_kho_x_lenhdd, dc_kho_n_lenhdd, tennguoi_n_lenhdd)
                    empRow["so_lenhdd"] = TablePH.Rows[0]["so_lenhdd"].ToString().Trim();
                    if (string.IsNullOrEmpty(TablePH.Rows[0]["ngay_lenhdd"].ToString().Trim()))
                        empRow["ngay_lenhdd"] = string.Empty;
                    else
                    {
                        // In a custom format "/" stands for the culture's date separator, so
                        // Replace forces the result to "/". Partner 6 instead gets year-month-day
                        // order with "-" separators.
                        if (!(EInfo.Partner == 6))
                            empRow["ngay_lenhdd"] = DateTime.Parse(TablePH.Rows[0]["ngay_lenhdd"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                        else
                            empRow["ngay_lenhdd"] = DateTime.Parse(TablePH.Rows[0]["ngay_lenhdd"].ToString().Trim()).ToString("yyyy/MM/dd").Replace('/', '-');
                    }
                    empRow["cua_lenhdd"] = TablePH.Rows[0]["cua_lenhdd"].ToString().Trim();
                    empRow["viec_lenhdd"] = TablePH.Rows[0]["viec_lenhdd"].ToString().Trim();
                    empRow["mst_lenhdd"] = TablePH.Rows[0]["mst_lenhdd"].ToString().Trim();
                    empRow["nvc_lenhdd"] = TablePH.Rows[0]["nvc_lenhdd"].ToString().Trim();
                    empRow["hd_lenhdd"] = TablePH.Rows[0]["hd_lenhdd"].ToString().Trim();
                    empRow["phuong_tien_lenhdd"] = TablePH.Rows[0]["phuong_tien_lenhdd"].ToString().Trim();
                    empRow["tenkho_x_lenhdd"] = TablePH.Rows[0]["tenkho_x_lenhdd"].ToString().Trim();
                    empRow["tenkho_n_lenhdd"] = TablePH.Rows[0]["tenkho_n_lenhdd"].ToString().Trim();
                    empRow["dc_kho_x_lenhdd"] = TablePH.Rows[0]["dc_kho_x_lenhdd"].ToString().Trim();
                    empRow["dc_kho_n_lenhdd"] = TablePH.Rows[0]["dc_kho_n_lenhdd"].ToString().Trim();
                    empRow["tennguoi_n_lenhdd"] = TablePH.Rows[0]["tennguoi_n_lenhdd"].ToString().Trim();
                    #endregion
                }

                // reason
                if (dtMaster.Columns.Contains("reason") && TablePH.Columns.Contains("reason"))
                    empRow["reason"] = TablePH.Rows[0]["reason"].ToString().Trim();

                // checkboxdieuchinh
                if (TablePH.Columns.Contains("gc_dc_hddt") && TablePH.Columns.Contains("xu_ly_hddt"))
                {
                    // When xu_ly_hddt is "2", the untrimmed note is stored after a "2" and the
                    // character with code 255. Otherwise the master gc_dc_hddt stays null.
                    if (TablePH.Rows[0]["xu_ly_hddt"].ToString().Trim().Equals("2"))
                    {
                        empRow["gc_dc_hddt"] = string.Format("2{0}{1}", ((char)255), TablePH.Rows[0]["gc_dc_hddt"].ToString());
                    }
                }    
                if (TablePH.Columns.Contains("ma_hddt"))
                {
                    empRow["ma_hddt"] = TablePH.Rows[0]["ma_hddt"].ToString().Trim();
                }
                #region Fill DC VNPT
                // For partner 5 with st 3, the earlier-invoice date is today's date at midnight,
                // not a value from the data. The source date columns are only checked for
                // presence. The date goes into a string column in the current culture's format.
                if (EInfo.Partner == 5)
                {
                    if (st == 3)
                    {
                        // Dieu chinh tang/giam
                        if (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7"))
                        {
                            if (TablePH.Columns.Contains("ngay_ct_dc"))
                                empRow["ngay_ct_dc"] = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                            if (TablePH.Columns.Contains("so_ct_dc"))
                                empRow["so_ct_dc"] = TablePH.Rows[0]["so_ct_dc"];
                        }
                        else if (VoucherCode.Equals("HD3") || VoucherCode.Equals("HD4") || VoucherCode.Equals("PNF") || VoucherCode.Equals("HD5") || VoucherCode.Equals("HD8") || VoucherCode.Equals("HDR"))
                        {
                            if (TableCT.Columns.Contains("ngay_hdb"))
                                empRow["ngay_ct_dc"] = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                            // For line-based adjustment codes, the earlier invoice number comes
                            // from the first line's so_hdb.
                            if (TableCT.Columns.Contains("so_hdb"))
                                empRow["so_ct_dc"] = TableCT.Rows[0]["so_hdb"];
                        }
                        // GetIdInvoice receives a voucher number. The default is the header
                        // stt_rec_hdb; HD7 and PX7 use stt_rec_dc when present; HD4, HD5 and HDR
                        // use the first line's stt_rec_hdb. Nothing here runs when the header
                        // lacks stt_rec_hdb.
                        if (TablePH.Columns.Contains("stt_rec_hdb"))
                        {
                            string tmp_stt_rec = TablePH.Rows[0]["stt_rec_hdb"].ToString().Trim();
                            if ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")) && TablePH.Columns.Contains("stt_rec_dc"))
                                tmp_stt_rec = TablePH.Rows[0]["stt_rec_dc"].ToString().Trim();
                            if (VoucherCode.Equals("HD4") || VoucherCode.Equals("HD5") || VoucherCode.Equals("HDR"))
                            {
                                tmp_stt_rec = TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();

                            }
                            empRow["id_ct_dc"] = GetIdInvoice(tmp_stt_rec);
                        }

                        // An empty note becomes "-"; otherwise the raw header value is stored.
                        if (TablePH.Columns.Contains("ghi_chu_dc"))
                            empRow["ghi_chu_dc"] = TablePH.Rows[0]["ghi_chu_dc"].ToString().Equals("") ? "-" : TablePH.Rows[0]["ghi_chu_dc"];
                    }
                    // A replacement (st 4) refers to the earlier invoice through the ngay_ct_tt0,
                    // so_ct_tt0 and stt_rec_tt0 columns and always uses "-" as the note.
                    if (st == 4)
                    {
                        if (TablePH.Columns.Contains("ngay_ct_tt0"))
                            empRow["ngay_ct_dc"] = TablePH.Rows[0]["ngay_ct_tt0"];
                        if (TablePH.Columns.Contains("so_ct_tt0"))
                            empRow["so_ct_dc"] = TablePH.Rows[0]["so_ct_tt0"];
                        if (TablePH.Columns.Contains("stt_rec_tt0"))
                        {
                            empRow["id_ct_dc"] = GetIdInvoice(TablePH.Rows[0]["stt_rec_tt0"].ToString().Trim());
                        }
                        empRow["ghi_chu_dc"] = "-";
                    }
                }
                #endregion
                #region Fill DC Sinvoice
                // For partner 7, earlier-invoice dates are written in "yyyy-MM-dd".
                // PrepareDataSInvoice parses them back with exactly that format.
                if (EInfo.Partner == 7)
                {
                    if (st == 3)
                    {
                        // Dieu chinh tang/giam
                        if (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7"))
                        {
                            if (TablePH.Columns.Contains("ngay_ct_dc"))
                                empRow["ngay_ct_dc"] = DateTime.Parse(TablePH.Rows[0]["ngay_ct_dc"].ToString().Trim()).ToString("yyyy-MM-dd");
                            if (TablePH.Columns.Contains("so_ct_dc"))
                                empRow["so_ct_dc"] = TablePH.Rows[0]["so_ct_dc"].ToString().Trim();
                        }
                        else if (VoucherCode.Equals("HD3") || VoucherCode.Equals("HD4") || VoucherCode.Equals("PNF") || VoucherCode.Equals("HD5") || VoucherCode.Equals("HD8") || VoucherCode.Equals("HDR"))
                        {
                            // For st 3 codes not listed in either branch, ngay_ct_dc stays null.
                            // PrepareDataSInvoice then fails to parse the empty text.
                            if (TableCT.Columns.Contains("ngay_hdb"))
                                empRow["ngay_ct_dc"] = DateTime.Parse(TableCT.Rows[0]["ngay_hdb"].ToString().Trim()).ToString("yyyy-MM-dd");
                            if (TableCT.Columns.Contains("so_hdb"))
                                empRow["so_ct_dc"] = TableCT.Rows[0]["so_hdb"].ToString().Trim();
                        }

                        if (TablePH.Columns.Contains("ghi_chu_dc"))
                            empRow["ghi_chu_dc"] = TablePH.Rows[0]["ghi_chu_dc"].ToString().Equals("") ? "-" : TablePH.Rows[0]["ghi_chu_dc"];

                        // Stores the current local time as a fourteen-digit string, year first.
                        empRow["ngay_hddt00"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    if (st == 4)
                    {
                        if (TablePH.Columns.Contains("ngay_ct_tt0"))
                            empRow["ngay_ct_dc"] = DateTime.Parse(TablePH.Rows[0]["ngay_ct_tt0"].ToString().Trim()).ToString("yyyy-MM-dd");
                        if (TablePH.Columns.Contains("so_ct_tt0"))
                            empRow["so_ct_dc"] = TablePH.Rows[0]["so_ct_tt0"].ToString().Trim();
                        empRow["ghi_chu_dc"] = "-";
                        empRow["ngay_hddt00"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                }
                #endregion
                #region Dieu chinh tang giam VNPT
                // Partner 1 sets loai_dc when previewing, or when M_SD_TOKEN is not "1". This
                // happens only for st 3.
                if (EInfo.Partner == 1 && (EInfo.IsPreview == 1 || EInvoiceProcessor.M_SD_TOKEN != "1"))
                {
                    if (st == 3)
                    {
                        // Starts at 2. Reduction codes give 3 and HD8 or HDR give 2. HD7 and PX7
                        // give 2 or 3 from the header flags, and 4 when neither flag is "1" or the
                        // flag columns are missing. Codes not listed keep 2.
                        int c_dc_value = 2;
                        // Dieu chinh tang/giam
                        switch (VoucherCode)
                        {
                            case "HD3":
                                c_dc_value = 3;
                                break;
                            case "HD4":
                                c_dc_value = 3;
                                break;
                            case "PNF":
                                c_dc_value = 3;
                                break;
                            case "HD5":
                                c_dc_value = 3;
                                break;
                            case "HD8":
                                c_dc_value = 2;
                                break;
                            case "HDR":
                                c_dc_value = 2;
                                break;
                            case "HD7":
                                if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                                {
                                    if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                        c_dc_value = 2;
                                    else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                        c_dc_value = 3;
                                    else
                                        c_dc_value = 4; //Dieu chinh thông tin
                                }
                                else
                                {
                                    c_dc_value = 4; //Dieu chinh thông tin
                                }
                                break;
                            case "PX7":
                                if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                                {
                                    if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                        c_dc_value = 2;
                                    else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                        c_dc_value = 3;
                                    else
                                        c_dc_value = 4;
                                }
                                else
                                {
                                    c_dc_value = 4; //Dieu chinh thông tin
                                }
                                break;
                        }
                        empRow["loai_dc"] = c_dc_value;
                    }
                }

                #endregion
                if (TablePH.Columns.Contains("tk_nh"))
                    empRow["tk_nh"] = TablePH.Rows[0]["tk_nh"].ToString().Trim();
                // Written in day/month/year form here. For partner 7 it is overwritten later with
                // an ISO form.
                if (TablePH.Columns.Contains("ngay_ct"))
                    empRow["ngay_hd"] = DateTime.Parse(TablePH.Rows[0]["ngay_ct"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                if (TablePH.Columns.Contains("ngay_lct"))
                    empRow["ngay_lct"] = DateTime.Parse(TablePH.Rows[0]["ngay_lct"].ToString().Trim()).ToString("dd/MM/yyyy").Replace('-', '/');
                if (TablePH.Columns.Contains("ma_so_thue"))
                {
                    empRow["ma_so_thue"] = (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7") ? TablePH.Rows[0]["ma_so_thue_dc"].ToString().Trim() : TablePH.Rows[0]["ma_so_thue"].ToString().Trim());
                    // The same bool.Parse restriction on isrecieve_mail_hddt applies here and in
                    // the address and e-mail steps.
                    if (TablePH.Columns.Contains("isrecieve_mail_hddt") && bool.Parse(TablePH.Rows[0]["isrecieve_mail_hddt"].ToString().Trim()))
                        empRow["ma_so_thue"] = "";
                }

                if (TablePH.Columns.Contains("dia_chi"))
                {
                    empRow["dia_chi"] = (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7") ? TablePH.Rows[0]["dia_chi_dc"].ToString().Trim() : TablePH.Rows[0]["dia_chi"].ToString().Trim());
                    if (TablePH.Columns.Contains("isrecieve_mail_hddt") && bool.Parse(TablePH.Rows[0]["isrecieve_mail_hddt"].ToString().Trim()))
                        empRow["dia_chi"] = "";
                }

                if (TablePH.Columns.Contains("dien_thoai"))
                    empRow["dien_thoai"] = TablePH.Rows[0]["dien_thoai"].ToString().Trim();
                if (TablePH.Columns.Contains("ten_nh"))
                    empRow["ten_nh"] = TablePH.Rows[0]["ten_nh"].ToString().Trim();
                if (TablePH.Columns.Contains("loai_kh"))
                    empRow["loai_kh"] = TablePH.Rows[0]["loai_kh"].ToString().Trim();
                if (TablePH.Columns.Contains("e_mail"))
                {
                    // Also stores the option value back into EInvoiceProcessor.M_EMAIL_RELEASED as
                    // a side effect.
                    EInvoiceProcessor.M_EMAIL_RELEASED = ((object)DalnoLio.StartupBase.SysObj.GetOption("M_EMAIL_RELEASED")).ToString().Trim();
                    string hddt_email = EInvoiceProcessor.M_EMAIL_RELEASED;
                    hddt_email = hddt_email.Replace(";", ",").Trim();
                    // The header address is appended only when isrecieve_mail_hddt is false. A
                    // comma is inserted unless the list already ends with one or the address
                    // starts with one. Option "A;B;" becomes "A,B,", and adding "C" gives "A,B,C".
                    // With an empty option, LastIndexOf returns -1, which equals Length - 1, so
                    // the result is just "C".
                    if (TablePH.Columns.Contains("isrecieve_mail_hddt") && !bool.Parse(TablePH.Rows[0]["isrecieve_mail_hddt"].ToString().Trim()))
                    {
                        string email_ph = TablePH.Rows[0]["e_mail"].ToString().Trim();
                        if (hddt_email.LastIndexOf(",") != hddt_email.Length - 1 && email_ph.IndexOf(",") != 0)
                            hddt_email += ",";
                        hddt_email += email_ph;
                    }
                    // Removes at most one leading comma and one trailing comma. A single ","
                    // becomes empty.
                    if (hddt_email.IndexOf(",") == 0)
                        hddt_email = hddt_email.Substring(1, hddt_email.Length - 1);
                    if (hddt_email.Length > 1 && hddt_email.LastIndexOf(",") == hddt_email.Length - 1)
                        hddt_email = hddt_email.Substring(0, hddt_email.Length - 1);
                    empRow["e_mail"] = hddt_email;
                    // Without an isrecieve_mail_hddt column, the option list is dropped and the
                    // raw header e-mail is used.
                    if (!TablePH.Columns.Contains("isrecieve_mail_hddt"))
                        empRow["e_mail"] = TablePH.Rows[0]["e_mail"].ToString().Trim();
                }
                #region Sinvoice Case
                if (EInfo.Partner == 7)
                {
                    // ma_loai_hd
                    if (TablePH.Columns.Contains("mau_hddt"))
                    {
                        // Runs only when the header has mau_hddt, but the value passed to
                        // GetMaLoaiHDSInvoice is the header ma_qs.
                        empRow["ma_loai_hd"] = GetMaLoaiHDSInvoice(TablePH.Rows[0]["ma_qs"].ToString());
                    }
                    empRow["trang_thai_tt"] = true;
                    empRow["cho_phep_tra_cuu"] = true;

                    // trang_thai_dc becomes "1" for st 2, "5" for st 3 and "3" for st 4. It stays
                    // null for other st values.
                    switch (st)
                    {
                        case 2:
                            empRow["trang_thai_dc"] = "1";
                            break;
                        // For st 3, reduction codes give loai_dc "1" with dc_tgiam_sinvoice "2";
                        // HD8 and HDR give "1" with "1". HD7 and PX7 follow the header flags, and
                        // with neither flag set they give loai_dc "2" and leave dc_tgiam_sinvoice
                        // as it was.
                        case 3:
                            // dieu chinh
                            empRow["trang_thai_dc"] = "5";
                            // Dieu chinh tang/giam
                            switch (VoucherCode)
                            {
                                case "HD3":
                                    empRow["loai_dc"] = "1"; //1 - Dieu chinh tang giam
                                    dc_tgiam_sinvoice = "2"; // 2- giam 
                                    break;
                                case "HD4":
                                    empRow["loai_dc"] = "1";
                                    dc_tgiam_sinvoice = "2";
                                    break;
                                case "PNF":
                                    empRow["loai_dc"] = "1";
                                    dc_tgiam_sinvoice = "2";
                                    break;
                                case "HD5":
                                    empRow["loai_dc"] = "1";
                                    dc_tgiam_sinvoice = "2";
                                    break;
                                case "HD8":
                                    empRow["loai_dc"] = "1";
                                    dc_tgiam_sinvoice = "1"; // 1 tang
                                    break;
                                case "HDR":
                                    empRow["loai_dc"] = "1";
                                    dc_tgiam_sinvoice = "1";
                                    break;
                                case "HD7":
                                    if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                                    {
                                        if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                        {
                                            empRow["loai_dc"] = "1"; // dieu chinh tang giam
                                            dc_tgiam_sinvoice = "1"; // tang
                                        }
                                        else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                        {
                                            empRow["loai_dc"] = "1"; // dieu chinh tang giam
                                            dc_tgiam_sinvoice = "2"; // giam
                                        }
                                        else
                                            empRow["loai_dc"] = "2";
                                    }
                                    else
                                    {
                                        empRow["loai_dc"] = "2";
                                    }
                                    break;
                                case "PX7":
                                    if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                                    {
                                        if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                        {
                                            empRow["loai_dc"] = "1"; // dieu chinh tang giam
                                            dc_tgiam_sinvoice = "1"; // tang
                                        }
                                        else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                        {
                                            empRow["loai_dc"] = "1"; // dieu chinh tang giam
                                            dc_tgiam_sinvoice = "2"; // giam
                                        }
                                        else
                                            empRow["loai_dc"] = "2";
                                    }
                                    else
                                    {
                                        empRow["loai_dc"] = "2";
                                    }
                                    break;
                            }

                            break;
                        case 4:
                            // thay the
                            empRow["trang_thai_dc"] = "3";
                            break;
                    }

                    if (TablePH.Columns.Contains("ngay_ct"))
                    {
                        // Parsed in the current culture. st 9 gets a fourteen-digit form; every
                        // other st gets ISO 8601 with seconds and UTC offset.
                        DateTime tmp_time = DateTime.Parse(TablePH.Rows[0]["ngay_ct"].ToString().Trim());
                        // ngay hoa don
                        if(!(st ==9))
                        empRow["ngay_hd"] = tmp_time.ToString("yyyy-MM-ddTHH:mm:sszzz");
                        else

                         empRow["ngay_hd"] =  tmp_time.ToString("yyyyMMddHHmmss");
                    }
                }
                #endregion
                // The header column only decides whether this runs. The value comes from the first
                // row of the logged-in user's info, not from the voucher.
                if (TablePH.Columns.Contains("user_name"))
                    empRow["user_name"] = DalnoLio.StartupBase.SysObj.UserInfo.DefaultView[0]["user_name"].ToString().Trim();
                if (TablePH.Columns.Contains("ghi_chu0"))
                    empRow["ghi_chu0"] = TablePH.Columns.Contains("ghi_chu0") ? TablePH.Rows[0]["ghi_chu0"].ToString().Trim() : string.Empty;

                // PXF replaces gc_thue on the next line with the header ghi_chu, or with empty
                // text when that column is missing.
                if (TablePH.Columns.Contains("gc_thue"))
                    empRow["gc_thue"] = TablePH.Columns.Contains("gc_thue") ? TablePH.Rows[0]["gc_thue"].ToString().Trim() : string.Empty;
                // PXF su model, mau hoa don khac voi cac model khac
                if (EInvoiceProcessor.VoucherCode.Equals("PXF"))
                    empRow["gc_thue"] = TablePH.Columns.Contains("ghi_chu") ? TablePH.Rows[0]["ghi_chu"].ToString().Trim() : string.Empty;
                if (TablePH.Columns.Contains("mau_hddt0"))
                {
                    // For st 2, 3 and 4 the values come from EInvoiceProcessor.qshdddt split on
                    // '|', and only when it splits into exactly two parts: "P|S" gives "P" and
                    // "S", while "P" alone gives empty for both. DataCustomize later overwrites
                    // both columns with EInvoiceProcessor.pattern and serial.
                    string mau_hddt = (st.Equals(2) || st.Equals(3) || st.Equals(4)) ? EInvoiceProcessor.qshdddt.Split('|').Count() == 2 ? EInvoiceProcessor.qshdddt.Split('|')[0] : string.Empty
                        : TablePH.Rows[0]["mau_hddt0"].ToString().Trim();
                    empRow["mau_hddt"] = mau_hddt;
                }
                if (TablePH.Columns.Contains("so_seri_hddt0"))
                {
                    string so_seri_hddt = (st.Equals(2) || st.Equals(3) || st.Equals(4)) ? EInvoiceProcessor.qshdddt.Split('|').Count() == 2 ? EInvoiceProcessor.qshdddt.Split('|')[1] : string.Empty
                        : TablePH.Rows[0]["so_seri_hddt0"].ToString().Trim();
                    empRow["so_seri_hddt"] = so_seri_hddt;
                }    
                // DataCustomize later overwrites this with the header so_ct_hddt column.
                if (TablePH.Columns.Contains("so_ct_hddt0"))
                    empRow["so_ct_hddt"] = TablePH.Rows[0]["so_ct_hddt0"].ToString().Trim();
                if (TablePH.Columns.Contains("fax"))
                    empRow["fax"] = TablePH.Rows[0]["fax"].ToString().Trim();
                if (TablePH.Columns.Contains("ma_nt"))
                {
                    // Partners 4, 1, 5 and 3 in a foreign currency that is not being released in
                    // that currency get the base currency code. Partner 7 and every other case
                    // keep the header ma_nt.
                    if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                        EInfo.Partner == 5 || EInfo.Partner == 3) &&
                        (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                        EInvoiceProcessor.M_RELEASED_FC != "1")
                        empRow["ma_nt"] = EInvoiceProcessor.BaseCurrencyCode;
                    else
                        empRow["ma_nt"] = TablePH.Rows[0]["ma_nt"].ToString().Trim();
                }   
                // A missing, zero or unparseable ty_gia_hd takes the first branch. Any other value
                // takes the second, where it can be used directly.
                decimal tmp_ty_gia_hd = 0;
                if (TablePH.Columns.Contains("ty_gia_hd"))
                    decimal.TryParse(TablePH.Rows[0]["ty_gia_hd"].ToString().Trim(), out tmp_ty_gia_hd);
                // In the first branch, foreign-currency mode copies ty_giaf. Otherwise ty_gia is
                // used, except that a foreign voucher with base "VND" is forced to 1.
                if (tmp_ty_gia_hd == 0)
                {
                    if (TablePH.Columns.Contains("ty_gia"))
                    {
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                        EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                        (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                        EInvoiceProcessor.M_RELEASED_FC == "1")
                            empRow["ty_gia"] = TablePH.Rows[0]["ty_giaf"];
                        else
                        {
                            empRow["ty_gia"] = TablePH.Rows[0]["ty_gia"];

                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim() && EInvoiceProcessor.BaseCurrencyCode == "VND")
                                empRow["ty_gia"] = 1;
                        }

                    }
                       
                }
                else
                {
                    if (TablePH.Columns.Contains("ty_gia"))
                    {
                        // This branch's test excludes partner 7 and requires base "VND", unlike
                        // the general test. Same-currency vouchers end up with ty_gia_hd; for
                        // example, ty_gia_hd 1.5 gives ty_gia 1.5.
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                        EInfo.Partner == 5 || EInfo.Partner == 3) &&
                        ((EInvoiceProcessor.BaseCurrencyCode.Equals("VND") && EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim())) &&
                        EInvoiceProcessor.M_RELEASED_FC == "1")
                            empRow["ty_gia"] = TablePH.Rows[0]["ty_giaf"];
                        else
                        {
                            empRow["ty_gia"] = TablePH.Rows[0]["ty_gia"];
                            if (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim() && EInvoiceProcessor.BaseCurrencyCode == "VND")
                                empRow["ty_gia"] = 1;
                            else
                            {
                                if (TablePH.Columns.Contains("ty_gia_hd"))
                                    empRow["ty_gia"] = TablePH.Rows[0]["ty_gia_hd"];
                            }
                        }
                    }
                }
                if (TablePH.Columns.Contains("ht_tt0"))
                    empRow["ht_tt0"] = TablePH.Rows[0]["ht_tt0"].ToString().Trim();
                if (TablePH.Columns.Contains("ht_tt"))
                    empRow["hinh_thuc_tt"] = TablePH.Rows[0]["ht_tt"].ToString().Trim();

                // t_tien starts at 0. With option M_IN_TIEN_HANG "1", it comes from t_tien_sau_ck,
                // its _nt form, or the kem_km variants for HDA under M_TEMP_SUM_KM "1". Otherwise
                // HDR uses tien_hg and every other code uses t_tien2.
                empRow["t_tien"] = 0;
                if (((object)DalnoLio.StartupBase.SysObj.GetOption("M_IN_TIEN_HANG")).ToString().Trim().Equals("1"))
                {
                    if (TablePH.Columns.Contains("t_tien_sau_ck"))
                        if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_tien_sau_ck"].ToString().Trim()))
                        {
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                            {
                                if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km_nt"))
                                    empRow["t_tien"] = TablePH.Rows[0]["t_th_sau_ck_kem_km_nt"];
                                else
                                    empRow["t_tien"] = TablePH.Rows[0]["t_tien_sau_ck_nt"];
                            }
                            else
                            {
                                if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km"))
                                    empRow["t_tien"] = TablePH.Rows[0]["t_th_sau_ck_kem_km"];
                                else
                                    empRow["t_tien"] = TablePH.Rows[0]["t_tien_sau_ck"];
                            }

                        }
                }
                else
                {
                    // For HDR the tien_hg column is read without a presence check.
                    if (EInvoiceProcessor.VoucherCode.Equals("HDR"))
                    {
                        if (!string.IsNullOrEmpty(TablePH.Rows[0]["tien_hg"].ToString().Trim()))
                        {
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                empRow["t_tien"] = TablePH.Rows[0]["tien_hg_nt"];
                            else
                                empRow["t_tien"] = TablePH.Rows[0]["tien_hg"];
                        }
                    }
                    else
                    {
                        if (TablePH.Columns.Contains("t_tien2"))
                            if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_tien2"].ToString().Trim()))
                            {
                                if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                                EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                                (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                                EInvoiceProcessor.M_RELEASED_FC == "1")
                                {
                                    if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km_nt"))
                                    {
                                        // For HDA under M_TEMP_SUM_KM "1", the header discount is
                                        // added back. For example, t_th_sau_ck_kem_km 900 plus
                                        // t_ck_nt 100 gives 1000.
                                        decimal tck = 0;
                                        if (TablePH.Columns.Contains("t_ck_nt"))
                                            tck = TablePH.Rows[0]["t_ck_nt"].ToDec();
                                        empRow["t_tien"] = TablePH.Rows[0]["t_th_sau_ck_kem_km_nt"].ToDec() + tck;

                                    }

                                    else
                                        empRow["t_tien"] = TablePH.Rows[0]["t_tien_nt2"];
                                }
                                else
                                {
                                    if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_th_sau_ck_kem_km"))
                                    {

                                        decimal tck = 0;
                                        if (TablePH.Columns.Contains("t_ck"))
                                            tck = TablePH.Rows[0]["t_ck"].ToDec();
                                        empRow["t_tien"] = TablePH.Rows[0]["t_th_sau_ck_kem_km"].ToDec() + tck;
                                    }

                                    else
                                        empRow["t_tien"] = DalnoLio.Sys.Data.ToDec(TablePH.Rows[0]["t_tien2"]);
                                }

                            }
                    }
                }
                // ISSUE replaces both t_tien and t_tt. When M_ADD_GIA_PX is not "1", it uses
                // t_tien or t_tien_nt; when it is "1", it uses t_tien2 or t_tien_nt2, and nothing
                // changes if t_tien2 is missing. A non-blank header t_tt below can still overwrite
                // t_tt.
                if (EInvoiceProcessor.Type_HD.Equals("ISSUE"))
                {
                    if (!(((object)DalnoLio.StartupBase.SysObj.GetSysVar("M_ADD_GIA_PX")).ToString().Equals("1")))
                    {
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                            EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                            (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                            EInvoiceProcessor.M_RELEASED_FC == "1")
                        {
                            empRow["t_tien"] = TablePH.Rows[0]["t_tien_nt"];
                            empRow["t_tt"] = TablePH.Rows[0]["t_tien_nt"];
                        }
                        else
                        {
                            empRow["t_tien"] = TablePH.Rows[0]["t_tien"];
                            empRow["t_tt"] = TablePH.Rows[0]["t_tien"];
                        }
                    }
                    else
                    {
                        if (TablePH.Columns.Contains("t_tien2"))
                        {
                            if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                            EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                            (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                            EInvoiceProcessor.M_RELEASED_FC == "1")
                            {
                                decimal t_tien2 = 0;
                                decimal.TryParse(TablePH.Rows[0]["t_tien_nt2"].ToString().Trim(), out t_tien2);
                                empRow["t_tien"] = t_tien2;
                                empRow["t_tt"] = t_tien2;
                            }
                            else
                            {
                                decimal t_tien2 = 0;
                                decimal.TryParse(TablePH.Rows[0]["t_tien2"].ToString().Trim(), out t_tien2);
                                empRow["t_tien"] = t_tien2;
                                empRow["t_tt"] = t_tien2;
                            }
                        }
                    }
                }
                empRow["ky"] = 0;
                // The header ngay_lct column must exist. The cast needs it to hold DateTime
                // values, or InvalidCastException is thrown.
                if (!string.IsNullOrEmpty(TablePH.Rows[0]["ngay_lct"].ToString().Trim()))
                    empRow["ky"] = ((DateTime)TablePH.Rows[0]["ngay_lct"]).Month;
                empRow["thue_suat"] = 0;
                // Multi-rate vouchers take the top line rate. Others take the header thue_suat,
                // and a blank value gives -9 for partner 4 and 0 for everyone else. The special
                // tax codes further down can still override this with -1, -2 or -3.
                if (EInvoiceProcessor.IsNhieuts(EInvoiceProcessor.VoucherCode))
                    empRow["thue_suat"] = t_thue_suat;
                else
                {
                    if (TablePH.Columns.Contains("thue_suat"))
                    {
                        if (!string.IsNullOrEmpty(TablePH.Rows[0]["thue_suat"].ToString().Trim()))
                            empRow["thue_suat"] = TablePH.Rows[0]["thue_suat"];
                        else if (EInfo.Partner == 4)
                            empRow["thue_suat"] = -9;
                    }
                }
                // t_thue starts at 0. It comes from the header t_thue, t_thue_nt or their kem_km
                // forms for HDA under M_TEMP_SUM_KM "1".
                empRow["t_thue"] = 0;
                if (TablePH.Columns.Contains("t_thue"))
                    if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_thue"].ToString().Trim()))
                    {
                        decimal t_thue = 0;
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                            EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                            (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                            EInvoiceProcessor.M_RELEASED_FC == "1")
                        {
                            if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_thue_kem_km_nt"))
                            {
                                if (M_MUTI_TAX_HDDT == "1")
                                {
                                    if (TableCT.Columns.Contains("km_ck"))
                                    {
                                        // With M_MUTI_TAX_HDDT "1", tax is summed from lines whose
                                        // km_ck is "0", "3" or "4". Lines with km_ck 0/10, 1/5 and
                                        // 3/2 give 12. Field<decimal> throws on a null tax, and a
                                        // missing km_ck column leaves t_thue at 0.
                                        t_thue = TableCT.AsEnumerable().Where((DataRow b) => b.Field<string>("km_ck") == "0" || b.Field<string>("km_ck") == "3" || (b.Field<string>("km_ck") == "4")).Sum((DataRow x) => x.Field<decimal>("thue_nt"));
                                    }

                                }
                                else
                                    decimal.TryParse(TablePH.Rows[0]["t_thue_kem_km_nt"].ToString().Trim(), out t_thue);
                            }
                            else
                                decimal.TryParse(TablePH.Rows[0]["t_thue_nt"].ToString().Trim(), out t_thue);
                            empRow["t_thue"] = t_thue;
                        }
                        else
                        {
                            if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_thue_kem_km"))
                            {
                                if (M_MUTI_TAX_HDDT == "1")
                                {
                                    if (TableCT.Columns.Contains("km_ck"))
                                    {
                                        t_thue = TableCT.AsEnumerable().Where((DataRow b) => b.Field<string>("km_ck") == "0" || b.Field<string>("km_ck") == "3" || (b.Field<string>("km_ck") == "4")).Sum((DataRow x) => x.Field<decimal>("thue"));
                                    }

                                }
                                else
                                    decimal.TryParse(TablePH.Rows[0]["t_thue_kem_km"].ToString().Trim(), out t_thue);
                            }
                            else
                                decimal.TryParse(TablePH.Rows[0]["t_thue"].ToString().Trim(), out t_thue);
                            empRow["t_thue"] = t_thue;
                        }

                    }
                if (M_NHIEU_TS == 1)
                {
                    // t_thuefree gets -1, -2 or -3 from the last special-code line, or the initial
                    // -1 when there is none.
                    empRow["t_thuefree"] = c_thue_suat;
                    empRow["t_thue0"] = c_thue_suat_0;
                    empRow["t_thue5"] = c_thue_suat_5;
                    empRow["t_thue35"] = c_thue_suat_35;
                    empRow["t_thue07"] = c_thue_suat_07;
                    empRow["t_thue8"] = c_thue_suat_8;
                    empRow["t_thue8_vnpt"] = c_thue_suat_8_vnpt;
                    empRow["t_thue10_vnpt"] = c_thue_suat_10_vnpt;
                }
                empRow["t_ck"] = 0;
                if (TablePH.Columns.Contains("t_ck"))
                    if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_ck"].ToString().Trim()))
                    {
                        decimal c_t_ck = 0;
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                            EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                            (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                            EInvoiceProcessor.M_RELEASED_FC == "1")
                        {
                            if (TablePH.Columns.Contains("t_ck_nt"))
                                decimal.TryParse(TablePH.Rows[0]["t_ck_nt"].ToString().Trim(), out c_t_ck);
                        }
                        else
                            decimal.TryParse(TablePH.Rows[0]["t_ck"].ToString().Trim(), out c_t_ck);
                        // Partner 7 always stores 0 here. In foreign-currency mode without a
                        // t_ck_nt column the value is 0 as well.
                        empRow["t_ck"] = EInfo.Partner == 7 ? 0 : c_t_ck;
                    }
                // Runs only when the header t_tt is non-blank. In that case t_tt is reset and
                // refilled, replacing any value set earlier.
                if (TablePH.Columns.Contains("t_tt"))
                    if (!string.IsNullOrEmpty(TablePH.Rows[0]["t_tt"].ToString().Trim()))
                    {
                        empRow["t_tt"] = 0;
                        if ((EInfo.Partner == 4 || EInfo.Partner == 1 ||
                            EInfo.Partner == 5 || EInfo.Partner == 3 || EInfo.Partner == 7) &&
                            (EInvoiceProcessor.BaseCurrencyCode != TablePH.Rows[0]["ma_nt"].ToString().Trim()) &&
                            EInvoiceProcessor.M_RELEASED_FC == "1")
                        {
                            if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_tt_kem_km_nt"))
                            {
                                // HDA under M_TEMP_SUM_KM "1" with M_MUTI_TAX_HDDT "1" rebuilds
                                // t_tt from the master values already set, so t_tien, t_thue and
                                // t_ck must be filled first. With 1000, 95 and 50 it gives 1045,
                                // or 1095 when M_IN_TIEN_HANG is "1" and the discount is not
                                // subtracted.
                                if (M_MUTI_TAX_HDDT == "1")
                                {
                                    decimal thuefck = 0;
                                    decimal t_tientmp = 0;
                                    decimal tcktmp = 0;
                                    decimal.TryParse(empRow["t_thue"].ToString(), out thuefck);
                                    decimal.TryParse(empRow["t_tien"].ToString(), out t_tientmp);
                                    decimal.TryParse(empRow["t_ck"].ToString(), out tcktmp);
                                    if (((object)DalnoLio.StartupBase.SysObj.GetOption("M_IN_TIEN_HANG")).ToString().Trim().Equals("1"))
                                        empRow["t_tt"] = (t_tientmp + thuefck);
                                    else
                                        empRow["t_tt"] = (t_tientmp + thuefck - tcktmp);
                                }
                                else
                                empRow["t_tt"] = TablePH.Rows[0]["t_tt_kem_km_nt"];

                            }
                                
                            else
                                empRow["t_tt"] = TablePH.Rows[0]["t_tt_nt"];
                        }
                        else
                        {
                            if (M_TEMP_SUM_KM == "1" && VoucherCode.Equals("HDA") && TablePH.Columns.Contains("t_tt_kem_km"))
                            {
                                if (M_MUTI_TAX_HDDT == "1")
                                {
                                    decimal thuefck = 0;
                                    decimal t_tientmp = 0;
                                    decimal tcktmp = 0;
                                    decimal.TryParse(empRow["t_thue"].ToString(), out thuefck);
                                    decimal.TryParse(empRow["t_tien"].ToString(), out t_tientmp);
                                    decimal.TryParse(empRow["t_ck"].ToString(), out tcktmp);
                                    if (((object)DalnoLio.StartupBase.SysObj.GetOption("M_IN_TIEN_HANG")).ToString().Trim().Equals("1"))
                                        empRow["t_tt"] = (t_tientmp + thuefck);
                                    else
                                        empRow["t_tt"] = (t_tientmp + thuefck - tcktmp);
                                }
                                else
                                empRow["t_tt"] = TablePH.Rows[0]["t_tt_kem_km"];

                            }
                                
                            else
                                empRow["t_tt"] = TablePH.Rows[0]["t_tt"];
                        }

                    }
                int loai_hd = 2; // 2 -> Hoa don gia tri gia tang; 3-> Thue; 4->Khac
                if(VoucherCode.Equals("HD3") || VoucherCode.Equals("HD4") || VoucherCode.Equals("PNF") || VoucherCode.Equals("HD5"))
                    loai_hd = 3;
                else if (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7"))
                {
                    loai_hd = 4;
                    // Without both flag columns, HD7 and PX7 keep 4. The else branches bind to the
                    // inner if on is_dc_tang.
                    if (TablePH.Columns.Contains("is_dc_tang") && TablePH.Columns.Contains("is_dc_giam"))
                        if (TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                            loai_hd = 2;
                        else if (TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                            loai_hd = 3;
                        else
                            loai_hd = 4;
                }
                empRow["loai_hd"] = loai_hd;

                if (TablePH.Columns.Contains("ma_thue"))
                {
                    // Non-multi-rate vouchers take the header ma_thue. Blank becomes "KT", except
                    // for partner 4 with HD7 or PX7, which keeps the blank. The conditional has
                    // lower precedence than ||, so the whole or-expression chooses the branch.
                    if (!EInvoiceProcessor.IsNhieuts(EInvoiceProcessor.VoucherCode))
                        c_ma_thue = (EInfo.Partner == 4 && (VoucherCode == "HD7" || VoucherCode == "PX7")) || !string.IsNullOrEmpty(TablePH.Rows[0]["ma_thue"].ToString().Trim()) ? TablePH.Rows[0]["ma_thue"].ToString().Trim() : "KT";
                }
                // The special codes override thue_suat with -1, -2 or -3. For the first two,
                // partner 1 also replaces t_thue with M_TIEN_0_THUE.
                if (!string.IsNullOrEmpty(c_ma_thue) && c_ma_thue.Equals(M_KHONG_THUE))
                {
                    empRow["thue_suat"] = -1;
                    if (EInfo.Partner.Equals(1))
                    {
                        // An empty M_TIEN_0_THUE gives -1. A non-empty value that fails to parse
                        // gives 0, because TryParse writes 0 on failure.
                        int tmp = -1;
                        if (M_TIEN_0_THUE != string.Empty)
                            int.TryParse(M_TIEN_0_THUE, out tmp);
                        empRow["t_thue"] = tmp;
                    }

                }
                if (!string.IsNullOrEmpty(c_ma_thue) && c_ma_thue.Equals(M_KO_TINH_THUE))
                {
                    empRow["thue_suat"] = -2;
                    if (EInfo.Partner.Equals(1))
                    {
                        int tmp = -1;
                        if (M_TIEN_0_THUE != string.Empty)
                            int.TryParse(M_TIEN_0_THUE, out tmp);
                        empRow["t_thue"] = tmp;
                    }
                    
                }
                if (!string.IsNullOrEmpty(c_ma_thue) && c_ma_thue.Equals(M_THUE_THUHO))
                {
                    empRow["thue_suat"] = -3;
                }
                // For partner 4 with HD3, HD4 or a reducing HD7/PX7, and st 2 or 4, the discount
                // total is set equal to t_tien while loai_vc_dc still holds its default 9. PNF and
                // HD5 add the column but are not matched here.
                if (EInfo.Partner == 4 && (VoucherCode == "HD3" || VoucherCode == "HD4" ||
                    ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")) && TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")) 
                    && (st == 2 || st == 4) && dtMaster.Columns.Contains("loai_vc_dc") && dtMaster.Columns.Contains("t_ck") && empRow["loai_vc_dc"].ToInt() == 9)
                {
                    empRow["t_ck"] = empRow["t_tien"];
                }
                if (st == 3)
                {
                    // For st 3 reductions, partners 4, 1 and 5 negate the final t_tien, t_tt,
                    // t_thue and t_ck, matching the detail sign flip. A t_tien of 1000 becomes
                    // -1000.
                    if (!(EInfo.Partner != 4 && EInfo.Partner != 1) || EInfo.Partner == 5)
                    {
                        // Dieu chinh giam
                        if ((VoucherCode == "HD3") || (VoucherCode == "HD4") || (VoucherCode == "PNF") || (VoucherCode == "HD5")
                            || ((VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7")) && TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1"))
                        {
                            if (dtMaster.Columns.Contains("t_tien"))
                            {
                                decimal tientmp = 0;
                                decimal.TryParse(empRow["t_tien"].ToString().Trim(), out tientmp);
                                empRow["t_tien"] = (-(tientmp));
                            }
                            if (dtMaster.Columns.Contains("t_tt"))
                            {
                                decimal t_ttmp = 0;
                                decimal.TryParse(empRow["t_tt"].ToString().Trim(), out t_ttmp);
                                empRow["t_tt"] = (-(t_ttmp));
                            }
                            if (dtMaster.Columns.Contains("t_thue"))
                            {
                                decimal t_tmp = 0;
                                decimal.TryParse(empRow["t_thue"].ToString().Trim(), out t_tmp);
                                empRow["t_thue"] = (-(t_tmp));
                            }
                            if (dtMaster.Columns.Contains("t_ck"))
                            {
                                decimal t_ckout = 0;
                                decimal.TryParse(empRow["t_ck"].ToString().Trim(), out t_ckout);
                                empRow["t_ck"] = (-(t_ckout));
                            }

                        }
                    }
                }
                // Copied after the sign flip, so it carries the final signed amount.
                empRow["t_tien_1"] = empRow["t_tien"];
                // In preview mode partner 1 records the voucher(s) being adjusted or replaced. The
                // stt_rec_dc column exists because CreateStruct adds it under the same condition.
                // PX7 is not handled in the st 3 chain.
                if (EInfo.IsPreview == 1 && EInfo.Partner == 1)
                {
                    if (st == 3)
                    {
                        if (EInvoiceProcessor.VoucherCode == "HD7" && TablePH.Columns.Contains("stt_rec_dc"))
                            empRow["stt_rec_dc"] = TablePH.Rows[0]["stt_rec_dc"];
                        else if ((EInvoiceProcessor.VoucherCode == "HD3" || EInvoiceProcessor.VoucherCode == "PNF" || EInvoiceProcessor.VoucherCode == "HD8") && TablePH.Columns.Contains("stt_rec_hdb"))
                            empRow["stt_rec_dc"] = TablePH.Rows[0]["stt_rec_hdb"];
                        else if ((EInvoiceProcessor.VoucherCode == "HD4" || EInvoiceProcessor.VoucherCode == "HD5" || EInvoiceProcessor.VoucherCode == "HDR") && TableCT.Columns.Contains("stt_rec_hdb"))
                        {
                            // HD4, HD5 and HDR collect the distinct non-blank stt_rec_hdb values
                            // from the lines. For example, "A", "B", "A" gives "A;B".
                            var list_stt_rec_hdb = TableCT.Rows.Cast<DataRow>().Where(x => x["stt_rec_hdb"].ToString().Trim() != "").Select(x => x["stt_rec_hdb"].ToString().Trim()).Distinct().ToList();

                            if (list_stt_rec_hdb.Count() != 0)
                                empRow["stt_rec_dc"] = string.Join(";", list_stt_rec_hdb);
                        }
                    }
                    else if (st == 4)
                    {
                        if (TablePH.Columns.Contains("stt_rec_tt0"))
                        {
                            empRow["stt_rec_dc"] = TablePH.Rows[0]["stt_rec_tt0"];
                        }
                    }
                }



                // int.Parse throws FormatException when option M_READ_FC is not an integer. 0
                // gives false and any other number gives true.
                int rou = int.Parse(((object)DalnoLio.StartupBase.SysObj.GetOption("M_READ_FC")).ToString().Trim());
                EInvoiceProcessor.M_READ_FC = rou.Equals(0) ? false : true;
                object[] arr = new object[] { M_READ_LAN, EInvoiceProcessor.DsTrans.Tables["TableNTInfo"].Rows, ma_nt0.Trim().Equals("") ? "VND" : ma_nt0,
                    Convert.ToDouble(empRow["t_tt"].ToString()), M_READ_FC };
                // Any language value other than "V" makes the second reading use "V".
                string Nguyen_lan = M_READ_LAN.Equals("V") ? "E" : "V";
                object[] arr_Nguyen_lan = new object[] { Nguyen_lan, EInvoiceProcessor.DsTrans.Tables["TableNTInfo"].Rows, ma_nt0.Trim().Equals("") ? "VND" : ma_nt0,
                    Convert.ToDouble(empRow["t_tt"].ToString()), M_READ_FC };
                empRow["t_tt_in_word"] = EInvoiceProcessor.CallModule("LorlaNor.dll;LorlaNor.DocSo;Read", arr).ToString();
                empRow["t_tt_in_word2"] = EInvoiceProcessor.CallModule("LorlaNor.dll;LorlaNor.DocSo;Read", arr_Nguyen_lan).ToString();
                // The master row joins dtMaster only after every field, including the word
                // columns, has been set. The INVOICES step below edits it in place through
                // Rows[0].
                dtMaster.Rows.Add(empRow);
                #region INVOICES MUA VAO
                // For INVOICES, the buyer fields are adjusted according to loai_kh. Values other
                // than "0" and "1" leave them unchanged.
                if (EInvoiceProcessor.Type_HD.Equals("INVOICES"))
                {
                    string tmp_loai_kh_hddt = dtMaster.Rows[0]["loai_kh"].ToString().Trim();
                    switch (tmp_loai_kh_hddt)
                    {
                        case "0":
                            // lay ong_ba de dien thay ten_kh bat buoc
                            dtMaster.Rows[0]["ten_kh"] = dtMaster.Rows[0]["ten_kh_thue"].ToString().Trim();
                            // For loai_kh "0", ten_kh was just replaced by ten_kh_thue. When a
                            // non-blank ong_ba equals that value, ten_kh is emptied: ong_ba "X"
                            // with ten_kh_thue "X" gives an empty ten_kh.
                            if(!dtMaster.Rows[0]["ong_ba"].ToString().Trim().Equals(string.Empty))
                            {
                                // truong hop khong nhap ten_kh_thue 
                                if (dtMaster.Rows[0]["ong_ba"].ToString().Trim() == dtMaster.Rows[0]["ten_kh_thue"].ToString().Trim())
                                {
                                    dtMaster.Rows[0]["ten_kh"] = string.Empty;
                                }
                            }
                            break;
                        case "1":
                            string tmp_ma_so_thue_hddt = dtMaster.Rows[0]["ma_so_thue"].ToString().Trim();
                            // For loai_kh "1", a tax number of "-" is always emptied. ten_kh is
                            // emptied too when a non-blank ong_ba equals it.
                            if (tmp_ma_so_thue_hddt.Equals("-"))
                            {
                                if (dtMaster.Rows[0]["ong_ba"].ToString().Trim().Equals(string.Empty))
                                {
                                    dtMaster.Rows[0]["ma_so_thue"] = string.Empty;
                                }
                                else
                                {
                                    if (dtMaster.Rows[0]["ten_kh"].ToString().Trim() == dtMaster.Rows[0]["ong_ba"].ToString().Trim())
                                    {

                                        dtMaster.Rows[0]["ten_kh"] = string.Empty;
                                        dtMaster.Rows[0]["ma_so_thue"] = string.Empty;

                                    }
                                    else
                                    {
                                        dtMaster.Rows[0]["ma_so_thue"] = string.Empty;
                                    }
                                }
                            }
                            break;
                    }
                }
                #endregion
            }
            // Each step receives the previous step's result. DataCustomize2 must run while data
            // still has Master and detail, which is why it comes before the partner-7 reshaping.
            data = DataCustomize(data, dsFilter);
            if (M_MUTI_TAX_HDDT == "1")
                data = PrepareDataTax(data, st);
            // Adds one discount row per tax rate to each master row's detail rows. It runs only
            // for INVOICES with M_MUTI_TAX_HDDT "1" and M_THEM_CK_HDDT "2".
            if (M_MUTI_TAX_HDDT == "1" && M_THEM_CK_HDDT == "2" && Type_HD == "INVOICES")
            {
                data = PrepareDataTaxBeforeDiscount(data);
                // New rows are collected in a clone and appended after the loop. This keeps them
                // out of the sums for later master rows, and a DataRow cannot belong to two
                // tables.
                DataTable dt_tmp = data.Tables[1].Clone();
                foreach (DataRow dr in data.Tables[0].Rows)
                {
                    string tmpStt_rec = dr["key"].ToString().Trim();
                    DataTable tmpDT = data.Tables[1].Clone(); ; //de khai bao cau truc table phu ban dau
                    // Copies this master row's detail rows into a scratch table with the same
                    // schema.
                    data.Tables[1].AsEnumerable().Where(x => x.Field<string>("key") == tmpStt_rec).CopyToDataTable(tmpDT, LoadOption.PreserveChanges);
                    // Blank discounts become 0 so that Sum(ck) below adds numbers.
                    foreach (DataRow x in tmpDT.Rows)
                    {
                        decimal ck = 0;
                        decimal.TryParse(x["ck"].ToString(), out ck);
                        x["ck"] = ck;
                    }
                    // Each query groups rows by one exact rate: 0, 3.5, 5, 7, 8, 10, -1 or -2. The
                    // casts throw on a null thue_suati, so every detail row for this key needs a
                    // decimal rate at this point.
                    var thue0 = from row in tmpDT.Select()
                                where (decimal)row["thue_suati"] == 0
                                select row;
                    var thue5 = from row in tmpDT.Select()
                                where (decimal)row["thue_suati"] == (decimal)3.5
                                select row;
                    var thue10 = from row in tmpDT.Select()
                                 where (decimal)row["thue_suati"] == 5
                                 select row;
                    var thue7 = from row in tmpDT.Select()
                                where (decimal)row["thue_suati"] == 7
                                select row;

                    var thue8 = from row in tmpDT.Select()
                                where (decimal)row["thue_suati"] == 8
                                select row;

                    var thue10_ = from row in tmpDT.Select()
                                  where (decimal)row["thue_suati"] == 10
                                  select row;
                    var thuekct = from row in tmpDT.Select()
                                  where (decimal)row["thue_suati"] == -1
                                  select row;
                    var thuektnt = from row in tmpDT.Select()
                                   where (decimal)row["thue_suati"] == -2
                                   select row;
                    int round_1 = int.Parse(((object)DalnoLio.StartupBase.SysObj.GetSysVar("M_ROUND")).ToString().Trim());
                    if (EInvoiceProcessor.BaseCurrencyCode != dr["ma_nt"].ToString().Trim() && EInvoiceProcessor.M_RELEASED_FC == "1")
                        round_1 = int.Parse(((object)DalnoLio.StartupBase.SysObj.GetSysVar("M_ROUND_NT")).ToString().Trim());
                    // Per rate, tien and ck both hold Sum(ck), and thue is Sum(thue) -
                    // Sum(thue_sau_ck_tmp). For example, rate 10 lines with ck 30 and 20, thue 100
                    // and thue_sau_ck_tmp 95 give tien = ck = 50 and thue = 5. The detail table
                    // must have a thue_sau_ck_tmp column by now.
                    if (thue0.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        // The name is chosen with the same gc_thue and M_TEN_CK rule as the single
                        // discount row. Here the value is read from the master row.
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = 0;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = 0"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = 0"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 0"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        // Partners listed in NCC635 mark every split discount row with
                        // GetTinhChat("3").
                        if (NCC635.Any(x => x == EInfo.Partner))
                        {
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        }    
                        // Case vnpt
                        if (EInfo.Partner == 1)
                        {
                            // Partner 1 also stores t_tt as discount plus tax for the 0, 5, 10, -1
                            // and -2 groups, but not for 3.5, 7 or 8.
                            if (dt_tmp.Columns.Contains("t_tt"))
                                datarowdetail["t_tt"] = tiencktmp + c_thue_sau_ck;
                        }
                        // A group whose discounts sum to 0 adds no row.
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                        
                    }
                    if (thue5.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = 3.5;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = 3.5"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = 3.5"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 3.5"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner)) datarowdetail["xu_ly"] = GetTinhChat("3");

                        // Partner 5 zeroes quantity and price on the 3.5 and 7 groups only.
                        if (EInfo.Partner == 5)
                        {
                            datarowdetail["so_luong"] = 0;
                            datarowdetail["gia"] = 0;
                        }
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                    if (thue10.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = 5;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = 5"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = 5"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 5"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner))
                        {
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        }    
                        // Case vnpt
                        if (EInfo.Partner == 1)
                        {
                            if (dt_tmp.Columns.Contains("t_tt"))
                                datarowdetail["t_tt"] = tiencktmp + c_thue_sau_ck;
                        }
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                    if (thue7.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = 7;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = 7"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = 7"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 7"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner)) datarowdetail["xu_ly"] = GetTinhChat("3");
                        if (EInfo.Partner == 5)
                        {
                            datarowdetail["so_luong"] = 0;
                            datarowdetail["gia"] = 0;
                        }
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                    if (thue8.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = 8;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = 8"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = 8"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 8"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner))
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                    if (thue10_.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = 10;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = 10"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = 10"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = 10"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner))
                        {
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        }    
                        // Case vnpt
                        if (EInfo.Partner == 1)
                        {
                            if (dt_tmp.Columns.Contains("t_tt"))
                                datarowdetail["t_tt"] = tiencktmp + c_thue_sau_ck;
                        }
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                    if (thuekct.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = -1;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = -1"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = -1"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = -1"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner))
                        {
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        }    
                        // Case vnpt
                        if (EInfo.Partner == 1)
                        {
                            if (dt_tmp.Columns.Contains("t_tt"))
                                datarowdetail["t_tt"] = tiencktmp + c_thue_sau_ck;

                        }
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                    if (thuektnt.Count() > 0)
                    {
                        DataRow datarowdetail = dt_tmp.NewRow();
                        if (M_TEN_CK == "1" && TablePH.Columns.Contains("gc_thue") && dr["gc_thue"].ToString().Trim() != "")
                            datarowdetail["ten_vt"] = dr["gc_thue"].ToString().Trim();
                        else
                            datarowdetail["ten_vt"] = "(Chiết khấu)";
                        datarowdetail["key"] = tmpStt_rec;
                        datarowdetail["thue_suati"] = -2;
                        decimal tiencktmp = Convert.ToDecimal(tmpDT.Compute("Sum(ck)", "thue_suati = -2"));
                        decimal thuectmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue)", "thue_suati = -2"));
                        decimal thuechkckmp = Convert.ToDecimal(tmpDT.Compute("Sum(thue_sau_ck_tmp)", "thue_suati = -2"));
                        datarowdetail["tien"] = tiencktmp;
                        datarowdetail["ck"] = tiencktmp;
                        decimal c_thue_sau_ck = thuectmp - thuechkckmp;
                        datarowdetail["thue"] = c_thue_sau_ck;
                        if (NCC635.Any(x => x == EInfo.Partner))
                        {
                            datarowdetail["xu_ly"] = GetTinhChat("3");
                        }    
                        // Case vnpt
                        if (EInfo.Partner == 1)
                        {
                            if (dt_tmp.Columns.Contains("t_tt"))
                                datarowdetail["t_tt"] = tiencktmp + c_thue_sau_ck;
                        }
                        if (tiencktmp != 0)
                            dt_tmp.Rows.Add(datarowdetail);
                    }
                }
                foreach (DataRow dr in dt_tmp.Rows)
                {
                    // ItemArray copies the values into a fresh row of the detail table.
                    data.Tables[1].Rows.Add(dr.ItemArray);
                }
            }
            if (EInfo.Partner == 5)
                data = PrepareDataMInvoice2(data);
            data = DataCustomize2(data, dsFilter);
            // Partner 7 with st 2, 3 or 4 replaces data with the reshaped set. The hook and final
            // steps below then receive that set instead of Master and detail.
            if(EInfo.Partner == 7)
            {
                if (st == 2 || st == 3 || st == 4)
                {
                    data = PrepareDataSInvoice(data, st);
                }    
            }    
            // tuy bien goi phan mem khac
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // The hook also receives the status code and voucher code through this dictionary, as
            // the entries "st" and "M_MA_CT".
            dic.Add("st", st.ToString());
            dic.Add("M_MA_CT", EInvoiceProcessor.VoucherCode);
            try
            {
                string path = DalnoLio.StartupBase.SysObj.M_StartUp_Path;
                string assembyName = "SMPHHD0";
                string className = "SMPHHD0";
                string methodName = "CustomizeData";
                object[] parameters = new object[]
                {
                    EInvoiceProcessor.dsSource0,
                    data,
                    dic
                };
                // Calls SMPHHD0.CustomizeData in the startup folder with
                // EInvoiceProcessor.dsSource0, data and dic. Process returns null when the
                // assembly is missing or anything fails, and then data stays as it was.
                object obj = Process(path, assembyName, className, methodName, parameters);
                // A non-null result must be a DataSet, or the cast throws and is logged below.
                if (obj != null)
                {
                    data = (DataSet)obj;
                }

            }
            catch (Exception exception)
            {
                // Only exceptions that escape Process, such as the cast, reach this log. The three
                // final steps run whether or not the hook succeeded.
                GarviDor.ErrorLog.CatchMessage(exception);
            }

            // Dieu chinh hoa don loai 90
            EInvoiceProcessor.DieuChinhLoai90(data);

            // Dieu chinh thue by pass
            EInvoiceProcessor.DieuchinhThueLoai4(data);

            // Cap nhat tinh chat cho mtdh by pass
            EInvoiceProcessor.CapnhatSttTinhchat4(data);
        }
        /// <summary>
        /// Rebuilds the first Master row and the detail rows of ds into a set of seven tables, plus
        /// "metadata" for ISSUE. Values are copied by matching column names. It also reassigns the
        /// static data and dt* fields and returns the new set. ds.Tables["Master"] must have at
        /// least one row.
        /// </summary>
        public static DataSet PrepareDataSInvoice(DataSet ds, int st)
        {
            // Swaps commas for semicolons in the e-mail list. This changes the caller's Master
            // row, not only the copy.
            ds.Tables["Master"].Rows[0]["e_mail"] = ds.Tables["Master"].Rows[0]["e_mail"].ToString().Trim().Replace(',', ';');
            dtGeneralInvoiceInfo = new DataTable("generalInvoiceInfo");
            dtBuyerInfo = new DataTable("buyerInfo");
            dtSellerInfo = new DataTable("sellerInfo");
            dtPayments = new DataTable("payments");
            dtItemInfo = new DataTable("itemInfo");
            dtSummarizeInfo = new DataTable("summarizeInfo");
            dtTaxBreakdowns = new DataTable("taxBreakdowns");

            // The static data now points to the new set, so the old Master and detail are
            // reachable only through ds.
            data = new DataSet();
            data.Tables.Add(dtGeneralInvoiceInfo);
            data.Tables.Add(dtBuyerInfo);
            data.Tables.Add(dtSellerInfo);
            data.Tables.Add(dtPayments);
            data.Tables.Add(dtItemInfo);
            data.Tables.Add(dtSummarizeInfo);
            data.Tables.Add(dtTaxBreakdowns);

            dtGeneralInvoiceInfo.Columns.Add("stt_rec");
            dtGeneralInvoiceInfo.Columns.Add("ma_loai_hd");
            dtGeneralInvoiceInfo.Columns.Add("mau_hddt");
            dtGeneralInvoiceInfo.Columns.Add("so_seri_hddt");
            dtGeneralInvoiceInfo.Columns.Add("ngay_hd");
            dtGeneralInvoiceInfo.Columns.Add("ma_nt");
            dtGeneralInvoiceInfo.Columns.Add("ty_gia", typeof(decimal));
            dtGeneralInvoiceInfo.Columns.Add("trang_thai_dc");
            dtGeneralInvoiceInfo.Columns.Add("trang_thai_tt", typeof(bool));
            dtGeneralInvoiceInfo.Columns.Add("cho_phep_tra_cuu", typeof(bool));
            // These general fields exist only for st 3 and 4, which also produce the note line at
            // the end.
            if (st == 3 || st == 4)
            {
                dtGeneralInvoiceInfo.Columns.Add("so_ct_dc");
                dtGeneralInvoiceInfo.Columns.Add("ngay_ct_dc");
                dtGeneralInvoiceInfo.Columns.Add("ghi_chu_dc");
                dtGeneralInvoiceInfo.Columns.Add("ngay_hddt00");
                dtGeneralInvoiceInfo.Columns.Add("loai_dc");
                dtGeneralInvoiceInfo.Columns.Add("ghi_chu_dc_tt");
            }

            dtBuyerInfo.Columns.Add("ong_ba");
            dtBuyerInfo.Columns.Add("ten_kh");
            dtBuyerInfo.Columns.Add("ma_so_thue");
            dtBuyerInfo.Columns.Add("dia_chi");
            dtBuyerInfo.Columns.Add("dien_thoai");
            dtBuyerInfo.Columns.Add("e_mail");
            dtBuyerInfo.Columns.Add("ten_nh");
            dtBuyerInfo.Columns.Add("tk_nh");

            dtSellerInfo.Columns.Add("ten_ng_ban");
            dtSellerInfo.Columns.Add("ma_so_thue_ng_ban");
            dtSellerInfo.Columns.Add("dia_chi_ng_ban");
            dtSellerInfo.Columns.Add("dien_thoai_ng_ban");
            dtSellerInfo.Columns.Add("e_mail_ng_ban");
            dtSellerInfo.Columns.Add("ten_nh_ng_ban");
            dtSellerInfo.Columns.Add("tk_nh_ng_ban");

            dtPayments.Columns.Add("hinh_thuc_tt");

            dtItemInfo.Columns.Add("stt", typeof(int));
            dtItemInfo.Columns.Add("xu_ly", typeof(int));
            dtItemInfo.Columns.Add("ma_vt");
            dtItemInfo.Columns.Add("ten_vt");
            dtItemInfo.Columns.Add("dvt");
            dtItemInfo.Columns.Add("gia", typeof(decimal));
            dtItemInfo.Columns.Add("so_luong", typeof(decimal));
            dtItemInfo.Columns.Add("tien", typeof(decimal));
            dtItemInfo.Columns.Add("thue_suati", typeof(decimal));
            dtItemInfo.Columns.Add("thue", typeof(decimal));
            // tl_ck and ck default to 0, so rows added without them, such as the note line, hold 0
            // rather than null.
            var tmp_tl_ck = new DataColumn("tl_ck", typeof(decimal));
            tmp_tl_ck.DefaultValue = 0;
            dtItemInfo.Columns.Add(tmp_tl_ck);
            var tmp2 = new DataColumn("ck", typeof(decimal));
            tmp2.DefaultValue = 0;
            dtItemInfo.Columns.Add(tmp2);
            dtItemInfo.Columns.Add("tang_giam", typeof(bool));
            dtItemInfo.Columns.Add("t_thue_dc", typeof(decimal));


            dtSummarizeInfo.Columns.Add("t_tien", typeof(decimal));
            dtSummarizeInfo.Columns.Add("t_tien_1", typeof(decimal));
            dtSummarizeInfo.Columns.Add("t_thue", typeof(decimal));
            dtSummarizeInfo.Columns.Add("t_tt", typeof(decimal));
            dtSummarizeInfo.Columns.Add("t_tt_in_word");
            dtSummarizeInfo.Columns.Add("t_ck", typeof(decimal));
            dtSummarizeInfo.Columns.Add("thue_suat", typeof(decimal));
            // For st 3, the summary flags are set to true and ck_dc to 0 further down, whatever
            // the Master values were.
            if (st.Equals(3))
            {
                dtSummarizeInfo.Columns.Add("total_amount_pos", typeof(bool));
                dtSummarizeInfo.Columns.Add("total_tax_amount_pos", typeof(bool));
                dtSummarizeInfo.Columns.Add("thue_am_duong", typeof(bool));
                dtSummarizeInfo.Columns.Add("ck_dc", typeof(decimal));
                dtSummarizeInfo.Columns.Add("ck_am_duong", typeof(bool));
            }

            dtTaxBreakdowns.Columns.Add("thue_suat", typeof(decimal));
            dtTaxBreakdowns.Columns.Add("t_tien", typeof(decimal));
            dtTaxBreakdowns.Columns.Add("t_thue", typeof(decimal));

            // For ISSUE, each metadata row has a fixed numeric id, a field key, the value, a type
            // of "text" or "date", a display label and two false flags. Missing source columns
            // give empty text.
            if (Type_HD.Equals("ISSUE"))
            {
                dtMetadata = new DataTable("metadata");
                data.Tables.Add(dtMetadata);
                dtMetadata.Columns.Add("thong_tin_1");
                dtMetadata.Columns.Add("thong_tin_2");
                dtMetadata.Columns.Add("thong_tin_3");
                dtMetadata.Columns.Add("thong_tin_4");
                dtMetadata.Columns.Add("thong_tin_5");
                dtMetadata.Columns.Add("thong_tin_6", typeof(bool));
                dtMetadata.Columns.Add("thong_tin_7", typeof(bool));
                dtMetadata.Columns.Add("thong_tin_8");

                DataRow mf = dtMetadata.NewRow();
                mf["thong_tin_1"] = 1721;
                mf["thong_tin_2"] = "commandNo";
                string tmpmf = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("so_lenhdd"))
                {
                    tmpmf = ds.Tables["Master"].Rows[0]["so_lenhdd"].ToString().Trim();
                }
                mf["thong_tin_3"] = tmpmf;
                mf["thong_tin_4"] = "text";
                mf["thong_tin_5"] = "Căn cứ lệnh điều động số";
                mf["thong_tin_6"] = false;
                mf["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mf);
                //
                DataRow mg = dtMetadata.NewRow();
                mg["thong_tin_1"] = 1722;
                // The date row keeps its value in thong_tin_8 as ISO 8601 with UTC offset and
                // leaves thong_tin_3 empty. A blank source date leaves thong_tin_8 null.
                mg["thong_tin_2"] = "commandDate";
                DateTime tmpdatemg;
                tmpdatemg = new DateTime();
                if (ds.Tables["Master"].Columns.Contains("ngay_lenhdd"))
                {
                    if (!string.IsNullOrEmpty(ds.Tables["Master"].Rows[0]["ngay_lenhdd"].ToString().Trim()))
                    {
                        tmpdatemg = DateTime.Parse(ds.Tables["Master"].Rows[0]["ngay_lenhdd"].ToString().Trim());
                        mg["thong_tin_8"] = tmpdatemg.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    }
                }
                mg["thong_tin_4"] = "date";
                mg["thong_tin_5"] = "Ngày điều động";
                mg["thong_tin_6"] = false;
                mg["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mg);
                //
                DataRow mh = dtMetadata.NewRow();
                mh["thong_tin_1"] = 1723;
                mh["thong_tin_2"] = "commandOf";
                string tmpmh = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("cua_lenhdd"))
                {
                    tmpmh = ds.Tables["Master"].Rows[0]["cua_lenhdd"].ToString().Trim();
                }
                mh["thong_tin_3"] = tmpmh;
                mh["thong_tin_4"] = "text";
                mh["thong_tin_5"] = "Của";
                mh["thong_tin_6"] = false;
                mh["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mh);
                //
                DataRow mi = dtMetadata.NewRow();
                mi["thong_tin_1"] = 1724;
                mi["thong_tin_2"] = "commandDes";
                string tmpmi = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("viec_lenhdd"))
                {
                    tmpmi = ds.Tables["Master"].Rows[0]["viec_lenhdd"].ToString().Trim();
                }
                mi["thong_tin_3"] = tmpmi;
                mi["thong_tin_4"] = "text";
                mi["thong_tin_5"] = "Về việc";
                mi["thong_tin_6"] = false;
                mi["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mi);
                //
                DataRow mj = dtMetadata.NewRow();
                mj["thong_tin_1"] = 1725;
                mj["thong_tin_2"] = "contractNo";
                string tmpmj = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("hd_lenhdd"))
                {
                    tmpmj = ds.Tables["Master"].Rows[0]["hd_lenhdd"].ToString().Trim();
                }
                mj["thong_tin_3"] = tmpmj;
                mj["thong_tin_4"] = "text";
                mj["thong_tin_5"] = "Hợp đồng số";
                mj["thong_tin_6"] = false;
                mj["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mj);
                //
                DataRow mk = dtMetadata.NewRow();
                mk["thong_tin_1"] = 1726;
                mk["thong_tin_2"] = "vehicle";
                string tmpmk = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("phuong_tien_lenhdd"))
                {
                    tmpmk = ds.Tables["Master"].Rows[0]["phuong_tien_lenhdd"].ToString().Trim();
                }
                mk["thong_tin_3"] = tmpmk;
                mk["thong_tin_4"] = "text";
                mk["thong_tin_5"] = "Phương tiện vận chuyển";
                mk["thong_tin_6"] = false;
                mk["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mk);
                //
                DataRow ml = dtMetadata.NewRow();
                ml["thong_tin_1"] = 1727;
                ml["thong_tin_2"] = "exportAt";
                string tmpml = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("tenkho_x_lenhdd"))
                {
                    tmpml = ds.Tables["Master"].Rows[0]["tenkho_x_lenhdd"].ToString().Trim();
                }
                ml["thong_tin_3"] = tmpml;
                ml["thong_tin_4"] = "text";
                ml["thong_tin_5"] = "Xuất tại kho";
                ml["thong_tin_6"] = false;
                ml["thong_tin_7"] = false;
                dtMetadata.Rows.Add(ml);
                //
                DataRow mm = dtMetadata.NewRow();
                mm["thong_tin_1"] = 1728;
                mm["thong_tin_2"] = "importAt";
                string tmpmm = string.Empty;
                if (ds.Tables["Master"].Columns.Contains("tenkho_n_lenhdd"))
                {
                    tmpmm = ds.Tables["Master"].Rows[0]["tenkho_n_lenhdd"].ToString().Trim();
                }
                mm["thong_tin_3"] = tmpmm;
                mm["thong_tin_4"] = "text";
                mm["thong_tin_5"] = "Nhập tại kho";
                mm["thong_tin_6"] = false;
                mm["thong_tin_7"] = false;
                dtMetadata.Rows.Add(mm);
            }
            DataRow header = dtGeneralInvoiceInfo.NewRow();   // "generalInvoiceInfo"
            DataRow header2 = dtBuyerInfo.NewRow();            // "buyerInfo"
            DataRow header3 = dtPayments.NewRow();             // "payments"
            DataRow header4 = dtSummarizeInfo.NewRow();        // "summarizeInfo"
            DataRow header5 = dtTaxBreakdowns.NewRow();        // "taxBreakdowns"

            // Each Master column is compared with every column of the five target tables. Matching
            // names copy the value from Master row 0, converted to the target column's type; names
            // with no match are dropped.
            foreach (DataColumn dc in ds.Tables["Master"].Columns)
            {
                foreach (DataColumn dcsinvoice1 in dtGeneralInvoiceInfo.Columns)
                {
                    if (dc.ColumnName.Equals(dcsinvoice1.ColumnName))
                    {
                        header[dcsinvoice1.ColumnName] = ds.Tables["Master"].Rows[0][dc.ColumnName];
                    }
                }
                foreach (DataColumn dcsinvoice2 in dtBuyerInfo.Columns)
                {
                    if (dc.ColumnName.Equals(dcsinvoice2.ColumnName))
                    {
                        header2[dcsinvoice2.ColumnName] = ds.Tables["Master"].Rows[0][dc.ColumnName];
                    }
                }
                foreach (DataColumn dcsinvoice3 in dtPayments.Columns)
                {
                    if (dc.ColumnName.Equals(dcsinvoice3.ColumnName))
                    {
                        header3[dcsinvoice3.ColumnName] = ds.Tables["Master"].Rows[0][dc.ColumnName];
                    }
                }
                foreach (DataColumn dcsinvoice4 in dtSummarizeInfo.Columns)
                {
                    if (dc.ColumnName.Equals(dcsinvoice4.ColumnName))
                    {
                        header4[dcsinvoice4.ColumnName] = ds.Tables["Master"].Rows[0][dc.ColumnName];
                    }
                }
                foreach (DataColumn dcsinvoice5 in dtTaxBreakdowns.Columns)
                {
                    if (dc.ColumnName.Equals(dcsinvoice5.ColumnName))
                    {
                        header5[dcsinvoice5.ColumnName] = ds.Tables["Master"].Rows[0][dc.ColumnName];
                    }
                }
            }
            if (st.Equals(3))
            {
                header4["total_amount_pos"] = true;
                header4["total_tax_amount_pos"] = true;
                header4["thue_am_duong"] = true;
                header4["ck_dc"] = 0;
                header4["ck_am_duong"] = true;
            }
            // The summary row must be in its table before the detail loop, because each item reads
            // dtSummarizeInfo.Rows[0]["thue_suat"].
            dtSummarizeInfo.Rows.Add(header4);
            // Detail

            int i = 0;
            // i follows dr's position, so Rows[i] is the same row as dr.
            foreach (DataRow dr in ds.Tables["detail"].Rows)
            {
                DataRow dr1 = dtItemInfo.NewRow();
                foreach (DataColumn dc in ds.Tables["detail"].Columns)
                {
                    foreach (DataColumn dcItem in dtItemInfo.Columns)
                    {
                        if (dc.ColumnName.Equals(dcItem.ColumnName))
                        {
                            // tl_ck and ck are parsed, and blank or non-numeric values become 0.
                            // Other matching columns are copied as they are.
                            if (dcItem.ColumnName.Equals("tl_ck") || dcItem.ColumnName.Equals("ck"))
                            {
                                decimal tl_ck = 0;
                                decimal.TryParse(ds.Tables["detail"].Rows[i][dc.ColumnName].ToString(), out tl_ck);
                                dr1[dcItem.ColumnName] = tl_ck;
                            }
                            else
                                dr1[dcItem.ColumnName] = ds.Tables["detail"].Rows[i][dc.ColumnName];
                        }

                    }
                }
                // Every item's rate is replaced by the invoice-level thue_suat, whatever its own
                // line rate was.
                dr1["thue_suati"] = dtSummarizeInfo.Rows[0]["thue_suat"];
                // For st 3 each item also carries the invoice tax total, and ISSUE items get tax
                // 0.
                if (st == 3) dr1["t_thue_dc"] = dtSummarizeInfo.Rows[0]["t_thue"];
                if (Type_HD.Equals("ISSUE")) dr1["thue"] = 0;
                i++;
                dtItemInfo.Rows.Add(dr1);
            }
            // The seller row has only empty strings.
            var bh = dtSellerInfo.NewRow();
            bh["ten_ng_ban"] = "";
            bh["ma_so_thue_ng_ban"] = "";
            bh["dia_chi_ng_ban"] = "";
            bh["dien_thoai_ng_ban"] = "";
            bh["e_mail_ng_ban"] = "";
            bh["ten_nh_ng_ban"] = "";
            bh["tk_nh_ng_ban"] = "";

            // The remaining single-row tables get their rows only now, after all copying is done.
            dtGeneralInvoiceInfo.Rows.Add(header);
            dtBuyerInfo.Rows.Add(header2);
            dtSellerInfo.Rows.Add(bh);
            dtPayments.Rows.Add(header3);
            dtTaxBreakdowns.Rows.Add(header5);

            string runscript = string.Empty;
            if (st == 3 || st == 4)
            {
                // ParseExact expects exactly "yyyy-MM-dd", which is the format PrepareData writes
                // for partner 7. Any other value, including an empty one, throws FormatException.
                DateTime time_tmp = DateTime.ParseExact(ds.Tables["Master"].Rows[0]["ngay_ct_dc"].ToString().Trim()
                    , "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                string sohoadon = ds.Tables["Master"].Rows[0]["so_ct_dc"].ToString().Trim();
                // The date is shown as day/month/year, and Replace forces "/" whatever the
                // culture's date separator.
                string ngayhoadon = time_tmp.ToString("dd/MM/yyyy").Replace('-', '/');
                switch (st)
                {
                    case 3:
                        // loai_dc "1" gives the increase text when dc_tgiam_sinvoice is "1", and
                        // the decrease text otherwise. Any other loai_dc gives the
                        // information-adjustment text.
                        if (dtGeneralInvoiceInfo.Rows[0]["loai_dc"].ToString().Trim().Equals("1"))
                        {
                            runscript = string.Format("Hóa đơn điều chỉnh tăng/giảm cho hóa đơn điện tử số {0} lập ngày {1}", sohoadon, ngayhoadon);
                            if (dc_tgiam_sinvoice.Equals("1"))
                            {
                                // tang
                                runscript = string.Format("Hóa đơn điều chỉnh tăng cho hóa đơn điện tử số {0} lập ngày {1}", sohoadon, ngayhoadon);
                            }
                            else
                            {
                                runscript = string.Format("Hóa đơn điều chỉnh giảm cho hóa đơn điện tử số {0} lập ngày {1}", sohoadon, ngayhoadon);
                            }
                        }
                        else
                        {
                            runscript = string.Format("Hóa đơn điều chỉnh thông tin cho hóa đơn điện tử số {0} lập ngày {1}", sohoadon, ngayhoadon);
                        }
                        break;
                    case 4:
                        // st 4 always gets the replacement text.
                        runscript = string.Format("Hóa đơn thay thế cho hóa đơn điện tử số {0} lập ngày {1}", sohoadon, ngayhoadon);
                        break;
                }
                if (!string.IsNullOrEmpty(runscript))
                {
                    // The text becomes an extra item after the last line, with stt i + 1, xu_ly
                    // GetTinhChat("2") and tax 0. Its amount and rate stay null.
                    DataRow drtmp = dtItemInfo.NewRow();
                    drtmp["stt"] = i + 1;
                    drtmp["ten_vt"] = runscript;
                    drtmp["xu_ly"] = GetTinhChat("2");
                    drtmp["thue"] = 0;
                    dtItemInfo.Rows.Add(drtmp);
                }

            }
            return data;
        }
        /// <summary>
        /// Loads path\assembyName.dll and finds the type named assembyName.className, so the
        /// namespace must equal the assembly name. It then creates an instance with a public
        /// parameterless constructor and calls the named instance method. It returns the method's
        /// result, or null when the file is missing or any step throws.
        /// </summary>
        public static object Process(string path, string assembyName, string className, string methodName, object[] parameters)
        {
            object result = null;
            MethodInfo mi = null;
            ConstructorInfo ci = null;
            Type objType = null;
            object obj = null;
            Type[] paraTypes = null;
            try
            {
                // When the file is missing, a line with the current time and the file name is
                // appended to assembly_log.txt in the same folder, and no exception is raised.
                if (!File.Exists(path + "\\" + assembyName + ".dll"))
                {
                    using (StreamWriter sw = new StreamWriter(path + "\\assembly_log.txt", true))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + assembyName + ".dll is not exist.");
                    }
                    return null;
                }
                // GetType returns null for an unknown type. The next use then throws, which the
                // empty catch turns into a null result.
                objType = System.Reflection.Assembly.LoadFrom(path + "\\" + assembyName + ".dll").GetType(assembyName + "." + className);
                // One slot per parameter; GetUpperBound(0) + 1 is the array length.
                paraTypes = new Type[parameters.GetUpperBound(0) + 1];
                int i = 0;
                foreach (object param in parameters)
                {
                    // A null parameter leaves its type slot null. GetMethod then throws
                    // ArgumentNullException, so the call yields null.
                    if (null != param)
                    {
                        paraTypes[i] = param.GetType();
                    }
                    i++;
                }
                // The method is matched by the runtime types of the arguments. A target declared
                // with different parameter types, such as a base class, is not found.
                mi = objType.GetMethod(methodName, paraTypes);
                ci = objType.GetConstructor(Type.EmptyTypes);
                obj = ci.Invoke(null);
                // Exceptions thrown inside the called method are also swallowed, so failures
                // cannot be told apart from a null return.
                result = mi.Invoke(obj, parameters);
            }
            catch (Exception)
            {
            }
            finally
            {
                mi = null;
                ci = null;
                obj = null;
                objType = null;
                paraTypes = null;
            }
            return result;
        }
        /// <summary>
        /// Adds the header and line columns listed in options M_INV_CUS_PH and M_INV_CUS_CT to
        /// Master and detail, and copies their values. It then sets mau_hddt, so_seri_hddt and
        /// so_ct_hddt. Master Rows[0] must exist.
        /// </summary>
        private static DataSet DataCustomize(DataSet data0, DataSet dsFilter)
        {
            string invoices_master = ((object)DalnoLio.StartupBase.SysObj.GetOption("M_INV_CUS_PH")).ToString().Trim();
            string invoices_detail = ((object)DalnoLio.StartupBase.SysObj.GetOption("M_INV_CUS_CT")).ToString().Trim();
            // Split on ';' returns one entry even for empty text. The != string.Empty checks below
            // stop an empty option from being used as a column name.
            string[] arr_invoices_master = invoices_master.Split(';');
            string[] arr_invoices_detail = invoices_detail.Split(';');
            //Kiem tra field tu PH
            if (arr_invoices_master.Count() > 0 && invoices_master != string.Empty)
            {
                if (data0.Tables.Contains("Master"))
                {
                    //Add field vao data
                    foreach (string x in arr_invoices_master)
                    {
                        if (!data0.Tables["Master"].Columns.Contains(x))
                        {
                            // The source column must exist. Columns[x] returns null for an unknown
                            // or empty name, so .DataType throws NullReferenceException, as it
                            // also does for the empty entry from a trailing ';'.
                            Type columnType = dsFilter.Tables[0].Columns[x].DataType;
                            data0.Tables["Master"].Columns.Add(x, columnType);
                        }
                    }
                    for (int i = 0; i < data0.Tables["Master"].Rows.Count; i++)
                    {
                        foreach (string x in arr_invoices_master)
                        {
                            if (data0.Tables["Master"].Columns.Contains(x))
                            {
                                List<DataRow> baseOrdersQuery = new List<DataRow>();

                                // The value is taken from the first header row whose stt_rec
                                // matches the Master row's, after trimming both.
                                baseOrdersQuery = (from order in dsFilter.Tables[0].Select()
                                                   where order["stt_rec"].ToString().Trim() == data0.Tables["Master"].Rows[i]["stt_rec"].ToString().Trim()
                                                   select order).ToList();
                                if (baseOrdersQuery.Count > 0)
                                    data0.Tables["Master"].Rows[i][x] = baseOrdersQuery.FirstOrDefault()[x];
                            }
                        }
                    }

                }
            }
            //Kiem tra field tu CT
            if (arr_invoices_detail.Count() > 0 && invoices_detail != string.Empty)
            {
                if (data0.Tables.Contains("detail"))
                {
                    int row_table_detail = data0.Tables["detail"].Rows.Count;
                    //Add field vao data
                    foreach (string x in arr_invoices_detail)
                    {
                        if (!data0.Tables["detail"].Columns.Contains(x))
                        {
                            Type columnType = dsFilter.Tables[1].Columns[x].DataType;
                            data0.Tables["detail"].Columns.Add(x, columnType);
                        }
                    }
                    // Copies by position: detail row i takes line row i. This works because
                    // dtDetail starts with the source lines in order. Extra rows past the line
                    // count keep null.
                    for (int i = 0; i < row_table_detail; i++)
                    {
                        foreach (string x in arr_invoices_detail)
                        {
                            if (i <= dsFilter.Tables[1].Rows.Count - 1)
                                data0.Tables["detail"].Rows[i][x] = dsFilter.Tables[1].Rows[i][x];
                        }
                    }

                }
            }

            if (!data0.Tables["Master"].Columns.Contains("mau_hddt"))
            {
                Type columnType = dsFilter.Tables[0].Columns["mau_hddt"].DataType;

                data0.Tables["Master"].Columns.Add("mau_hddt", columnType);
            }
            // Overwrites the form and serial values from PrepareData with
            // EInvoiceProcessor.pattern and serial. The columns always exist after CreateStruct,
            // so the add branches above only matter for other data sets.
            data0.Tables["Master"].Rows[0]["mau_hddt"] = EInvoiceProcessor.pattern;
            if (!data0.Tables["Master"].Columns.Contains("so_seri_hddt"))
            {
                Type columnType = dsFilter.Tables[0].Columns["so_seri_hddt"].DataType;

                data0.Tables["Master"].Columns.Add("so_seri_hddt", columnType);
            }
            data0.Tables["Master"].Rows[0]["so_seri_hddt"] = EInvoiceProcessor.serial;
            if (!data0.Tables["Master"].Columns.Contains("so_ct_hddt"))
            {
                Type columnType = dsFilter.Tables[0].Columns["so_ct_hddt"].DataType;
                data0.Tables["Master"].Columns.Add("so_ct_hddt", columnType);
            }
            // The header copy must have an so_ct_hddt column, or this read throws.
            data0.Tables["Master"].Rows[0]["so_ct_hddt"] = dsFilter.Tables[0].Rows[0]["so_ct_hddt"];
            return data0;
        }
        /// <summary>
        /// Applies rules from option M_CUST_HDDT that copy one source column into another, for all
        /// voucher codes or only one. It returns data0 unchanged when the option is empty.
        /// </summary>
        private static DataSet DataCustomize2(DataSet data0, DataSet dsFilter)
        {
            string sql = string.Empty;
            sql = ((object)DalnoLio.StartupBase.SysObj.GetOption("M_CUST_HDDT")).ToString().Trim();
            if (string.IsNullOrEmpty(sql)) return data0;
            // A temporary ma_ct column lets rules match a voucher code. It is removed at the end,
            // even if an earlier step had already added a column with that name.
            if (!data0.Tables["Master"].Columns.Contains("ma_ct"))
                data0.Tables["Master"].Columns.Add("ma_ct");
            if (!data0.Tables["detail"].Columns.Contains("ma_ct"))
                data0.Tables["detail"].Columns.Add("ma_ct");
            // The header copy, named "tbMain", must have stt_rec and ma_ct columns.
            foreach (DataRow dr in data0.Tables["Master"].Rows)
            {
                foreach (DataRow dr1 in dsFilter.Tables["tbMain"].Rows)
                {
                    if (dr["stt_rec"].ToString().Equals(dr1["stt_rec"].ToString()))
                    {
                        dr["ma_ct"] = dr1["ma_ct"];
                        break;
                    }
                }
            }
            // Detail rows are matched by key to lines of "tbDetail". Every match overwrites the
            // value, so the last matching line wins.
            foreach (DataRow dr in data0.Tables["detail"].Rows)
            {
                foreach (DataRow dr1 in dsFilter.Tables["tbDetail"].Rows)
                {
                    if (dr["key"].ToString().Equals(dr1["stt_rec"].ToString()))
                    {
                        dr["ma_ct"] = dr1["ma_ct"];
                    }
                }
            }
            data0.AcceptChanges();
            // Each rule has the form CODE=PH?target:source or CODE=CT?target:source, where CODE is
            // "ALL" or a voucher code. For example, "ALL=PH?ghi_chu0:dien_giai" sets Master
            // ghi_chu0 from the header dien_giai when that value is non-empty. A rule missing '=',
            // '?' or ':' throws IndexOutOfRangeException.
            string[] split_array = sql.Split(';');
            foreach (string x in split_array)
            {
                string loaict = x.Split('=')[0];
                // Anything other than "PH" before '?' is treated as a line rule.
                bool headerORdetail = x.Split('=')[1].Split('?')[0].Equals("PH");
                string columnName = x.Split('=')[1].Split('?')[1].Split(':')[0];
                string columnValue = x.Split('=')[1].Split('?')[1].Split(':')[1];
                // phan master
                if (headerORdetail)
                {
                    // Header rules read the first header row and write Master Rows[0]. The target
                    // column must exist in Master, and the source column in the header.
                    string tmp_value = dsFilter.Tables["tbMain"].Rows[0][columnValue].ToString();
                    if (loaict.Equals("ALL"))
                    {
                        if (!string.IsNullOrEmpty(tmp_value))
                            data0.Tables["Master"].Rows[0][columnName] = (tmp_value);
                    }
                    else if (loaict.Equals(data0.Tables["Master"].Rows[0]["ma_ct"].ToString()))
                    {
                        if (!string.IsNullOrEmpty(tmp_value))
                            data0.Tables["Master"].Rows[0][columnName] = (tmp_value);
                    }
                }
                else
                {
                    // Line rules first rewrite the target column inside "tbDetail" itself. TableCT
                    // is that table, so the static copy keeps the changes after return.
                    foreach (DataRow dr in dsFilter.Tables["tbDetail"].Rows)
                    {
                        if (data0.Tables["detail"].Columns.Contains(columnName) && dsFilter.Tables["tbDetail"].Columns.Contains(columnName) && dsFilter.Tables["tbDetail"].Columns.Contains(columnValue))
                        {
                            string tmp_value = dr[columnValue].ToString();
                            // string.Equals with an object argument matches only a string with the
                            // same text, so a null ma_ct never matches a voucher code.
                            if (loaict.Equals("ALL"))
                            {
                                if (!string.IsNullOrEmpty(tmp_value))
                                    dr[columnName] = (tmp_value);
                            }
                            else if (loaict.Equals(dr["ma_ct"]))
                            {
                                if (!string.IsNullOrEmpty(tmp_value))
                                    dr[columnName] = (tmp_value);
                            }
                        }
                    }
                    dsFilter.Tables["tbDetail"].AcceptChanges();
                    // The target column is then copied into detail by row position. This copy has
                    // no column check, so a rule naming a target missing from either table throws
                    // here.
                    for (int i = 0; i < data0.Tables["detail"].Rows.Count; i++)
                    {
                        if (dsFilter.Tables["tbDetail"].Rows.Count > i)
                            data0.Tables["detail"].Rows[i][columnName] = dsFilter.Tables["tbDetail"].Rows[i][columnName];
                    }
                    data0.Tables["detail"].AcceptChanges();
                }
            }
            // Removes the helper columns so the result keeps the Master and detail schema used by
            // later steps.
            data0.Tables["Master"].Columns.Remove("ma_ct");
            data0.Tables["detail"].Columns.Remove("ma_ct");
            data0.AcceptChanges();
            return data0;
        }
    }
}
