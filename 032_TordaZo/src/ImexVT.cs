/*
 * Imports one or more XML invoice files into an empty copy of a voucher DataSet that has a header
 * table, a detail table and, where present, a third table that Calculate fills with one row per
 * invoice and tax rate. Import first widens the caller's schema with AddColumn and then clones it.
 * Each file passes through Mapping into its own clone, is stamped with its MD5 hash and is merged
 * in. After the checks, Calculate recomputes amounts per file while the header still holds one row
 * per file. The header is then collapsed to one row of summed totals, the user confirms the lines
 * in a dialog, supplier or item data is applied, and the files are uploaded. Any failed check or a
 * cancelled dialog makes Import return null.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;
using TordaZo.Properties;
using Smdmdoc;
using LorlaNor;

namespace TordaZo
{
    class ImexVT
    {
        /// <summary>
        /// Document codes for which discounts are folded into line prices near the end of Import,
        /// and only when Imex.M_AP_CK is 0.
        /// </summary>
        static string[] mau_co_ck = "PNA;PNB;PNG".Split(new char[] { ';' });

        /// <summary>
        /// Returns the filled clone, or null on bad input, on a failed check or when the user
        /// cancels. A non-null result has exactly one header row.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // At least a header table and a detail table are required, because later steps index
            // Tables[0] and Tables[1] directly.
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;
            // Only .xml files are parsed, but the full filenames list is still uploaded at the
            // end.
            var xml_files = filenames.Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (xml_files == null || xml_files.Length == 0) return null;
            // AddColumn runs on the caller's DataSet before the clone, so the caller keeps the
            // added columns and the clone inherits them.
            AddColumn(ds);
            // Clone copies the schema without rows, so the import starts from empty tables.
            ds = ds.Clone();
            // With no primary key, Merge appends every file's rows instead of matching them to
            // existing rows by key.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;
            var detector = new Detector(ds);
            // The hashes are taken from the file contents. If the detector rejects them, nothing
            // is imported.
            var md5_hash = xml_files.Select(x => Data.GetMD5HashFromFile(x)).ToArray();
            if (!detector.CheckHash(md5_hash)) return null;
            foreach (var filename in xml_files)
            {
                // A fresh empty clone per file lets this file's rows be stamped with its own hash
                // before they are mixed with the other files' rows.
                DataSet ds1 = ds.Clone();
                DataSet ds2 = Ult.ReadXml(filename);
                // A single unreadable file aborts the whole import and discards the files already
                // merged.
                if (ds2 == null) return null;
                var mapping = new Mapping(stt_rec, ma_ct, ds2, ds1);
                mapping.Map();
                // A mapping that yields no header row means the file is not a usable invoice.
                if (ds1.Tables[0].Rows.Count == 0)
                {
                    Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                    return null;
                }

                // This hash is the per-invoice key that Calculate later uses to group header and
                // detail rows.
                string hash_inv = Data.GetMD5HashFromFile(filename);
                DataRow dr1 = ds1.Tables[0].Rows[0];
                dr1["hash_inv"] = hash_inv;
                // Each detail row gets the invoice identity from its header row, so lines can
                // still be grouped per invoice after the header rows are collapsed.
                foreach (DataRow dr in ds1.Tables[1].Rows)
                {
                    dr["hash_inv"] = hash_inv;
                    dr["kh_mau_hd"] = dr1["kh_mau_hd"];
                    dr["ngay_ct0"] = dr1["ngay_ct0"];
                    dr["so_seri0"] = dr1["so_seri0"];
                    dr["so_ct0"] = dr1["so_ct0"];
                }


                foreach (DataTable tb in ds1.Tables)
                {
                    DataTable tb1 = ds.Tables[tb.TableName];
                    // ds1 is a clone of ds, so a table with the same name always exists. Columns
                    // that ds lacks would be ignored rather than added.
                    tb1.Merge(tb, true, MissingSchemaAction.Ignore);
                }
            }

            var da = ds.Tables[0];
            if (da.Rows.Count == 0) return null;
            // Every merged header row must carry the same supplier tax code. For example, two
            // files whose mst_inv values differ stop the import here.
            if (da.Rows.Cast<DataRow>().Select(x => x["mst_inv"].ToString()).Distinct().Count() > 1)
            {
                Ult.Msg.Show(33, "Không thể import hóa đơn của 2 nhà cung cấp khác nhau!");
                return null;
            }

            if (!detector.CheckInvoice()) return null;
            // Calculate must run before the collapse below, because it compares header and detail
            // totals per hash_inv.
            Calculate(ds);
            // Totals are grouped by stt_rec, and only the first group is written back. When all
            // files share one stt_rec, this sums every file. For example, t_tt values of 100 and
            // 250 give 350.
            var da_sum_tong_tien = da.Rows.Cast<DataRow>().GroupBy(x => x["stt_rec"]).Select(g => new
                {
                    t_tien_nt0 = g.Sum(s => s["t_tien_nt0"].ToDec()),
                    t_tien0 = g.Sum(s => s["t_tien0"].ToDec()),
                    t_thue_nt = g.Sum(s => s["t_thue_nt"].ToDec()),
                    t_thue = g.Sum(s => s["t_thue"].ToDec()),
                    t_ck_nt = g.Sum(s => s["t_ck_nt"].ToDec()),
                    t_ck = g.Sum(s => s["t_ck"].ToDec()),
                    t_tt_nt = g.Sum(s => s["t_tt_nt"].ToDec()),
                    t_tt = g.Sum(s => s["t_tt"].ToDec()),
                }).ToArray();
            while (da.Rows.Count > 1) da.Rows.RemoveAt(da.Rows.Count - 1);
            // After the trailing rows are removed, the first file's header row is the only one
            // left and receives the summed totals.
            var dr0 = da.Rows[0];
            dr0["t_tien_nt0"] = da_sum_tong_tien[0].t_tien_nt0;
            dr0["t_thue_nt"] = da_sum_tong_tien[0].t_thue_nt;
            dr0["t_ck_nt"] = da_sum_tong_tien[0].t_ck_nt;
            dr0["t_tt_nt"] = da_sum_tong_tien[0].t_tt_nt;
            dr0["t_tien0"] = da_sum_tong_tien[0].t_tien0;
            dr0["t_thue"] = da_sum_tong_tien[0].t_thue;
            dr0["t_ck"] = da_sum_tong_tien[0].t_ck;
            dr0["t_tt"] = da_sum_tong_tien[0].t_tt;
            var db = ds.Tables[1];
            // The sua_tien flag is set only when the header schema has that column.
            if (da.Columns.Contains("sua_tien")) dr0["sua_tien"] = Detector.CheckSuatien(db);

            // This branch tests the static Imex.Ma_ct, not the ma_ct parameter. In this branch,
            // lines take their names and units from the invoice before the dialog opens.
            if (Imex.Ma_ct == "PNC")
            {
                detector.DetectDV();
                foreach (DataRow dr in db.Rows)
                {
                    dr["dien_giaii"] = dr["ten_vt"] = dr["ten_vt_inv"];
                    dr["dvt"] = dr["dvt_inv"];
                }
                var form = new FrmInvDV();
                form.DataSource = ds;
                // Any dialog result other than true cancels the import.
                if (form.ShowDialog() != true) return null;
                // After the dialog, each non-blank description the user entered is copied to the
                // ten_vt of every third-table row that has the same stt_rec0. This branch assumes
                // the third table exists.
                foreach (DataRow dr in db.Rows)
                {
                    var tee = dr["dien_giaii"].ToString().Trim();
                    if (string.IsNullOrEmpty(tee)) continue;
                    var ri = dr["stt_rec0"].ToString();
                    foreach (DataRow dx in ds.Tables[2].Rows)
                    {
                        if (dx["stt_rec0"].ToString() != ri) continue;
                        dx["ten_vt"] = tee;
                    }
                }
            }
            else
            {
                detector.DetectVT();
                var form = new FrmInvVT();
                form.DataSource = ds;
                if (form.ShowDialog() != true) return null;
            }

            // PNF updates the detail rows through the item list. Every other code updates supplier
            // data through UpdateKH instead.
            switch (ma_ct)
            {
                case "PNF":
                    Dmvt vt_list = Dmvt.GetListByVt(db);
                    foreach (DataRow row in db.Rows) vt_list.UpdatePNF(row);
                    break;
                default:
                    UpdateKH(ds);
                    break;
            }
            string ma_nt = dr0["ma_nt"].ToString().Trim();
            // The header's co_ck is reset to 0 here, because discounts are folded into amounts and
            // prices.
            if (Imex.M_AP_CK == 0 && ds.Tables.Count > 1 && mau_co_ck.Any(x => x == Imex.Ma_ct))
            {
                dr0["co_ck"] = 0;
                DataTable dv = ds.Tables[1];
                foreach (DataRow dr in dv.Rows)
                {
                    decimal tl_ck = dr["ck"].ToDec();
                    // Rows with a zero ck are left as they are.
                    if (tl_ck == 0) continue;
                    // The after-discount amounts become the base amounts and the discount is
                    // zeroed. The amounts change even when the quantity is zero.
                    dr["tien_nt0"] = dr["tien_sau_ck_nt"];
                    dr["tien0"] = dr["tien_sau_ck"];
                    dr["ck_nt"] = dr["ck"] = 0;
                    decimal so_luong = dr["so_luong"].ToDec();
                    decimal tien_nt0 = dr["tien_nt0"].ToDec();
                    decimal tien0 = dr["tien0"].ToDec();
                    // With a zero quantity, no unit price can be derived, so the row keeps its old
                    // prices.
                    if (so_luong == 0) continue;
                    if (so_luong != 0)
                    {
                        // In local currency, both prices come from the local amount. Otherwise the
                        // foreign price uses foreign rounding. For example, tien_sau_ck 900000
                        // with so_luong 3 gives gia0 300000.
                        if (ma_nt == StartupBase.M_MA_NT0)
                            dr["gia_nt0"] = dr["gia0"] = (tien0 / so_luong).Round(Var.M_ROUND_GIA);
                        else
                        {
                            dr["gia_nt0"] = (tien_nt0 / so_luong).Round(Var.M_ROUND_GIA_NT);
                            dr["gia0"] = (tien0 / so_luong).Round(Var.M_ROUND_GIA);
                        }
                    }
                    // The before-discount and after-discount prices are set equal, because no
                    // discount remains on the row.
                    dr["gia_sau_ck_nt"] = dr["gia_nt"] = dr["gia_nt0"];
                    dr["gia_sau_ck"] = dr["gia"] = dr["gia0"];

                }
            }
            // The stored name is the text after the last underscore, and a name without an
            // underscore is kept whole. For example, "a_b_inv.xml" becomes "inv.xml".
            var files = filenames.Select(x =>
            {
                var s = x.Split(new char[] { '_' });
                return s[s.Length - 1];
            }).ToArray();
            var docs = Doc.UploadFiles(stt_rec, ma_ct, filenames, files);
            // If the upload returns nothing, doc_ids and doc_files are left unset.
            if (docs != null)
            {
                dr0["doc_ids"] = docs.Doc_Ids;
                dr0["doc_files"] = docs.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Adds the import's working columns to the header and detail tables when they are missing.
        /// Existing columns are left as they are, type included, so a second call changes nothing.
        /// Columns added without a type hold strings.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            var da = ds.Tables[0];
            var db = ds.Tables[1];

            if (!da.Columns.Contains("ten_kh_inv")) da.Columns.Add("ten_kh_inv");
            if (!da.Columns.Contains("ma_nx")) da.Columns.Add("ma_nx");
            if (!da.Columns.Contains("mst_inv")) da.Columns.Add("mst_inv");
            if (!da.Columns.Contains("hash_inv")) da.Columns.Add("hash_inv");
            if (!da.Columns.Contains("co_ck")) da.Columns.Add("co_ck", typeof(int));
            if (!da.Columns.Contains("t_ck_nt")) da.Columns.Add("t_ck_nt", typeof(Decimal));
            if (!da.Columns.Contains("t_ck")) da.Columns.Add("t_ck", typeof(Decimal));
            if (!da.Columns.Contains("t_tien0")) da.Columns.Add("t_tien0", typeof(Decimal));
            if (!da.Columns.Contains("t_tien_nt0")) da.Columns.Add("t_tien_nt0", typeof(Decimal));
            if (!da.Columns.Contains("kh_mau_hd")) da.Columns.Add("kh_mau_hd");


            // DT
            if (!db.Columns.Contains("mst_inv")) db.Columns.Add("mst_inv");
            if (!db.Columns.Contains("dien_giaii")) db.Columns.Add("dien_giaii");

            if (!db.Columns.Contains("ma_vt_inv")) db.Columns.Add("ma_vt_inv");
            if (!db.Columns.Contains("ten_vt_inv")) db.Columns.Add("ten_vt_inv");
            if (!db.Columns.Contains("dvt_inv")) db.Columns.Add("dvt_inv");

            if (!db.Columns.Contains("vt_ton_kho")) db.Columns.Add("vt_ton_kho");
            if (!db.Columns.Contains("sua_tk_vt")) db.Columns.Add("sua_tk_vt", typeof(int));
            if (!db.Columns.Contains("dmvt_dvt")) db.Columns.Add("dmvt_dvt");
            if (!db.Columns.Contains("dmvt_dvt_hai")) db.Columns.Add("dmvt_dvt_hai");

            if (!db.Columns.Contains("tchat")) db.Columns.Add("tchat");
            if (!db.Columns.Contains("ma_thue_i")) db.Columns.Add("ma_thue_i");
            if (!db.Columns.Contains("tien_truoc_ck")) db.Columns.Add("tien_truoc_ck", typeof(Decimal));
            if (!db.Columns.Contains("tt_nt")) db.Columns.Add("tt_nt", typeof(Decimal));
            if (!db.Columns.Contains("tt")) db.Columns.Add("tt", typeof(Decimal));
            if (!db.Columns.Contains("thue_suati")) db.Columns.Add("thue_suati", typeof(Decimal));


            if (!db.Columns.Contains("tien_nt0")) db.Columns.Add("tien_nt0", typeof(Decimal));
            if (!db.Columns.Contains("tien0")) db.Columns.Add("tien0", typeof(Decimal));
            if (!db.Columns.Contains("gia_nt0")) db.Columns.Add("gia_nt0", typeof(Decimal));
            if (!db.Columns.Contains("gia0")) db.Columns.Add("gia0", typeof(Decimal));

            if (!db.Columns.Contains("tl_ck")) db.Columns.Add("tl_ck", typeof(Decimal));
            if (!db.Columns.Contains("ck_nt")) db.Columns.Add("ck_nt", typeof(Decimal));
            if (!db.Columns.Contains("ck")) db.Columns.Add("ck", typeof(Decimal));

            if (!db.Columns.Contains("gia_sau_ck_nt")) db.Columns.Add("gia_sau_ck_nt", typeof(Decimal));
            if (!db.Columns.Contains("gia_sau_ck")) db.Columns.Add("gia_sau_ck", typeof(Decimal));
            if (!db.Columns.Contains("tien_sau_ck_nt")) db.Columns.Add("tien_sau_ck_nt", typeof(Decimal));
            if (!db.Columns.Contains("tien_sau_ck")) db.Columns.Add("tien_sau_ck", typeof(Decimal));

            if (!db.Columns.Contains("gia_ton")) db.Columns.Add("gia_ton", typeof(Decimal));

            if (!db.Columns.Contains("hash_inv")) db.Columns.Add("hash_inv");
            if (!db.Columns.Contains("ngay_ct0")) db.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!db.Columns.Contains("kh_mau_hd")) db.Columns.Add("kh_mau_hd");
            if (!db.Columns.Contains("so_seri0")) db.Columns.Add("so_seri0");
            if (!db.Columns.Contains("so_ct0")) db.Columns.Add("so_ct0");

        }

        /// <summary>
        /// Recomputes header and line amounts for every imported invoice and then fills the third
        /// table with one tax row per invoice, tax code and rate. The first header row supplies the
        /// currency and the exchange rate for all header rows. Discount lines are removed before
        /// tax allocation. Line taxes and discounts are reconciled with the header totals before
        /// the tax rows are built.
        /// </summary>
        private static void Calculate(DataSet ds)
        {
            var da = ds.Tables[0];
            var db = ds.Tables[1];

            if (da.Rows.Count == 0) return;
            DataRow dr = da.Rows[0];
            string mst_inv = dr["mst_inv"].ToString().Trim();
            dr["ma_so_thue"] = mst_inv;
            string ma_nt = dr["ma_nt"].ToString().Trim();
            // ty_giaf keeps the rate read from the invoice before ty_gia is replaced by the rate
            // that GetRate returns for the currency.
            dr["ty_giaf"] = dr["ty_gia"];
            var ty_gia1 = dr["ty_gia"].ToDec();
            decimal ty_gia = Sm.Windows.Controls.Sys.Data.Dmnt.GetRate(ma_nt, ty_gia1);
            dr["ty_gia"] = ty_gia;
            foreach (DataRow row in da.Rows)
            {
                // Each header row moves its invoice amounts into the foreign-currency columns. For
                // a foreign currency, the local amounts are then recomputed. For example, 100 at a
                // rate of 25000 gives 2500000 before rounding.
                row["ngay_lct"] = row["ngay_ct"] = row["ngay_ct0"];
                row["t_tien_nt"] = row["t_tien"];
                row["t_thue_nt"] = row["t_thue"];
                row["t_ck_nt"] = row["t_ck"];
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    row["t_tien"] = (row["t_tien_nt"].ToDec() * ty_gia).Round(Var.M_ROUND);
                    row["t_thue"] = (row["t_thue_nt"].ToDec() * ty_gia).Round(Var.M_ROUND);
                    row["t_ck"] = (row["t_ck_nt"].ToDec() * ty_gia).Round(Var.M_ROUND);
                }
            }
            if (db.Rows.Count == 0) return;
            // Lines whose tchat appears in Detector.ds_tchat_ck are treated as discount lines.
            // They are removed and mark the invoice as discounted. AcceptChanges then marks every
            // remaining detail row as unchanged.
            var rows_tl_ck = db.Rows.Cast<DataRow>().Where(x => Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())).ToArray();
            var co_tl_ck = rows_tl_ck.Any();
            if (co_tl_ck)
            {
                dr["co_ck"] = 1;
                foreach (var row in rows_tl_ck) db.Rows.Remove(row);
                db.AcceptChanges();
            }
            else
            {
                // With no discount lines, a positive ck on any line still marks the invoice as
                // discounted.
                if (db.Rows.Cast<DataRow>().Any(x => x["ck"].ToDec() > 0)) dr["co_ck"] = 1;
            }

            // Ult.Pb.Thue runs after the discount lines are gone and before the per-line amounts
            // are recomputed.
            Ult.Pb.Thue(ds);

            var co_suati_0 = false;
            foreach (DataRow row in db.Rows) // tinh lai Thanh tien
            {
                row["mst_inv"] = mst_inv;
                decimal so_luong = row["so_luong"].ToDec();
                decimal gia0 = row["gia0"].ToDec();
                decimal tien0 = row["tien0"].ToDec();
                decimal thue0 = row["thue"].ToDec();
                decimal thue_suati = row["thue_suati"].ToDec();
                decimal ck0 = row["ck"].ToDec();
                decimal tien_truoc_ck0 = row["tien_truoc_ck"].ToDec();
                // When tien0 already equals the pre-discount amount minus the discount, it is
                // taken as net and replaced by the gross amount. For example, 1000 - 100 = 900
                // makes tien0 1000, so tien0 - ck below gives 900 again.
                if (tien_truoc_ck0 - ck0 == tien0) row["tien0"] = tien0 = tien_truoc_ck0;
                // A negative rate means no tax. The line's tax is dropped and the stored rate
                // becomes 0.
                if (thue_suati < 0)
                {
                    thue0 = 0;
                    row["thue_suati"] = 0;
                }
                else
                {
                    // A missing tax with a nonzero rate is computed from the net amount and marks
                    // the file for reconciliation. For example, (1000 - 100) * 10 / 100 gives 90.
                    if (thue0 == 0 && thue_suati != 0)
                    {
                        thue0 = ((tien0 - ck0) * thue_suati) / 100;
                        co_suati_0 = true;
                    }
                }
                decimal tien_sau_ck0 = tien0 - ck0;
                decimal tien_sau_ck_nt = tien_sau_ck0;
                decimal gia_sau_ck_nt = gia0;
                decimal tien_nt0 = tien0;
                decimal thue_nt = thue0;
                decimal ck_nt = ck0;
                // In local currency, only the tax is rounded. For a foreign currency, the invoice
                // figures stay as foreign values, and the local amount, tax, price and discount
                // are converted at ty_gia and rounded.
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    thue0 = thue_nt = thue0.Round(Var.M_ROUND);
                }
                else
                {
                    thue_nt = thue_nt.Round(Var.M_ROUND_NT);
                    tien0 = (tien_nt0 * ty_gia).Round(Var.M_ROUND);
                    thue0 = (thue_nt * ty_gia).Round(Var.M_ROUND);
                    gia0 = (gia_sau_ck_nt * ty_gia).Round(Var.M_ROUND);
                    ck0 = (ck_nt * ty_gia).Round(Var.M_ROUND);
                    tien_sau_ck0 = tien0 - ck0;
                }
                // One price value fills the base, current and after-discount price columns alike.
                // The line total is the net amount plus tax.
                row["tien_nt"] = row["tien_nt0"] = tien_nt0;
                row["thue_nt"] = thue_nt;
                row["ck_nt"] = ck_nt;
                row["tien_sau_ck_nt"] = tien_sau_ck_nt;
                row["gia_nt"] = row["gia_nt0"] = row["gia_sau_ck_nt"] = gia_sau_ck_nt;

                row["tien"] = row["tien0"] = tien0;
                row["thue"] = thue0;
                row["ck"] = ck0;
                row["tien_sau_ck"] = tien_sau_ck0;
                row["gia"] = row["gia0"] = row["gia_sau_ck"] = gia0;

                row["tt_nt"] = tien_sau_ck_nt + thue_nt;
                row["tt"] = tien_sau_ck0 + thue0;
            }
            // Reconciliation runs only when some line tax was derived from its rate and at least
            // one line has a non-negative rate.
            if (co_suati_0 && db.Rows.Cast<DataRow>().Any(x => x["thue_suati"].ToDec() >= 0)) // tinh lai Thanh tien
            {
                // The header totals are taken per invoice hash, which works because the header
                // still holds one row per file.
                var da_tong_hash = da.Rows.Cast<DataRow>().GroupBy(x => x["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt = s.Sum(t => t["t_tien_nt"].ToDec()),
                    t_tien = s.Sum(t => t["t_tien"].ToDec()),
                    t_ck_nt = s.Sum(t => t["t_ck_nt"].ToDec()),
                    t_ck = s.Sum(t => t["t_ck"].ToDec()),
                    t_thue_nt = s.Sum(t => t["t_thue_nt"].ToDec()),
                    t_thue = s.Sum(t => t["t_thue"].ToDec()),
                }).ToArray();
                var da_tong_chitiet = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(a => a["hash_inv"]).Select(d => new
                {
                    hash_inv = d.Key.ToString(),
                    t_thue_nt = d.Sum(x => x["thue_nt"].ToDec()),
                    t_thue = d.Sum(x => x["thue"].ToDec()),
                    t_ck_nt = d.Sum(x => x["ck_nt"].ToDec()),
                    t_ck = d.Sum(x => x["ck"].ToDec())
                }).ToArray();
                DataRow row_max = null;
                foreach (var pb in da_tong_chitiet)
                {
                    var tong_hash = da_tong_hash.FirstOrDefault(y => y.hash_inv == pb.hash_inv);
                    // An invoice whose summed line taxes match its header is skipped. Otherwise
                    // the header is flagged sua_thue when that column exists.
                    if (tong_hash.t_thue_nt == pb.t_thue_nt && tong_hash.t_thue == pb.t_thue) continue;
                    if (da.Columns.Contains("sua_thue")) dr["sua_thue"] = 1;
                    // When the header shows no tax, every line tax of that invoice is removed and
                    // taken out of its line total.
                    if (tong_hash.t_thue == 0)
                    {
                        foreach (DataRow row in db.Rows)
                        {
                            if (row["hash_inv"].ToString() != pb.hash_inv) continue;
                            row["tt_nt"] = row["tt_nt"].ToDec() - row["thue_nt"].ToDec();
                            row["tt"] = row["tt"].ToDec() - row["thue"].ToDec();
                            row["thue_nt"] = 0;
                            row["thue"] = 0;
                        }
                    }
                    else
                    {
                        // Otherwise the tax difference goes to the first line with the largest
                        // tax. For example, a header tax of 100 against line taxes of 33, 33 and
                        // 33 turns the first 33 into 34.
                        row_max = db.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == pb.hash_inv).OrderByDescending(a => a["thue"].ToDec()).FirstOrDefault();
                        if (row_max != null)
                        {
                            row_max["thue_nt"] = row_max["thue_nt"].ToDec() + (tong_hash.t_thue_nt - pb.t_thue_nt);
                            row_max["thue"] = row_max["thue"].ToDec() + (tong_hash.t_thue - pb.t_thue);
                            row_max["tt_nt"] = row_max["tt_nt"].ToDec() + (tong_hash.t_thue_nt - pb.t_thue_nt);
                            row_max["tt"] = row_max["tt"].ToDec() + (tong_hash.t_thue - pb.t_thue);
                        }

                    }
                    // The discount difference goes to the first line with the largest ck, and that
                    // line's net amounts and totals are rebuilt. When discounts already match, the
                    // difference is zero and only the rebuild happens.
                    row_max = db.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == pb.hash_inv).OrderByDescending(a => a["ck"].ToDec()).FirstOrDefault();
                    if (row_max != null)
                    {
                        row_max["ck_nt"] = row_max["ck_nt"].ToDec() + (tong_hash.t_ck_nt - pb.t_ck_nt);
                        row_max["ck"] = row_max["ck"].ToDec() + (tong_hash.t_ck - pb.t_ck);
                        row_max["tien_sau_ck_nt"] = row_max["tien_nt0"].ToDec() - row_max["ck_nt"].ToDec();
                        row_max["tien_sau_ck"] = row_max["tien0"].ToDec() - row_max["ck"].ToDec();
                        row_max["tt_nt"] = row_max["tien_sau_ck_nt"].ToDec() + row_max["thue_nt"].ToDec();
                        row_max["tt"] = row_max["tien_sau_ck"].ToDec() + row_max["thue"].ToDec();
                    }
                }
            }


            // Lines are grouped by invoice identity, tax code and rate. Each group sums its
            // after-discount amounts and taxes, shows a negative rate as 0, and is ordered by its
            // first line's stt_rec0.
            var ds_data = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(
                a => new { 	hash_inv=	a["hash_inv"],			mst_inv=	a["mst_inv"],			
                     kh_mau_hd=	a["kh_mau_hd"],			ngay_ct0=	a["ngay_ct0"],			so_seri0=	a["so_seri0"],
                     so_ct0=	a["so_ct0"],			ma_thue=	a["ma_thue_i"].ToString().Trim(),			thue_suati=	a["thue_suati"]
                }).Select(b => new
                {
                    stt_rec0 = b.First()["stt_rec0"],
                    ten_vt_inv = b.First()["ten_vt_inv"],
                    hash_inv = b.Key.hash_inv,
                    mst_inv = b.Key.mst_inv,
                    kh_mau_hd = b.Key.kh_mau_hd,
                    ngay_ct0 = b.Key.ngay_ct0,
                    so_seri0 = b.Key.so_seri0,
                    so_ct0 = b.Key.so_ct0,
                    t_tien_nt = b.Sum(x => x["tien_sau_ck_nt"].ToDec()),
                    t_tien = b.Sum(x => x["tien_sau_ck"].ToDec()),
                    ma_thue = b.Key.ma_thue,
                    thue_suat = b.Key.thue_suati.ToDec() < 0 ? 0m : b.Key.thue_suati.ToDec(),
                    t_thue_nt = b.Sum(x => x["thue_nt"].ToDec()),
                    t_thue = b.Sum(x => x["thue"].ToDec()),
                }).OrderBy(c => c.stt_rec0).ToArray();
            foreach (var d in ds_data)
            {
                // This block writes to the third table without checking that it exists. The
                // customer code and address come from the first header row.
                var row = ds.Tables[2].NewRow();
                row["stt_rec"] = dr["stt_rec"];
                row["stt_rec0"] = d.stt_rec0;
                row["hash_inv"] = d.hash_inv;
                row["ma_ct"] = Imex.Ma_ct;
                row["ma_ms"] = Hddv.Loc.Ma_ms;
                // loai_hd is set only for the PNB document code.
                if (Imex.Ma_ct == "PNB") row["loai_hd"] = "2";
                row["kh_mau_hd"] = d.kh_mau_hd;
                row["ngay_ct0"] = d.ngay_ct0;
                row["so_seri0"] = d.so_seri0;
                row["so_ct0"] = d.so_ct0;
                row["ten_vt"] = d.ten_vt_inv;
                row["ma_kh"] = dr["ma_kh"];
                row["ten_kh"] = dr["ten_kh_inv"];
                row["dia_chi"] = dr["dia_chi"];
                row["ma_so_thue"] = d.mst_inv;
                row["ma_thue"] = d.ma_thue;
                // The tax account is looked up from the group's tax code.
                row["tk_thue_no"] = Dmthue.GetTk_thue(d.ma_thue);

                row["t_tien_nt"] = d.t_tien_nt;
                row["t_tien"] = d.t_tien;
                row["thue_suat"] = d.thue_suat;
                row["t_thue_nt"] = d.t_thue_nt;
                row["t_thue"] = d.t_thue;
                // The totals before the foreign-currency adjustment are the amount plus the summed
                // line taxes.
                row["t_tt_nt"] = d.t_tien_nt + d.t_thue_nt;
                row["t_tt"] = d.t_tien + d.t_thue;
                // For foreign currency with line tax, the local tax is recomputed from the rate on
                // the summed local amount instead of summing the rounded line taxes. For example,
                // 10% of 2400000 gives 240000.
                if (ma_nt != StartupBase.M_MA_NT0 && d.t_thue_nt != 0)
                {
                    var t_thue = (d.thue_suat * d.t_tien / 100).Round(Var.M_ROUND);
                    row["t_thue"] = t_thue;
                    row["t_tt"] = d.t_tien + t_thue;
                }
                ds.Tables[2].Rows.Add(row);
            }
        }


        /// <summary>
        /// Copies supplier data onto the single header row and then onto every third-table row. If
        /// no supplier is found, ma_nx is left unchanged and the payment fields fall back to "" and
        /// 0.
        /// </summary>
        private static void UpdateKH(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0) return;
            var da = ds.Tables[0];
            if (da.Rows.Count == 0) return;
            DataRow dr = da.Rows[0];
            // The method returns early only when both ma_kh and ma_nx are missing from the header
            // schema.
            if (!da.Columns.Contains("ma_kh") && !da.Columns.Contains("ma_nx")) return;

            var dmkh = Dmkh.GetListBykh(dr["ma_kh"].ToString().Trim());
            object ma_thckhd = "";
            object han_tthd = 0;
            if (dmkh.Rows.Count > 0)
            {
                // The first matching supplier row supplies the account and the payment terms. The
                // terms reach the header only when it has both ma_thckhd and han_tthd.
                dr["ma_nx"] = dmkh.Rows[0]["tk"];
                ma_thckhd = dmkh.Rows[0]["ma_thck"];
                han_tthd = dmkh.Rows[0]["han_tt"];
                if (da.Columns.Contains("ma_thckhd") && da.Columns.Contains("han_tthd"))
                {
                    dr["ma_thckhd"] = ma_thckhd;
                    dr["han_tthd"] = han_tthd;
                }
            }

            if (ds.Tables.Count < 3) return;

            var dt = ds.Tables[2];
            // Maps each third-table column to the header column it is copied from. An entry is
            // added only when the third table has that column.
            var die = new System.Collections.Generic.Dictionary<string, string>();

            if (dt.Columns.Contains("tk_du")) die.Add("tk_du", "ma_nx");
            if (dt.Columns.Contains("ma_kh")) die.Add("ma_kh", "ma_kh");

            foreach (DataRow row in dt.Rows)
            {
                // Payment terms are copied only when the third table has both ma_thck and han_tt.
                if (dt.Columns.Contains("ma_thck") && dt.Columns.Contains("han_tt"))
                {
                    row["ma_thck"] = ma_thckhd;
                    row["han_tt"] = han_tthd;
                }
                foreach (var item in die)
                {
                    row[item.Key] = dr[item.Value];
                }
            }
        }
    }
}
