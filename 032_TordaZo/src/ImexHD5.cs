/*
 * Imports one or more XML invoice files into a clone of a caller-supplied dataset whose first
 * table holds header rows and whose second holds detail rows. Import filters the paths to .xml
 * files and checks their MD5 hashes through a Detector. It then maps each file into its own clone
 * and merges the result in. Calculate converts amounts by exchange rate, reconciles tax and
 * discount per file, and may collapse detail lines through Group1 or Group2. After a dialog is
 * confirmed, the files are uploaded and their ids are written to the first header row.
 */
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;
using Smdmdoc;
using LorlaNor;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace TordaZo
{
    internal class ImexHD5
    {
        /// <summary>
        /// Returns the filled clone, or null when any of these holds: fewer than two tables, no
        /// .xml paths, a failed hash or invoice check, an unreadable file, a file that maps to no
        /// header row, more than one distinct mst_inv among headers, or a dialog that is not
        /// confirmed. The caller's dataset gains columns but no rows.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;
            string[] files = filenames.Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (files == null || files.Length == 0) return null;
            // AddColumn alters the caller's schema before cloning, so the clone and every per-file
            // clone made from it carry the columns that later steps write to.
            AddColumn(ds);
            ds = ds.Clone();
            // Without primary keys, Merge appends rows from different files with equal key values
            // instead of matching them to one another. Table 2 is touched only when it exists.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;
            // The same Detector instance serves the hash check here and CheckInvoice and DetectDV
            // after merging. ds is not reassigned after this point.
            Detector wmt = new Detector(ds);
            // All files are hashed and checked before any file is read, and one failed check
            // aborts the whole import.
            string[] hashs = files.Select(x => Sys.Data.GetMD5HashFromFile(x)).ToArray();
            if (!wmt.CheckHash(hashs)) return null;
            foreach (string file in files)
            {
                // Each file maps into a fresh empty clone, so its rows can be stamped with that
                // file's hash before they join the accumulated dataset.
                DataSet ds2 = ds.Clone();
                DataSet ds3 = Ult.ReadXml(file);
                if (ds3 == null) return null;
                Mapping m = new Mapping(stt_rec, ma_ct, ds3, ds2);
                m.Map();
                // An empty header table aborts the whole batch after the message, discarding any
                // files already merged.
                if (ds2.Tables[0].Rows.Count == 0) 
                {
                    Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                    return null;
                }
                // The hash ties the header and detail rows of one file together and later serves
                // as the per-file key in Calculate's reconciliation.
                string fhash = Sys.Data.GetMD5HashFromFile(file);
                // Only the first header row of a file is used, and every detail row copies its
                // ngay_ct0, so_seri0 and so_ct0, which Group2 later groups by.
                DataRow r1 = ds2.Tables[0].Rows[0];
                r1["hash_inv"] = fhash;
                foreach (DataRow dr in ds2.Tables[1].Rows)
                {
                    dr["hash_inv"] = fhash;
                    dr["ngay_ct0"] = r1["ngay_ct0"];
                    dr["so_seri0"] = r1["so_seri0"];
                    dr["so_ct0"] = r1["so_ct0"];
                }
                foreach (DataTable t1 in ds2.Tables)
                {
                    // Tables are matched by name, and MissingSchemaAction.Ignore drops any column
                    // the target lacks.
                    DataTable t2 = ds.Tables[t1.TableName];
                    t2.Merge(t1, true, MissingSchemaAction.Ignore);
                }
            }
            DataTable tbl = ds.Tables[0];
            if (tbl.Rows.Count == 0) return null;
            // For example, two files whose headers carry mst_inv "A" and "B" give two distinct
            // values, so the import stops with a message.
            if (tbl.Rows.Cast<DataRow>().Select(x => x["mst_inv"].ToString()).Distinct().Count() > 1)
            {
                Ult.Msg.Show(33, "Không thể import hóa đơn của 2 nhà cung cấp khác nhau!");
                return null;
            }
            // row is the first header row, and the upload results are written only to it even when
            // several files were merged.
            DataRow row = tbl.Rows[0];

            if (!wmt.CheckInvoice()) return null;
            Calculate(ds);

            DataTable tbl2 = ds.Tables[1];
            // sua_tien is set only when the header table already has that column, since AddColumn
            // does not create it.
            if (tbl.Columns.Contains("sua_tien")) row["sua_tien"] = Detector.CheckSuatien(tbl2);
            wmt.DetectDV();

            FrmInvHD5 frm = new FrmInvHD5();
            frm.DataSource = ds;
            if (frm.ShowDialog() != true) return null;

            // The upload name is the text after the last underscore, so "a_b_inv.xml" becomes
            // "inv.xml" and a name without an underscore stays whole. The unfiltered filenames
            // array is the one passed to the upload.
            string[] filenames2 = filenames.Select(x => { string[] a = x.Split('_'); return a[a.Length - 1]; }).ToArray();
            Doc doc = Doc.UploadFiles(stt_rec, ma_ct, filenames, filenames2);
            // When the upload returns null, doc_ids and doc_files stay unchanged and the dataset
            // is still returned.
            if (doc != null) 
            {
                row["doc_ids"] = doc.Doc_Ids;
                row["doc_files"] = doc.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Each column is added only when missing, so repeated calls change nothing. Columns added
        /// without a type are strings.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            DataTable h = ds.Tables[0];
            DataTable d = ds.Tables[1];
            if (!h.Columns.Contains("ten_kh_inv")) h.Columns.Add("ten_kh_inv");
            if (!h.Columns.Contains("mst_inv")) h.Columns.Add("mst_inv");
            if (!h.Columns.Contains("hash_inv")) h.Columns.Add("hash_inv");
            if (!h.Columns.Contains("t_tien")) h.Columns.Add("t_tien", typeof(decimal));

            if (!d.Columns.Contains("mst_inv")) d.Columns.Add("mst_inv");
            if (!d.Columns.Contains("ma_vt_inv")) d.Columns.Add("ma_vt_inv");
            if (!d.Columns.Contains("ten_vt_inv")) d.Columns.Add("ten_vt_inv");
            if (!d.Columns.Contains("dvt_inv")) d.Columns.Add("dvt_inv");
            if (!d.Columns.Contains("tchat")) d.Columns.Add("tchat");
            if (!d.Columns.Contains("tien_truoc_ck")) d.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!d.Columns.Contains("tt_nt")) d.Columns.Add("tt_nt", typeof(decimal));
            if (!d.Columns.Contains("tt")) d.Columns.Add("tt", typeof(decimal));
            if (!d.Columns.Contains("ma_thue_i")) d.Columns.Add("ma_thue_i");
            if (!d.Columns.Contains("thue_suati")) d.Columns.Add("thue_suati", typeof(decimal));
            if (!d.Columns.Contains("hash_inv")) d.Columns.Add("hash_inv");
            if (!d.Columns.Contains("ngay_ct0")) d.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!d.Columns.Contains("so_seri0")) d.Columns.Add("so_seri0");
            if (!d.Columns.Contains("so_ct0")) d.Columns.Add("so_ct0");
        }

        /// <summary>
        /// Uses the first header row for currency and rate, converts header totals, removes
        /// total-level discount lines and recomputes each detail line in both currencies. It then
        /// reconciles tax and discount sums per hash_inv against the header totals, and optionally
        /// folds tax into amounts and groups the lines.
        /// </summary>
        private static void Calculate(DataSet ds)
        {
            DataTable h = ds.Tables[0];
            DataTable d = ds.Tables[1];
            if (h.Rows.Count == 0) return;
            DataRow rm = h.Rows[0];
            string ma_so_thue = rm["mst_inv"].ToString().Trim();
            rm["ma_so_thue"] = ma_so_thue;
            string ma_nt = rm["ma_nt"].ToString().Trim();
            // The rate read from the file is kept in ty_giaf before ty_gia is replaced by the
            // value Dmnt.GetRate returns for ma_nt.
            rm["ty_giaf"] = rm["ty_gia"];
            decimal ty_gia = Sys.Data.ToDec(rm["ty_gia"]);
            decimal f_ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, ty_gia);
            rm["ty_gia"] = f_ty_gia;

            foreach (DataRow r in h.Rows)
            {
                // Header totals from the file are copied into the _nt columns, and for a non-base
                // currency the base columns are recomputed with the first row's rate. For example,
                // t_tien2 100 at rate 25000 becomes t_tien_nt2 100 and t_tien2 2500000, rounded to
                // M_ROUND.
                r["ngay_ct"] = r["ngay_lct"] = r["ngay_ct0"];
                r["t_tien_nt2"] = r["t_tien2"];
                r["t_thue_nt"] = r["t_thue"];
                r["t_ck_nt"] = r["t_ck"];
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    r["t_tien2"] = SysFunc.Round(Sys.Data.ToDec(r["t_tien_nt2"]) * f_ty_gia, Sys.Var.M_ROUND);
                    r["t_thue"] = SysFunc.Round(Sys.Data.ToDec(r["t_thue_nt"]) * f_ty_gia, Sys.Var.M_ROUND);
                    r["t_ck"] = SysFunc.Round(Sys.Data.ToDec(r["t_ck_nt"]) * f_ty_gia, Sys.Var.M_ROUND);
                }
            }

            if (d.Rows.Count == 0) return;
            // A detail row counts as a discount line when its trimmed tchat equals an entry of
            // Detector.ds_tchat_ck.
            DataRow[] rds = d.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                else return false;
            }).ToArray();
            bool b = rds.Any();
            // co_ck becomes 1 when such lines exist, which are then removed. Otherwise it becomes
            // 1 only when some line has ck above zero.
            if (b)
            {
                // chiết khấu theo tổng
                rm["co_ck"] = 1;
                foreach (DataRow r in rds) d.Rows.Remove(r);
                d.AcceptChanges();
            }
            else
            {
                // chiết khấu theo dòng
                if (d.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["ck"]) > 0)) rm["co_ck"] = 1;
            }

            // This call runs on the whole dataset before the per-line loop reads the tax fields.
            Ult.Pb.Thue(ds);

            bool h_thue_100 = false;
            foreach (DataRow r in d.Rows)
            {
                r["mst_inv"] = ma_so_thue;
                r["dien_giaii"] = r["ten_vt_inv"];
                r["dvt"] = r["dvt_inv"];

                decimal so_luong = Sys.Data.ToDec(r["so_luong"]);
                decimal gia = Sys.Data.ToDec(r["gia"]);
                decimal tien = Sys.Data.ToDec(r["tien2"]);
                decimal thue = Sys.Data.ToDec(r["thue"]);
                decimal thue_suat = Sys.Data.ToDec(r["thue_suati"]);
                r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString());

                decimal ck = Sys.Data.ToDec(r["ck"]);

                decimal tien_truoc_ck = Sys.Data.ToDec(r["tien_truoc_ck"]);
                // When tien_truoc_ck minus ck equals tien2, tien2 held a net value and is reset to
                // the gross amount, so tien - ck below is the net. For example, 110 - 10 = 100
                // makes tien 110.
                if (tien_truoc_ck - ck == tien) r["tien2"] = tien = tien_truoc_ck;

                // A negative rate zeroes both tax and rate. A zero tax with a nonzero rate is
                // computed from the net amount and sets h_thue_100 for reconciliation; for
                // example, (110 - 10) * 10 / 100 gives 10.
                if (thue_suat < 0)
                {
                    thue = 0;
                    r["thue_suati"] = 0;
                }
                else if (thue == 0 && thue_suat != 0)
                {
                    thue = (tien - ck) * thue_suat / 100;
                    h_thue_100 = true;
                }
                // With nonzero quantity and discount, the unit price becomes net per unit, for
                // example (110 - 10) / 4 = 25.
                if (so_luong != 0 && ck != 0) gia = (tien - ck) / so_luong;

                decimal tien_ysd = tien - ck;

                // The f-prefixed values are the foreign-currency figures. For the base currency
                // they end equal to the base values, and ftien is never rounded.
                decimal ftien = tien_ysd;
                decimal fgia = gia;
                decimal fck = ck;
                decimal fthue = thue;

                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    fthue = thue = SysFunc.Round(thue, Sys.Var.M_ROUND);
                    fgia = gia = SysFunc.Round(gia, Sys.Var.M_ROUND_GIA);
                }
                else
                {
                    fthue = SysFunc.Round(thue, Sys.Var.M_ROUND_NT);
                    fgia = SysFunc.Round(gia, Sys.Var.M_ROUND_GIA_NT);
                    // Base values are derived from the rounded foreign ones. For example, tien 110
                    // and ck 10 at rate 25000 give tien 2750000, ck 250000 and tien_ysd 2500000,
                    // while tien_nt2 stays 100.
                    tien = SysFunc.Round(tien * f_ty_gia, Sys.Var.M_ROUND);
                    thue = SysFunc.Round(fthue * f_ty_gia, Sys.Var.M_ROUND);
                    gia = SysFunc.Round(fgia * f_ty_gia, Sys.Var.M_ROUND_GIA);
                    ck = SysFunc.Round(fck * f_ty_gia, Sys.Var.M_ROUND);
                    tien_ysd = tien - ck;
                }

                r["tien_nt2"] = ftien;
                r["thue_nt"] = fthue;
                r["ck_nt"] = fck;
                r["gia_nt"] = fgia;
                r["tt_nt"] = ftien + fthue;

                r["tien2"] = tien_ysd;
                r["thue"] = thue;
                r["ck"] = ck;

                r["gia"] = gia;

                r["tt"] = tien_ysd + thue;
            }
            // Reconciliation runs only when some tax was computed above and at least one line has
            // a non-negative rate.
            if (h_thue_100 && d.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                // adj1 sums header totals per hash_inv and adj2 sums the recomputed line values
                // per hash_inv, so each file's difference is settled separately.
                var adj1 = h.AsEnumerable().GroupBy(g => g["hash_inv"]).
                    Select(s => new
                    {
                        inv = s.Key.ToString(),
                        t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                        t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                        t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                        t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"]))
                    }).ToArray();
                var adj2 = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"]).
                    Select(s => new
                    {
                        inv = s.Key.ToString(),
                        t_thue_nt = s.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                        t_thue = s.Sum(x => Sys.Data.ToDec(x["thue"])),
                        t_ck_nt = s.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                        t_ck = s.Sum(x => Sys.Data.ToDec(x["ck"]))
                    }).ToArray();
                DataRow r2 = null;
                foreach (var v in adj2)
                {
                    var v0 = adj1.FirstOrDefault(y => y.inv == v.inv);
                    // A file whose line tax sums equal its header totals in both currencies is
                    // skipped entirely, including its discount adjustment. sua_thue is always set
                    // on the first header row.
                    if (v0.t_thue_nt == v.t_thue_nt && v0.t_thue == v.t_thue) continue;
                    if (h.Columns.Contains("sua_thue")) rm["sua_thue"] = 1;
                    // A zero base tax total in the header clears tax from every line of that file
                    // and subtracts it from tt_nt and tt.
                    if (v0.t_thue == 0)
                    {
                        foreach (DataRow x in d.Rows)
                        {
                            if (x["hash_inv"].ToString() != v.inv) continue;
                            x["tt_nt"] = Sys.Data.ToDec(x["tt_nt"]) - Sys.Data.ToDec(x["thue_nt"]);
                            x["tt"] = Sys.Data.ToDec(x["tt"]) - Sys.Data.ToDec(x["thue"]);
                            x["thue_nt"] = 0;
                            x["thue"] = 0;
                        }
                    }
                    else
                    {
                        r2 = d.Rows.Cast<DataRow>().Where(x => x["hash_inv"].ToString() == v.inv).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();
                        if (r2 != null)
                        {
                            r2["thue_nt"] = Sys.Data.ToDec(r2["thue_nt"]) + (v0.t_thue_nt - v.t_thue_nt);
                            r2["thue"] = Sys.Data.ToDec(r2["thue"]) + (v0.t_thue - v.t_thue);
                            r2["tt_nt"] = Sys.Data.ToDec(r2["tt_nt"]) + (v0.t_thue_nt - v.t_thue_nt);
                            r2["tt"] = Sys.Data.ToDec(r2["tt"]) + (v0.t_thue - v.t_thue);
                        }
                    }
                    // The discount difference goes to the line with the largest ck. This happens
                    // in both tax branches and leaves tt untouched.
                    r2 = d.Rows.Cast<DataRow>().Where(x => x["hash_inv"].ToString() == v.inv).OrderByDescending(a => Sys.Data.ToDec(a["ck"])).FirstOrDefault();
                    if (r2 != null)
                    {
                        r2["ck_nt"] = Sys.Data.ToDec(r2["ck_nt"]) + (v0.t_ck_nt - v.t_ck_nt);
                        r2["ck"] = Sys.Data.ToDec(r2["ck"]) + (v0.t_ck - v.t_ck);
                    }
                }
            }
            // gop thue
            if (Hddv.Loc.Gop_thue == "1")
            {
                // Tax is added into each line's amount, and the code is set to "00" with rate 0.
                // tt is unchanged because it already included the tax.
                foreach (DataRow r in d.Rows)
                {

                    r["tien_nt2"] = Sys.Data.ToDec(r["tien_nt2"]) + Sys.Data.ToDec(r["thue_nt"]);
                    r["tien2"] = Sys.Data.ToDec(r["tien2"]) + Sys.Data.ToDec(r["thue"]);
                    r["thue_nt"] = 0;
                    r["thue"] = 0;
                    r["ma_thue_i"] = "00";
                    r["thue_suati"] = 0;
                }
            }
            if (d.Rows.Count == 0) return;
            // Gop_ht "1" collapses all lines into one and "2" collapses them per group. Any other
            // value leaves the lines as they are.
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
        /// Replaces all detail rows with one row copied from the line with the largest tien2,
        /// carrying the summed amounts, tax, discount and totals of every line.
        /// </summary>
        private static void Group1(DataSet ds)
        {
            DataRow frw = ds.Tables[1].Rows.Cast<DataRow>().OrderByDescending(x => x["tien2"]).First();
            object[] arr = frw.ItemArray;
            string dvt = frw["dvt_inv"].ToString();
            // e0 stays true only if every line's dvt_inv matches the chosen line's, ignoring case.
            // Quantity and unit price survive only in that case.
            bool e0 = true;
            decimal sl = 0, t = 0, tt = 0, thue = 0, thue2 = 0, ck = 0, ck2 = 0, ttt = 0, ttt2 = 0;
            foreach (DataRow r in ds.Tables[1].Rows)
            {
                if (!dvt.Equals(r["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase)) e0 = false;
                sl += Sys.Data.ToDec(r["so_luong"]);
                t += Sys.Data.ToDec(r["tien_nt2"]);
                tt += Sys.Data.ToDec(r["tien2"]);
                thue += Sys.Data.ToDec(r["thue_nt"]);
                thue2 += Sys.Data.ToDec(r["thue"]);
                ck += Sys.Data.ToDec(r["ck_nt"]);
                ck2 += Sys.Data.ToDec(r["ck"]);
                ttt += Sys.Data.ToDec(r["tt_nt"]);
                ttt2 += Sys.Data.ToDec(r["tt"]);
            }
            // ItemArray was taken before Clear so the template values survive. For example, lines
            // of 2 and 3 "kg" with tien2 100 and 200 give so_luong 5 and gia 60, while mixed units
            // give zero quantity and prices and an empty dvt.
            ds.Tables[1].Clear();
            ds.Tables[1].Rows.Add(arr);
            DataRow r2 = ds.Tables[1].Rows[0];
            DataRow rm = ds.Tables[0].Rows[0];
            string ma_nt = rm["ma_nt"].ToString().Trim();

            if (!e0) sl = 0;
            r2["so_luong"] = sl;
            r2["tien_nt2"] = t;
            r2["tien2"] = tt;
            object obj;
            if (e0)
            {
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    // In the base currency one rounded price fills both gia_nt and gia. With sl
                    // zero the prices stay as copied from the template line.
                    if (sl != 0) r2["gia_nt"] = r2["gia"] = obj = SysFunc.Round(tt / sl, Sys.Var.M_ROUND_GIA);
                }
                else
                {
                    if (sl != 0)
                    {
                        r2["gia_nt"] = SysFunc.Round(t / sl, Sys.Var.M_ROUND_GIA_NT);
                        r2["gia"] = SysFunc.Round(tt / sl, Sys.Var.M_ROUND_GIA);
                    }
                }
            }
            else
            {
                r2["so_luong"] = r2["gia_nt"] = r2["gia"] = 0;
                r2["dvt"] = "";
            }
            r2["thue_nt"] = thue;
            r2["thue"] = thue2;
            r2["ck_nt"] = ck;
            r2["ck"] = ck2;
            r2["tt_nt"] = ttt;
            r2["tt"] = ttt2;
        }

        /// <summary>
        /// Works like Group1, but produces one row per group of lines sharing mst_inv, ngay_ct0,
        /// so_seri0, so_ct0, trimmed ma_thue_i and thue_suati.
        /// </summary>
        private static void Group2(DataSet ds)
        {

            // The grouping runs over a copy because it is evaluated lazily in the foreach after
            // Clear, and the copy's rows stay readable then.
            var t = ds.Tables[1].Copy().AsEnumerable().
                GroupBy(a => new { mst_inv = a["mst_inv"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue_i = a["ma_thue_i"].ToString().Trim(), thue_suati = a["thue_suati"] });
            ds.Tables[1].Clear();
            foreach (var g in t)
            {
                DataRow frw = g.OrderByDescending(x => x["tien2"]).First();
                object[] arr = frw.ItemArray;
                string dvt = frw["dvt_inv"].ToString();
                bool e0 = true;
                decimal sl = 0, t2 = 0, tt = 0, thue = 0, thue2 = 0, ck = 0, ck2 = 0, ttt = 0, ttt2 = 0;
                foreach (DataRow r in g)
                {
                    if (!dvt.Equals(r["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase)) e0 = false;
                    sl += Sys.Data.ToDec(r["so_luong"]);
                    t2 += Sys.Data.ToDec(r["tien_nt2"]);
                    tt += Sys.Data.ToDec(r["tien2"]);
                    thue += Sys.Data.ToDec(r["thue_nt"]);
                    thue2 += Sys.Data.ToDec(r["thue"]);
                    ck += Sys.Data.ToDec(r["ck_nt"]);
                    ck2 += Sys.Data.ToDec(r["ck"]);
                    ttt += Sys.Data.ToDec(r["tt_nt"]);
                    ttt2 += Sys.Data.ToDec(r["tt"]);
                }
                // Each group's row starts from its largest-tien2 line, and the unit and price
                // rules of Group1 apply within the group.
                DataRow r2 = ds.Tables[1].NewRow();
                r2.ItemArray = arr;
                ds.Tables[1].Rows.Add(r2);
                if (!e0) sl = 0;
                DataRow rm = ds.Tables[0].Rows[0];
                string ma_nt = rm["ma_nt"].ToString().Trim();
                r2["so_luong"] = sl;
                r2["tien_nt2"] = t2;
                r2["tien2"] = tt;
                object obj;
                if (e0)
                {
                    if (ma_nt == StartupBase.M_MA_NT0)
                    {
                        if (sl != 0) r2["gia_nt"] = r2["gia"] = obj = SysFunc.Round(tt / sl, Sys.Var.M_ROUND_GIA);
                    }
                    else
                    {
                        if (sl != 0)
                        {
                            r2["gia_nt"] = SysFunc.Round(t2 / sl, Sys.Var.M_ROUND_GIA_NT);
                            r2["gia"] = SysFunc.Round(tt / sl, Sys.Var.M_ROUND_GIA);
                        }
                    }
                }
                else
                {
                    r2["so_luong"] = r2["gia_nt"] = r2["gia"] = 0;
                    r2["dvt"] = "";
                }
                r2["thue_nt"] = thue;
                r2["thue"] = thue2;
                r2["ck_nt"] = ck;
                r2["ck"] = ck2;
                r2["tt_nt"] = ttt;
                r2["tt"] = ttt2;
            }
        }
    }
}
