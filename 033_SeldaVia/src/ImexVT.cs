/*
 * Imports one or more invoices into a copy of a voucher DataSet: table 0 holds one row per invoice
 * until it is collapsed to one, table 1 holds detail lines, and table 2 gets summary rows built by
 * Calculate. Each entry is read from an XML file if it exists; otherwise it is treated as an id
 * for the Hddv_GetImexData procedure. Import drives the flow: AddColumn widens the schema, each
 * source is mapped into its own clone and merged, and Calculate converts currency, spreads
 * discount and tax and builds table 2. Import then collapses the header rows, AddFee appends fee
 * lines, a review form is shown, and UpdateKH or the PNF update fills account data. The static
 * Mst_count is written by Calculate and read afterwards by Import and UpdateKH, so Calculate must
 * run before them; any failed check, empty source or cancelled form makes Import return null.
 */
using static DalnoLio.Sys;
using Smdmdoc4;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using GarriLio;
using DalnoLio;

namespace SeldaVia
{
    internal class ImexVT
    {
        /// <summary>
        /// Imex.Ma_ct values for which discounts are folded into line amounts when Imex.M_AP_CK is
        /// 0, near the end of Import.
        /// </summary>
        static string[] mau_co_ck = "PNA;PNB;PNG".Split(';');
        /// <summary>
        /// Number of distinct mst_inv values among detail lines, set by each Calculate run; being
        /// static, it carries over between imports and is read by Import's PNC branch and by
        /// UpdateKH after Calculate.
        /// </summary>
        internal static int Mst_count = 0;

        /// <summary>
        /// Returns a new DataSet with one header row, detail lines, table 2 summary rows and, when
        /// a fee table was read, appended fee lines; returns null on any rejected check or
        /// cancelled dialog. Table 2 is written by Calculate without a count check, so ds must
        /// carry at least three tables in practice.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // Table 0 and table 1 are both indexed below, so fewer than two tables gives no
            // result.
            if (ds == null || ds.Tables.Count < 2) return null;

            if (filenames == null || filenames.Length == 0) return null;
            // Entries ending in .html are excluded from processing but still passed to the upload
            // step at the end, which uses the unfiltered filenames.
            string[] paths = filenames.Where(x => Path.GetExtension(x.ToLower()) != ".html").ToArray();
            if (paths.Length == 0) return null;

            DataSet dsinv = new DataSet();
            // Columns are added to the caller's set before Clone, so the clone's schema includes
            // them; the caller's schema is changed as a side effect.
            AddColumn(ds);
            // Clone copies schema without rows, so the result is built only from imported data.
            ds = ds.Clone();
            // With no primary key, DataTable.Merge appends rows rather than matching them by key,
            // so lines from several invoices that share stt_rec and stt_rec0 values all survive.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2)
                ds.Tables[2].PrimaryKey = null;

