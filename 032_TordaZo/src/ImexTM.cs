/*
 * Imports XML invoice files into a schema copy of a voucher DataSet and turns their amounts into
 * header, detail and per-invoice summary rows. Import keeps the .xml files, maps each one into a
 * fresh clone and merges it. It then picks one of three Calculate methods by ma_ct, shows
 * FrmInvTM, runs UpdatePK1 or UpdatePC1 and uploads the files. Tables[0] gets the header rows of
 * each file, Tables[1] the detail rows, and an optional Tables[2] gets summaries built from
 * Tables[1]. The static Mst_count is written by the Calculate step and read by the Update step, so
 * that order must hold, and static settings on Hddv.Loc and Imex also steer the results.
 */
using Britevex.Windows.Controls;
using Smdmdoc;
using LorlaNor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static Britevex.Windows.Controls.Sys.Data;


namespace TordaZo
{
    /// <summary>
    /// Every member is static, so Mst_count is shared by all imports in the process rather than
    /// held per import.
    /// </summary>
    internal class ImexTM
    {
        /// <summary>
        /// Number of distinct mst_inv values among the detail rows. Calculate_PN2, Calculate_PK1
        /// and Calculate_PC1 set it just before building summaries, and UpdatePC1 and UpdatePK1
        /// read it to decide whether ma_kh is copied into Tables[2]. If a Calculate method returns
        /// before that point, for example when no detail rows remain, the value from an earlier
        /// import stays in place. Example: detail rows from two files that share one mst_inv give
        /// 1.
        /// </summary>
        internal static int Mst_count;
        /// <summary>
        /// Returns a new DataSet filled from the files, or null in any of these cases: ds is null
        /// or has fewer than two tables; no .xml file is given; the detector rejects the hashes or
        /// the invoices; a file cannot be read or maps to no header row; the dialog is not
        /// confirmed. The passed ds only gains the columns added by AddColumn, and its rows never
        /// reach the result.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // Tables[0] and Tables[1] are indexed below without further checks, so two tables are
            // the minimum.
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;
            // Only names ending in .xml, compared without regard to case, are read and hashed. The
            // full filenames array, other extensions included, is still uploaded at the end.
            string[] files = filenames.Where(f => System.IO.Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (files == null || files.Length == 0) return null;
            /*Bổ sung các cột còn thiếu*/
            AddColumn(ds);
            // AddColumn runs on the passed DataSet before cloning, so the clone inherits the added
            // columns. Clone copies tables, columns and constraints but no rows, so from here on
            // ds names an empty copy that only the mapped files fill.
            ds = ds.Clone();
            /*Bỏ khóa chính ở các bảng*/
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;
            // The Detector is built on the still empty clone. The hash check runs next, before any
            // file is mapped, while CheckInvoice and DetectDV are called only after every file has
            // been merged.
            Detector detector = new Detector(ds);
            // One hash per .xml file, in the same order as files, from
            // Sys.Data.GetMD5HashFromFile. If CheckHash rejects the array, the import stops with
            // null before any file is read.
            string[] Hashes = files.Select(x => Sys.Data.GetMD5HashFromFile(x)).ToArray();
            if (!detector.CheckHash(Hashes)) return null;
            foreach (string file in files)
            {
                // Each file is mapped into its own empty clone, so the Mapping for one file never
                // sees rows from earlier files. Its result is merged into ds at the end of the
                // iteration.
                DataSet bt = ds.Clone();
                DataSet inv = Ult.ReadXml(file);
                // A file that Ult.ReadXml cannot turn into a DataSet ends the whole import with
                // null, and the files already merged are discarded with it.
                if (inv == null) return null;
                Mapping m = new Mapping(stt_rec, ma_ct, inv, bt);
                m.Map();
                // A mapping that produces no header row shows message S_21 and aborts the import,
                // so every merged file contributes at least one header row.
                if (bt.Tables[0].Rows.Count == 0)
                {
                    Ult.Msg.Show(MsgCode.S_21, "Dữ liệu mẫu không hợp lệ!");
                    return null;
                }
                // The file is hashed again, and the value is stamped on its first header row and
                // on every detail row. The reconciliation and summary steps in the Calculate
                // methods group by hash_inv to keep each file's rows together.
                string hash = Sys.Data.GetMD5HashFromFile(file);
                DataRow bt_dr = bt.Tables[0].Rows[0];
                // Only the first header row of the file gets hash_inv and supplies the invoice
                // fields copied below. Any further header rows the mapping produced are not
                // stamped.
                bt_dr["hash_inv"] = hash;
                // Detail rows receive the header's invoice fields so that later grouping and
                // summaries can work on Tables[1] alone. The header's dia_chi lands in dia_chi_t.
                foreach (DataRow dr in bt.Tables[1].Rows)
                {
                    dr["hash_inv"] = hash;
                    dr["mst_inv"] = bt_dr["mst_inv"];
                    dr["ten_kh_inv"] = bt_dr["ten_kh_inv"];
                    dr["dia_chi_t"] = bt_dr["dia_chi"];
                    dr["kh_mau_hd"] = bt_dr["kh_mau_hd"];
                    dr["ngay_ct0"] = bt_dr["ngay_ct0"];
                    dr["so_seri0"] = bt_dr["so_seri0"];
                    dr["so_ct0"] = bt_dr["so_ct0"];
                }
                // Tables are paired by name, which holds because bt was cloned from ds.
                // MissingSchemaAction.Ignore drops any column present in bt but absent from ds
                // instead of adding it to ds.
                foreach (DataTable dt in bt.Tables)
                {
                    DataTable ab = ds.Tables[dt.TableName];
                    ab.Merge(dt, true, MissingSchemaAction.Ignore);
                }
            }
            // After the loop Tables[0] holds at least one header row per file. mt_dr, the first of
            // them, is the row that later receives doc_ids and doc_files.
            DataTable mt = ds.Tables[0];
            if (mt.Rows.Count == 0) return null;
            DataRow mt_dr = mt.Rows[0];
            // Invoices are checked only now, after every file is merged, and a failed check
            // returns null before any amount is calculated.
            if (!detector.CheckInvoice()) return null;
            // PK1 and PN9 go to Calculate_PK1, BN1 and PC1 to Calculate_PC1, and every other code
            // to Calculate_PN2. This choice uses the ma_ct argument, while the Calculate and
            // Update methods themselves read Imex.Ma_ct.
            switch (ma_ct)
            {
                case "PK1":
                case "PN9":
                    Calculate_PK1(ds);
                    break;
                case "BN1":
                case "PC1":
                    Calculate_PC1(ds);
                    break;
                default:
                    Calculate_PN2(ds);
                    break;
            }
            // DetectDV runs after the amounts are calculated and before the dialog shows them.
            detector.DetectDV();
            // The dialog receives the same DataSet object that is later returned. The import
            // continues only when ShowDialog returns true, so both false and null end it with
            // null.
            FrmInvTM f = new FrmInvTM();
            f.DataSource = ds;
            if (f.ShowDialog() != true) return null;
            // PK1 and PN9 use UpdatePK1 and every other code uses UpdatePC1, so BN1 and PC1 rejoin
            // the PN2 path here. Both methods read Mst_count as the Calculate call above left it.
            switch (ma_ct)
            {
                case "PK1":
                case "PN9":
                    UpdatePK1(ds);
                    break;
                default:
                    UpdatePC1(ds);
                    break;
            }
            // Each extension is the text after the last underscore of the full name: a_b_inv.xml
            // gives inv.xml, and a name without underscores is returned whole. Underscores in
            // directory names count too. Split always yields at least one element, so the index
            // stays in range.
            string[] file_extension = filenames.Select(x =>
            {
                var ab = x.Split('_');
                return ab[ab.Length - 1];
            }).ToArray();
            // When UploadFiles returns null, doc_ids and doc_files stay unset, but the DataSet is
            // still returned.
            var res = Doc.UploadFiles(stt_rec, ma_ct, filenames, file_extension);
            if (res != null)
            {
                mt_dr["doc_ids"] = res.Doc_Ids;
                mt_dr["doc_files"] = res.Doc_FileNames;
            }
            return ds;
        }
        /// <summary>
        /// Adds each listed column to Tables[0] and Tables[1] only when it is missing. Columns
        /// added without a type are strings, and an existing column keeps its own type. Import
        /// calls this on the passed DataSet before cloning, so that DataSet keeps the new columns
        /// too. The Calculate, Group and Update methods index these names directly.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            DataTable mt = ds.Tables[0];
            DataTable ct = ds.Tables[1];

            if (!mt.Columns.Contains("ma_kh")) mt.Columns.Add("ma_kh");
            if (!mt.Columns.Contains("ten_kh")) mt.Columns.Add("ten_kh");
            if (!mt.Columns.Contains("ten_kh2")) mt.Columns.Add("ten_kh2");
            if (!mt.Columns.Contains("ma_nx")) mt.Columns.Add("ma_nx");
            if (!mt.Columns.Contains("ma_so_thue")) mt.Columns.Add("ma_so_thue");
            if (!mt.Columns.Contains("ten_kh_inv")) mt.Columns.Add("ten_kh_inv");
            if (!mt.Columns.Contains("mst_inv")) mt.Columns.Add("mst_inv");
            if (!mt.Columns.Contains("hash_inv")) mt.Columns.Add("hash_inv");
            if (!mt.Columns.Contains("dia_chi")) mt.Columns.Add("dia_chi");
            // ngay_ct0 is typed DateTime, so any value assigned to it later must convert to
            // DateTime, or the row setter throws.
            if (!mt.Columns.Contains("ngay_ct0")) mt.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!mt.Columns.Contains("kh_mau_hd")) mt.Columns.Add("kh_mau_hd");
            if (!mt.Columns.Contains("so_seri0")) mt.Columns.Add("so_seri0");
            if (!mt.Columns.Contains("so_ct0")) mt.Columns.Add("so_ct0");
            if (!mt.Columns.Contains("t_ck_nt")) mt.Columns.Add("t_ck_nt", typeof(decimal));
            if (!mt.Columns.Contains("t_ck")) mt.Columns.Add("t_ck", typeof(decimal));
            if (!mt.Columns.Contains("t_thue_nt")) mt.Columns.Add("t_thue_nt", typeof(decimal));
            if (!mt.Columns.Contains("t_thue")) mt.Columns.Add("t_thue", typeof(decimal));

