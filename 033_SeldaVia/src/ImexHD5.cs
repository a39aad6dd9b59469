/*
 * Imports one or more invoices into a copy of the caller's voucher DataSet, reading each source as
 * an XML file or, when no such file exists, as an id passed to the Hddv_GetImexData procedure.
 * Import drives the flow: AddColumn widens the caller's schema, and each source is loaded into its
 * own clone of that schema, stamped with its hash and merged into the shared result. Calculate
 * then converts and reconciles the amounts and may end in Group1 or Group2, which collapse detail
 * lines. The result is returned only after the user confirms it in FrmInvHD5, and the source files
 * are then passed to Doc.UploadFiles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;
using DalnoLio;
using static DalnoLio.Sys;
using GarriLio;
using Smdmdoc4;

namespace SeldaVia
{
    /// <summary>
    /// Static helper with no fields; all state travels in the DataSet passed between its methods.
    /// </summary>
    class ImexHD5
    {
        /// <summary>
        /// Returns the filled DataSet, or null in several cases: input is missing, a source fails
        /// to load or validate, invoices with different mst_inv are mixed, or the dialog is not
        /// confirmed. Table 0 holds header rows and table 1 detail rows; a third table is optional.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            if (ds == null || ds.Tables.Count < 2)
                return null;
            if (filenames == null || filenames.Length == 0)
                return null;

            // Names ending in .html are dropped from the import regardless of case, since the path
            // is lowercased first. They still reach the upload step at the end, which uses the
            // full filenames array.
            string[] files = filenames.Where(x => Path.GetExtension(x.ToLower()) != ".html").ToArray();
            if (files.Length == 0)
                return null;

            // AddColumn changes the caller's DataSet itself. The Clone that follows carries the
            // widened schema into a new, empty DataSet, so the caller's own rows are never merged
            // into.
            AddColumn(ds);
            ds = ds.Clone();
            // Primary keys are cleared so Merge appends rows from several invoices instead of
            // matching and overwriting rows with equal key values.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;

            if (ds.Tables.Count > 2)
                ds.Tables[2].PrimaryKey = null;

            // Đọc dữ liệu
            Detector dt = new Detector(ds);
            // Every source is hashed and checked up front, so one rejected hash stops the import
            // before any source is read.
            string[] hashDatas = files.Select(x => Ult.GetInvHash(x)).ToArray();
            if (!dt.CheckHash(hashDatas))
                return null;

            foreach (var filename in files)
            {
                // A fresh schema-only clone per source keeps each invoice's rows apart until they
                // are stamped with their own hash below.
                DataSet ds_curr = ds.Clone();

                if (File.Exists(filename))
                {
                    DataSet fileDataSet = Ult.ReadXml(filename);
                    if (fileDataSet == null)
                        return null;

                    // Mapping fills ds_curr from the parsed XML. A source that yields no header
                    // row is reported and ends the whole import, not just this file.
                    Mapping mapping = new Mapping(stt_rec, ma_ct, fileDataSet, ds_curr);
                    mapping.Map();

                    if (ds_curr.Tables[0].Rows.Count == 0)
                    {
                        Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                        return null;
                    }
                }
                else
                {
                    // Any name that is not an existing file is taken as an invoice id for the
                    // stored procedure, which must return at least two tables and one header row.
                    SqlCommand sc = new SqlCommand("EXEC [Hddv_GetImexData] @Id_hd, @Ma_ct");
                    sc.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = filename;
                    // The code passed here is Imex.Ma_ct, not the ma_ct argument, and the same
                    // value is stamped into the rows below.
                    sc.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Imex.Ma_ct;

                    var ds_tmp = Sql.ExcuteReader(sc);
                    if (ds_tmp == null || ds_tmp.Tables.Count < 2 || ds_tmp.Tables[0].Rows.Count == 0)
                        return null;

                    ds_tmp.Tables[0].Columns.Add("stt_rec");
                    ds_tmp.Tables[0].Columns.Add("ma_ct");
                    ds_tmp.Tables[1].Columns.Add("stt_rec");
                    ds_tmp.Tables[1].Columns.Add("stt_rec0");
                    ds_tmp.Tables[1].Columns.Add("ma_ct");
                    foreach (DataRow row in ds_tmp.Tables[0].Rows)
                    {
                        row["stt_rec"] = stt_rec;
                        row["ma_ct"] = Imex.Ma_ct;
                    }
                    // Detail rows are numbered from 1 in returned order through
                    // Var.M_FORMAT_STT_REC0, so numbering restarts for each source.
                    int i = 1;
                    foreach (DataRow row in ds_tmp.Tables[1].Rows)
                    {
                        row["stt_rec"] = stt_rec;
                        row["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i++);
                        row["ma_ct"] = Imex.Ma_ct;
                    }

                    ds_curr.Tables[0].Merge(ds_tmp.Tables[0]);
                    ds_curr.Tables[1].Merge(ds_tmp.Tables[1]);
                }

                var hash_inv = Ult.GetInvHash(filename);
                // The first header row of this source supplies hash_inv, ngay_ct0, so_seri0 and
                // so_ct0 to every detail row. Both branches above guarantee that at least one
                // header row exists here.
                var dr = ds_curr.Tables[0].Rows[0];
                dr["hash_inv"] = hash_inv;
                foreach (DataRow dr1 in ds_curr.Tables[1].Rows)
                {
                    dr1["hash_inv"] = hash_inv;
                    dr1["ngay_ct0"] = dr["ngay_ct0"];
                    dr1["so_seri0"] = dr["so_seri0"];
                    dr1["so_ct0"] = dr["so_ct0"];
                }

                // Gộp dữ liệu
                foreach (DataTable dt1 in ds_curr.Tables)
                {
                    // Tables are matched by name. With preserveChanges true and
                    // MissingSchemaAction.Ignore, columns the source has but the result lacks are
                    // dropped rather than added.
                    DataTable dt2 = ds.Tables[dt1.TableName];
                    dt2.Merge(dt1, true, MissingSchemaAction.Ignore);
                }
            }

            DataTable tbHD = ds.Tables[0];
            if (tbHD.Rows.Count == 0)
                return null;

            // Example: two invoices with mst_inv "A" and "B" give a distinct count of 2 and the
            // import is refused, while rows that share one mst_inv pass.
            if (tbHD.Rows.Cast<DataRow>().Select(x => x["mst_inv"].ToString()).Distinct().Count() > 1)
            {
                Ult.Msg.Show(33, "Không thể import hóa đơn của 2 nhà cung cấp khác nhau!");
                return null;
            }

            // Only the first header row receives sua_tien, doc_ids and doc_files, even when
            // several invoices were merged.
            DataRow rowHD = tbHD.Rows[0];
            if (!dt.CheckInvoice())
                return null;

            // Calculate must run before Detector.CheckSuatien, which reads the recalculated detail
            // table.
            Calculate(ds);

            DataTable tbCT = ds.Tables[1];
            if (tbHD.Columns.Contains("sua_tien"))
                rowHD["sua_tien"] = Detector.CheckSuatien(tbCT);

            dt.DetectDV();

            FrmInvHD5 f = new FrmInvHD5();
            f.DataSource = ds;
            // ShowDialog returns a nullable bool, so both false and null count as cancel and
            // return null before anything is uploaded.
            if (f.ShowDialog() != true)
                return null;

            var files_name = filenames.Select(x => Path.GetFileName(x)).ToArray();
            var docs = Doc.UploadFiles(stt_rec, ma_ct, filenames, files_name);
            // When the upload returns null, the DataSet is still returned, just without doc_ids
            // and doc_files.
            if (docs != null)
            {
                rowHD["doc_ids"] = docs.Doc_Ids;
                rowHD["doc_files"] = docs.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Adds only the columns that are absent, so calling it on an already widened schema
        /// changes nothing. Columns added without a type hold strings; those given decimal or
        /// DateTime hold the numbers and dates that Calculate reads.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            var dtm = ds.Tables[0];
            var dtd = ds.Tables[1];

            if (!dtm.Columns.Contains("ten_kh_inv")) dtm.Columns.Add("ten_kh_inv");
            if (!dtm.Columns.Contains("mst_inv")) dtm.Columns.Add("mst_inv");
            if (!dtm.Columns.Contains("hash_inv")) dtm.Columns.Add("hash_inv");
            if (!dtm.Columns.Contains("t_tien")) dtm.Columns.Add("t_tien", typeof(decimal));
            if (!dtd.Columns.Contains("mst_inv")) dtd.Columns.Add("mst_inv");
            if (!dtd.Columns.Contains("ma_vt_inv")) dtd.Columns.Add("ma_vt_inv");
            if (!dtd.Columns.Contains("ten_vt_inv")) dtd.Columns.Add("ten_vt_inv");
            if (!dtd.Columns.Contains("dvt_inv")) dtd.Columns.Add("dvt_inv");
            if (!dtd.Columns.Contains("tchat")) dtd.Columns.Add("tchat");
            if (!dtd.Columns.Contains("tien_truoc_ck")) dtd.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!dtd.Columns.Contains("tt_nt")) dtd.Columns.Add("tt_nt", typeof(decimal));
            if (!dtd.Columns.Contains("tt")) dtd.Columns.Add("tt", typeof(decimal));
            if (!dtd.Columns.Contains("ma_thue_i")) dtd.Columns.Add("ma_thue_i");
            if (!dtd.Columns.Contains("thue_suati")) dtd.Columns.Add("thue_suati", typeof(decimal));
            if (!dtd.Columns.Contains("hash_inv")) dtd.Columns.Add("hash_inv");
            if (!dtd.Columns.Contains("ngay_ct0")) dtd.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!dtd.Columns.Contains("so_seri0")) dtd.Columns.Add("so_seri0");
            if (!dtd.Columns.Contains("so_ct0")) dtd.Columns.Add("so_ct0");
        }

        /// <summary>
        /// Works in a fixed order: header conversion, removal of discount lines, per-line amounts,
        /// reconciliation of line sums against header totals per hash_inv, folding ck into tien,
        /// optional tax folding, then optional grouping. Each later step reads the values an
        /// earlier one wrote.
        /// </summary>
        private static void Calculate(DataSet ds)
        {
            DataTable dtm = ds.Tables[0];
            DataTable dtd = ds.Tables[1];
            if (dtm.Rows.Count == 0)
                return;

            // The first header row decides ma_nt and the exchange rate for every header and detail
            // row, even if several invoices were merged.
            DataRow rM = dtm.Rows[0];
            var mst = rM["mst_inv"].ToString().Trim();
            rM["ma_so_thue"] = mst;
            string ma_nt = rM["ma_nt"].ToString().Trim();
            // ty_giaf keeps the rate read from the invoice, while ty_gia is replaced with the
            // value Data.Dmnt.GetRate returns for ma_nt.
            rM["ty_giaf"] = rM["ty_gia"];
            var ty_gia = rM["ty_gia"].ToDec();
            var new_rate = Data.Dmnt.GetRate(ma_nt, ty_gia);
            rM["ty_gia"] = new_rate;

            foreach (DataRow row in dtm.Rows)
            {
                row["ngay_lct"] = row["ngay_ct"] = row["ngay_ct0"];
                var tt = row["t_tien2"].ToDec();
                var tt_thue = row["t_thue"].ToDec();
                var ck = row["t_ck"].ToDec();

                // For a foreign ma_nt the invoice figures move to the _nt columns and the base
                // columns are converted. For example, t_tien2 = 100 at new_rate 23000 gives
                // t_tien_nt2 = 100 and t_tien2 = 2300000 after rounding to Var.M_ROUND.
                if (ma_nt != DalnoLio.StartupBase.M_MA_NT0)
                {
                    row["t_tien_nt2"] = row["t_tien2"];
                    row["t_thue_nt"] = row["t_thue"];
                    row["t_ck_nt"] = row["t_ck"];
                    row["t_tien2"] = SysFunc.Round(tt * new_rate, Var.M_ROUND);
                    row["t_thue"] = SysFunc.Round(tt_thue * new_rate, Var.M_ROUND);
                    row["t_ck"] = SysFunc.Round(ck * new_rate, Var.M_ROUND);
                }
                else
                {
                    row["t_tien_nt2"] = row["t_tien2"] = SysFunc.Round(tt, Var.M_ROUND);
                    row["t_thue_nt"] = row["t_thue"] = SysFunc.Round(tt_thue, Var.M_ROUND);
                    row["t_ck_nt"] = row["t_ck"] = SysFunc.Round(ck, Var.M_ROUND);
                }
            }
            if (dtd.Rows.Count == 0)
                return;

            // Nhóm chiết khấu
            var ck_rms = dtd.Rows.Cast<DataRow>().Where(x => Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())).ToArray();
            // Lines whose trimmed tchat appears in Detector.ds_tchat_ck are removed outright and
            // set co_ck = 1. Without such lines, co_ck is set only if some line already has ck
            // above zero.
            var has_ck_rms = ck_rms.Any();
            if (has_ck_rms)
            {
                rM["co_ck"] = 1;
                foreach (var row in ck_rms)
                    dtd.Rows.Remove(row);
                dtd.AcceptChanges();
            }
            else
            {
                if (dtd.Rows.Cast<DataRow>().Any(x => x["ck"].ToDec() > 0))
                    rM["co_ck"] = 1;
            }

            //  Phiếu mua hàng-dịch vụ
            Ult.Pb.Ck(ds);
            // Ult.Pb.Ck and Ult.Pb.Thue run after the removals and before the line loop, which
            // reads ck, thue and tien2 afresh from each row.
            Ult.Pb.Thue(ds);
            foreach (DataRow rD in dtd.Rows)
            {
                rD["mst_inv"] = mst;
                rD["dien_giaii"] = rD["ten_vt_inv"];
                rD["dvt"] = rD["dvt_inv"];

                var so_luong = rD["so_luong"].ToDec();
                var gia = rD["gia"].ToDec();
                var tt = rD["tien2"].ToDec();
                var tt_thue = rD["thue"].ToDec();
                var thue_suati = rD["thue_suati"].ToDec();
                rD["tk_thue_i"] = Dmthue.GetTk_thue(rD["ma_thue_i"].ToString());

                var tong_ck = rD["ck"].ToDec();
                if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                {
                    rD["tien2"] = tt = SysFunc.Round(tt, Var.M_ROUND);
                    rD["thue"] = tt_thue = SysFunc.Round(tt_thue, Var.M_ROUND);
                    rD["ck"] = tong_ck = SysFunc.Round(tong_ck, Var.M_ROUND);
                }
                // When a line has ck and tien2 already equals the pre-discount amount minus ck,
                // tien2 is raised back to the pre-discount amount. Example: so_luong 4 and gia
                // 27.5 with no tien_truoc_ck give ttck = 110; with ck 10 and tien2 100, 110 - 10
                // == 100, so tien2 becomes 110.
                if (tong_ck != 0)
                {
                    var ttck = rD["tien_truoc_ck"].ToDec();
                    if (ttck == 0 && so_luong != 0 && gia != 0)
                    {
                        if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                            ttck = SysFunc.Round(so_luong * gia, Var.M_ROUND);
                        else
                            ttck = SysFunc.Round(so_luong * gia, Var.M_ROUND_NT);
                    }
                    if (ttck - tong_ck == tt)
                        rD["tien2"] = tt = ttck;
                }

                // A negative thue_suati zeroes both the line's thue and its rate. A missing thue
                // with a nonzero rate is computed on the discounted amount, e.g. (110 - 10) * 10 /
                // 100 = 10.
                if (thue_suati < 0)
                {
                    tt_thue = 0;
                    rD["thue_suati"] = 0;
                }
                else if (tt_thue == 0 && thue_suati != 0)
                {
                    tt_thue = (tt - tong_ck) * thue_suati / 100;
                }

                // With a discount, gia becomes the discounted unit price, e.g. (110 - 10) / 4 =
                // 25.
                if (so_luong != 0 && tong_ck != 0)
                    gia = (tt - tong_ck) / so_luong;

                // Tổng tiền
                var t_tt = tt - tong_ck;
                // The _nt values start as the invoice-currency figures. In base currency they are
                // rounded and equal the base values; for a foreign ma_nt the base values are
                // recomputed from them with new_rate. Either way tt = tien - ck + thue holds in
                // each currency.
                var t_tt_nt = t_tt;
                var gia_nt = gia;
                var tien_nt = tt;
                var thue_nt = tt_thue;
                var ck_nt = tong_ck;
                if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                {
                    thue_nt = tt_thue = SysFunc.Round(tt_thue, Var.M_ROUND);
                    gia_nt = gia = SysFunc.Round(gia, Var.M_ROUND_GIA);
                }
                else
                {
                    thue_nt = SysFunc.Round(tt_thue, Var.M_ROUND_NT);
                    gia_nt = SysFunc.Round(gia, Var.M_ROUND_GIA_NT);
                    tt = SysFunc.Round(tien_nt * new_rate, Var.M_ROUND);
                    tt_thue = SysFunc.Round(thue_nt * new_rate, Var.M_ROUND);
                    gia = SysFunc.Round(gia_nt * new_rate, Var.M_ROUND_GIA);
                    tong_ck = SysFunc.Round(ck_nt * new_rate, Var.M_ROUND);
                    t_tt = tt - tong_ck;
                }

                rD["tien_nt2"] = tien_nt;
                rD["thue_nt"] = thue_nt;
                rD["ck_nt"] = ck_nt;

                rD["gia_nt"] = gia_nt;
                rD["tt_nt"] = t_tt_nt + thue_nt;

                rD["tien2"] = tt;
                rD["thue"] = tt_thue;
                rD["ck"] = tong_ck;

                rD["gia"] = gia;
                rD["tt"] = t_tt + tt_thue;
            }

            // Runs only when some line has thue_suati of zero or more. Per hash_inv it compares
            // the header totals in grs with the sums of detail lines in tbl. An invoice whose four
            // tien and thue totals already agree is skipped, and any mismatch sets sua_thue when
            // that column exists.
            if (dtd.Rows.Cast<DataRow>().Any(x => x["thue_suati"].ToDec() >= 0))
            {
                //
                // Tổng hợp số liệu HD
                //
                var q1 = from DataRow g in dtm.Rows
                         group g by g["hash_inv"] into s
                         select new
                         {
                             hash_inv = s.Key.ToString(),
                             t_tien_nt2 = s.Sum(x => x["t_tien_nt2"].ToDec()),
                             t_tien2 = s.Sum(x => x["t_tien2"].ToDec()),
                             t_ck_nt = s.Sum(t => t["t_ck_nt"].ToDec()),
                             t_ck = s.Sum(t => t["t_ck"].ToDec()),
                             t_thue_nt = s.Sum(t => t["t_thue_nt"].ToDec()),
                             t_thue = s.Sum(t => t["t_thue"].ToDec())
                         };
                var grs = q1.ToArray();

                //
                // Tổng hợp số liệu ctu
                //
                var q2 = from d in ds.Tables[1].DefaultView.Cast<System.Data.DataRowView>()
                         group d by d["hash_inv"] into s
                         select new
                         {
                             hash_inv = s.Key.ToString(),
                             t_tien_nt2 = s.Sum(x => x["tien_nt2"].ToDec()),
                             t_tien2 = s.Sum(x => x["tien2"].ToDec()),
                             t_thue_nt = s.Sum(x => x["thue_nt"].ToDec()),
                             t_thue = s.Sum(x => x["thue"].ToDec()),
                             t_ck_nt = s.Sum(x => x["ck_nt"].ToDec()),
                             t_ck = s.Sum(x => x["ck"].ToDec())
                         };
                var tbl = q2.ToArray();
                DataRow lastRow = null;
                foreach (var pb in tbl)
                {
                    var gr = grs.FirstOrDefault(y => y.hash_inv == pb.hash_inv);
                    if (gr.t_tien_nt2 == pb.t_tien_nt2
                        && gr.t_tien2 == pb.t_tien2
                        && gr.t_thue_nt == pb.t_thue_nt
                        && gr.t_thue == pb.t_thue)
                    {
                        continue;
                    }

                    if (dtm.Columns.Contains("sua_thue"))
                        rM["sua_thue"] = 1;

                    //
                    // Xử lý tổng thuế
                    //
                    if (gr.t_thue == 0)
                    {
                        // A header t_thue of zero removes thue from every line of that invoice and
                        // lowers tt by the same amount. Otherwise the whole thue difference goes
                        // onto the line with the largest thue, e.g. header 10 against a line sum
                        // of 9 adds 1 to that line's thue and tt.
                        foreach (DataRow z in dtd.Rows)
                        {
                            if (z["hash_inv"].ToString() != pb.hash_inv)
                                continue;

                            z["tt_nt"] = z["tt_nt"].ToDec() - z["thue_nt"].ToDec();
                            z["tt"] = z["tt"].ToDec() - z["thue"].ToDec();
                            z["thue_nt"] = 0;
                            z["thue"] = 0;
                        }
                        //
                        // Xử lý chênh thuế
                        //
                    }
                    else
                    {
                        lastRow = dtd.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == pb.hash_inv)
                            .OrderByDescending(a => a["thue"].ToDec())
                            .FirstOrDefault();
                        if (lastRow != null)
                        {
                            lastRow["thue_nt"] = lastRow["thue_nt"].ToDec() + (gr.t_thue_nt - pb.t_thue_nt);
                            lastRow["thue"] = lastRow["thue"].ToDec() + (gr.t_thue - pb.t_thue);
                            lastRow["tt_nt"] = lastRow["tt_nt"].ToDec() + (gr.t_thue_nt - pb.t_thue_nt);
                            lastRow["tt"] = lastRow["tt"].ToDec() + (gr.t_thue - pb.t_thue);
                        }
                    }

                    //
                    // Xử lý tổng tiền
                    //
                    if (gr.t_tien_nt2 != 0 && gr.t_ck_nt != 0 && (gr.t_tien_nt2 != pb.t_tien_nt2 || gr.t_ck_nt != pb.t_ck_nt))
                    {
                        // Makes the detail tien sum equal header t_tien2 plus t_ck, and the ck sum
                        // equal header t_ck, by adding both differences to the line with the
                        // largest tien2. Example: header t_tien_nt2 90 and t_ck_nt 10 against a
                        // line sum of 95 adds 5, giving 100. This runs only when the header has
                        // both a nonzero t_tien_nt2 and a nonzero t_ck_nt.
                        lastRow = dtd.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == pb.hash_inv)
                            .OrderByDescending(a => a["tien2"].ToDec())
                            .FirstOrDefault();
                        if (lastRow != null)
                        {
                            var tien_nt = (gr.t_tien_nt2 + gr.t_ck_nt) - pb.t_tien_nt2;
                            var tien = (gr.t_tien2 + gr.t_ck) - pb.t_tien2;
                            lastRow["tien_nt2"] = lastRow["tien_nt2"].ToDec() + tien_nt;
                            lastRow["tien2"] = lastRow["tien2"].ToDec() + tien;

                            lastRow["ck_nt"] = lastRow["ck_nt"].ToDec() + (gr.t_ck_nt - pb.t_ck_nt);
                            lastRow["ck"] = lastRow["ck"].ToDec() + (gr.t_ck - pb.t_ck);

                            // tt is rebuilt from the adjusted parts so it stays tien - ck + thue
                            // on that line.
                            lastRow["tt_nt"] = lastRow["tien_nt2"].ToDec() - lastRow["ck_nt"].ToDec() + lastRow["thue_nt"].ToDec();
                            lastRow["tt"] = lastRow["tien2"].ToDec() - lastRow["ck"].ToDec() + lastRow["thue"].ToDec();
                        }
                    }
                }
            }

            // Trừ chiết khấu vào tiền
            foreach (DataRow row in dtd.Rows)
            {
                // Folds each line's discount into tien and zeroes ck. tt is untouched because tien
                // - ck is unchanged, e.g. tien2 100 and ck 10 become tien2 90 and ck 0.
                var ck = row["ck"].ToDec();
                if (ck == 0)
                    continue;

                row["tien_nt2"] = row["tien_nt2"].ToDec() - row["ck_nt"].ToDec();
                row["tien2"] = row["tien2"].ToDec() - row["ck"].ToDec();
                row["ck_nt"] = row["ck"] = 0;
            }

            // Gộp thuế chi tiết
            if (Hddv.Loc.Gop_thue == "1")
            {
                // With Gop_thue "1", thue is added into tien on each line and every line gets
                // ma_thue_i "00" with rate 0, which leaves tt equal to the new tien.
                foreach (DataRow row in dtd.Rows)
                {
                    row["tien_nt2"] = row["tien_nt2"].ToDec() + row["thue_nt"].ToDec();
                    row["tien2"] = row["tien2"].ToDec() + row["thue"].ToDec();
                    row["thue_nt"] = 0;
                    row["thue"] = 0;
                    row["ma_thue_i"] = "00";
                    row["thue_suati"] = 0;
                }
            }

            // Gộp hàng hóa
            if (ds.Tables[1].Rows.Count == 0)
                return;

            // Gop_ht "1" merges all lines into one, and "2" merges lines that share invoice and
            // tax keys; any other value keeps the lines as they are.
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
        /// Requires at least one detail row; the caller returns before this point when table 1 is
        /// empty, since First would throw otherwise.
        /// </summary>
        private static void Group1(DataSet ds)
        {
            // Lấy dòng chi tiết có giá trị lớn nhất
            var first = ds.Tables[1].Rows.Cast<DataRow>().OrderByDescending(x => x["tien2"]).First();
            // The line with the largest tien2, compared by raw column value, serves as a template.
            // Its values are copied before Clear empties the table and are then re-added as the
            // single remaining row.
            var item = first.ItemArray;
            var dvt = first["dvt_inv"].ToString();

            // Units are compared case-insensitively against the template's dvt_inv. One different
            // unit zeroes quantity and both prices and clears dvt, because a summed quantity would
            // mix units.
            bool same_dvt = true;
            decimal so_luong = 0, tien_nt2 = 0, tien2 = 0, thue_nt = 0, thue = 0, ck_nt = 0, ck = 0, tt_nt = 0, tt = 0;
            foreach (var d in ds.Tables[1].Rows.Cast<DataRow>())
            {
                if (!dvt.Equals(d["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase))
                    same_dvt = false;

                so_luong += d["so_luong"].ToDec();
                tien_nt2 += d["tien_nt2"].ToDec();
                tien2 += d["tien2"].ToDec();
                thue_nt += d["thue_nt"].ToDec();
                thue += d["thue"].ToDec();
                ck_nt += d["ck_nt"].ToDec();
                ck += d["ck"].ToDec();
                tt_nt += d["tt_nt"].ToDec();
                tt += d["tt"].ToDec();
            }

            ds.Tables[1].Clear();

            // Add row
            ds.Tables[1].Rows.Add(item);
            var rowD = ds.Tables[1].Rows[0];
            var rowM = ds.Tables[0].Rows[0];

            // Xác định có quy đổi ngoại tệ hay không
            var ma_nt = rowM["ma_nt"].ToString().Trim();

            // Đưa dòng hàng về 1 dòng
            if (!same_dvt)
                so_luong = 0;

            // Example: lines of 3 kg at tien2 100 and 2 KG at tien2 50 give so_luong 5, tien2 150
            // and gia 30 rounded to Var.M_ROUND_GIA. In a foreign ma_nt, gia_nt comes from
            // tien_nt2 instead.
            rowD["so_luong"] = so_luong;
            rowD["tien_nt2"] = tien_nt2;
            rowD["tien2"] = tien2;

            if (same_dvt)
            {
                if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                {
                    if (so_luong != 0)
                        rowD["gia_nt"] = rowD["gia"] = SysFunc.Round(tien2 / so_luong, Var.M_ROUND_GIA);
                }
                else
                {
                    if (so_luong != 0)
                    {
                        rowD["gia_nt"] = SysFunc.Round(tien_nt2 / so_luong, Var.M_ROUND_GIA_NT);
                        rowD["gia"] = SysFunc.Round(tien2 / so_luong, Var.M_ROUND_GIA);
                    }
                }
            }
            else
            {
                rowD["so_luong"] = rowD["gia_nt"] = rowD["gia"] = 0;
                rowD["dvt"] = "";
            }

            // Money sums are stored unrounded, so the single line matches the summed lines
            // exactly.
            rowD["thue_nt"] = thue_nt;
            rowD["thue"] = thue;
            rowD["ck_nt"] = ck_nt;
            rowD["ck"] = ck;
            rowD["tt_nt"] = tt_nt;
            rowD["tt"] = tt;
        }

        /// <summary>
        /// Applies the Group1 collapse within each group of lines sharing mst_inv, ngay_ct0,
        /// so_seri0, so_ct0, trimmed ma_thue_i and thue_suati, so lines with different tax codes or
        /// rates stay separate.
        /// </summary>
        private static void Group2(DataSet ds)
        {
            // The source table expression is evaluated here, so the grouping runs over a copy and
            // still sees every row after Clear below empties the original.
            var q1 = from DataRow a in ds.Tables[1].Copy().Rows
                     group a by new { mst = a["mst_inv"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue_i = a["ma_thue_i"].ToString().Trim(), thue_suati = a["thue_suati"] };

            ds.Tables[1].Clear();

            foreach (var d in q1)
            {
                // Lấy dòng chi tiết có giá trị lớn nhất
                var first = d.OrderByDescending(x => x["tien2"]).First();
                // Template values come from the group's largest tien2 line. NewRow plus ItemArray
                // gives a row that belongs to the current table rather than reusing a row from the
                // copy.
                var item = first.ItemArray;
                var dvt = first["dvt_inv"].ToString();
                bool same_dvt = true;
                decimal so_luong = 0, tien_nt2 = 0, tien2 = 0, thue_nt = 0, thue = 0, ck_nt = 0, ck = 0, tt_nt = 0, tt = 0;
                foreach (var d1 in d)
                {
                    if (!dvt.Equals(d1["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase))
                        same_dvt = false;

                    so_luong += d1["so_luong"].ToDec();
                    tien_nt2 += d1["tien_nt2"].ToDec();
                    tien2 += d1["tien2"].ToDec();
                    thue_nt += d1["thue_nt"].ToDec();
                    thue += d1["thue"].ToDec();
                    ck_nt += d1["ck_nt"].ToDec();
                    ck += d1["ck"].ToDec();
                    tt_nt += d1["tt_nt"].ToDec();
                    tt += d1["tt"].ToDec();
                }

                // Add row
                var rowD = ds.Tables[1].NewRow();
                rowD.ItemArray = item;
                ds.Tables[1].Rows.Add(rowD);

                // Đưa dòng hàng về 1 dòng
                if (!same_dvt)
                    so_luong = 0;

                // Xác định có quy đổi ngoại tệ hay không
                var rowM = ds.Tables[0].Rows[0];
                // ma_nt is read from the first header row for every group, as in Calculate.
                var ma_nt = rowM["ma_nt"].ToString().Trim();

                rowD["so_luong"] = so_luong;
                rowD["tien_nt2"] = tien_nt2;
                rowD["tien2"] = tien2;

                if (same_dvt)
                {
                    if (ma_nt == DalnoLio.StartupBase.M_MA_NT0)
                    {
                        if (so_luong != 0)
                            rowD["gia_nt"] = rowD["gia"] = SysFunc.Round(tien2 / so_luong, Var.M_ROUND_GIA);
                    }
                    else
                    {
                        if (so_luong != 0)
                        {
                            rowD["gia_nt"] = SysFunc.Round(tien_nt2 / so_luong, Var.M_ROUND_GIA_NT);
                            rowD["gia"] = SysFunc.Round(tien2 / so_luong, Var.M_ROUND_GIA);
                        }
                    }
                }
                else
                {
                    rowD["so_luong"] = rowD["gia_nt"] = rowD["gia"] = 0;
                    rowD["dvt"] = "";
                }

                rowD["thue_nt"] = thue_nt;
                rowD["thue"] = thue;
                rowD["ck_nt"] = ck_nt;
                rowD["ck"] = ck;
                rowD["tt_nt"] = tt_nt;
                rowD["tt"] = tt;
            }
        }
    }
}