            Detector det = new Detector(ds);
            // Hashes of every source are computed up front so the detector can reject the whole
            // batch before anything is read.
            string[] hash_inv = paths.Select(x => Ult.GetInvHash(x)).ToArray();
            if (!det.CheckHash(hash_inv)) return null;
            foreach (string x in paths)
            {
                // Each source is mapped into its own empty clone so that row 0 of table 0 is
                // always this source's header when hash and header fields are copied down below.
                DataSet ds_clone = ds.Clone();
                if (File.Exists(x))
                {
                    DataSet fileDataSet = Ult.ReadXml(x);
                    // A file that cannot be read as XML aborts the whole import, including sources
                    // already merged.
                    if (fileDataSet == null) return null;

                    Mapping map = new Mapping(stt_rec, ma_ct, fileDataSet, ds_clone);
                    map.Map();
                    // An empty header after mapping means the file did not fit the expected
                    // layout; message 21 is shown and the import stops.
                    if (ds_clone.Tables[0].Rows.Count == 0)
                    {
                        Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                        return null;
                    }

                    // Fee tables from all files are gathered into dsinv: the first is copied to
                    // create the LPhi table and later ones are merged into it, for AddFee to turn
                    // into lines.
                    if (fileDataSet.Tables.Contains("LPhi"))
                    {
                        Imex.HasFee = true;
                        if (dsinv.Tables.Count == 0)
                            dsinv.Tables.Add(fileDataSet.Tables["LPhi"].Copy());
                        else
                            dsinv.Tables["LPhi"].Merge(fileDataSet.Tables["LPhi"], true, MissingSchemaAction.Ignore);
                    }
                }
                else
                {
                    // An entry that is not an existing file is sent as @Id_hd to the stored
                    // procedure, which must return a header table with rows plus a lines table.
                    SqlCommand cmd = new SqlCommand("EXEC [Hddv_GetImexData] @Id_hd, @Ma_ct");
                    cmd.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = x;
                    cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Imex.Ma_ct;
                    var result = DalnoLio.Sql.ExcuteReader(cmd);
                    if (result == null || result.Tables.Count < 2 || result.Tables[0].Rows.Count == 0) return null;

                    // The procedure's tables lack the key columns, so they are added and filled
                    // here: each header gets the given stt_rec and Imex.Ma_ct.
                    result.Tables[0].Columns.Add("stt_rec");
                    result.Tables[0].Columns.Add("ma_ct");
                    result.Tables[1].Columns.Add("stt_rec");
                    result.Tables[1].Columns.Add("stt_rec0");
                    result.Tables[1].Columns.Add("ma_ct");
                    foreach (DataRow row in result.Tables[0].Rows)
                    {
                        row["stt_rec"] = stt_rec;
                        row["ma_ct"] = Imex.Ma_ct;
                    }
                    // Line numbers restart at 1 for every procedure-sourced invoice; for example,
                    // three lines get stt_rec0 values formatted from 1, 2 and 3 through
                    // Var.M_FORMAT_STT_REC0.
                    int i = 1;
                    foreach (DataRow row in result.Tables[1].Rows)
                    {
                        row["stt_rec"] = stt_rec;
                        row["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i++);
                        row["ma_ct"] = Imex.Ma_ct;
                    }
                    ds_clone.Tables[0].Merge(result.Tables[0]);
                    ds_clone.Tables[1].Merge(result.Tables[1]);
                }

                // The invoice's hash and header identity fields are copied onto every line so
                // Calculate can later group lines back to their invoice by hash_inv and build one
                // table 2 row per invoice and tax rate.
                string hash = Ult.GetInvHash(x);
                DataRow row0 = ds_clone.Tables[0].Rows[0];
                row0["hash_inv"] = hash;
                foreach (DataRow row1 in ds_clone.Tables[1].Rows)
                {
                    row1["hash_inv"] = hash;
                    row1["mst_inv"] = row0["mst_inv"];
                    row1["ten_kh_inv"] = row0["ten_kh_inv"];
                    row1["dia_chi_t"] = row0["dia_chi"];
                    row1["kh_mau_hd"] = row0["kh_mau_hd"];
                    row1["ngay_ct0"] = row0["ngay_ct0"];
                    row1["so_seri0"] = row0["so_seri0"];
                    row1["so_ct0"] = row0["so_ct0"];
                }

                // Each clone table is merged into the same-named table of the result;
                // MissingSchemaAction.Ignore drops columns the result's schema lacks.
                foreach (DataTable table in ds_clone.Tables)
                {
                    DataTable table0 = ds.Tables[table.TableName];
                    table0.Merge(table, true, MissingSchemaAction.Ignore);
                }
            }

            DataTable table_ct = ds.Tables[0];

            if (table_ct.Rows.Count == 0) return null;

            // Except for PNC, all merged header rows must carry the same mst_inv; two distinct
            // values show message 33 and stop the import.
            if (Imex.Ma_ct != "PNC" && table_ct.Rows.Cast<DataRow>().Select(x => x["mst_inv"].ToString()).Distinct().Count() > 1)
            {
                Ult.Msg.Show(33, "Không thể import hóa đơn của 2 nhà cung cấp khác nhau!");
                return null;
            }

            if (!det.CheckInvoice()) return null;

            // Calculate runs while table 0 still has one row per invoice, because it converts each
            // header row and reconciles totals per hash_inv before the rows are collapsed.
            Calculate(ds);

            // Sums the converted header totals per stt_rec value; only the first group is used
            // below.
            var groups = table_ct.Rows.Cast<DataRow>().GroupBy(x => x["stt_rec"]).Select(g =>
            {
                return new
                {
                    t_tien_nt0 = g.Sum(s => s["t_tien_nt0"].ToDec()),
                    t_tien0 = g.Sum(s => s["t_tien0"].ToDec()),
                    t_thue_nt = g.Sum(s => s["t_thue_nt"].ToDec()),
                    t_thue = g.Sum(s => s["t_thue"].ToDec()),
                    t_ck_nt = g.Sum(s => s["t_ck_nt"].ToDec()),
                    t_ck = g.Sum(s => s["t_ck"].ToDec()),
                    t_tt_nt = g.Sum(s => s["t_tt_nt"].ToDec()),
                    t_tt = g.Sum(s => s["t_tt"].ToDec())
                };
            }).ToArray();

            while (table_ct.Rows.Count > 1) table_ct.Rows.RemoveAt(table_ct.Rows.Count - 1);
            // After the trailing rows are removed, the surviving first header row receives the
            // summed totals of all merged invoices that share its stt_rec, for example two
            // invoices with t_tt 100 and 250 give t_tt 350.
            DataRow ct = table_ct.Rows[0];
            ct["t_tien_nt0"] = groups[0].t_tien_nt0;
            ct["t_thue_nt"] = groups[0].t_thue_nt;
            ct["t_ck_nt"] = groups[0].t_ck_nt;
            ct["t_tt_nt"] = groups[0].t_tt_nt;
            ct["t_tien0"] = groups[0].t_tien0;
            ct["t_thue"] = groups[0].t_thue;
            ct["t_ck"] = groups[0].t_ck;
            ct["t_tt"] = groups[0].t_tt;

            DataTable table_ctct = ds.Tables[1];
            // sua_tien is set only when the header schema has that column, from what
            // Detector.CheckSuatien reports over the lines.
            if (table_ct.Columns.Contains("sua_tien"))
                ct["sua_tien"] = Detector.CheckSuatien(table_ctct);


            // For PNC, line descriptions and units are taken from the invoice text, and the user
            // reviews the result in FrmInvDV; any result other than true from ShowDialog cancels
            // the import.
            if (Imex.Ma_ct == "PNC")
            {
                det.DetectDV();

                foreach (DataRow row in table_ctct.Rows)
                {
                    row["dien_giaii"] = row["ten_vt"] = row["ten_vt_inv"];
                    row["dvt"] = row["dvt_inv"];
                }

                // When lines come from more than one mst_inv, the customer fields of the header's
                // first view row are cleared, and UpdateKH later skips copying ma_kh into table 2
                // for PNC.
                if (ImexVT.Mst_count > 1)
                {
                    table_ct.DefaultView[0]["ma_kh"] = "";
                    table_ct.DefaultView[0]["ten_kh_inv"] = "";
                    table_ct.DefaultView[0]["ten_kh"] = "";
                    table_ct.DefaultView[0]["ten_kh2"] = "";
                }

                // Fee lines are appended after Calculate has run, so they take no part in the tax
                // reconciliation or in the table 2 rows.
                AddFee(dsinv, ds);

                FrmInvDV frm = new FrmInvDV();
                frm.DataSource = ds;
                if (frm.ShowDialog() != true) return null;
                // The text the user entered in dien_giaii on each line is copied into ten_vt of
                // every table 2 row with the same stt_rec0; table 2 rows carry the stt_rec0 of the
                // first line in their group, so only those lines update a row.
                foreach (DataRow row in table_ctct.Rows)
                {
                    string ma_vt = row["dien_giaii"].ToString().Trim();
                    if (ma_vt == "")
                        continue;

                    string s = row["stt_rec0"].ToString();
                    foreach (DataRow dv in ds.Tables[2].Rows)
                    {
                        if (dv["stt_rec0"].ToString() != s)
                            continue;

                        dv["ten_vt"] = ma_vt;
                    }
                }
            }
            else
            {
                // AddFee runs before DetectVT here, so the detector sees the fee lines, unlike in
                // the PNC branch where detection comes first.
                AddFee(dsinv, ds);
                det.DetectVT();
                FrmInvVT frm = new FrmInvVT();
                frm.DataSource = ds;
                if (frm.ShowDialog() != true) return null;
            }

            // The switch uses the ma_ct argument, while other checks in Import use Imex.Ma_ct; PNF
            // updates lines through the item list and every other value fills customer data via
            // UpdateKH.
            switch (ma_ct)
            {
                case "PNF":
                    Dmvt dmvt = Dmvt.GetListByVt(table_ctct);
                    foreach (DataRow row in table_ctct.Rows)
                        dmvt.UpdatePNF(row);
                    break;

                default:
                    UpdateKH(ds);
                    break;
            }

            string ma_nt = ct["ma_nt"].ToString().Trim();
            // When Imex.M_AP_CK is 0 for a voucher type listed in mau_co_ck, discounts are folded
            // into the line amounts: the after-discount amount becomes the amount, ck becomes
            // zero, and unit prices are recomputed from amount over quantity.
            if (Imex.M_AP_CK == 0 && ds.Tables.Count > 1 && mau_co_ck.Any(x => x == Imex.Ma_ct))
            {
                ct["co_ck"] = 0;
                DataTable ctct = ds.Tables[1];
                foreach (DataRow row in ctct.Rows)
                {
                    decimal ck = row["ck"].ToDec();
                    if (ck == 0) continue;

                    // Lines without a discount are left unchanged by the continue above, and lines
                    // with zero quantity keep their old prices because of the continue below.
                    row["tien_nt0"] = row["tien_sau_ck_nt"];
                    row["tien0"] = row["tien_sau_ck"];
                    row["ck_nt"] = row["ck"] = 0;

                    decimal so_luong = row["so_luong"].ToDec();
                    decimal tien = row["tien_nt0"].ToDec();
                    decimal tien0 = row["tien0"].ToDec();
                    if (so_luong == 0) continue;

                    if (so_luong != 0)
                    {
                        // Example: tien0 90 and so_luong 3 give gia0 30 after rounding to
                        // Var.M_ROUND_GIA; in the base currency both price columns come from
                        // tien0, otherwise gia_nt0 comes from tien_nt0 with Var.M_ROUND_GIA_NT.
                        if (ma_nt == StartupBase.M_MA_NT0)
                            row["gia_nt0"] = row["gia0"] = SysFunc.Round(tien0 / so_luong, Var.M_ROUND_GIA);
                        else
                        {
                            row["gia_nt0"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA_NT);
                            row["gia0"] = SysFunc.Round(tien0 / so_luong, Var.M_ROUND_GIA);
                        }
                    }

                    row["gia_sau_ck_nt"] = row["gia_nt"] = row["gia_nt0"];
                    row["gia_sau_ck"] = row["gia"] = row["gia0"];
                }
            }

            // All given names, including the .html ones filtered out earlier, are uploaded with
            // their bare file names; the returned ids and names are stored on the header only when
            // the upload result is not null.
            string[] f = filenames.Select(x => Path.GetFileName(x)).ToArray();
            var doc = Smdmdoc4.Doc.UploadFiles(stt_rec, ma_ct, filenames, f);
            if (doc != null)
            {
                ct["doc_ids"] = doc.Doc_Ids;
                ct["doc_files"] = doc.Doc_FileNames;
            }
            return ds;
        }