            // The detail table mirrors the header's hash_inv, mst_inv, ten_kh_inv, kh_mau_hd and
            // dia_chi_t so that Import can copy them down to every detail row.
            if (!ct.Columns.Contains("hash_inv")) ct.Columns.Add("hash_inv");
            if (!ct.Columns.Contains("mst_inv")) ct.Columns.Add("mst_inv");
            if (!ct.Columns.Contains("ten_kh_inv")) ct.Columns.Add("ten_kh_inv");
            if (!ct.Columns.Contains("dia_chi_t")) ct.Columns.Add("dia_chi_t");
            if (!ct.Columns.Contains("ma_vt_inv")) ct.Columns.Add("ma_vt_inv");
            if (!ct.Columns.Contains("ten_vt_inv")) ct.Columns.Add("ten_vt_inv");
            if (!ct.Columns.Contains("dvt_inv")) ct.Columns.Add("dvt_inv");
            if (!ct.Columns.Contains("dvt")) ct.Columns.Add("dvt");
            if (!ct.Columns.Contains("kh_mau_hd")) ct.Columns.Add("kh_mau_hd");
            if (!ct.Columns.Contains("tchat")) ct.Columns.Add("tchat");
            // The amount columns below come in pairs with and without the _nt suffix. The
            // Calculate methods fill the _nt column from the mapped value and the plain column
            // from the converted value when ma_nt is not Var.M_MA_NT0.
            if (!ct.Columns.Contains("tien_tt")) ct.Columns.Add("tien_tt", typeof(decimal));
            if (!ct.Columns.Contains("ma_thue_i")) ct.Columns.Add("ma_thue_i");
            if (!ct.Columns.Contains("thue_suati")) ct.Columns.Add("thue_suati", typeof(decimal));
            if (!ct.Columns.Contains("tien_truoc_ck")) ct.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!ct.Columns.Contains("so_luong")) ct.Columns.Add("so_luong", typeof(decimal));
            if (!ct.Columns.Contains("gia_nt")) ct.Columns.Add("gia_nt", typeof(decimal));
            if (!ct.Columns.Contains("gia")) ct.Columns.Add("gia", typeof(decimal));
            if (!ct.Columns.Contains("ck_nt")) ct.Columns.Add("ck_nt", typeof(decimal));
            if (!ct.Columns.Contains("ck")) ct.Columns.Add("ck", typeof(decimal));
            if (!ct.Columns.Contains("tien_sau_ck_nt")) ct.Columns.Add("tien_sau_ck_nt", typeof(decimal));
            if (!ct.Columns.Contains("tien_sau_ck")) ct.Columns.Add("tien_sau_ck", typeof(decimal));
            if (!ct.Columns.Contains("tien_nt")) ct.Columns.Add("tien_nt", typeof(decimal));
            if (!ct.Columns.Contains("tien")) ct.Columns.Add("tien", typeof(decimal));
            if (!ct.Columns.Contains("thue_nt")) ct.Columns.Add("thue_nt", typeof(decimal));
            if (!ct.Columns.Contains("thue")) ct.Columns.Add("thue", typeof(decimal));
            if (!ct.Columns.Contains("tt_nt")) ct.Columns.Add("tt_nt", typeof(decimal));
            if (!ct.Columns.Contains("tt")) ct.Columns.Add("tt", typeof(decimal));
        }
        /// <summary>
        /// Recomputes headers and details for every code other than PK1, PN9, BN1 and PC1. The
        /// steps run in this order: header rate and totals, removal of rows matched by
        /// Detector.ds_tchat_ck, Ult.Pb.Thue, per-row amounts, reconciliation with header totals,
        /// optional folding of tax into amount, Tables[2] summaries, then optional grouping. Each
        /// step reads values the earlier one wrote, so the order cannot be swapped freely.
        /// </summary>
        private static void Calculate_PN2(DataSet ds)
        {
            DataTable mt = ds.Tables[0];
            DataTable ct = ds.Tables[1];
            // With no header row there is nothing to compute, and Mst_count and Tables[2] are left
            // as they are.
            if (mt.Rows.Count == 0) return;
            DataRow mt_dr = mt.Rows[0];
            string ma_nt = mt_dr["ma_nt"].ToString().Trim();
            // The mapped rate is kept in ty_giaf before ty_gia is replaced by Dmnt.GetRate for the
            // trimmed ma_nt. Only this first header row's new rate is used for every header and
            // detail row below.
            mt_dr["ty_giaf"] = mt_dr["ty_gia"];
            decimal ty_gia = Sys.Data.ToDec(mt_dr["ty_gia"]);
            decimal new_ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, ty_gia);
            mt_dr["ty_gia"] = new_ty_gia;
            // Each header's mapped totals move into the _nt columns. When ma_nt is not
            // Var.M_MA_NT0, the plain columns are then converted: t_tien_nt 120.50 with new_ty_gia
            // 24000 gives 2892000 before rounding to Var.M_ROUND. Otherwise both columns hold the
            // same value.
            foreach (DataRow dr in mt.Rows)
            {
                dr["ma_so_thue"] = dr["mst_inv"].ToString().Trim();
                dr["ngay_ct"] = dr["ngay_lct"] = dr["ngay_ct0"];
                dr["t_tien_nt"] = dr["t_tien"];
                dr["t_thue_nt"] = dr["t_thue"];
                dr["t_ck_nt"] = dr["t_ck"];
                if (ma_nt != Var.M_MA_NT0)
                {
                    dr["t_tien"] = SysFunc.Round(Sys.Data.ToDec(dr["t_tien_nt"]) * new_ty_gia, Var.M_ROUND);
                    dr["t_thue"] = SysFunc.Round(Sys.Data.ToDec(dr["t_thue_nt"]) * new_ty_gia, Var.M_ROUND);
                    dr["t_ck"] = SysFunc.Round(Sys.Data.ToDec(dr["t_ck_nt"]) * new_ty_gia, Var.M_ROUND);
                }
            }
            // Without detail rows the method stops here, before Mst_count, Tables[2] and grouping
            // are touched.
            if (ct.Rows.Count == 0) return;

            // Matching rows are collected into an array first, so removing them does not change
            // the collection being enumerated. Each entry of ds_tchat_ck is compared with the
            // trimmed tchat text using ==.
            DataRow[] drs_ck = ct.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();
            bool Is_Chietkhau = drs_ck.Any(); // kiểm tra có dòng tính chiết khấu không
            /*xóa dòng chiết khấu*/
            if (Is_Chietkhau)
            {
                // Rows.Remove drops each row from the table at once. AcceptChanges then commits
                // the pending changes of all remaining rows as well, including the rows added by
                // the merge.
                foreach (DataRow dr in drs_ck) ct.Rows.Remove(dr);
                ct.AcceptChanges();
            }
            // Ult.Pb.Thue is called after the removal, so it only sees the remaining detail rows.
            // It also runs before the per-row pass below reads thue, thue_suati and the other
            // amount columns.
            Ult.Pb.Thue(ds);

            bool caneditpb = false; //đánh dấu trường hợp tính lại thuế theo thuế suất khi tiền thuế trên hóa đơn bằng 0

            /* tính toán lại tiền bán và thuế*/
            foreach (DataRow dr in ct.Rows)
            {
                dr["dien_giaii"] = dr["ten_vt_inv"];
                dr["dvt"] = dr["dvt_inv"];
                /*ép sai sót xử lý nếu tiền ck =0 trong file xml. qua sang xls mới tính=0=> tinhtien-tienck => làm tròn 0.01 =>sai*/
                decimal soluong = Sys.Data.ToDec(dr["so_luong"]);
                decimal gia_vnd = Sys.Data.ToDec(dr["gia"]);
                decimal tinhtien = Sys.Data.ToDec(dr["tien"]);
                decimal tienthue = Sys.Data.ToDec(dr["thue"]);
                decimal thue_suat = Sys.Data.ToDec(dr["thue_suati"]);
                decimal tienck = Sys.Data.ToDec(dr["ck"]);
                decimal tien_truoc_ck = Sys.Data.ToDec(dr["tien_truoc_ck"]);
                // If tien equals tien_truoc_ck minus ck, tien held the net amount and is replaced
                // by the gross one, so tinhtien - tienck below is the net in both cases. Example:
                // tien_truoc_ck 1000, ck 100 and tien 900 give tinhtien 1000 and a net of 900.
                // With tien already 1000 the test fails and nothing changes.
                if (tien_truoc_ck - tienck == tinhtien) dr["tien"] = tinhtien = tien_truoc_ck;
                // A negative rate is treated as no tax: the row's tax becomes 0 and thue_suati is
                // written back as 0. This also places the row among the 0 rate rows in the later
                // summaries.
                if (thue_suat < 0)
                {
                    tienthue = 0;
                    dr["thue_suati"] = 0;
                }
                else if (tienthue == 0 && thue_suat != 0)
                {
                    // When the file gives no tax but a non-zero rate, tax is computed on the net:
                    // (1000 - 100) * 10 / 100 = 90. caneditpb then enables the reconciliation
                    // against header totals after the loop.
                    tienthue = (tinhtien - tienck) * thue_suat / 100;
                    caneditpb = true;
                }
                // With both quantity and discount non-zero, the unit price becomes the net per
                // unit, unrounded: (1000 - 100) / 3 = 300. With ck at 0 the mapped gia is kept.
                if (soluong != 0 && tienck != 0)
                    gia_vnd = (tinhtien - tienck) / soluong;
                /* tinh toán lại tiền */
                decimal tdtta = tinhtien - tienck;
                // These locals start from the unconverted values. In the foreign branch, tien,
                // gia_vnd, thue and ck are replaced by converted ones, while sau_ck_nt and gia
                // stay unconverted for the _nt columns.
                decimal sau_ck_nt = tdtta; decimal gia = gia_vnd; decimal tien = tinhtien; decimal thue = tienthue; decimal ck = tienck;
                decimal thue_round;
                // When ma_nt equals Var.M_MA_NT0, only tax is rounded, to Var.M_ROUND, and the _nt
                // and plain values match. Otherwise tax is first rounded to Var.M_ROUND_NT. Gross,
                // price, tax and discount are then each converted and rounded to Var.M_ROUND, and
                // the net is rebuilt from the rounded gross and discount. For example, 10.25 and
                // 0.25 at rate 100 become 1025 and 25 before rounding.
                if (ma_nt == Var.M_MA_NT0)
                {
                    thue_round = thue = SysFunc.Round(tienthue, Var.M_ROUND);
                }
                else
                {
                    thue_round = SysFunc.Round(tienthue, Var.M_ROUND_NT);
                    tien = SysFunc.Round(tien * new_ty_gia, Var.M_ROUND);
                    gia_vnd = SysFunc.Round(gia * new_ty_gia, Var.M_ROUND);
                    thue = SysFunc.Round(thue_round * new_ty_gia, Var.M_ROUND);
                    ck = SysFunc.Round(ck * new_ty_gia, Var.M_ROUND);
                    tdtta = tien - ck;
                }

                // The _nt columns receive the unconverted net, tax, discount and price, and tt_nt
                // is the net plus the rounded tax. tien, tien_sau_ck and tien_tt all get the
                // converted net, so from here tien holds the net and no longer the gross used
                // above.
                dr["tien_sau_ck_nt"] = dr["tien_nt"] = sau_ck_nt;
                dr["thue_nt"] = thue_round;
                dr["ck_nt"] = tienck;
                dr["gia_nt"] = gia;
                dr["tt_nt"] = sau_ck_nt + thue_round;
                dr["tien_tt"] = dr["tien_sau_ck"] = dr["tien"] = tdtta;
                dr["thue"] = thue;
                dr["ck"] = ck;
                dr["tien_sau_ck"] = tdtta;
                dr["gia"] = gia_vnd;
                dr["tt"] = tdtta + thue;

                // These fields are set the same way for every row: loai_hd "1", ma_ms from
                // Hddv.Loc, the invoice names copied into the _t columns, and tk_thue_i from
                // Dmthue by the trimmed ma_thue_i. thue_suat is clamped to 0 from the local, which
                // still holds a negative rate even though thue_suati was already reset.
                dr["loai_hd"] = "1";
                dr["ma_ms"] = Hddv.Loc.Ma_ms;
                dr["ten_kh_t"] = dr["ten_kh_inv"];
                dr["mst_t"] = dr["mst_inv"];
                dr["ten_vt_t"] = dr["ten_vt_inv"];

                dr["tk_thue_i"] = Dmthue.GetTk_thue(dr["ma_thue_i"].ToString().Trim());
                dr["thue_suat"] = thue_suat < 0 ? 0 : thue_suat;
            }

            // Runs only when at least one row had its tax computed from the rate, since only then
            // can the row taxes differ from the header totals. Header totals and detail sums are
            // both grouped by hash_inv, which gives one group per file.
            if (caneditpb && ct.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                /*Lưu lại t_thue và t_tt để kiểm tra sau và sửa lại tienthue và tientt*/
                var utt_thue = mt.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"])
                    .Select(s => new
                    {
                        hash_inv = s.Key.ToString(),
                        t_tien_nt = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt"])),
                        t_tien = s.Sum(t => Sys.Data.ToDec(t["t_tien"])),
                        t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                        t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                        t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                        t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                    }).ToArray();
                /*Lấy ra ct để phân bổ thuế suất 0 bằng 0*/
                var utt_chitiet = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"])
                    .Select(d => new
                    {
                        Hash = d.Key.ToString(),
                        thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                        thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                        ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                        ck = d.Sum(x => Sys.Data.ToDec(x["ck"]))
                    }).ToArray();
                DataRow r = null;
                // For each file whose detail tax sums differ from the header totals, sua_tien is
                // set on the first header row, not on the file's own header, when that column
                // exists. The discount difference is applied only to files that failed the tax
                // comparison. Files whose tax matches are skipped entirely.
                foreach (var pb in utt_chitiet)
                {
                    // mt_r holds the header totals with the same hash_inv, which Import stamped on
                    // both the header and its detail rows.
                    var mt_r = utt_thue.FirstOrDefault(f => f.hash_inv == pb.Hash);
                    // A file is skipped only when both the _nt and the plain tax sums match
                    // exactly.
                    if (mt_r.t_thue_nt == pb.thue_nt && mt_r.t_thue == pb.thue) continue;
                    if (mt.Columns.Contains("sua_tien")) mt_dr["sua_tien"] = 1;
                    // A zero header tax means the file states no tax. The computed tax is
                    // therefore taken back out of every detail row of that file, and out of tt_nt
                    // and tt: tt 990 with thue 90 becomes 900.
                    if (mt_r.t_thue == 0)
                    {
                        foreach (DataRow raw in ct.Rows)
                        {
                            if (raw["hash_inv"].ToString() != pb.Hash) continue;
                            raw["tt_nt"] = Sys.Data.ToDec(raw["tt_nt"]) - Sys.Data.ToDec(raw["thue_nt"]);
                            raw["tt"] = Sys.Data.ToDec(raw["tt"]) - Sys.Data.ToDec(raw["thue"]);
                            raw["thue_nt"] = 0;
                            raw["thue"] = 0;
                        }
                    }
                    else
                    {
                        // Otherwise the whole difference goes to the row with the largest thue,
                        // and on ties to the first such row. For example, a header of 100 against
                        // details of 33, 33 and 33 adds 1 to the first 33 row, in both tax and tt.
                        // tien_tt follows tt here.
                        r = ct.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == pb.Hash).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r != null)
                        {
                            r["thue_nt"] = Sys.Data.ToDec(r["thue_nt"]) + (mt_r.t_thue_nt - pb.thue_nt);
                            r["thue"] = Sys.Data.ToDec(r["thue"]) + (mt_r.t_thue - pb.thue);
                            r["tt_nt"] = Sys.Data.ToDec(r["tt_nt"]) + (mt_r.t_thue_nt - pb.thue_nt);
                            r["tt"] = r["tien_tt"] = Sys.Data.ToDec(r["tt"]) + (mt_r.t_thue - pb.thue);
                        }
                    }
                    // The discount difference goes the same way to the row with the largest ck. It
                    // adjusts ck_nt and ck but not tien, tax or tt.
                    r = ct.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == pb.Hash).OrderByDescending(a => Sys.Data.ToDec(a["ck"])).FirstOrDefault();
                    if (r != null)
                    {
                        r["ck_nt"] = Sys.Data.ToDec(r["ck_nt"]) + (mt_r.t_ck_nt - pb.ck_nt);
                        r["ck"] = Sys.Data.ToDec(r["ck"]) + (mt_r.t_ck - pb.ck);
                    }
                }
            }
            // When Hddv.Loc.Gop_thue is "1", tax is folded into the amount: tien 900 and thue 90
            // become tien 990 and thue 0, and the same happens for the _nt and tien_sau_ck
            // columns. tt is left alone because it already equals amount plus tax. ma_thue_i
            // becomes "00", tk_thue_i is looked up from it, and both rate columns become 0.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow dr in ct.Rows)
                {
                    dr["tien_nt"] = Sys.Data.ToDec(dr["tien_nt"]) + Sys.Data.ToDec(dr["thue_nt"]);
                    dr["tien"] = Sys.Data.ToDec(dr["tien"]) + Sys.Data.ToDec(dr["thue"]);
                    dr["tien_sau_ck_nt"] = Sys.Data.ToDec(dr["tien_sau_ck_nt"]) + Sys.Data.ToDec(dr["thue_nt"]);
                    dr["tien_sau_ck"] = Sys.Data.ToDec(dr["tien_sau_ck"]) + Sys.Data.ToDec(dr["thue"]);
                    dr["thue_nt"] = 0;
                    dr["thue"] = 0;
                    dr["ma_thue_i"] = "00";
                    dr["tk_thue_i"] = Dmthue.GetTk_thue(dr["ma_thue_i"].ToString());
                    dr["thue_suat"] = 0;
                    dr["thue_suati"] = 0;
                }
            }
            /* Đọc hóa đơn để lấy thông tin*/
            Mst_count = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();

            // Mst_count, set just above, counts distinct mst_inv values over all detail rows. Here
            // the rows are summarized per file, invoice identity, trimmed ma_thue_i and
            // thue_suati, so a file with lines at 10 and 5 gives two entries. Each entry takes
            // stt_rec0 and its names from its first row, sums the net and tax columns and clamps a
            // negative rate to 0. The entries are ordered by stt_rec0.
            var util = ds.Tables[1].DefaultView.Cast<DataRowView>()
                .GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] })
                .Select(b => new
                {
                    stt_rec0 = b.First()["stt_rec0"],
                    hash_inv = b.Key.hash_inv,
                    mst_inv = b.Key.mst_inv,
                    ten_kh_inv = b.First()["ten_kh_inv"],
                    dia_chi_t = b.First()["dia_chi_t"],
                    ten_vt_inv = b.First()["ten_vt_inv"],
                    kh_mau_hd = b.Key.kh_mau_hd,
                    ngay_ct0 = b.Key.ngay_ct0,
                    so_seri0 = b.Key.so_seri0,
                    so_ct0 = b.Key.so_ct0,
                    t_tien_nt = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck_nt"])),
                    t_tien = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck"])),
                    ma_thue = b.Key.ma_thue,
                    thue_suat = Sys.Data.ToDec(b.Key.thue_suat) < 0 ? 0 : Sys.Data.ToDec(b.Key.thue_suat),
                    t_thue_nt = b.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                    t_thue = b.Sum(x => Sys.Data.ToDec(x["thue"]))
                }).OrderBy(c => c.stt_rec0).ToArray();
            // Summary rows are built only when a third table exists, and the foreach below is the
            // body of this if. Each row takes stt_rec from the first header row and ma_ct from
            // Imex.Ma_ct, not from Import's ma_ct argument. t_tt_nt and t_tt are the net plus the
            // tax.
            if (ds.Tables.Count > 2)
            foreach (var inv in util)
            {
                DataRow dr_putt = ds.Tables[2].NewRow();
                dr_putt["stt_rec"] = mt_dr["stt_rec"];
                dr_putt["stt_rec0"] = inv.stt_rec0;
                dr_putt["hash_inv"] = inv.hash_inv;
                dr_putt["ma_ct"] = Imex.Ma_ct;
                dr_putt["ma_ms"] = Hddv.Loc.Ma_ms;
                dr_putt["kh_mau_hd"] = inv.kh_mau_hd;
                dr_putt["ngay_ct0"] = inv.ngay_ct0;
                dr_putt["so_seri0"] = inv.so_seri0;
                dr_putt["so_ct0"] = inv.so_ct0;
                dr_putt["ten_kh"] = inv.ten_kh_inv;
                dr_putt["dia_chi"] = inv.dia_chi_t;
                dr_putt["ten_vt"] = inv.ten_vt_inv;
                dr_putt["ma_so_thue"] = inv.mst_inv;
                dr_putt["ma_thue"] = inv.ma_thue;
                dr_putt["tk_thue_no"] = Dmthue.GetTk_thue(inv.ma_thue);
                dr_putt["t_tien_nt"] = inv.t_tien_nt;
                dr_putt["t_tien"] = inv.t_tien;
                dr_putt["thue_suat"] = inv.thue_suat;
                dr_putt["t_thue_nt"] = inv.t_thue_nt;
                dr_putt["t_thue"] = inv.t_thue;
                dr_putt["t_tt_nt"] = inv.t_tien_nt + inv.t_thue_nt;
                dr_putt["t_tt"] = inv.t_tien + inv.t_thue;
                // For a foreign currency, the summary tax is recomputed from the rate and the
                // converted net instead of summing the converted row taxes. For example, thue_suat
                // 10 and t_tien 1234567 give Round(123456.7, Var.M_ROUND), and t_tt follows.
                // t_thue_nt keeps the summed value.
                if (ma_nt != Var.M_MA_NT0)
                {
                    decimal thue = SysFunc.Round(inv.thue_suat * inv.t_tien / 100, Var.M_ROUND);
                    dr_putt["t_thue"] = thue;
                    dr_putt["t_tt"] = inv.t_tien + thue;
                }
                ds.Tables[2].Rows.Add(dr_putt);
            }

            // Grouping runs after Tables[2] is built, so the summaries keep their per-file,
            // per-rate breakdown even when Group1 collapses the details into one row. The empty
            // check keeps Group1's First call away from an empty table. Gop_ht "1" calls Group1,
            // "2" calls Group2, and any other value leaves the rows as they are.
            if (ds.Tables[1].Rows.Count == 0) return;
            switch (Hddv.Loc.Gop_ht)
            {
                case "1":
                    Group1(ds);
                    break;
                case "2":
                    Group2(ds);
                    break;
            }
            return;
        }
        /// <summary>
        /// Calculation for PK1 and PN9, following Calculate_PN2 with these differences. Headers
        /// keep t_tien as mapped and get no ma_so_thue. Details get no loai_hd, ma_ms, _t columns,
        /// tk_thue_i, thue_suat or tien_tt. The reconciliation flag is sua_thue. Folding tax into
        /// amount leaves tk_thue_i and thue_suat alone. Summary rates are not clamped, and no
        /// grouping follows.
        /// </summary>
        private static void Calculate_PK1(DataSet ds)
        {
            DataTable mt = ds.Tables[0];
            DataTable ct = ds.Tables[1];
            if (mt.Rows.Count == 0) return;
            DataRow mt_dr = mt.Rows[0];
            string ma_nt = mt_dr["ma_nt"].ToString().Trim();
            // As in Calculate_PN2, the mapped rate is kept in ty_giaf and replaced by the
            // Dmnt.GetRate result, which every row below uses.
            mt_dr["ty_giaf"] = mt_dr["ty_gia"];
            decimal ty_gia = Sys.Data.ToDec(mt_dr["ty_gia"]);
            decimal new_ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, ty_gia);
            mt_dr["ty_gia"] = new_ty_gia;
            // Only the tax and discount totals move into the _nt columns here. t_tien keeps its
            // mapped value and t_tien_nt is not written. Example: t_thue 5.5 with new_ty_gia 24000
            // gives t_thue_nt 5.5 and 132000 for t_thue before rounding to Var.M_ROUND.
            foreach (DataRow dr in mt.Rows)
            {
                dr["t_thue_nt"] = dr["t_thue"];
                dr["t_ck_nt"] = dr["t_ck"];
                if (ma_nt != Var.M_MA_NT0)
                {
                    dr["t_thue"] = SysFunc.Round(Sys.Data.ToDec(dr["t_thue_nt"]) * new_ty_gia, Var.M_ROUND);
                    dr["t_ck"] = SysFunc.Round(Sys.Data.ToDec(dr["t_ck_nt"]) * new_ty_gia, Var.M_ROUND);
                }
                dr["ngay_ct"] = dr["ngay_lct"] = dr["ngay_ct0"];
            }

            // Without detail rows the method stops before Mst_count and Tables[2] are touched.
            if (ct.Rows.Count == 0) return;

            // The removal works as in Calculate_PN2: matching rows are collected first, then
            // removed, and the table's pending changes are committed.
            DataRow[] drs_ck = ct.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();
            bool Is_Chietkhau = drs_ck.Any(); // kiểm tra có dòng tính chiết khấu không
            /*xóa dòng chiết khấu*/
            if (Is_Chietkhau)
            {
                foreach (DataRow dr in drs_ck) ct.Rows.Remove(dr);
                ct.AcceptChanges();
            }
            // Ult.Pb.Thue runs between the removal and the per-row pass, as in the other two
            // Calculate methods.
            Ult.Pb.Thue(ds);

            bool caneditpb = false; //đánh dấu trường hợp tính lại thuế theo thuế suất khi tiền thuế trên hóa đơn bằng 0

            /* tính toán lại tiền bán và thuế*/
            foreach (DataRow dr in ct.Rows)
            {
                dr["dien_giaii"] = dr["ten_vt_inv"];
                dr["dvt"] = dr["dvt_inv"];
                /*ép sai sót xử lý nếu tiền ck =0 trong file xml. qua sang xls mới tính=0=> tinhtien-tienck => làm tròn 0.01 =>sai*/
                decimal soluong = Sys.Data.ToDec(dr["so_luong"]);
                decimal gia_vnd = Sys.Data.ToDec(dr["gia"]);
                decimal tinhtien = Sys.Data.ToDec(dr["tien"]);
                decimal tienthue = Sys.Data.ToDec(dr["thue"]);
                decimal thue_suat = Sys.Data.ToDec(dr["thue_suati"]);
                decimal tienck = Sys.Data.ToDec(dr["ck"]);
                decimal tien_truoc_ck = Sys.Data.ToDec(dr["tien_truoc_ck"]);
                // Gross recovery: tien_truoc_ck 500, ck 50 and tien 450 give tinhtien 500 and a
                // net of 450.
                if (tien_truoc_ck - tienck == tinhtien) dr["tien"] = tinhtien = tien_truoc_ck;
                // A negative rate means no tax, and thue_suati is stored as 0.
                if (thue_suat < 0)
                {
                    tienthue = 0;
                    dr["thue_suati"] = 0;
                }
                else if (tienthue == 0 && thue_suat != 0)
                {
                    // When the file gives no tax, it is computed from the rate: (500 - 50) * 8 /
                    // 100 = 36. caneditpb then enables the reconciliation.
                    tienthue = (tinhtien - tienck) * thue_suat / 100;
                    caneditpb = true;
                }
                // The net unit price is unrounded: (500 - 50) / 9 = 50.
                if (soluong != 0 && tienck != 0)
                    gia_vnd = (tinhtien - tienck) / soluong;
                /* tinh toán lại tiền */
                decimal tdtta = tinhtien - tienck;
                decimal sau_ck_nt = tdtta; decimal tien = tinhtien; decimal gia = gia_vnd; decimal thue = tienthue; decimal ck = tienck;
                decimal thue_round;
                // Rounding and conversion work as in Calculate_PN2, and the foreign net is rebuilt
                // from the separately rounded gross and discount.
                if (ma_nt == Var.M_MA_NT0)
                {
                    thue_round = thue = SysFunc.Round(tienthue, Var.M_ROUND);
                }
                else
                {
                    thue_round = SysFunc.Round(tienthue, Var.M_ROUND_NT);
                    tien = SysFunc.Round(tien * new_ty_gia, Var.M_ROUND);
                    gia_vnd = SysFunc.Round(gia * new_ty_gia, Var.M_ROUND);
                    thue = SysFunc.Round(thue_round * new_ty_gia, Var.M_ROUND);
                    ck = SysFunc.Round(ck * new_ty_gia, Var.M_ROUND);
                    tdtta = tien - ck;
                }
                // Unlike Calculate_PN2, tien_tt is not written here. tien still ends up holding
                // the converted net, and tien_sau_ck_nt gets the unconverted one.
                dr["tien_nt"] = sau_ck_nt;
                dr["gia_nt"] = gia;
                dr["thue_nt"] = thue_round;
                dr["ck_nt"] = tienck;

                dr["tien_sau_ck_nt"] = sau_ck_nt;
                dr["tt_nt"] = sau_ck_nt + thue_round;
                dr["tien"] = tdtta;
                dr["gia"] = gia_vnd;
                dr["thue"] = thue;
                dr["ck"] = ck;
                dr["tien_sau_ck"] = tdtta;
                dr["tt"] = tdtta + thue;
            }

            // The reconciliation works as in Calculate_PN2, except that the flag column is
            // sua_thue and the row taking the tax difference gets only tt adjusted.
            if (caneditpb && ct.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                /*Lưu lại t_thue và t_tt để kiểm tra sau và sửa lại tienthue và tientt*/
                var utt_thue = mt.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"])
                    .Select(s => new
                    {
                        hash_inv = s.Key.ToString(),
                        t_tien_nt = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt"])),
                        t_tien = s.Sum(t => Sys.Data.ToDec(t["t_tien"])),
                        t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                        t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                        t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                        t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                    }).ToArray();
                /*Lấy ra ct để phân bổ thuế suất 0 bằng 0*/
                var utt_chitiet = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"])
                    .Select(d => new
                    {
                        Hash = d.Key.ToString(),
                        thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                        thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                        ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                        ck = d.Sum(x => Sys.Data.ToDec(x["ck"]))
                    }).ToArray();
                DataRow r = null;
                foreach (var pb in utt_chitiet)
                {
                    var mt_r = utt_thue.FirstOrDefault(f => f.hash_inv == pb.Hash);
                    if (mt_r.t_thue_nt == pb.thue_nt && mt_r.t_thue == pb.thue) continue;
                    if (mt.Columns.Contains("sua_thue")) mt_dr["sua_thue"] = 1;
                    // A zero header tax removes the computed tax from every detail row of the
                    // file, and from its tt_nt and tt.
                    if (mt_r.t_thue == 0)
                    {
                        foreach (DataRow raw in ct.Rows)
                        {
                            if (raw["hash_inv"].ToString() != pb.Hash) continue;
                            raw["tt_nt"] = Sys.Data.ToDec(raw["tt_nt"]) - Sys.Data.ToDec(raw["thue_nt"]);
                            raw["tt"] = Sys.Data.ToDec(raw["tt"]) - Sys.Data.ToDec(raw["thue"]);
                            raw["thue_nt"] = 0;
                            raw["thue"] = 0;
                        }
                    }
                    else
                    {
                        // The difference goes to the row with the largest thue. For example, a
                        // header of 50 against details of 24.99 and 25 adds 0.01 to the 25 row.
                        r = ct.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == pb.Hash).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r != null)
                        {
                            r["thue_nt"] = Sys.Data.ToDec(r["thue_nt"]) + (mt_r.t_thue_nt - pb.thue_nt);
                            r["thue"] = Sys.Data.ToDec(r["thue"]) + (mt_r.t_thue - pb.thue);
                            r["tt_nt"] = Sys.Data.ToDec(r["tt_nt"]) + (mt_r.t_thue_nt - pb.thue_nt);
                            r["tt"] = Sys.Data.ToDec(r["tt"]) + (mt_r.t_thue - pb.thue);
                        }
                    }
                    // The discount difference goes to the row with the largest ck, for files that
                    // failed the tax check.
                    r = ct.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == pb.Hash).OrderByDescending(a => Sys.Data.ToDec(a["ck"])).FirstOrDefault();
                    if (r != null)
                    {
                        r["ck_nt"] = Sys.Data.ToDec(r["ck_nt"]) + (mt_r.t_ck_nt - pb.ck_nt);
                        r["ck"] = Sys.Data.ToDec(r["ck"]) + (mt_r.t_ck - pb.ck);
                    }
                }
            }
            // Tax is folded into the amount as in Calculate_PN2, but tk_thue_i and thue_suat are
            // not touched here.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow dr in ct.Rows)
                {
                    dr["tien_nt"] = Sys.Data.ToDec(dr["tien_nt"]) + Sys.Data.ToDec(dr["thue_nt"]);
                    dr["tien"] = Sys.Data.ToDec(dr["tien"]) + Sys.Data.ToDec(dr["thue"]);
                    dr["tien_sau_ck_nt"] = Sys.Data.ToDec(dr["tien_sau_ck_nt"]) + Sys.Data.ToDec(dr["thue_nt"]);
                    dr["tien_sau_ck"] = Sys.Data.ToDec(dr["tien_sau_ck"]) + Sys.Data.ToDec(dr["thue"]);
                    dr["thue_nt"] = 0;
                    dr["thue"] = 0;
                    dr["ma_thue_i"] = "00";
                    dr["thue_suati"] = 0;
                }
            }
            /* Đọc hóa đơn để lấy thông tin*/
            Mst_count = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();

            // Summaries are built as in Calculate_PN2, but the rate is taken from thue_suati as
            // is. The row loop has already reset thue_suati to 0 wherever ToDec gave a negative
            // value.
            var util = ds.Tables[1].DefaultView.Cast<DataRowView>()
                .GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] })
                .Select(b => new
                {
                    stt_rec0 = b.First()["stt_rec0"],
                    hash_inv = b.Key.hash_inv,
                    mst_inv = b.Key.mst_inv,
                    ten_kh_inv = b.First()["ten_kh_inv"],
                    dia_chi_t = b.First()["dia_chi_t"],
                    ten_vt_inv = b.First()["ten_vt_inv"],
                    kh_mau_hd = b.Key.kh_mau_hd,
                    ngay_ct0 = b.Key.ngay_ct0,
                    so_seri0 = b.Key.so_seri0,
                    so_ct0 = b.Key.so_ct0,
                    t_tien_nt = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck_nt"])),
                    t_tien = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck"])),
                    ma_thue = b.Key.ma_thue,
                    thue_suat = Sys.Data.ToDec(b.Key.thue_suat),
                    t_thue_nt = b.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                    t_thue = b.Sum(x => Sys.Data.ToDec(x["thue"]))
                }).OrderBy(c => c.stt_rec0).ToArray();
            // With a third table, each summary becomes one row, filled as in Calculate_PN2, with
            // ma_ct taken from Imex.Ma_ct.
            if (ds.Tables.Count > 2)
            foreach (var inv in util)
            {
                DataRow dr_putt = ds.Tables[2].NewRow();
                dr_putt["stt_rec"] = mt_dr["stt_rec"];
                dr_putt["stt_rec0"] = inv.stt_rec0;
                dr_putt["hash_inv"] = inv.hash_inv;
                dr_putt["ma_ct"] = Imex.Ma_ct;
                dr_putt["ma_ms"] = Hddv.Loc.Ma_ms;
                dr_putt["kh_mau_hd"] = inv.kh_mau_hd;
                dr_putt["ngay_ct0"] = inv.ngay_ct0;
                dr_putt["so_seri0"] = inv.so_seri0;
                dr_putt["so_ct0"] = inv.so_ct0;
                dr_putt["ten_kh"] = inv.ten_kh_inv;
                dr_putt["dia_chi"] = inv.dia_chi_t;
                dr_putt["ten_vt"] = inv.ten_vt_inv;
                dr_putt["ma_so_thue"] = inv.mst_inv;
                dr_putt["ma_thue"] = inv.ma_thue;
                dr_putt["tk_thue_no"] = Dmthue.GetTk_thue(inv.ma_thue);
                dr_putt["t_tien_nt"] = inv.t_tien_nt;
                dr_putt["t_tien"] = inv.t_tien;
                dr_putt["thue_suat"] = inv.thue_suat;
                dr_putt["t_thue_nt"] = inv.t_thue_nt;
                dr_putt["t_thue"] = inv.t_thue;
                dr_putt["t_tt_nt"] = inv.t_tien_nt + inv.t_thue_nt;
                dr_putt["t_tt"] = inv.t_tien + inv.t_thue;
                // Foreign summaries again take the tax as the rate times the converted net: rate 8
                // and 450000 give Round(36000, Var.M_ROUND).
                if (ma_nt != Var.M_MA_NT0)
                {
                    decimal thue = SysFunc.Round(inv.thue_suat * inv.t_tien / 100, Var.M_ROUND);
                    dr_putt["t_thue"] = thue;
                    dr_putt["t_tt"] = inv.t_tien + thue;
                }
                ds.Tables[2].Rows.Add(dr_putt);
            }
        }
        /// <summary>
        /// Calculation for BN1 and PC1. It matches Calculate_PN2 step for step, including the
        /// header's ma_so_thue and t_tien_nt, the per-row _t and tax account columns, tien_tt and
        /// the final grouping. The only difference is the reconciliation flag column, which is
        /// sua_thue instead of sua_tien.
        /// </summary>
        private static void Calculate_PC1(DataSet ds)
        {
            DataTable mt = ds.Tables[0];
            DataTable ct = ds.Tables[1];
            if (mt.Rows.Count == 0) return;
            DataRow mt_dr = mt.Rows[0];
            string ma_nt = mt_dr["ma_nt"].ToString().Trim();
            // The mapped rate stays in ty_giaf, and new_ty_gia from Dmnt.GetRate drives every
            // conversion below.
            mt_dr["ty_giaf"] = mt_dr["ty_gia"];
            decimal ty_gia = Sys.Data.ToDec(mt_dr["ty_gia"]);
            decimal new_ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, ty_gia);
            mt_dr["ty_gia"] = new_ty_gia;
            // Header totals move into the _nt columns and, for a foreign ma_nt, are converted:
            // t_ck_nt 2 at rate 25000 gives 50000 for t_ck before rounding.
            foreach (DataRow dr in mt.Rows)
            {
                dr["ma_so_thue"] = dr["mst_inv"].ToString().Trim();
                dr["ngay_ct"] = dr["ngay_lct"] = dr["ngay_ct0"];
                dr["t_tien_nt"] = dr["t_tien"];
                dr["t_thue_nt"] = dr["t_thue"];
                dr["t_ck_nt"] = dr["t_ck"];
                if (ma_nt != Var.M_MA_NT0)
                {
                    dr["t_tien"] = SysFunc.Round(Sys.Data.ToDec(dr["t_tien_nt"]) * new_ty_gia, Var.M_ROUND);
                    dr["t_thue"] = SysFunc.Round(Sys.Data.ToDec(dr["t_thue_nt"]) * new_ty_gia, Var.M_ROUND);
                    dr["t_ck"] = SysFunc.Round(Sys.Data.ToDec(dr["t_ck_nt"]) * new_ty_gia, Var.M_ROUND);
                }
            }
            // Without detail rows nothing more is done, and Mst_count keeps its earlier value.
            if (ct.Rows.Count == 0) return;

            DataRow[] drs_ck = ct.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();
            bool Is_Chietkhau = drs_ck.Any(); // kiểm tra có dòng tính chiết khấu không
            /*xóa dòng chiết khấu*/
            if (Is_Chietkhau)
            {
                foreach (DataRow dr in drs_ck) ct.Rows.Remove(dr);
                ct.AcceptChanges();
            }
            Ult.Pb.Thue(ds);

            bool caneditpb = false; //đánh dấu trường hợp tính lại thuế theo thuế suất khi tiền thuế trên hóa đơn bằng 0

            /* tính toán lại tiền bán và thuế*/
            foreach (DataRow dr in ct.Rows)
            {
                dr["dien_giaii"] = dr["ten_vt_inv"];
                dr["dvt"] = dr["dvt_inv"];
                /*ép sai sót xử lý nếu tiền ck =0 trong file xml. qua sang xls mới tính=0=> tinhtien-tienck => làm tròn 0.01 =>sai*/
                decimal soluong = Sys.Data.ToDec(dr["so_luong"]);
                decimal gia_vnd = Sys.Data.ToDec(dr["gia"]);
                decimal tinhtien = Sys.Data.ToDec(dr["tien"]);
                decimal tienthue = Sys.Data.ToDec(dr["thue"]);
                decimal thue_suat = Sys.Data.ToDec(dr["thue_suati"]);
                decimal tienck = Sys.Data.ToDec(dr["ck"]);
                decimal tien_truoc_ck = Sys.Data.ToDec(dr["tien_truoc_ck"]);
                // Example: tien_truoc_ck 200, ck 20 and tien 180 restore tinhtien to 200, so the
                // net below is 180.
                if (tien_truoc_ck - tienck == tinhtien) dr["tien"] = tinhtien = tien_truoc_ck;
                if (thue_suat < 0)
                {
                    tienthue = 0;
                    dr["thue_suati"] = 0;
                }
                else if (tienthue == 0 && thue_suat != 0)
                {
                    // When the file gives no tax, it is computed from the rate: (200 - 20) * 5 /
                    // 100 = 9, and caneditpb is set.
                    tienthue = (tinhtien - tienck) * thue_suat / 100;
                    caneditpb = true;
                }
                // The net unit price is (200 - 20) / 4 = 45, left unrounded.
                if (soluong != 0 && tienck != 0)
                    gia_vnd = (tinhtien - tienck) / soluong;
                /* tinh toán lại tiền */
                decimal tdtta = tinhtien - tienck;
                decimal sau_ck_nt = tdtta; decimal gia = gia_vnd; decimal tien = tinhtien; decimal thue = tienthue; decimal ck = tienck;
                decimal thue_round;
                // In the base currency only tax is rounded. Otherwise the gross, price, tax and
                // discount are converted and rounded separately, and the net is their rounded
                // difference.
                if (ma_nt == Var.M_MA_NT0)
                {
                    thue_round = thue = SysFunc.Round(tienthue, Var.M_ROUND);
                }
                else
                {
                    thue_round = SysFunc.Round(tienthue, Var.M_ROUND_NT);
                    tien = SysFunc.Round(tien * new_ty_gia, Var.M_ROUND);
                    gia_vnd = SysFunc.Round(gia * new_ty_gia, Var.M_ROUND);
                    thue = SysFunc.Round(thue_round * new_ty_gia, Var.M_ROUND);
                    ck = SysFunc.Round(ck * new_ty_gia, Var.M_ROUND);
                    tdtta = tien - ck;
                }

                // The _nt columns take the unconverted values, while tien, tien_sau_ck and tien_tt
                // take the converted net.
                dr["tien_sau_ck_nt"] = dr["tien_nt"] = sau_ck_nt;
                dr["thue_nt"] = thue_round;
                dr["ck_nt"] = tienck;
                dr["gia_nt"] = gia;
                dr["tt_nt"] = sau_ck_nt + thue_round;
                dr["tien_tt"] = dr["tien_sau_ck"] = dr["tien"] = tdtta;
                dr["thue"] = thue;
                dr["ck"] = ck;
                dr["tien_sau_ck"] = tdtta;
                dr["gia"] = gia_vnd;
                dr["tt"] = tdtta + thue;

                // These per-row fields are set as in Calculate_PN2: loai_hd, ma_ms, the _t copies,
                // tk_thue_i and the clamped thue_suat.
                dr["loai_hd"] = "1";
                dr["ma_ms"] = Hddv.Loc.Ma_ms;
                dr["ten_kh_t"] = dr["ten_kh_inv"];
                dr["mst_t"] = dr["mst_inv"];
                dr["ten_vt_t"] = dr["ten_vt_inv"];

                dr["tk_thue_i"] = Dmthue.GetTk_thue(dr["ma_thue_i"].ToString().Trim());
                dr["thue_suat"] = thue_suat < 0 ? 0 : thue_suat;
            }

            // The reconciliation runs only when some tax came from a rate, and the flag column
            // here is sua_thue.
            if (caneditpb && ct.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                /*Lưu lại t_thue và t_tt để kiểm tra sau và sửa lại tienthue và tientt*/
                var utt_thue = mt.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"])
                    .Select(s => new
                    {
                        hash_inv = s.Key.ToString(),
                        t_tien_nt = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt"])),
                        t_tien = s.Sum(t => Sys.Data.ToDec(t["t_tien"])),
                        t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                        t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                        t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                        t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                    }).ToArray();
                /*Lấy ra ct để phân bổ thuế suất 0 bằng 0*/
                var utt_chitiet = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"])
                    .Select(d => new
                    {
                        Hash = d.Key.ToString(),
                        thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                        thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                        ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                        ck = d.Sum(x => Sys.Data.ToDec(x["ck"]))
                    }).ToArray();
                DataRow r = null;
                foreach (var pb in utt_chitiet)
                {
                    var mt_r = utt_thue.FirstOrDefault(f => f.hash_inv == pb.Hash);
                    if (mt_r.t_thue_nt == pb.thue_nt && mt_r.t_thue == pb.thue) continue;
                    if (mt.Columns.Contains("sua_thue")) mt_dr["sua_thue"] = 1;
                    // A zero header tax removes the tax from every detail row of the file, and
                    // from its tt_nt and tt.
                    if (mt_r.t_thue == 0)
                    {
                        foreach (DataRow raw in ct.Rows)
                        {
                            if (raw["hash_inv"].ToString() != pb.Hash) continue;
                            raw["tt_nt"] = Sys.Data.ToDec(raw["tt_nt"]) - Sys.Data.ToDec(raw["thue_nt"]);
                            raw["tt"] = Sys.Data.ToDec(raw["tt"]) - Sys.Data.ToDec(raw["thue"]);
                            raw["thue_nt"] = 0;
                            raw["thue"] = 0;
                        }
                    }
                    else
                    {
                        // Otherwise the difference goes to the row with the largest tax, and thue,
                        // tt and tien_tt are updated together. For example, a header of 18 against
                        // 9 and 8.99 turns the 9 row into 9.01.
                        r = ct.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == pb.Hash).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r != null)
                        {
                            r["thue_nt"] = Sys.Data.ToDec(r["thue_nt"]) + (mt_r.t_thue_nt - pb.thue_nt);
                            r["thue"] = Sys.Data.ToDec(r["thue"]) + (mt_r.t_thue - pb.thue);
                            r["tt_nt"] = Sys.Data.ToDec(r["tt_nt"]) + (mt_r.t_thue_nt - pb.thue_nt);
                            r["tien_tt"] = r["tt"] = Sys.Data.ToDec(r["tt"]) + (mt_r.t_thue - pb.thue);
                        }
                    }
                    // The discount difference goes to the row with the largest ck, but only for
                    // files that failed the tax check.
                    r = ct.Rows.Cast<DataRow>().Where(a => a["hash_inv"].ToString() == pb.Hash).OrderByDescending(a => Sys.Data.ToDec(a["ck"])).FirstOrDefault();
                    if (r != null)
                    {
                        r["ck_nt"] = Sys.Data.ToDec(r["ck_nt"]) + (mt_r.t_ck_nt - pb.ck_nt);
                        r["ck"] = Sys.Data.ToDec(r["ck"]) + (mt_r.t_ck - pb.ck);
                    }
                }
            }
            // Tax is folded into the amount, and unlike Calculate_PK1, thue_suat and tk_thue_i are
            // reset as well.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow dr in ct.Rows)
                {
                    dr["tien_nt"] = Sys.Data.ToDec(dr["tien_nt"]) + Sys.Data.ToDec(dr["thue_nt"]);
                    dr["tien"] = Sys.Data.ToDec(dr["tien"]) + Sys.Data.ToDec(dr["thue"]);
                    dr["tien_sau_ck_nt"] = Sys.Data.ToDec(dr["tien_sau_ck_nt"]) + Sys.Data.ToDec(dr["thue_nt"]);
                    dr["tien_sau_ck"] = Sys.Data.ToDec(dr["tien_sau_ck"]) + Sys.Data.ToDec(dr["thue"]);
                    dr["thue_nt"] = 0;
                    dr["thue"] = 0;
                    dr["ma_thue_i"] = "00";
                    dr["thue_suat"] = 0;
                    dr["thue_suati"] = 0;
                    dr["tk_thue_i"] = Dmthue.GetTk_thue(dr["ma_thue_i"].ToString());
                }
            }
            /* Đọc hóa đơn để lấy thông tin*/
            Mst_count = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();

            // Per-file, per-rate summaries with negative rates clamped to 0, built after Mst_count
            // is updated.
            var util = ds.Tables[1].DefaultView.Cast<DataRowView>()
                .GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] })
                .Select(b => new
                {
                    stt_rec0 = b.First()["stt_rec0"],
                    hash_inv = b.Key.hash_inv,
                    mst_inv = b.Key.mst_inv,
                    ten_kh_inv = b.First()["ten_kh_inv"],
                    dia_chi_t = b.First()["dia_chi_t"],
                    ten_vt_inv = b.First()["ten_vt_inv"],
                    kh_mau_hd = b.Key.kh_mau_hd,
                    ngay_ct0 = b.Key.ngay_ct0,
                    so_seri0 = b.Key.so_seri0,
                    so_ct0 = b.Key.so_ct0,
                    t_tien_nt = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck_nt"])),
                    t_tien = b.Sum(x => Sys.Data.ToDec(x["tien_sau_ck"])),
                    ma_thue = b.Key.ma_thue,
                    thue_suat = Sys.Data.ToDec(b.Key.thue_suat) < 0 ? 0 : Sys.Data.ToDec(b.Key.thue_suat),
                    t_thue_nt = b.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                    t_thue = b.Sum(x => Sys.Data.ToDec(x["thue"]))
                }).OrderBy(c => c.stt_rec0).ToArray();
            // With a third table, each summary becomes one row, and ma_ct comes from Imex.Ma_ct.
            if (ds.Tables.Count > 2)
            foreach (var inv in util)
            {
                DataRow dr_putt = ds.Tables[2].NewRow();
                dr_putt["stt_rec"] = mt_dr["stt_rec"];
                dr_putt["stt_rec0"] = inv.stt_rec0;
                dr_putt["hash_inv"] = inv.hash_inv;
                dr_putt["ma_ct"] = Imex.Ma_ct;
                dr_putt["ma_ms"] = Hddv.Loc.Ma_ms;
                dr_putt["kh_mau_hd"] = inv.kh_mau_hd;
                dr_putt["ngay_ct0"] = inv.ngay_ct0;
                dr_putt["so_seri0"] = inv.so_seri0;
                dr_putt["so_ct0"] = inv.so_ct0;
                dr_putt["ten_kh"] = inv.ten_kh_inv;
                dr_putt["dia_chi"] = inv.dia_chi_t;
                dr_putt["ten_vt"] = inv.ten_vt_inv;
                dr_putt["ma_so_thue"] = inv.mst_inv;
                dr_putt["ma_thue"] = inv.ma_thue;
                dr_putt["tk_thue_no"] = Dmthue.GetTk_thue(inv.ma_thue);
                dr_putt["t_tien_nt"] = inv.t_tien_nt;
                dr_putt["t_tien"] = inv.t_tien;
                dr_putt["thue_suat"] = inv.thue_suat;
                dr_putt["t_thue_nt"] = inv.t_thue_nt;
                dr_putt["t_thue"] = inv.t_thue;
                dr_putt["t_tt_nt"] = inv.t_tien_nt + inv.t_thue_nt;
                dr_putt["t_tt"] = inv.t_tien + inv.t_thue;
                // For a foreign currency, t_thue is the rate times the converted net, rounded to
                // Var.M_ROUND, instead of the summed row taxes.
                if (ma_nt != Var.M_MA_NT0)
                {
                    decimal thue = SysFunc.Round(inv.thue_suat * inv.t_tien / 100, Var.M_ROUND);
                    dr_putt["t_thue"] = thue;
                    dr_putt["t_tt"] = inv.t_tien + thue;
                }
                ds.Tables[2].Rows.Add(dr_putt);
            }
            // Grouping runs after the summaries and is chosen by Hddv.Loc.Gop_ht, as in
            // Calculate_PN2.
            if (ds.Tables[1].Rows.Count == 0) return;
            switch (Hddv.Loc.Gop_ht)
            {
                case "1":
                    Group1(ds);
                    break;
                case "2":
                    Group2(ds);
                    break;
            }
        }
        /// <summary>
        /// Collapses every detail row into one row. That row is a copy of the row with the largest
        /// tien and carries the sums of all rows. Callers make sure Tables[1] has at least one row,
        /// because First throws on none. Invoice-specific fields are blanked because the single row
        /// mixes the lines of every file.
        /// </summary>
        private static void Group1(DataSet ds)
        {
            /* Gộp lại hàng hóa khi có mữ lệnh gộp hàng hóa dịch vụ thuế vì tách chiết khấu*/
            DataRow dr = ds.Tables[1].Rows.Cast<DataRow>().OrderByDescending(x => x["tien"]).First();
            // ItemArray returns a copy of the values, so the template survives the Clear below.
            // tien is compared as an object, which orders decimal values by amount.
            object[] rr = dr.ItemArray;
            string dvt = dr["dvt_inv"].ToString();
            bool ok = true;
            decimal Tsl = 0, Ttien_nt = 0, Ttien = 0, Tthue_nt = 0, Tthue = 0,
                    Tck_nt = 0, Tck = 0, Ttt_nt = 0, Ttt = 0;
            foreach (DataRow x in ds.Tables[1].Rows)
            {
                // ok stays true only if every row's dvt_inv equals the template's, ignoring case:
                // "Kg" and "KG" match, "kg" and "box" do not.
                if (!dvt.Equals(x["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase)) ok = false;
                Tsl += Sys.Data.ToDec(x["so_luong"]);
                Ttien_nt += Sys.Data.ToDec(x["tien_nt"]);
                Ttien += Sys.Data.ToDec(x["tien"]);
                Tthue_nt += Sys.Data.ToDec(x["thue_nt"]);
                Tthue += Sys.Data.ToDec(x["thue"]);
                Tck_nt += Sys.Data.ToDec(x["ck_nt"]);
                Tck += Sys.Data.ToDec(x["ck"]);
                Ttt_nt += Sys.Data.ToDec(x["tt_nt"]);
                Ttt += Sys.Data.ToDec(x["tt"]);
            }
            /* Xóa mọi dòng trong ds rồi tính lại dòng hàng hóa chi tiết */
            ds.Tables[1].Clear();
            // Rows.Add with the copied array creates the only remaining detail row from the
            // template values.
            ds.Tables[1].Rows.Add(rr);
            /* Tính toán lại và bổ sung thông tin */
            DataRow ds_i = ds.Tables[1].Rows[0];
            // loai_hd becomes "0", and the per-invoice fields and tax code columns are cleared.
            ds_i["loai_hd"] = "0";
            ds_i["ma_ms"] = "";
            ds_i["ngay_ct0"] = DBNull.Value;
            ds_i["so_seri0"] = "";
            ds_i["so_ct0"] = "";
            ds_i["kh_mau_hd"] = "";
            ds_i["thue_suat"] = 0;
            ds_i["ten_kh_t"] = "";
            ds_i["dia_chi_t"] = "";
            ds_i["mst_t"] = "";
            ds_i["ten_vt_t"] = "";
            ds_i["ma_thue_i"] = "";
            ds_i["tk_thue_i"] = "";
            // With mixed units the quantity total is zeroed, and below the prices and dvt are
            // cleared as well.
            if (!ok) Tsl = 0;
            /* Tìm hiểu xem ngoại tệ nào đẻ tính toán */
            DataRow mt_i = ds.Tables[0].Rows[0];
            string ma_nt = mt_i["ma_nt"].ToString().Trim();
            ds_i["so_luong"] = Tsl;
            ds_i["tien_nt"] = Ttien_nt;
            ds_i["tien"] = Ttien;
            // Prices are totals divided by quantity: Tsl 5 and Ttien 300 give gia 60, rounded to
            // Var.M_ROUND_GIA. In the base currency gia_nt gets the same value. Otherwise gia_nt
            // is Ttien_nt divided by Tsl, rounded to Var.M_ROUND_GIA_NT. A zero Tsl keeps the
            // template's prices.
            if (ok)
            {
                if (ma_nt == Var.M_MA_NT0)
                {
                    if(Tsl != 0) ds_i["gia_nt"] = ds_i["gia"] = SysFunc.Round(Ttien /Tsl, Var.M_ROUND_GIA);
                }
                else
                {
                    if (Tsl != 0)
                    {
                        ds_i["gia_nt"] = SysFunc.Round(Ttien_nt / Tsl, Var.M_ROUND_GIA_NT);
                        ds_i["gia"] = SysFunc.Round(Ttien / Tsl, Var.M_ROUND_GIA);
                    }
                }
            }
            else
            {
                ds_i["so_luong"] = ds_i["gia_nt"] = ds_i["gia"] = 0;
                ds_i["dvt"] = "";
            }
            // The tax, discount and total columns take the sums over all former rows.
            ds_i["thue_nt"] = Tthue_nt;
            ds_i["thue"] = Tthue;
            ds_i["ck_nt"] = Tck_nt;
            ds_i["ck"] = Tck;
            ds_i["tt_nt"] = Ttt_nt;
            ds_i["tt"] = Ttt;

            // The summed net amounts also fill tien_sau_ck_nt, tien_sau_ck and tien_tt.
            ds_i["tien_sau_ck_nt"] = ds_i["tien_nt"] = Ttien_nt;
            ds_i["tien_tt"] = ds_i["tien_sau_ck"] = ds_i["tien"] = Ttien;
            // tk_thue_i is looked up again for the ma_thue_i set above.
            ds_i["tk_thue_i"] = Dmthue.GetTk_thue(ds_i["ma_thue_i"].ToString());
        } /* Ghép gọn hóa đơn, Phí phân chi tiết và gộp thành 1 dòng*/  
        /// <summary>
        /// Merges detail rows that share mst_inv, ngay_ct0, so_seri0, so_ct0, trimmed ma_thue_i and
        /// thue_suati, building one row per group the way Group1 builds its single row. Unlike
        /// Group1, the invoice fields are kept because they are part of the key, and loai_hd is
        /// "1". hash_inv is not in the key, so two files with the same mst_inv, date, serial,
        /// number, tax code and rate produce one row.
        /// </summary>
        private static void Group2(DataSet ds)
        {
            /*Gộp các dòng giống nhau*/
            var gr = ds.Tables[1].Copy().Rows.Cast<DataRow>()
                .GroupBy(a => new { mst_inv = a["mst_inv"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue = a["ma_thue_i"].ToString().Trim(), thue_suat = a["thue_suati"] });

            // GroupBy is deferred, so the groups are enumerated only in the loop below. Their
            // source is a Copy of the table, which this Clear does not empty.
            ds.Tables[1].Clear();

            foreach (var x in gr)
            {
                // The row with the largest tien in the group is the template. Its values are
                // copied into the new row, and the group's sums then overwrite the amounts.
                DataRow dr = x.OrderByDescending(y => y["tien"]).First();
                object[] rr = dr.ItemArray;
                string dvt = dr["dvt_inv"].ToString();
                bool ok = true;
                decimal Tsl = 0, Ttien_nt = 0, Ttien = 0, Tthue_nt = 0, Tthue = 0,
                        Tck_nt = 0, Tck = 0, Ttt_nt = 0, Ttt = 0;
                foreach (DataRow r in x)
                {
                    // The unit check runs per group, so mixed units zero the quantity and prices
                    // of that group only.
                    if (!dvt.Equals(r["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase)) ok = false;
                    Tsl += Sys.Data.ToDec(r["so_luong"]);
                    Ttien_nt += Sys.Data.ToDec(r["tien_nt"]);
                    Ttien += Sys.Data.ToDec(r["tien"]);
                    Tthue_nt += Sys.Data.ToDec(r["thue_nt"]);
                    Tthue += Sys.Data.ToDec(r["thue"]);
                    Tck_nt += Sys.Data.ToDec(r["ck_nt"]);
                    Tck += Sys.Data.ToDec(r["ck"]);
                    Ttt_nt += Sys.Data.ToDec(r["tt_nt"]);
                    Ttt += Sys.Data.ToDec(r["tt"]);
                }
                // NewRow plus ItemArray copies the template values into a row of the cleared
                // table, which is added before its amounts are overwritten.
                DataRow dr_i = ds.Tables[1].NewRow();
                dr_i.ItemArray = rr;
                ds.Tables[1].Rows.Add(dr_i);
                // A group with mixed units gets zero quantity, zero prices and an empty dvt below.
                if (!ok) Tsl = 0;
                /* Tìm hiểu xem ngoại tệ nào đẻ tính toán */
                DataRow mt_i = ds.Tables[0].Rows[0];
                string ma_nt = mt_i["ma_nt"].ToString().Trim();
                /* Tính toán lại và bổ sung thông tin */
                dr_i["loai_hd"] = "1";
                dr_i["so_luong"] = Tsl;
                dr_i["tien_nt"] = Ttien_nt;
                dr_i["tien"] = Ttien;
                // Each group's price is its totals divided by its quantity: Tsl 12 and Ttien 600
                // give gia 50, rounded to Var.M_ROUND_GIA, and gia_nt is handled as in Group1.
                if (ok)
                {
                    if (ma_nt == Var.M_MA_NT0)
                    {
                        if (Tsl != 0) dr_i["gia_nt"] = dr_i["gia"] = SysFunc.Round(Ttien / Tsl, Var.M_ROUND_GIA);
                    }
                    else
                    {
                        if (Tsl != 0)
                        {
                            dr_i["gia_nt"] = SysFunc.Round(Ttien_nt / Tsl, Var.M_ROUND_GIA_NT);
                            dr_i["gia"] = SysFunc.Round(Ttien / Tsl, Var.M_ROUND_GIA);
                        }
                    }
                }
                else
                {
                    dr_i["so_luong"] = dr_i["gia_nt"] = dr_i["gia"] = 0;
                    dr_i["dvt"] = "";
                }
                // The tax, discount and total columns take the group's sums.
                dr_i["thue_nt"] = Tthue_nt;
                dr_i["thue"] = Tthue;
                dr_i["ck_nt"] = Tck_nt;
                dr_i["ck"] = Tck;
                dr_i["tt_nt"] = Ttt_nt;
                dr_i["tt"] = Ttt;

                dr_i["tien_sau_ck_nt"] = dr_i["tien_nt"] = Ttien_nt;
                dr_i["tien_tt"] = dr_i["tien_sau_ck"] = dr_i["tien"] = Ttien;
                dr_i["tk_thue_i"] = Dmthue.GetTk_thue(dr_i["ma_thue_i"].ToString());
            }
        }
        /// <summary>
        /// Runs after the dialog for every code except PK1 and PN9. It looks up the first header's
        /// trimmed ma_kh with Dmkh.GetListBykh, and when that returns rows it copies the first
        /// row's tk into ma_nx. Given a third table, it then copies header columns into every
        /// Tables[2] row, using the header values as they stand after the dialog.
        /// </summary>
        private static void UpdatePC1(DataSet ds)
        {
            DataTable mt = ds.Tables[0];
            if (mt.Rows.Count == 0) return;
            DataRow mt_dr = mt.Rows[0];

            var khbyhd = Dmkh.GetListBykh(mt_dr["ma_kh"].ToString().Trim());
            if (khbyhd.Rows.Count > 0) mt_dr["ma_nx"] = khbyhd.Rows[0]["tk"];

            DataTable ds_ct = ds.Tables[1];
            if (ds.Tables.Count < 3) return;
            DataTable ds_pb = ds.Tables[2];
            // Maps each Tables[2] column to the header column it is copied from. Only columns that
            // exist in Tables[2] are added.
            Dictionary<string, string> host_mt_ots2 = new Dictionary<string, string>();

            // tk_du takes the header's ma_nx, which the lookup above may just have replaced.
            if (ds_pb.Columns.Contains("tk_du")) host_mt_ots2.Add("tk_du", "ma_nx");

            // ma_kh is copied only when all detail rows share one mst_inv, meaning Mst_count is 1
            // as left by the Calculate call, and Imex.Ma_ct is PN2, PC1 or BN1. The PN2 test and
            // the PC1/BN1 test exclude each other, so Dictionary.Add never sees ma_kh twice.
            if (Mst_count == 1 && Imex.Ma_ct == "PN2")
            {
                if (ds_pb.Columns.Contains("ma_kh")) host_mt_ots2.Add("ma_kh", "ma_kh");
            }
            if (Imex.Ma_ct == "PC1" || Imex.Ma_ct == "BN1")
            {
                if (Mst_count == 1)
                    if (ds_pb.Columns.Contains("ma_kh")) host_mt_ots2.Add("ma_kh", "ma_kh");

            }

            // Every Tables[2] row gets the same header values, including summaries that come from
            // different files.
            foreach (DataRow r in ds_pb.Rows)
            {
                foreach (KeyValuePair<string, string> s in host_mt_ots2) r[s.Key] = mt_dr[s.Value];
            }
        }

        /// <summary>
        /// Runs after the dialog for PK1 and PN9. Like UpdatePC1, it sets ma_nx from the Dmkh
        /// lookup on the first header's trimmed ma_kh, then copies header values into every
        /// Tables[2] row.
        /// </summary>
        private static void UpdatePK1(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0) return;
            DataTable mt = ds.Tables[0];
            if (mt.Rows.Count == 0) return;
            DataRow mt_dr = mt.Rows[0];
            if (!mt.Columns.Contains("ma_kh") && !mt.Columns.Contains("ma_nx")) return;
            var khbyhd = Dmkh.GetListBykh(mt_dr["ma_kh"].ToString().Trim());
            if (khbyhd.Rows.Count > 0) mt_dr["ma_nx"] = khbyhd.Rows[0]["tk"];
            if (ds.Tables.Count < 3) return;
            DataTable ds_pb = ds.Tables[2];
            Dictionary<string, string> host_mt_ots2 = new Dictionary<string, string>();

            if (ds_pb.Columns.Contains("tk_du")) host_mt_ots2.Add("tk_du", "ma_nx");

            // ma_kh joins the mapping only when Mst_count is 1 and Imex.Ma_cts_PKT holds an
            // element equal to Imex.Ma_ct.
            if (Mst_count == 1 && Imex.Ma_cts_PKT.Any(x => x.Equals(Imex.Ma_ct)))
            {
                if (ds_pb.Columns.Contains("ma_kh")) host_mt_ots2.Add("ma_kh", "ma_kh");
            }

            // Each Tables[2] row receives the mapped header values, so tk_du and, where added,
            // ma_kh become the same on all summary rows.
            foreach (DataRow r in ds_pb.Rows)
            {
                foreach (KeyValuePair<string, string> s in host_mt_ots2) r[s.Key] = mt_dr[s.Value];
            }
        }
    }
}
