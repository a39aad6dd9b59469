/*
 * Builds a voucher DataSet from invoice sources. The set has master table 0, detail table 1 and an
 * optional tax table 2. Each entry in filenames is either an existing file, read as XML and
 * mapped, or an id sent to the Hddv_GetImexData procedure. Each source is staged alone, its lines
 * are stamped with its hash and invoice identity, then it is merged into a schema-only clone of
 * the caller's set. Calculate converts currency, reconciles rounding against header totals, builds
 * tax rows and collapses lines by Hddv.Loc.Gop_ht. AddFee, a confirmation dialog, discount
 * folding, UpdateKH and file upload follow. Calculate writes the static Mst_count, which UpdateKH
 * reads later.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Smdmdoc4;
using GarriLio;
using DalnoLio;
using static DalnoLio.Sys;
using static DalnoLio.Sys.Data;

namespace SeldaVia
{
    /// <summary>
    /// Stateless apart from the static Mst_count field and the static Imex and Hddv settings it
    /// reads. Every member is static.
    /// </summary>
    class ImexDV
    {
        /// <summary>
        /// Returns null whenever a check fails, a source cannot be read or the dialog is cancelled.
        /// ds only supplies the schema: it is cloned, so its rows are never imported, though
        /// AddColumn changes its columns first. stt_rec goes to Mapping, onto database-sourced rows
        /// and to the upload. Rows from the database branch get Imex.Ma_ct rather than the ma_ct
        /// argument.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // Both the master and the detail table are indexed directly below, so a set with fewer
            // than two tables is rejected up front.
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;

            // Bỏ qua các tập tin html
            string[] fs = filenames.Where(x => Path.GetExtension(x.ToLower()) != ".html").ToArray();
            // Returns null when every name is an .html file. The extension is compared after
            // lower-casing, so ".HTML" is skipped too.
            if (fs.Length == 0) return null;

            DataSet ret_ds = new DataSet();

            // Runs before Clone, so the added columns exist both in the caller's set and in the
            // working copy.
            AddColumn(ds);
            // Clone copies the schema only, so the working set starts with empty tables.
            ds = ds.Clone();
            // Without primary keys, DataTable.Merge appends rows instead of updating rows whose
            // key matches. Several invoices can carry the same stt_rec or stt_rec0, so clearing
            // the keys lets all their lines coexist.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2)
                ds.Tables[2].PrimaryKey = null;

            // The detector is bound to the working set, so CheckInvoice and DetectDV later see
            // every merged row.
            Detector detector = new Detector(ds);
            // Hashes are computed for every entry, database ids included. A false CheckHash result
            // aborts the import before any source is read.
            string[] current_hashes = fs.Select(x => Ult.GetInvHash(x)).ToArray();

            if (!detector.CheckHash(current_hashes)) return null;

            foreach (var item in fs)
            {
                // Per-source staging set with the same key-less schema. Its rows can be stamped
                // with this source's hash before they join the combined tables.
                DataSet dshd = ds.Clone();
                string hash;

                // An entry that names an existing file is read as XML. Any other entry is treated
                // as an invoice id for the database.
                if (File.Exists(item))
                {
                    DataSet dsinv = Ult.ReadXml(item);
                    if (dsinv == null)
                    {
                        // One unreadable file aborts the whole import and discards the sources
                        // already merged.
                        return null;
                    }
                    Mapping mapping = new Mapping(stt_rec, ma_ct, dsinv, dshd);
                    mapping.Map();

                    if (dshd.Tables[0].Rows.Count == 0)
                    {
                        // Kiểm tra xem có import được dữ liệu trong file xml vào
                        // Nếu không import được thì thông báo lỗi và return
                        Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                        return null;
                    }

                    // Fee rows are collected into ret_ds for AddFee. The first source copies the
                    // LPhi table with its schema. Later sources merge into it, and
                    // MissingSchemaAction.Ignore drops any column the first copy lacks.
                    if (dsinv.Tables.Contains("LPhi"))
                    {
                        // Static flag. It is only ever set to true here and is never cleared in
                        // this method.
                        Imex.HasFee = true;
                        if (ret_ds.Tables.Count == 0)
                        {
                            ret_ds.Tables.Add(dsinv.Tables["LPhi"].Copy());
                        }
                        else
                        {
                            ret_ds.Tables["LPhi"].Merge(dsinv.Tables["LPhi"], true, MissingSchemaAction.Ignore);
                        }
                    }
                }
                else
                {
                    // Database branch: the entry is passed as the invoice id, with the currently
                    // selected document code from Imex.Ma_ct.
                    SqlCommand sqlCommand = new SqlCommand("EXEC [Hddv_GetImexData] @Id_hd, @Ma_ct");
                    sqlCommand.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = item;
                    sqlCommand.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Imex.Ma_ct;
                    DataSet load_ds = DalnoLio.Sql.ExcuteReader(sqlCommand);
                    // The procedure must return header and detail results, with at least one
                    // header row. Otherwise the whole import stops.
                    if (load_ds == null || load_ds.Tables.Count < 2 || load_ds.Tables[0].Rows.Count == 0) return null;

                    // The procedure result lacks these key columns. They are added untyped
                    // (string) and filled below, so the rows can merge into the voucher tables.
                    load_ds.Tables[0].Columns.Add("stt_rec");
                    load_ds.Tables[0].Columns.Add("ma_ct");
                    load_ds.Tables[1].Columns.Add("stt_rec");
                    load_ds.Tables[1].Columns.Add("stt_rec0");
                    load_ds.Tables[1].Columns.Add("ma_ct");

                    foreach (DataRow row in load_ds.Tables[0].Rows)
                    {
                        row["stt_rec"] = stt_rec;
                        row["ma_ct"] = Imex.Ma_ct;
                    }

                    // Line numbers restart at 1 for each database source. Two sources can
                    // therefore share stt_rec0 values, which only works because the primary keys
                    // were cleared.
                    int i = 1;
                    foreach (DataRow row in load_ds.Tables[1].Rows)
                    {
                        row["stt_rec"] = stt_rec;
                        row["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i++);
                        row["ma_ct"] = Imex.Ma_ct;
                    }

                    // Merges into the key-less staging tables, so these rows are appended.
                    dshd.Tables[0].Merge(load_ds.Tables[0]);
                    dshd.Tables[1].Merge(load_ds.Tables[1]);
                }

                // Same hash function as used for CheckHash, applied to this entry again.
                hash = Ult.GetInvHash(item);

                // Row 0 is present here: the file branch rejected an empty header and the database
                // branch required one.
                DataRow drhd = dshd.Tables[0].Rows[0];
                drhd["hash_inv"] = hash;
                // The header's invoice identity is copied onto every line. After several invoices
                // are merged, the tax-row grouping and Group2 can then tell lines apart by hash,
                // tax code, series, number and date.
                foreach (DataRow row in dshd.Tables[1].Rows)
                {
                    row["hash_inv"] = hash;
                    row["mst_inv"] = drhd["mst_inv"];
                    row["ten_kh_t"] = drhd["ten_kh_inv"];
                    row["dia_chi_t"] = drhd["dia_chi"];
                    row["kh_mau_hd"] = drhd["kh_mau_hd"];
                    row["ngay_ct0"] = drhd["ngay_ct0"];
                    row["so_seri0"] = drhd["so_seri0"];
                    row["so_ct0"] = drhd["so_ct0"];
                }

                // Each staged table is merged into the same-named working table. Columns the
                // target lacks are ignored.
                foreach (DataTable tb in dshd.Tables)
                {
                    DataTable dtms = ds.Tables[tb.TableName];
                    dtms.Merge(tb, true, MissingSchemaAction.Ignore);
                }
            }

            DataTable dtma = ds.Tables[0];
            if (dtma.Rows.Count == 0) return null;

            // With several sources the master table holds one row per source. Only this first row
            // drives currency, discount flags, the customer and the document links.
            DataRow drma = dtma.Rows[0];

            // Runs after all sources are merged, so the detector sees the combined invoices.
            if (!detector.CheckInvoice()) return null;

            // Order matters here. Calculate groups and renumbers lines first. AddFee then appends
            // fee lines after the highest stt_rec0, and those lines are never recalculated. The
            // detector runs last, on the full line set.
            Calculate(ds);
            AddFee(ret_ds, ds);
            detector.DetectDV();

            FrmInvDV frm = new FrmInvDV();
            frm.DataSource = ds;
            // ShowDialog returns a nullable bool. Both false and null cancel the import.
            if (frm.ShowDialog() != true) return null;

            // Xử lý hình thức gộp
            DataTable dt = ds.Tables[1];
            // When M_AP_CK is 0, the discount is folded into the amounts: tien takes the
            // after-discount value, ck is zeroed and the price is derived again. Example:
            // tien_sau_ck 90 over so_luong 4 gives gia 22.5, before rounding to M_ROUND_GIA.
            if (Imex.M_AP_CK == 0 && ds.Tables.Count > 1)
            {
                // Bỏ chiết khấu

                drma["co_ck"] = 0;

                String ma_nt = drma["ma_nt"].ToString().Trim();

                foreach (DataRow row in dt.Rows)
                {
                    decimal ck = row["ck"].ToDec();
                    // Lines without a discount keep their amounts and prices unchanged.
                    if (ck == 0) continue;

                    row["tien_nt"] = row["tien_sau_ck_nt"];
                    row["tien"] = row["tien_sau_ck"];
                    row["ck_nt"] = row["ck"] = 0;

                    decimal so_luong = row["so_luong"].ToDec();
                    decimal tien_nt = row["tien_nt"].ToDec();
                    decimal tien = row["tien"].ToDec();

                    // A zero quantity keeps the previous price, which avoids dividing by zero.
                    if (so_luong == 0) continue;

                    // In the base currency both price columns come from the base amount. In a
                    // foreign currency each price uses its own amount and rounding setting.
                    if (ma_nt == StartupBase.M_MA_NT0)
                    {
                        row["gia_nt"] = row["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                    }
                    else
                    {
                        row["gia_nt"] = SysFunc.Round(tien_nt / so_luong, Var.M_ROUND_GIA_NT);
                        row["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                    }
                }
            }

            // Calculate has already copied these tax amounts into the tax-table rows, so zeroing
            // line tax here leaves those rows unchanged. tt is not reduced.
            if (Hddv.Loc.Gop_ht == "1" || Hddv.Loc.Gop_ht == "3")
            {
                // Gộp hóa đơn/Giữ nguyên theo hóa đơn
                foreach (DataRow row in dt.Rows)
                {
                    // Khi gộp thuế quy về 0
                    row["thue_nt"] = row["thue"] = 0;
                }
            }

            // Runs after the dialog and reads ma_kh from the first master row as it stands then.
            UpdateKH(ds);

            // Every original entry is uploaded, including the .html files skipped for import and
            // any database ids. Upload names are the bare file names.
            var uploadNames = filenames.Select(x => Path.GetFileName(x)).ToArray();
            Doc doc = Doc.UploadFiles(stt_rec, ma_ct, filenames, uploadNames);
            // A null result leaves doc_ids and doc_files unchanged.
            if (doc != null)
            {
                drma["doc_ids"] = doc.Doc_Ids;
                drma["doc_files"] = doc.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Adds only missing columns, so repeated calls are harmless. Columns added without a type
        /// hold strings. The decimal and DateTime types matter because Calculate and Group1/Group2
        /// do arithmetic on those columns.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            DataTable dtma = ds.Tables[0];
            DataTable dtms = ds.Tables[1];

            if (!dtma.Columns.Contains("ten_kh_inv")) 
                dtma.Columns.Add("ten_kh_inv");
            if (!dtma.Columns.Contains("mst_inv")) 
                dtma.Columns.Add("mst_inv");
            if (!dtma.Columns.Contains("hash_inv")) 
                dtma.Columns.Add("hash_inv");
            if (!dtma.Columns.Contains("t_tien")) 
                dtma.Columns.Add("t_tien", typeof(decimal));
            if (!dtma.Columns.Contains("kh_mau_hd")) 
                dtma.Columns.Add("kh_mau_hd");

            if (!dtms.Columns.Contains("mst_inv")) 
                dtms.Columns.Add("mst_inv");
            if (!dtms.Columns.Contains("ma_vt_inv")) 
                dtms.Columns.Add("ma_vt_inv");
            if (!dtms.Columns.Contains("ten_vt_inv")) 
                dtms.Columns.Add("ten_vt_inv");
            if (!dtms.Columns.Contains("dvt_inv")) 
                dtms.Columns.Add("dvt_inv");
            if (!dtms.Columns.Contains("tchat")) 
                dtms.Columns.Add("tchat");
            if (!dtms.Columns.Contains("tien_truoc_ck")) 
                dtms.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!dtms.Columns.Contains("tt_nt")) 
                dtms.Columns.Add("tt_nt", typeof(decimal));
            if (!dtms.Columns.Contains("tt")) 
                dtms.Columns.Add("tt", typeof(decimal));
            if (!dtms.Columns.Contains("tien")) 
                dtms.Columns.Add("tien", typeof(decimal));
            if (!dtms.Columns.Contains("gia")) 
                dtms.Columns.Add("gia", typeof(decimal));
            if (!dtms.Columns.Contains("ma_thue_i")) 
                dtms.Columns.Add("ma_thue_i");
            if (!dtms.Columns.Contains("thue_suati")) 
                dtms.Columns.Add("thue_suati", typeof(decimal));
            if (!dtms.Columns.Contains("hash_inv")) 
                dtms.Columns.Add("hash_inv");
            if (!dtms.Columns.Contains("ngay_ct0")) 
                dtms.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!dtms.Columns.Contains("kh_mau_hd")) 
                dtms.Columns.Add("kh_mau_hd");
            if (!dtms.Columns.Contains("so_seri0")) 
                dtms.Columns.Add("so_seri0");
            if (!dtms.Columns.Contains("so_ct0")) 
                dtms.Columns.Add("so_ct0");
        }

        /// <summary>
        /// Number of distinct mst_inv values among the detail lines, set near the end of Calculate.
        /// UpdateKH treats a value of 1 as a single-customer import.
        /// </summary>
        internal static int Mst_count;
        /// <summary>
        /// Recalculates the merged set in place. It converts master totals to the base currency,
        /// drops lines whose tchat marks a discount, and derives per-line amounts in both
        /// currencies. It then reconciles line sums with each invoice header, optionally moves tax
        /// into amounts, adds one tax row per invoice and tax code, and finally collapses lines
        /// according to Gop_ht.
        /// </summary>
        private static void Calculate(DataSet ds)
        {
            var dtma = ds.Tables[0];
            var dtms = ds.Tables[1];
            if (dtma.Rows.Count == 0) return;

            var drma = dtma.Rows[0];

            // For grouping
            var mst_inv = drma["mst_inv"].ToString().Trim();
            // Currency and rate come only from the first master row, and they are applied to every
            // master row and line below.
            drma["ma_so_thue"] = mst_inv;
            var ma_nt = drma["ma_nt"].ToString().Trim();
            // The incoming rate is kept in ty_giaf before being replaced by the rate Dmnt.GetRate
            // returns for this currency. The old rate is passed to it.
            drma["ty_giaf"] = drma["ty_gia"];
            var ty_gia_old = drma["ty_gia"].ToDec();
            var ty_gia = Sys.Data.Dmnt.GetRate(ma_nt, ty_gia_old);
            drma["ty_gia"] = ty_gia;

            foreach (DataRow row in dtma.Rows)
            {
                // The document and entry dates are both set to the invoice date.
                row["ngay_lct"] = row["ngay_ct"] = row["ngay_ct0"];

                decimal t_tien = row["t_tien"].ToDec();
                decimal t_thue = row["t_thue"].ToDec();
                decimal t_ck = row["t_ck"].ToDec();

                // Foreign currency: the invoice totals move into the _nt columns and the base
                // columns are converted. Example: t_tien 100 at ty_gia 24000 gives t_tien_nt 100
                // and t_tien 2,400,000, rounded to M_ROUND.
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    row["t_tien_nt"] = row["t_tien"];
                    row["t_thue_nt"] = row["t_thue"];
                    row["t_ck_nt"] = row["t_ck"];
                    row["t_tien"] = SysFunc.Round(t_tien * ty_gia, Var.M_ROUND);
                    row["t_thue"] = SysFunc.Round(t_thue * ty_gia, Var.M_ROUND);
                    row["t_ck"] = SysFunc.Round(t_ck * ty_gia, Var.M_ROUND);
                }
                else
                {
                    row["t_tien_nt"] = row["t_tien"] = SysFunc.Round(t_tien, Var.M_ROUND);
                    row["t_thue_nt"] = row["t_thue"] = SysFunc.Round(t_thue, Var.M_ROUND);
                    row["t_ck_nt"] = row["t_ck"] = SysFunc.Round(t_ck, Var.M_ROUND);
                }
            }

            // Tính lại số liệu chi tiết
            if (dtms.Rows.Count == 0) return;

            // Lines whose tchat matches any entry of Detector.ds_tchat_ck are removed. Their
            // presence alone sets co_ck, so the discount stays recorded on the master row even
            // though those lines are gone.
            var ck_rms = dtms.Rows.Cast<DataRow>().Where(x => Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())).ToArray();
            bool has_ck_rms = ck_rms.Any();
            if (has_ck_rms)
            {
                drma["co_ck"] = 1;
                foreach (var row in ck_rms) dtms.Rows.Remove(row);
                dtms.AcceptChanges();
            }
            else
            {
                // Without such lines, co_ck is set only when some line carries a positive ck.
                if (dtms.Rows.Cast<DataRow>().Any(x => x["ck"].ToDec() > 0))
                    drma["co_ck"] = 1;
            }

            // Pre-Editing
            Ult.Pb.Ck(ds);
            Ult.Pb.Thue(ds);

            // Editing
            foreach (DataRow row in dtms.Rows)
            {
                row["dien_giaii"] = row["ten_vt_inv"];
                row["dvt"] = row["dvt_inv"];

                decimal so_luong = row["so_luong"].ToDec();
                decimal gia = row["gia"].ToDec();
                decimal tien = row["tien"].ToDec();
                decimal thue = row["thue"].ToDec();
                decimal thue_suati = row["thue_suati"].ToDec();
                decimal ck = row["ck"].ToDec();

                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    row["tien"] = tien = SysFunc.Round(tien, Var.M_ROUND);
                    row["thue"] = thue = SysFunc.Round(thue, Var.M_ROUND);
                    row["ck"] = ck = SysFunc.Round(ck, Var.M_ROUND);
                }

                // Some invoices put the net amount in tien. When the gross minus discount equals
                // tien, the gross is restored. Example: so_luong 2, gia 50, no tien_truoc_ck gives
                // 100. With ck 10 and tien 90, 100 - 10 == 90, so tien becomes 100 and tien_sau_ck
                // comes out as 90.
                if (ck != 0)
                {
                    // Check for correct chiet_khau calculation
                    decimal tien_truoc_ck = row["tien_truoc_ck"].ToDec();
                    if (tien_truoc_ck == 0 && so_luong != 0 && gia != 0)
                    {
                        if (ma_nt == StartupBase.M_MA_NT0)
                            tien_truoc_ck = SysFunc.Round(so_luong * gia, Var.M_ROUND);
                        else
                            tien_truoc_ck = SysFunc.Round(so_luong * gia, Var.M_ROUND_NT);
                    }
                    if (tien_truoc_ck - ck == tien)
                        row["tien"] = tien = tien_truoc_ck;
                }

                // Worked case for the rate branch: tien 100, ck 10 and thue_suati 10 with thue 0
                // give thue = 90 * 10 / 100 = 9.
                if (thue_suati < 0)
                {
                    // Trường hợp không chịu thuế/không nộp thuế
                    thue = 0;
                    // Chuẩn hóa thue_suati
                    row["thue_suati"] = 0;
                }
                else if (thue == 0 && thue_suati != 0)
                {
                    // Trường hợp có thuế suất >= 0 và thuế = 0
                    thue = (tien - ck) * thue_suati / 100;
                }

                decimal tien_sau_ck = tien - ck;

                // Tiền tính thuế sau khi xử lý Gộp thuế
                decimal tien2tax = tien_sau_ck;

                // The _r variables carry the base-currency results. In the base currency they keep
                // the input values, and only the tax is rounded.
                decimal gia_r = gia;
                decimal tien_r = tien;
                decimal thue_r = thue;
                decimal ck_r = ck;
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    thue_r = thue = SysFunc.Round(thue, Var.M_ROUND);
                }
                else
                {
                    // The foreign tax is rounded to M_ROUND_NT first, then converted, so the base
                    // tax follows the rounded foreign tax. The base after-discount amount is the
                    // converted tien minus the converted ck. Example: tien 100 and ck 10 at 24000
                    // give 2,400,000 - 240,000 = 2,160,000.
                    thue_r = SysFunc.Round(thue, Var.M_ROUND_NT);
                    tien_r = SysFunc.Round(tien * ty_gia, Var.M_ROUND);
                    thue = SysFunc.Round(thue_r * ty_gia, Var.M_ROUND);
                    gia_r = SysFunc.Round(gia * ty_gia, Var.M_ROUND);
                    ck_r = SysFunc.Round(ck * ty_gia, Var.M_ROUND);
                    tien_sau_ck = tien_r - ck_r;
                }

                row["tien_nt"] = tien;
                row["thue_nt"] = thue_r;
                row["ck_nt"] = ck;
                row["tien_sau_ck_nt"] = tien2tax;
                row["gia_nt"] = gia;
                // tt is the after-discount amount plus tax, in each currency.
                row["tt_nt"] = tien2tax + thue_r;

                row["tien"] = tien_r;
                row["thue"] = thue;
                row["ck"] = ck_r;
                row["tien_sau_ck"] = tien_sau_ck;
                row["gia"] = gia_r;
                row["tt"] = tien_sau_ck + thue;

                // tchat "4" lines become non-tax lines (loai_hd "0") with every invoice and tax
                // reference cleared. All other lines keep the invoice identity and get the tax
                // account for their tax code.
                if (row["tchat"].ToString() == "4")
                {
                    // Dòng tính chất 4
                    row["loai_hd"] = "0";

                    row["ma_ms"] = "";
                    row["thue_suat"] = DBNull.Value;
                    row["mst_t"] = "";
                    row["ten_vt_t"] = "";
                    row["tk_thue_i"] = "";
                    row["ten_kh_t"] = "";
                    row["dia_chi_t"] = "";
                    row["ngay_ct0"] = DBNull.Value;
                    row["so_seri0"] = "";
                    row["so_ct0"] = "";
                }
                else
                {
                    // Dòng bình thường
                    row["loai_hd"] = "1";
                    row["ma_ms"] = Hddv.Loc.Ma_ms;
                    row["thue_suat"] = row["thue_suati"];
                    row["mst_t"] = row["mst_inv"];
                    row["ten_vt_t"] = row["ten_vt_inv"];
                    row["tk_thue_i"] = Dmthue.GetTk_thue(row["ma_thue_i"].ToString().Trim());
                }
            }

            // Reconciliation runs only when at least one line has a non-negative tax rate. The
            // header totals of each invoice (grouped by hash_inv) are compared with the sums of
            // that invoice's lines.
            if (dtms.Rows.Cast<DataRow>().Any(x => x["thue_suati"].ToDec() >= 0))
            {
                var thue_rms = dtma.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt = s.Sum(t => t["t_tien_nt"].ToDec()),
                    t_tien = s.Sum(t => t["t_tien"].ToDec()),
                    t_ck_nt = s.Sum(t => t["t_ck_nt"].ToDec()),
                    t_ck = s.Sum(t => t["t_ck"].ToDec()),
                    t_thue_nt = s.Sum(t => t["t_thue_nt"].ToDec()),
                    t_thue = s.Sum(t => t["t_thue"].ToDec())
                }).ToArray();

                // DefaultView has no filter or sort applied here, so it yields every detail line.
                var ms_rms = dtms.DefaultView.Cast<DataRowView>().GroupBy(a => a["hash_inv"]).Select(d => new
                {
                    hash_inv = d.Key.ToString(),
                    t_tien_nt = d.Sum(x => x["tien_nt"].ToDec()),
                    t_tien = d.Sum(x => x["tien"].ToDec()),
                    t_thue_nt = d.Sum(x => x["thue_nt"].ToDec()),
                    t_thue = d.Sum(x => x["thue"].ToDec()),
                    t_ck_nt = d.Sum(x => x["ck_nt"].ToDec()),
                    t_ck = d.Sum(x => x["ck"].ToDec())
                }).ToArray();

                DataRow row1 = null;
                foreach (var ms in ms_rms)
                {
                    var ht = thue_rms.FirstOrDefault(y => y.hash_inv == ms.hash_inv);
                    // The invoice is skipped when the line sums already match the header in both
                    // amount and tax.
                    if (ht.t_tien_nt == ms.t_tien_nt && ht.t_tien == ms.t_tien &&
                        ht.t_thue_nt == ms.t_thue_nt && ht.t_thue == ms.t_thue)
                    {
                        continue;
                    }

                    // Marks on the first master row that tax or amounts were adjusted.
                    if (dtma.Columns.Contains("sua_thue")) drma["sua_thue"] = 1;

                    if (ht.t_thue == 0)
                    {
                        // Trường hợp thuế bị sát nguyên về 0
                        foreach (DataRow row in dtms.Rows)
                        {
                            // Tìm theo hash, vì khi gộp tính thuế thì có thể có cả dòng thuế suất âm hoặc dương và ma_thue == 0
                            if (row["hash_inv"].ToString() != ms.hash_inv) continue;
                            row["tt_nt"] = row["tt_nt"].ToDec() - row["thue_nt"].ToDec();
                            row["tt"] = row["tt"].ToDec() - row["thue"].ToDec();
                            row["thue_nt"] = 0;
                            row["thue"] = 0;
                        }
                    }
                    else
                    {
                        // Khi sát thuế nguyên tệ thì sát nguyên tệ, sát tiền thì sát tiền
                        row1 = dtms.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == ms.hash_inv).OrderByDescending(a => a["thue"].ToDec()).FirstOrDefault();
                        if (row1 != null)
                        {
                            row1["thue_nt"] = row1["thue_nt"].ToDec() + (ht.t_thue_nt - ms.t_thue_nt);
                            row1["thue"] = row1["thue"].ToDec() + (ht.t_thue - ms.t_thue);
                            row1["tt_nt"] = row1["tt_nt"].ToDec() + (ht.t_thue_nt - ms.t_thue_nt);
                            row1["tt"] = row1["tt"].ToDec() + (ht.t_thue - ms.t_thue);
                        }
                    }

                    if (ht.t_tien_nt != 0 && ht.t_ck_nt != 0 &&
                        (ht.t_tien_nt != ms.t_tien_nt || ht.t_ck_nt != ms.t_ck_nt))
                    {
                        // Cả tiền_nt, tiền, chiết_khấu_nt, chiết_khấu và thuế đều là giá trị đã làm tròn

                        // Khi sát thuế nguyên tệ thì sát nguyên tệ, sát tiền thì sát tiền
                        row1 = dtms.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == ms.hash_inv).OrderByDescending(a => a["tien"].ToDec()).FirstOrDefault();
                        if (row1 != null)
                        {
                            decimal addt_nt = ht.t_tien_nt + ht.t_ck_nt - ms.t_tien_nt;
                            decimal addt = ht.t_tien + ht.t_ck - ms.t_tien;

                            row1["tien_nt"] = row1["tien_nt"].ToDec() + addt_nt;
                            row1["tien"] = row1["tien"].ToDec() + addt;
                            row1["ck_nt"] = row1["ck_nt"].ToDec() + (ht.t_ck_nt - ms.t_ck_nt);
                            row1["ck"] = row1["ck"].ToDec() + (ht.t_ck - ms.t_ck);

                            // The dependent after-discount and total columns are derived again
                            // from the adjusted amount, discount and tax.
                            row1["tien_sau_ck_nt"] = row1["tien_nt"].ToDec() - row1["ck_nt"].ToDec();
                            row1["tien_sau_ck"] = row1["tien"].ToDec() - row1["ck"].ToDec();

                            row1["tt_nt"] = row1["tien_sau_ck_nt"].ToDec() + row1["thue_nt"].ToDec();
                            row1["tt"] = row1["tien_sau_ck"].ToDec() + row1["thue"].ToDec();
                        }
                    }
                }
            }

            // After moving tax into the amounts, every line carries tax code "00" at rate 0, so
            // the tax rows below form one group per invoice identity. tt keeps its value, because
            // tax moves into tien_sau_ck.
            if (Hddv.Loc.Gop_thue == "1")
            {
                foreach (DataRow row in dtms.Rows)
                {
                    // Trường hợp gộp thuế chuyển thuế dòng vào tiền dòng
                    // tien = tien + thue
                    // tien_sau_ck = tien_sau_ck + thue
                    // Reset
                    row["tien_nt"] = row["tien_nt"].ToDec() + row["thue_nt"].ToDec();
                    row["tien"] = row["tien"].ToDec() + row["thue"].ToDec();

                    row["tien_sau_ck_nt"] = row["tien_sau_ck_nt"].ToDec() + row["thue_nt"].ToDec();
                    row["tien_sau_ck"] = row["tien_sau_ck"].ToDec() + row["thue"].ToDec();

                    row["thue_nt"] = 0;
                    row["thue"] = 0;
                    row["ma_thue_i"] = "00";
                    row["thue_suat"] = 0;
                    row["thue_suati"] = 0;
                }
            }

            // Counts distinct mst_inv values over all lines. Lines with a null tax id count as one
            // group of their own.
            Mst_count = dtms.DefaultView.Cast<DataRowView>()
              .GroupBy(a => a["mst_inv"])
              .Count();

            // With several customers, the name from the first invoice no longer describes the
            // voucher, so it is blanked.
            if (Mst_count > 1) drma["ten_kh_inv"] = "";

            // One tax row per invoice identity and tax code/rate. Non-key text such as stt_rec0,
            // customer and item name comes from the group's first line. tien and thue are foreign
            // after-discount sums, and tien_sau_ck and thue1 are the base sums. Rows are ordered
            // by the first line's stt_rec0.
            var rows = dtms.DefaultView.Cast<DataRowView>()
                .GroupBy(a => new
                {
                    hash_inv = a["hash_inv"],
                    mst_inv = a["mst_inv"],
                    kh_mau_hd = a["kh_mau_hd"],
                    ngay_ct0 = a["ngay_ct0"],
                    so_seri0 = a["so_seri0"],
                    so_ct0 = a["so_ct0"],
                    ma_thue_i = a["ma_thue_i"].ToString().Trim(),
                    thue_suati = a["thue_suati"]
                })
                .Select(d => new
                {
                    stt_rec0 = d.First()["stt_rec0"],
                    d.Key.hash_inv,
                    d.Key.mst_inv,
                    ma_kh_t = d.First()["ma_kh_t"],
                    ten_kh_t = d.First()["ten_kh_t"],
                    dia_chi_t = d.First()["dia_chi_t"],
                    d.Key.kh_mau_hd,
                    ten_vt_inv = d.First()["ten_vt_inv"],
                    d.Key.ngay_ct0,
                    d.Key.so_seri0,
                    d.Key.so_ct0,
                    tien = d.Sum(x => x["tien_sau_ck_nt"].ToDec()),
                    tien_sau_ck = d.Sum(x => x["tien_sau_ck"].ToDec()),
                    d.Key.ma_thue_i,
                    thue_suati = d.Key.thue_suati.ToDec(),
                    thue = d.Sum(x => x["thue_nt"].ToDec()),
                    thue1 = d.Sum(x => x["thue"].ToDec())
                })
                .OrderBy(c => c.stt_rec0)
                .ToArray();

            // In the merge modes Gop_ht "1" and "3", the tax row is flagged "0" instead of "1".
            string thue_ct = "1";
            if (Hddv.Loc.Gop_ht == "1" || Hddv.Loc.Gop_ht == "3")
                // Gộp hóa đơn/Giữ nguyên theo hóa đơn
                thue_ct = "0";

            // Tax rows are built only when the set has a third table.
            if (ds.Tables.Count > 2)
            foreach (var item in rows)
            {
                DataRow row = ds.Tables[2].NewRow();
                row["stt_rec"] = drma["stt_rec"];
                row["stt_rec0"] = item.stt_rec0;
                row["hash_inv"] = item.hash_inv;
                row["ma_ct"] = Imex.Ma_ct;
                row["ma_ms"] = Hddv.Loc.Ma_ms;
                row["kh_mau_hd"] = item.kh_mau_hd;

                // The tax row's document date is also the invoice date.
                row["ngay_ct"] = item.ngay_ct0;
                row["ngay_ct0"] = item.ngay_ct0;
                row["so_seri0"] = item.so_seri0;
                row["so_ct0"] = item.so_ct0;

                row["ten_kh"] = item.ten_kh_t;
                row["dia_chi"] = item.dia_chi_t;
                row["ten_vt"] = item.ten_vt_inv;
                row["ma_so_thue"] = item.mst_inv;

                row["ma_thue"] = item.ma_thue_i;
                // The tax account is looked up from the group's tax code, just as on the detail
                // lines.
                row["tk_thue_no"] = Dmthue.GetTk_thue(item.ma_thue_i);

                row["t_tien_nt"] = item.tien;
                row["t_tien"] = item.tien_sau_ck;
                row["thue_suat"] = item.thue_suati;
                row["t_thue_nt"] = item.thue;
                row["t_thue"] = item.thue1;

                row["t_tt_nt"] = item.tien + item.thue;
                row["t_tt"] = item.tien_sau_ck + item.thue1;
                // For a foreign currency, the base-currency tax on the tax row is the rate applied
                // to the group's base-currency after-discount amount, rounded, and not the sum of the
                // converted line taxes.
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    var thue2 = SysFunc.Round(item.thue_suati * item.tien_sau_ck / 100, Var.M_ROUND);
                    row["t_thue"] = thue2;
                    row["t_tt"] = item.tien_sau_ck + thue2;
                }
                row["thue_ct"] = thue_ct;

                ds.Tables[2].Rows.Add(row);
            }

            // Grouping needs at least one line. Group1 indexes the first row of the sorted lines.
            if (ds.Tables[1].Rows.Count == 0) return;
            // Any Gop_ht value other than "1", "2" or "3" leaves the detail lines as computed
            // above.
            switch (Hddv.Loc.Gop_ht)
            {
                // Theo hóa đơn nguồn
                case "1":
                    Group1(ds);
                    break;
                // Theo chi tiết hóa đơn nguồn
                case "2":
                    Group2(ds);
                    break;
                // Giữ nguyên theo hóa đơn
                case "3":
                    Group3(ds);
                    break;
            }
        }

        /// <summary>
        /// Keeps every line and its amounts, but turns each into a non-tax line (loai_hd "0") with
        /// all invoice and tax references cleared.
        /// </summary>
        private static void Group3(DataSet ds)
        {
            // Giữ nguyên theo hóa đơn
            foreach (DataRow row in ds.Tables[1].Rows)
            {
                row["loai_hd"] = "0";

                row["ma_ms"] = "";
                row["ngay_ct0"] = DBNull.Value;
                row["so_seri0"] = "";
                row["so_ct0"] = "";
                row["kh_mau_hd"] = "";
                row["thue_suat"] = 0;
                row["ten_kh_t"] = "";
                row["dia_chi_t"] = "";
                row["mst_t"] = "";
                row["ten_vt_t"] = "";
                row["ma_thue_i"] = "";
                row["tk_thue_i"] = "";
            }
        }
        /// <summary>
        /// Collapses all detail lines into one. The line with the largest tien supplies the
        /// template values, and the amount, tax, discount and total columns become sums over all
        /// lines.
        /// </summary>
        private static void Group1(DataSet ds)
        {
            // Theo hóa đơn nguồn
            DataRow drms1 = ds.Tables[1].Rows.Cast<DataRow>().OrderByDescending(x => x["tien"]).First();
            // The template values are copied out before Clear below detaches every row.
            var eachItem = drms1.ItemArray;

            string dvt0 = drms1["dvt_inv"].ToString();
            bool dvt1 = true;
            decimal so_luong_t = 0;
            decimal tien_nt_t = 0;
            decimal tien_t = 0;
            decimal thue_nt_t = 0;
            decimal thue_t = 0;
            decimal ck_nt_t = 0;
            decimal ck_t = 0;
            decimal tt_nt_t = 0;
            decimal tt_t = 0;

            // dvt1 stays true only if every line's dvt_inv equals the template's, ignoring case.
            foreach (DataRow row in ds.Tables[1].Rows)
            {
                if (!dvt0.Equals(row["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase))
                    dvt1 = false;
                so_luong_t += row["so_luong"].ToDec();
                tien_nt_t += row["tien_nt"].ToDec();
                tien_t += row["tien"].ToDec();
                thue_nt_t += row["thue_nt"].ToDec();
                thue_t += row["thue"].ToDec();
                ck_nt_t += row["ck_nt"].ToDec();
                ck_t += row["ck"].ToDec();
                tt_nt_t += row["tt_nt"].ToDec();
                tt_t += row["tt"].ToDec();
            }

            // Clear removes all lines. The template values come back as a single new row that is
            // then overwritten with the totals.
            ds.Tables[1].Clear();
            ds.Tables[1].Rows.Add(eachItem);
            DataRow drms = ds.Tables[1].Rows[0];
            DataRow drma = ds.Tables[0].Rows[0];
            String ma_nt = drma["ma_nt"].ToString().Trim();

            drms["loai_hd"] = "0";

            drms["ma_ms"] = "";
            drms["ngay_ct0"] = DBNull.Value;
            drms["so_seri0"] = "";
            drms["so_ct0"] = "";
            drms["kh_mau_hd"] = "";
            drms["thue_suat"] = 0;
            drms["ten_kh_t"] = "";
            drms["dia_chi_t"] = "";
            drms["mst_t"] = "";
            drms["ten_vt_t"] = "";
            drms["ma_thue_i"] = "";
            drms["tk_thue_i"] = "";

            // With mixed units a summed quantity has no meaning. Example: 2 kg plus 3 boxes gives
            // so_luong 0, price 0 and a blank unit.
            if (!dvt1) so_luong_t = 0;
            drms["so_luong"] = so_luong_t;
            drms["tien_nt"] = tien_nt_t;
            drms["tien"] = tien_t;
            if (dvt1)
            {
                // With one shared unit, the price is the total divided by the quantity. Example:
                // tien_t 500 over so_luong_t 4 gives 125, rounded to M_ROUND_GIA.
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    if (so_luong_t != 0)
                    {
                        drms["gia_nt"] = drms["gia"] = SysFunc.Round(tien_t / so_luong_t, Var.M_ROUND_GIA);
                    }
                }
                else
                {
                    if (so_luong_t != 0)
                    {
                        drms["gia_nt"] = SysFunc.Round(tien_nt_t / so_luong_t, Var.M_ROUND_GIA_NT);
                        drms["gia"] = SysFunc.Round(tien_t / so_luong_t, Var.M_ROUND_GIA);
                    }
                }
            }
            else
            {
                drms["gia_nt"] = drms["gia"] = drms["so_luong"] = 0;
                drms["dvt"] = "";
            }

            drms["thue_nt"] = thue_nt_t;
            drms["thue"] = thue_t;
            drms["ck_nt"] = ck_nt_t;
            drms["ck"] = ck_t;
            drms["tt_nt"] = tt_nt_t;
            drms["tt"] = tt_t;
            drms["tien_sau_ck_nt"] = tien_nt_t - ck_nt_t;
            drms["tien_sau_ck"] = tien_t - ck_t;
        }
        /// <summary>
        /// Same collapse as Group1, but one line per group of invoice tax id, date, series, number
        /// and tax code/rate. Each group is built from its largest-tien line.
        /// </summary>
        private static void Group2(DataSet ds)
        {
            // Theo chi tiết hóa đơn nguồn

            // Lấy toàn bộ giá trị từ bảng
            var eachrows = ds.Tables[1].Copy().Rows
                .Cast<DataRow>()
                .GroupBy(a => new
                {
                    mst_inv = a["mst_inv"],
                    ngay_ct0 = a["ngay_ct0"],
                    so_seri0 = a["so_seri0"],
                    so_ct0 = a["so_ct0"],
                    ma_thue_i = a["ma_thue_i"].ToString().Trim(),
                    thue_suati = a["thue_suati"]
                });

            // Xóa toàn bộ dòng trong bảng chi tiết sau khi lấy dữ liệu
            ds.Tables[1].Clear();

            foreach (var d in eachrows)
            {
                // Gán biến cho nội dung chung
                DataRow drms1 = d.OrderByDescending(x => x["tien"]).First();
                var eachItem = drms1.ItemArray;

                string dvt0 = drms1["dvt_inv"].ToString();
                bool dvt1 = true;
                decimal so_luong_t = 0;
                decimal tien_nt_t = 0;
                decimal tien_t = 0;
                decimal thue_nt_t = 0;
                decimal thue_t = 0;
                decimal ck_nt_t = 0;
                decimal ck_t = 0;
                decimal tt_nt_t = 0;
                decimal tt_t = 0;

                foreach (DataRow row in d)
                {
                    if (!dvt0.Equals(row["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase))
                        dvt1 = false;
                    so_luong_t += row["so_luong"].ToDec();
                    tien_nt_t += row["tien_nt"].ToDec();
                    tien_t += row["tien"].ToDec();
                    thue_nt_t += row["thue_nt"].ToDec();
                    thue_t += row["thue"].ToDec();
                    ck_nt_t += row["ck_nt"].ToDec();
                    ck_t += row["ck"].ToDec();
                    tt_nt_t += row["tt_nt"].ToDec();
                    tt_t += row["tt"].ToDec();
                }

                // A fresh row receives the group template's values and is then overwritten with
                // the group totals.
                DataRow drms = ds.Tables[1].NewRow();
                drms.ItemArray = eachItem;
                ds.Tables[1].Rows.Add(drms);

                if (!dvt1) so_luong_t = 0;
                DataRow drma = ds.Tables[0].Rows[0];
                String ma_nt = drma["ma_nt"].ToString().Trim();

                drms["so_luong"] = so_luong_t;
                drms["tien_nt"] = tien_nt_t;
                drms["tien"] = tien_t;
                if (dvt1)
                {
                    if (ma_nt == StartupBase.M_MA_NT0)
                    {
                        if (so_luong_t != 0)
                        {
                            drms["gia_nt"] = drms["gia"] = SysFunc.Round(tien_t / so_luong_t, Var.M_ROUND_GIA);
                        }
                    }
                    else
                    {
                        if (so_luong_t != 0)
                        {
                            drms["gia_nt"] = SysFunc.Round(tien_nt_t / so_luong_t, Var.M_ROUND_GIA_NT);
                            drms["gia"] = SysFunc.Round(tien_t / so_luong_t, Var.M_ROUND_GIA);
                        }
                    }
                }
                else
                {
                    drms["gia_nt"] = drms["gia"] = drms["so_luong"] = 0;
                    drms["dvt"] = "";
                }

                drms["thue_nt"] = thue_nt_t;
                drms["thue"] = thue_t;
                drms["ck_nt"] = ck_nt_t;
                drms["ck"] = ck_t;
                drms["tt_nt"] = tt_nt_t;
                drms["tt"] = tt_t;
                drms["tien_sau_ck_nt"] = tien_nt_t - ck_nt_t;
                drms["tien_sau_ck"] = tien_t - ck_t;
            }
        }
        /// <summary>
        /// Fills customer defaults from the first master row's ma_kh. When Dmkh.GetListBykh returns
        /// a row, its account and payment terms are copied. Lines and tax rows get the customer
        /// code only when Mst_count from Calculate is 1.
        /// </summary>
        private static void UpdateKH(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0) return;
            DataTable dtma = ds.Tables[0];
            if (dtma.Rows.Count == 0) return;
            DataRow drma = dtma.Rows[0];
            // Stops only when both ma_kh and ma_nx are missing. Either column alone lets the
            // update continue.
            if (!dtma.Columns.Contains("ma_kh") && !dtma.Columns.Contains("ma_nx")) return;

            DataTable dtkh = Dmkh.GetListBykh(drma["ma_kh"].ToString().Trim());
            // These defaults are written to the tax rows when no customer row is found.
            object ma_thckhd = "";
            object han_tthd = 0;
            if (dtkh.Rows.Count > 0)
            {
                drma["ma_nx"] = dtkh.Rows[0]["tk"];
                ma_thckhd = dtkh.Rows[0]["ma_thck"];
                han_tthd = dtkh.Rows[0]["han_tt"];
                if (dtma.Columns.Contains("ma_thckhd") && dtma.Columns.Contains("han_tthd"))
                {
                    drma["ma_thckhd"] = ma_thckhd;
                    drma["han_tthd"] = han_tthd;
                }
            }

            var dtms = ds.Tables[1];
            // Only lines with loai_hd "1" get the customer. After Group1 or Group3 every line is
            // "0", so none is filled in those modes.
            if (Mst_count == 1)
            {
                foreach (DataRow row in dtms.Rows)
                {
                    string loai_hd = row["loai_hd"].ToString().Trim();
                    if (loai_hd != "1") continue;
                    row["ma_kh_t"] = drma["ma_kh"];
                }
            }

            if (ds.Tables.Count < 3) return;

            var dth = ds.Tables[2];
            // Maps each tax-table column to the master column it copies. tk_du takes ma_nx, which
            // holds the customer's account when one was found.
            var d = new Dictionary<string, string>();
            if (dth.Columns.Contains("tk_du")) d.Add("tk_du", "ma_nx");
            // ma_kh goes onto the tax rows only when every line shares one tax id.
            if (Mst_count == 1)
            {
                // Trường hợp chỉ hợp 1 KH
                if (dth.Columns.Contains("ma_kh")) d.Add("ma_kh", "ma_kh");
            }

            foreach (DataRow row in dth.Rows)
            {
                // The payment terms are written even without a customer match, using the defaults
                // "" and 0.
                if (dth.Columns.Contains("ma_thck") && dth.Columns.Contains("han_tt"))
                {
                    row["ma_thck"] = ma_thckhd;
                    row["han_tt"] = han_tthd;
                }
                foreach (KeyValuePair<string, string> element in d)
                {
                    row[element.Key] = drma[element.Value];
                }
            }
        }

        /// <summary>
        /// dsinv is the set holding the merged LPhi fee table, and dstrans is the import result.
        /// Each fee with an amount becomes a new tax-free detail line of quantity 1, numbered after
        /// the current highest stt_rec0.
        /// </summary>
        private static void AddFee(DataSet dsinv, DataSet dstrans)
        {
            if (dstrans.Tables.Count < 2) return;

            // When M_THU_HO_NCT is "1", is_tlphi is recreated as a bool column defaulting to
            // false. Any existing column and its values are dropped first. This happens even when
            // there are no fees.
            if (Imex.M_THU_HO_NCT == "1")
            {
                if (dstrans.Tables[1].Columns.Contains("is_tlphi"))
                    dstrans.Tables[1].Columns.Remove("is_tlphi");
                DataColumn dc = new DataColumn("is_tlphi", typeof(bool));
                dc.DefaultValue = false;
                dstrans.Tables[1].Columns.Add(dc);
            }

            if (!dsinv.Tables.Contains("LPhi")) return;
            var dtphi = dsinv.Tables["LPhi"];
            var dtma = dstrans.Tables[0];
            var dtms = dstrans.Tables[1];
            if (dtma.Rows.Count == 0) return;
            // The fee name (TLPhi) and amount (TPhi) columns are both required.
            if (!dtphi.Columns.Contains("TLPhi") || !dtphi.Columns.Contains("TPhi")) return;

            bool isThuHo = false;
            if (dtms.Columns.Contains("thu_ho") && dtms.Columns.Contains("thu_ho_nt"))
                isThuHo = true;

            DataRow drma = dtma.Rows[0];
            var stt_rec = drma["stt_rec"].ToString();
            // Fee lines are numbered after the largest existing stt_rec0. The maximum is taken as
            // a string, so it relies on stt_rec0 being fixed-width from Var.M_FORMAT_STT_REC0.
            var stt_rec0 = dtms.Rows.Cast<DataRow>().Select(x => x["stt_rec0"].ToString()).Max();
            // The next number is one past the numeric value of that maximum string. Example: a
            // maximum of "12" gives 13.
            int i = Sys.Data.TryToInt(stt_rec0) + 1;

            foreach (DataRow row in dtphi.Rows)
            {
                // Fee rows whose amount is null, DBNull or an empty string are skipped.
                var so_tien_phi = row["TPhi"];
                if (so_tien_phi == null || so_tien_phi == DBNull.Value || (string)so_tien_phi == string.Empty)
                    // Không nhận dòng phí không có tiền
                    continue;

                DataRow drms = dtms.NewRow();
                drms["stt_rec"] = stt_rec;
                drms["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i++);
                drms["ma_ct"] = Imex.Ma_ct;
                drms["loai_hd"] = "0";

                drms["dien_giaii"] = drms["ten_vt_inv"] = row["TLPhi"];
                // The parsed amount fills both currency columns unchanged, whatever the voucher
                // currency is. With quantity 1, the price equals the amount.
                drms["tien_nt"] = drms["tien"] = drms["tt_nt"] = drms["tt"] = Mapping.ToDec(so_tien_phi.ToString());
                drms["tien_sau_ck_nt"] = drms["tien_sau_ck"] = drms["tien"];
                drms["gia_nt"] = drms["gia"] = drms["tien"];
                drms["so_luong"] = 1;
                if (isThuHo)
                {
                    // Collection columns receive the fee amount only when both thu_ho columns
                    // exist.
                    drms["thu_ho"] = drms["thu_ho_nt"] = drms["tien_nt"];
                }
                if (Imex.M_THU_HO_NCT == "1")
                    drms["is_tlphi"] = true;

                dtms.Rows.Add(drms);
            }
        }
    }
}