        /// <summary>
        /// Adds any missing columns the import writes to tables 0 and 1; columns added without a
        /// type are string columns, so only the listed numeric, int and date columns get typed
        /// storage.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            DataTable table_ct = ds.Tables[0];
            DataTable table_ctct = ds.Tables[1];

            if (!table_ct.Columns.Contains("ten_kh_inv")) table_ct.Columns.Add("ten_kh_inv");
            if (!table_ct.Columns.Contains("ma_nx")) table_ct.Columns.Add("ma_nx");
            if (!table_ct.Columns.Contains("mst_inv")) table_ct.Columns.Add("mst_inv");
            if (!table_ct.Columns.Contains("hash_inv")) table_ct.Columns.Add("hash_inv");
            if (!table_ct.Columns.Contains("co_ck")) table_ct.Columns.Add("co_ck", typeof(int));
            if (!table_ct.Columns.Contains("t_ck_nt")) table_ct.Columns.Add("t_ck_nt", typeof(decimal));
            if (!table_ct.Columns.Contains("t_ck")) table_ct.Columns.Add("t_ck", typeof(decimal));
            if (!table_ct.Columns.Contains("t_tien0")) table_ct.Columns.Add("t_tien0", typeof(decimal));
            if (!table_ct.Columns.Contains("t_tien_nt0")) table_ct.Columns.Add("t_tien_nt0", typeof(decimal));
            if (!table_ct.Columns.Contains("sua_thue")) table_ct.Columns.Add("sua_thue", typeof(int));
            if (!table_ct.Columns.Contains("kh_mau_hd")) table_ct.Columns.Add("kh_mau_hd");

            if (!table_ctct.Columns.Contains("mst_inv")) table_ctct.Columns.Add("mst_inv");
            if (!table_ctct.Columns.Contains("ten_kh_inv")) table_ctct.Columns.Add("ten_kh_inv");
            if (!table_ctct.Columns.Contains("dia_chi_t")) table_ctct.Columns.Add("dia_chi_t");
            if (!table_ctct.Columns.Contains("dien_giaii")) table_ctct.Columns.Add("dien_giaii");
            if (!table_ctct.Columns.Contains("ma_vt_inv")) table_ctct.Columns.Add("ma_vt_inv");
            if (!table_ctct.Columns.Contains("ten_vt_inv")) table_ctct.Columns.Add("ten_vt_inv");
            if (!table_ctct.Columns.Contains("dvt_inv")) table_ctct.Columns.Add("dvt_inv");
            if (!table_ctct.Columns.Contains("vt_ton_kho")) table_ctct.Columns.Add("vt_ton_kho");
            if (!table_ctct.Columns.Contains("sua_tk_vt")) table_ctct.Columns.Add("sua_tk_vt", typeof(int));
            if (!table_ctct.Columns.Contains("dmvt_dvt")) table_ctct.Columns.Add("dmvt_dvt");
            if (!table_ctct.Columns.Contains("dmvt_dvt_hai")) table_ctct.Columns.Add("dmvt_dvt_hai");
            if (!table_ctct.Columns.Contains("tchat")) table_ctct.Columns.Add("tchat");
            if (!table_ctct.Columns.Contains("ma_thue_i")) table_ctct.Columns.Add("ma_thue_i");
            if (!table_ctct.Columns.Contains("tien_truoc_ck")) table_ctct.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!table_ctct.Columns.Contains("tt_nt")) table_ctct.Columns.Add("tt_nt", typeof(decimal));
            if (!table_ctct.Columns.Contains("tt")) table_ctct.Columns.Add("tt", typeof(decimal));
            if (!table_ctct.Columns.Contains("thue_suati")) table_ctct.Columns.Add("thue_suati", typeof(decimal));
            if (!table_ctct.Columns.Contains("tien_nt0")) table_ctct.Columns.Add("tien_nt0", typeof(decimal));
            if (!table_ctct.Columns.Contains("tien0")) table_ctct.Columns.Add("tien0", typeof(decimal));
            if (!table_ctct.Columns.Contains("gia_nt0")) table_ctct.Columns.Add("gia_nt0", typeof(decimal));
            if (!table_ctct.Columns.Contains("gia0")) table_ctct.Columns.Add("gia0", typeof(decimal));
            if (!table_ctct.Columns.Contains("tl_ck")) table_ctct.Columns.Add("tl_ck", typeof(decimal));
            if (!table_ctct.Columns.Contains("ck_nt")) table_ctct.Columns.Add("ck_nt", typeof(decimal));
            if (!table_ctct.Columns.Contains("ck")) table_ctct.Columns.Add("ck", typeof(decimal));
            if (!table_ctct.Columns.Contains("gia_sau_ck_nt")) table_ctct.Columns.Add("gia_sau_ck_nt", typeof(decimal));
            if (!table_ctct.Columns.Contains("gia_sau_ck")) table_ctct.Columns.Add("gia_sau_ck", typeof(decimal));
            if (!table_ctct.Columns.Contains("tien_sau_ck_nt")) table_ctct.Columns.Add("tien_sau_ck_nt", typeof(decimal));
            if (!table_ctct.Columns.Contains("tien_sau_ck")) table_ctct.Columns.Add("tien_sau_ck", typeof(decimal));
            if (!table_ctct.Columns.Contains("gia_ton")) table_ctct.Columns.Add("gia_ton", typeof(decimal));
            if (!table_ctct.Columns.Contains("hash_inv")) table_ctct.Columns.Add("hash_inv");
            if (!table_ctct.Columns.Contains("ngay_ct0")) table_ctct.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!table_ctct.Columns.Contains("kh_mau_hd")) table_ctct.Columns.Add("kh_mau_hd");
            if (!table_ctct.Columns.Contains("so_seri0")) table_ctct.Columns.Add("so_seri0");
            if (!table_ctct.Columns.Contains("so_ct0")) table_ctct.Columns.Add("so_ct0");
        }

        /// <summary>
        /// Converts header and line amounts into the base currency, applies discounts and tax rates
        /// per line, reconciles line sums with each invoice's header totals, sets Mst_count, and
        /// adds one table 2 row per invoice and tax rate; it does nothing when table 0 is empty.
        /// </summary>
        static void Calculate(DataSet ds)
        {
            DataTable table_ct = ds.Tables[0];
            DataTable table_ctct = ds.Tables[1];

            if (table_ct.Rows.Count == 0) return;
            var ct = table_ct.Rows[0];
            string mst_inv = ct["mst_inv"].ToString().Trim();
            ct["ma_so_thue"] = mst_inv;

            string ma_nt = ct["ma_nt"].ToString().Trim();
            // The mapped rate is kept in ty_giaf, and the rate returned by Dmnt.GetRate for ma_nt
            // replaces it and is used for all conversions below.
            ct["ty_giaf"] = ct["ty_gia"];
            decimal ty_gia = ct["ty_gia"].ToDec();
            decimal ty_gia_new = DalnoLio.Sys.Data.Dmnt.GetRate(ma_nt, ty_gia);
            ct["ty_gia"] = ty_gia_new;

            // Every header row takes ngay_ct0 as its document dates. In a foreign currency the
            // mapped totals become the _nt values and the base values are multiplied by the rate;
            // for example, t_tien0 100 at rate 23000 gives t_tien_nt0 100 and t_tien0 2300000
            // rounded to Var.M_ROUND.
            foreach (DataRow y in table_ct.Rows)
            {
                y["ngay_lct"] =
                    y["ngay_ct"] = y["ngay_ct0"];

                decimal t_tien0 = y["t_tien0"].ToDec();
                decimal t_thue = y["t_thue"].ToDec();
                decimal t_ck = y["t_ck"].ToDec();

                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    y["t_tien_nt0"] = y["t_tien0"];
                    y["t_thue_nt"] = y["t_thue"];
                    y["t_ck_nt"] = y["t_ck"];

                    y["t_tien0"] = SysFunc.Round(t_tien0 * ty_gia_new, Var.M_ROUND);
                    y["t_thue"] = SysFunc.Round(t_thue * ty_gia_new, Var.M_ROUND);
                    y["t_ck"] = SysFunc.Round(t_ck * ty_gia_new, Var.M_ROUND);
                }
                else
                {
                    y["t_tien_nt0"] = y["t_tien0"] = SysFunc.Round(t_tien0, Var.M_ROUND);
                    y["t_thue_nt"] = y["t_thue"] = SysFunc.Round(t_thue, Var.M_ROUND);
                    y["t_ck_nt"] = y["t_ck"] = SysFunc.Round(t_ck, Var.M_ROUND);
                }
            }
            if (table_ctct.Rows.Count == 0) return;
            // Lines whose tchat is listed in Detector.ds_tchat_ck are removed and mark the header
            // co_ck = 1; without such lines, co_ck is set to 1 only when some line has ck greater
            // than zero.
            DataRow[] promoLines = table_ctct.Rows
                .Cast<DataRow>().Where(x =>
                {
                    if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim()))
                        return true;
                    return false;
                }).ToArray();
            bool has_promo = promoLines.Any();
            if (has_promo)
            {
                ct["co_ck"] = 1;
                foreach (DataRow y in promoLines)
                    table_ctct.Rows.Remove(y);
                table_ctct.AcceptChanges();
            }
            else
            {
                if (table_ctct.Rows.Cast<DataRow>().Any(x => x["ck"].ToDec() > 0)) ct["co_ck"] = 1;
            }

            #region Phan bo ck, thue

            // Discount and tax are distributed over the lines first, and the loop below then
            // rounds and converts each line's results.
            Ult.Pb.Ck(ds);
            Ult.Pb.Thue(ds);

            // Per line, in the base currency, amount, tax and discount are rounded to Var.M_ROUND
            // before they are used.
            foreach (DataRow row in table_ctct.Rows)
            {
                decimal sl = row["so_luong"].ToDec();
                decimal g0 = row["gia0"].ToDec();//don gia truoc thue
                decimal a0 = row["tien0"].ToDec();//thanh tien truoc thue
                decimal t = row["thue"].ToDec();//tien thue
                decimal ts = row["thue_suati"].ToDec();
                decimal ck = row["ck"].ToDec();//tien ck

                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    row["tien0"] = a0 = SysFunc.Round(a0, Var.M_ROUND);
                    row["thue"] = t = SysFunc.Round(t, Var.M_ROUND);
                    row["ck"] = ck = SysFunc.Round(ck, Var.M_ROUND);
                }

                // Restores the pre-discount amount when tien0 was mapped already net of discount:
                // so_luong 2 at gia0 50 with ck 10 and tien0 90 gives before_ck 100, and 100 - 10
                // = 90 matches, so tien0 becomes 100; a tien0 of 100 would not match and is kept.
                if (ck != 0)//chi set lai tien khi ck != 0
                {
                    decimal before_ck = row["tien_truoc_ck"].ToDec();//tien truoc ck
                    if (before_ck == 0 && sl != 0 && g0 != 0)
                    {
                        if (ma_nt == StartupBase.M_MA_NT0)
                            before_ck = SysFunc.Round(sl * g0, Var.M_ROUND);
                        else
                            before_ck = SysFunc.Round(sl * g0, Var.M_ROUND_NT);
                    }
                    if (before_ck - ck == a0)
                        row["tien0"] = a0 = before_ck;
                }

                // A negative rate means no tax: the tax and the stored rate become 0. A zero tax
                // with a nonzero rate is computed from the net amount, for example (100 - 10) * 10
                // / 100 = 9.
                if (ts < 0)
                {
                    t = 0;
                    row["thue_suati"] = 0;
                }
                else if (t == 0 && ts != 0)
                {
                    t = (a0 - ck) * ts / 100;
                }

                // The _nt values keep the figures in the invoice currency; in the base currency
                // they equal the base values, while a foreign currency converts amount, tax, price
                // and discount separately at the new rate and recomputes the net amount from them.
                decimal a = a0 - ck;
                decimal tien_nt0 = a0;
                decimal ck_nt0 = ck;
                decimal gia_nt0 = g0;

                decimal a1 = a;
                decimal t1 = t;

                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    t1 = t = SysFunc.Round(t, Var.M_ROUND);
                }
                else
                {
                    t1 = SysFunc.Round(t1, Var.M_ROUND_NT);

                    a0 = SysFunc.Round(tien_nt0 * ty_gia_new, Var.M_ROUND);
                    t = SysFunc.Round(t1 * ty_gia_new, Var.M_ROUND);
                    g0 = SysFunc.Round(gia_nt0 * ty_gia_new, Var.M_ROUND);
                    ck = SysFunc.Round(ck_nt0 * ty_gia_new, Var.M_ROUND);
                    a = a0 - ck;
                }

                // Writes both currency sets back to the line, with the total tt equal to the net
                // amount plus tax in each currency.
                row["tien_nt"] = row["tien_nt0"] = tien_nt0;
                row["thue_nt"] = t1;
                row["ck_nt"] = ck_nt0;
                row["tien_sau_ck_nt"] = a1;
                row["gia_nt"] = row["gia_nt0"] = row["gia_sau_ck_nt"] = gia_nt0;
                row["tt_nt"] = a1 + t1;
                row["tien"] = row["tien0"] = a0;
                row["thue"] = t;
                row["ck"] = ck;
                row["tien_sau_ck"] = a;
                row["gia"] = row["gia0"] = row["gia_sau_ck"] = g0;
                row["tt"] = a + t;
            }

            #endregion

            // Tong tien tren CTCT va hoa don
            if (table_ctct.Rows.Cast<DataRow>().Any(x => x["thue_suati"].ToDec() >= 0))
            {
                // Runs only if some line has a non-negative rate. The header rows, still one per
                // invoice, and the line view are both summed per hash_inv so each invoice's stated
                // totals can be compared with its lines.
                var rows_ct = table_ct.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt0 = s.Sum(t => t["t_tien_nt0"].ToDec()),
                    t_tien0 = s.Sum(t => t["t_tien0"].ToDec()),
                    t_ck_nt = s.Sum(t => t["t_ck_nt"].ToDec()),
                    t_ck = s.Sum(t => t["t_ck"].ToDec()),
                    t_thue_nt = s.Sum(t => t["t_thue_nt"].ToDec()),
                    t_thue = s.Sum(t => t["t_thue"].ToDec()),
                }).ToArray();

                var rows_ctct = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt0 = s.Sum(x => x["tien_nt0"].ToDec()),
                    t_tien0 = s.Sum(x => x["tien0"].ToDec()),
                    t_thue_nt = s.Sum(x => x["thue_nt"].ToDec()),
                    t_thue = s.Sum(x => x["thue"].ToDec()),
                    t_ck_nt = s.Sum(x => x["ck_nt"].ToDec()),
                    t_ck = s.Sum(x => x["ck"].ToDec()),
                    tong_thue = s.Sum(x => (x["tien0"].ToDec() - x["ck"].ToDec()) * x["thue_suati"].ToDec() / 100),
                }).ToArray();

                DataRow had_detected = null;
                foreach (var y in rows_ctct)
                {
                    // sua_thue is set to 1 when an invoice's stated t_thue differs from the tax
                    // implied by its lines; the header is still row 0 here, so this flag covers
                    // all invoices.
                    var x = rows_ct.FirstOrDefault(z => z.hash_inv == y.hash_inv);
                    if (x.t_thue != y.tong_thue)
                        ct["sua_thue"] = 1;

                    // When the stated amount and tax totals in both currencies equal the line
                    // sums, the invoice needs no adjustment.
                    if (x.t_tien_nt0 == y.t_tien_nt0
                        && x.t_tien0 == y.t_tien0
                        && x.t_thue_nt == y.t_thue_nt
                        && x.t_thue == y.t_thue)
                    {
                        continue;
                    }

                    // A stated tax of zero removes tax from every line of that invoice, taking it
                    // off tt as well, so tt keeps only the net amount.
                    if (x.t_thue == 0)
                    {
                        foreach (DataRow row in table_ctct.Rows)
                        {
                            if (row["hash_inv"].ToString() != y.hash_inv) continue;
                            row["tt_nt"] = row["tt_nt"].ToDec() - row["thue_nt"].ToDec();
                            row["tt"] = row["tt"].ToDec() - row["thue"].ToDec();
                            row["thue_nt"] = 0;
                            row["thue"] = 0;
                        }
                    }
                    else
                    {
                        // Otherwise the rounding difference goes onto the line with the largest
                        // tax: stated t_thue 10 against line tax 9.99 adds 0.01 to that line's
                        // thue and tt.
                        had_detected = table_ctct.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == y.hash_inv)
                            .OrderByDescending(a => a["thue"].ToDec()).FirstOrDefault();
                        if (had_detected != null)
                        {
                            had_detected["thue_nt"] = had_detected["thue_nt"].ToDec() + (x.t_thue_nt - y.t_thue_nt);
                            had_detected["thue"] = had_detected["thue"].ToDec() + (x.t_thue - y.t_thue);
                            had_detected["tt_nt"] = had_detected["tt_nt"].ToDec() + (x.t_thue_nt - y.t_thue_nt);
                            had_detected["tt"] = had_detected["tt"].ToDec() + (x.t_thue - y.t_thue);
                        }
                    }

                    // When the header states both an amount and a discount and either differs from
                    // the line sums, the difference is put on the line with the largest tien0, and
                    // that line's net amount and total are recomputed.
                    if ((x.t_tien_nt0 != 0 && x.t_ck_nt != 0) && (x.t_tien_nt0 != y.t_tien_nt0 || x.t_ck_nt != y.t_ck_nt))
                    {
                        had_detected = table_ctct.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == y.hash_inv)
                            .OrderByDescending(a => a["tien0"].ToDec()).FirstOrDefault();
                        if (had_detected != null)
                        {
                            // Example: stated t_tien_nt0 90 with t_ck_nt 10 against line tien_nt0
                            // summing to 99 gives 90 + 10 - 99 = 1, raising that line's tien_nt0
                            // so the lines sum to 100.
                            decimal tien_nt = x.t_tien_nt0 + x.t_ck_nt - y.t_tien_nt0;
                            decimal tien = x.t_tien0 + x.t_ck - y.t_tien0;

                            had_detected["tien_nt"] = had_detected["tien_nt"].ToDec() + tien_nt;
                            had_detected["tien"] = had_detected["tien"].ToDec() + (x.t_tien0 - y.t_tien0);

                            had_detected["tien_nt0"] = had_detected["tien_nt0"].ToDec() + tien_nt;
                            had_detected["tien0"] = had_detected["tien0"].ToDec() + tien;

                            had_detected["ck_nt"] = had_detected["ck_nt"].ToDec() + (x.t_ck_nt - y.t_ck_nt);
                            had_detected["ck"] = had_detected["ck"].ToDec() + (x.t_ck - y.t_ck);
                            had_detected["tien_sau_ck_nt"] = had_detected["tien_nt0"].ToDec() - had_detected["ck_nt"].ToDec();
                            had_detected["tien_sau_ck"] = had_detected["tien0"].ToDec() - had_detected["ck"].ToDec();
                            had_detected["tt_nt"] = had_detected["tien_sau_ck_nt"].ToDec() + had_detected["thue_nt"].ToDec();
                            had_detected["tt"] = had_detected["tien_sau_ck"].ToDec() + had_detected["thue"].ToDec();
                        }
                    }
                }
            }


            // Counts distinct mst_inv values over the lines; fee lines are appended later and do
            // not count.
            Mst_count = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["mst_inv"]).Count();
            // Groups lines by invoice identity plus tax code and rate, so an invoice with two
            // rates yields two rows; names and stt_rec0 come from the group's first line, amounts
            // are after-discount sums, and a negative rate is reported as 0.
            var dsinv = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => new
            {
                hash_inv = g["hash_inv"],
                mst_inv = g["mst_inv"],
                kh_mau_hd = g["kh_mau_hd"],
                ngay_ct0 = g["ngay_ct0"],
                so_seri0 = g["so_seri0"],
                so_ct0 = g["so_ct0"],
                ma_thue_i = g["ma_thue_i"].ToString().Trim(),
                thue_suati = g["thue_suati"],
            }).Select(s => new
            {
                stt_rec0 = s.First()["stt_rec0"],
                ten_vt_inv = s.First()["ten_vt_inv"],
                hash_inv = s.Key.hash_inv,
                mst_inv = s.Key.mst_inv,
                ten_kh_inv = s.First()["ten_kh_inv"],
                dia_chi_t = s.First()["dia_chi_t"],
                kh_mau_hd = s.Key.kh_mau_hd,
                ngay_ct0 = s.Key.ngay_ct0,
                so_seri0 = s.Key.so_seri0,
                so_ct0 = s.Key.so_ct0,
                t_tien_nt = s.Sum(x => x["tien_sau_ck_nt"].ToDec()),
                t_tien = s.Sum(x => x["tien_sau_ck"].ToDec()),
                ma_thue = s.Key.ma_thue_i,
                thue_suat = s.Key.thue_suati.ToDec() < 0 ? 0 : s.Key.thue_suati.ToDec(),
                t_thue_nt = s.Sum(x => x["thue_nt"].ToDec()),
                t_thue = s.Sum(x => x["thue"].ToDec())
            }).OrderBy(c => c.stt_rec0).ToArray();
            // Each group becomes one table 2 row tied to the header's stt_rec; ma_kh is left blank
            // for UpdateKH, and PNB rows also get loai_hd "2".
            foreach (var inv in dsinv)
            {
                DataRow table2Row = ds.Tables[2].NewRow();
                table2Row["stt_rec"] = ct["stt_rec"];
                table2Row["stt_rec0"] = inv.stt_rec0;
                table2Row["hash_inv"] = inv.hash_inv;
                table2Row["ma_ct"] = Imex.Ma_ct;
                table2Row["ma_ms"] = Hddv.Loc.Ma_ms;
                if (Imex.Ma_ct == "PNB")
                    table2Row["loai_hd"] = "2";
                table2Row["kh_mau_hd"] = inv.kh_mau_hd;
                table2Row["ngay_ct0"] = inv.ngay_ct0;
                table2Row["so_seri0"] = inv.so_seri0;
                table2Row["so_ct0"] = inv.so_ct0;
                table2Row["ten_vt"] = inv.ten_vt_inv;
                table2Row["ma_kh"] = "";
                table2Row["ten_kh"] = inv.ten_kh_inv;
                table2Row["dia_chi"] = inv.dia_chi_t;
                table2Row["ma_so_thue"] = inv.mst_inv;
                table2Row["ma_thue"] = inv.ma_thue;
                // The tax account is looked up from the group's tax code through
                // Dmthue.GetTk_thue.
                table2Row["tk_thue_no"] = Dmthue.GetTk_thue(inv.ma_thue);
                table2Row["t_tien_nt"] = inv.t_tien_nt;
                table2Row["t_tien"] = inv.t_tien;
                table2Row["thue_suat"] = inv.thue_suat;
                table2Row["t_thue_nt"] = inv.t_thue_nt;
                table2Row["t_thue"] = inv.t_thue;
                table2Row["t_tt_nt"] = inv.t_tien_nt + inv.t_thue_nt;
                table2Row["t_tt"] = inv.t_tien + inv.t_thue;

                // In foreign currency with line tax, the base tax is recomputed from the base
                // amount and rate rather than summed from rounded line taxes.
                if (ma_nt != StartupBase.M_MA_NT0 && inv.t_thue_nt != 0)
                {
                    // Example: thue_suat 10 on t_tien 2300000 gives t_thue 230000 after rounding
                    // to Var.M_ROUND.
                    decimal t = SysFunc.Round(inv.thue_suat * inv.t_tien / 100, Var.M_ROUND);
                    table2Row["t_thue"] = t;
                    table2Row["t_tt"] = inv.t_tien + t;
                }

                ds.Tables[2].Rows.Add(table2Row);
            }
        }

        /// <summary>
        /// Fills account and payment fields from the customer list entry for the header's ma_kh,
        /// then copies them onto every table 2 row.
        /// </summary>
        static void UpdateKH(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0) return;
            DataTable table_ct = ds.Tables[0];
            if (table_ct.Rows.Count == 0) return;
            DataRow ct = table_ct.Rows[0];

            // Returns early only when both ma_kh and ma_nx are missing from the header schema.
            if (!table_ct.Columns.Contains("ma_kh")
                && !table_ct.Columns.Contains("ma_nx"))
                return;

            DataTable dmkh = Dmkh.GetListBykh(ct["ma_kh"].ToString().Trim());
            // These defaults, an empty ma_thck and 0 for han_tt, are written to table 2 when no
            // customer entry is found.
            object ma_thckhd = "", han_tthd = 0;
            if (dmkh.Rows.Count > 0)
            {
                ct["ma_nx"] = dmkh.Rows[0]["tk"];
                ma_thckhd = dmkh.Rows[0]["ma_thck"];
                han_tthd = dmkh.Rows[0]["han_tt"];
                if (table_ct.Columns.Contains("ma_thckhd")
                    && table_ct.Columns.Contains("han_tthd"))
                {
                    ct["ma_thckhd"] = ma_thckhd;
                    ct["han_tthd"] = han_tthd;
                }
            }

            // Without a third table there are no summary rows to update.
            if (ds.Tables.Count < 3)
                return;

            DataTable table1_2 = ds.Tables[2];
            Dictionary<string, string> dic = new Dictionary<string, string>();

            // Maps table 2 columns to header columns: tk_du takes ma_nx, and ma_kh is copied
            // unless the voucher is PNC with lines from more than one mst_inv.
            if (table1_2.Columns.Contains("tk_du"))
                dic.Add("tk_du", "ma_nx");
            if (Mst_count == 1 || Imex.Ma_ct != "PNC")
            {
                if (table1_2.Columns.Contains("ma_kh"))
                    dic.Add("ma_kh", "ma_kh");
            }

            // Every table 2 row gets the same payment fields and the same mapped header values.
            foreach (DataRow row in table1_2.Rows)
            {
                if (table1_2.Columns.Contains("ma_thck")
                    && table1_2.Columns.Contains("han_tt"))
                {
                    row["ma_thck"] = ma_thckhd;
                    row["han_tt"] = han_tthd;
                }
                foreach (var i in dic)
                    row[i.Key] = ct[i.Value];
            }
        }

        /// <summary>
        /// Turns each fee row of dsinv's LPhi table into a detail line of dstrans with quantity 1,
        /// where every price and amount field equals the fee value.
        /// </summary>
        static void AddFee(DataSet dsinv, DataSet dstrans)
        {
            if (dstrans.Tables.Count < 2) return;
            DataTable table_tlphi;
            DataTable table_ct;
            DataTable table_ctct;
            // When Imex.M_THU_HO_NCT is "1", the is_tlphi column is dropped and re-added so that
            // every existing line starts at the false default; this happens even when no fee table
            // exists.
            if (Imex.M_THU_HO_NCT == "1")
            {
                if (dstrans.Tables[1].Columns.Contains("is_tlphi"))
                    dstrans.Tables[1].Columns.Remove("is_tlphi");
                DataColumn col = new DataColumn("is_tlphi", typeof(bool));
                col.DefaultValue = false;
                dstrans.Tables[1].Columns.Add(col);
            }

            if (!dsinv.Tables.Contains("LPhi")) return;

            table_tlphi = dsinv.Tables["LPhi"];
            table_ct = dstrans.Tables[0];
            table_ctct = dstrans.Tables[1];
            if (table_ct.Rows.Count == 0) return;

            // Fee rows need both a name column TLPhi and a value column TPhi; without them no
            // lines are added.
            if (!table_tlphi.Columns.Contains("TLPhi")
                || !table_tlphi.Columns.Contains("TPhi"))
                return;

            DataRow row_ct = table_ct.Rows[0];
            string stt_rec = row_ct["stt_rec"].ToString();
            // New lines continue numbering after the largest existing stt_rec0, compared as text:
            // "001", "002" and "003" give 3 and the first fee line is formatted from 4.
            string max_stt_rec0 = table_ctct.Rows.Cast<DataRow>().Select(x => x["stt_rec0"].ToString()).Max();
            int max = max_stt_rec0.TryToInt() + 1;
            bool cot_thue = false;
            // When the lines have both thu_ho columns, each fee amount is also written to them.
            if (table_ctct.Columns.Contains("thu_ho")
                && table_ctct.Columns.Contains("thu_ho_nt"))
                cot_thue = true;
            foreach (DataRow row in table_tlphi.Rows)
            {
                object value = row["TPhi"];
                // Fee rows whose TPhi is null, DBNull or empty are skipped, and so are not
                // numbered.
                if (value == null || value == DBNull.Value || (string)value == string.Empty)
                    continue;

                DataRow row_ctct = table_ctct.NewRow();
                row_ctct["stt_rec"] = stt_rec;
                row_ctct["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, max++);
                row_ctct["ma_ct"] = Imex.Ma_ct;
                row_ctct["ngay_ct0"] = DateTime.MaxValue;
                row_ctct["ten_vt"] = row_ctct["dien_giaii"] = row_ctct["ten_vt_inv"] = row["TLPhi"];
                // The fee text is parsed with Mapping.ToDec and the result is copied into all
                // amount, net amount, total and price columns, with no tax or discount.
                row_ctct["tien_nt"] = row_ctct["tien"] = row_ctct["tt_nt"] = row_ctct["tt"] = Mapping.ToDec(value.ToString());
                row_ctct["tien_sau_ck_nt"] = row_ctct["tien_sau_ck"] = row_ctct["tien"];
                row_ctct["gia_nt"] = row_ctct["gia"] = row_ctct["tien"];
                row_ctct["tien_nt0"] = row_ctct["tien0"] = row_ctct["tien"];
                row_ctct["gia_sau_ck_nt"] = row_ctct["gia_sau_ck"] = row_ctct["gia_nt0"] = row_ctct["gia0"] = row_ctct["tien"];
                row_ctct["so_luong"] = 1;
                if (cot_thue)
                    row_ctct["thu_ho"] = row_ctct["thu_ho_nt"] = row_ctct["tien_nt"];
                if (Imex.M_THU_HO_NCT == "1")
                    row_ctct["is_tlphi"] = true;

                table_ctct.Rows.Add(row_ctct);
            }
        }
    }
}
