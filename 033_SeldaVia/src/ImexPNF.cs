/*
 * Imports one or more supplier invoices into a purchase voucher dataset. Each entry is read from a
 * local XML file through Mapping, or, when no such file exists, from a stored procedure keyed by
 * the entry; the results are merged into a clone of the caller's schema. After hash and invoice
 * checks through one shared Detector, Calculate_PNF converts totals by exchange rate, removes
 * invoice-level discount lines, derives line amounts and reconciles line sums with each invoice's
 * totals. Import then collapses the master rows into one, asks the user to confirm, applies
 * catalog updates and optional discount folding, and uploads the files as attachments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DalnoLio;
using GarriLio;
using Smdmdoc4;

namespace SeldaVia
{
    class ImexPNF
    {
        /// <summary>
        /// Returns a new dataset in which table 0 holds one master row and table 1 holds the lines
        /// of every imported invoice, or null when input is missing, a check fails or the user
        /// cancels. The caller's ds is changed only by AddColumn; all later work is done on the
        /// clone. Entries ending in .html are skipped for reading, but the unfiltered filenames
        /// array is still passed to the attachment upload.
        /// </summary>
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // Tables 0 (master) and 1 (detail) are indexed directly below, so a dataset with fewer
            // tables cannot be imported.
            if (ds == null || ds.Tables.Count < 2) return null;

            if (filenames == null || filenames.Length == 0)
                return null;

            // The extension is compared after lower-casing, so "A.HTML" is skipped as well; if
            // every entry was HTML there is nothing to import.
            string[] l_filenames = filenames.Where(x => Path.GetExtension(x.ToLower()) != ".html").ToArray();

            if (l_filenames.Length == 0)
                return null;

            // Columns are added to the caller's own tables before cloning, so the clone, which
            // copies schema but no rows, inherits them.
            AddColumn(ds);

            ds = ds.Clone();

            // Without a primary key, DataTable.Merge appends each incoming row instead of matching
            // and overwriting rows that share key values, so rows from several invoices with the
            // same stt_rec all survive.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;

            // This one Detector, built on the working clone, serves the hash, invoice and item
            // checks below.
            Detector detector = new Detector(ds);

            // Hashes are computed up front so the whole batch can be rejected before any entry is
            // read.
            string[] hash_list = l_filenames.Select(x => Ult.GetInvHash(x)).ToArray();

            if (!detector.CheckHash(hash_list))
                return null;

            foreach (string filename in l_filenames)
            {
                // Each invoice starts in its own empty copy of the schema, so Rows[0] below is
                // this invoice's master row and not one from an earlier invoice.
                DataSet ds_item = ds.Clone();

                // An entry that is not an existing file is treated as an invoice id and read from
                // the database.
                if (File.Exists(filename))
                {
                    DataSet ds_temp = Ult.ReadXml(filename);
                    // An unreadable file aborts the whole import, discarding invoices already
                    // merged.
                    if (ds_temp == null) return null;

                    Mapping mapping = new Mapping(stt_rec, ma_ct, ds_temp, ds_item);
                    mapping.Map();

                    // Mapping produced no master row, so a message is shown and the import stops.
                    if (ds_item.Tables[0].Rows.Count == 0)
                    {
                        Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                        return null;
                    }
                }
                else // Đọc dữ liệu từ database
                {
                    var cmd = new SqlCommand("EXEC [Hddv_GetImexData] @Id_hd, @Ma_ct");
                    // The entry itself is sent as the invoice id, and the document type is taken
                    // from Imex.Ma_ct.
                    cmd.Parameters.Add("@Id_hd", SqlDbType.VarChar).Value = filename;
                    cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Imex.Ma_ct;
                    DataSet ds_temp = DalnoLio.Sql.ExcuteReader(cmd);

                    // Both the master and detail result sets are required, with at least one
                    // master row.
                    if (ds_temp == null || ds_temp.Tables.Count < 2 || ds_temp.Tables[0].Rows.Count == 0) return null;

                    // Thêm các cột ko có trong dữ liệu trả về
                    ds_temp.Tables[0].Columns.Add("stt_rec");
                    ds_temp.Tables[0].Columns.Add("ma_ct");

                    // Detail rows also need stt_rec0, the per-line sequence filled in below.
                    ds_temp.Tables[1].Columns.Add("stt_rec");
                    ds_temp.Tables[1].Columns.Add("stt_rec0");
                    ds_temp.Tables[1].Columns.Add("ma_ct");

                    foreach (DataRow item in ds_temp.Tables[0].Rows)
                    {
                        item["stt_rec"] = stt_rec;
                        item["ma_ct"] = Imex.Ma_ct;
                    }

                    // The counter restarts at 1 for every database invoice, so two such invoices
                    // produce the same stt_rec0 values once merged.
                    int i = 1;
                    foreach (DataRow item in ds_temp.Tables[1].Rows)
                    {
                        item["stt_rec"] = stt_rec;
                        item["stt_rec0"] = string.Format(Sys.Var.M_FORMAT_STT_REC0, i++);
                        item["ma_ct"] = Imex.Ma_ct;
                    }

                    // Merge's default schema action adds result columns that ds_item lacks; they
                    // are dropped again when merging into ds with Ignore.
                    ds_item.Tables[0].Merge(ds_temp.Tables[0]);
                    ds_item.Tables[1].Merge(ds_temp.Tables[1]);

                }

                // The hash tags the master row and every line; Calculate_PNF later groups by it to
                // compare each invoice's lines with that invoice's totals.
                var hash_inv = Ult.GetInvHash(filename);
                // This assumes each invoice produced at least one master row. Both branches return
                // null earlier when none was produced.
                var drItem = ds_item.Tables[0].Rows[0];

                drItem["hash_inv"] = hash_inv;


                // Lines copy the invoice date, series and number from their master row, so they
                // still identify their source invoice after the master rows are collapsed to one.
                foreach (DataRow dr in ds_item.Tables[1].Rows)
                {
                    dr["hash_inv"] = hash_inv;
                    dr["ngay_ct0"] = drItem["ngay_ct0"];
                    dr["so_seri0"] = drItem["so_seri0"];
                    dr["so_ct0"] = drItem["so_ct0"];
                }

                // Tables are matched by name, columns absent from the working schema are ignored,
                // and with no primary keys every row is appended.
                foreach (DataTable dt in ds_item.Tables)
                {
                    DataTable dt1 = ds.Tables[dt.TableName];
                    dt1.Merge(dt, true, MissingSchemaAction.Ignore);
                }
            }

            // Kiểm tra mã nt, tỷ giá, mã đối tượng + mã HH

            DataTable dtM = ds.Tables[0];

            // No master row was merged, so there is nothing to import.
            if (dtM.Rows.Count == 0)
                return null;

            // Counts distinct supplier tax codes; a missing code reads as an empty string, so
            // invoices with and without a code count as two suppliers.
            int dt_count = dtM.Rows.Cast<DataRow>().Select(x => x["mst_inv"].ToString()).Distinct().Count();

            if (dt_count > 1)
            {
                Ult.Msg.Show(33, "Không thể import hóa đơn của 2 nhà cung cấp khác nhau!");
                return null;
            }

            // The invoice check runs after the single-supplier check and before any amounts are
            // calculated.
            if (!detector.CheckInvoice())
                return null;

            // Tính toán

            Calculate_PNF(ds);

            // Totals are summed after Calculate_PNF, so they are already converted and rounded.
            // Only the first stt_rec group is used below; when all master rows share one stt_rec,
            // invoices totalling 100 and 250 give 350.
            var dtM_tien = dtM.Rows.Cast<DataRow>().GroupBy(x => x["stt_rec"]).Select(g => new {
                t_tien_nt2 = g.Sum(s => Sys.Data.ToDec(s["t_tien_nt2"])),
                t_tien2 = g.Sum(s => Sys.Data.ToDec(s["t_tien2"])),
                t_thue_nt = g.Sum(s => Sys.Data.ToDec(s["t_thue_nt"])),
                t_thue = g.Sum(s => Sys.Data.ToDec(s["t_thue"])),
                t_ck_nt = g.Sum(s => Sys.Data.ToDec(s["t_ck_nt"])),
                t_ck = g.Sum(s => Sys.Data.ToDec(s["t_ck"])),
                t_tt_nt = g.Sum(s => Sys.Data.ToDec(s["t_tt_nt"])),
                t_tt = g.Sum(s => Sys.Data.ToDec(s["t_tt"]))
            }).ToArray();

            // Every master row but the first is removed; lines keep their own hash and invoice
            // fields, so one voucher can carry several invoices.
            while (dtM.Rows.Count > 1)
                dtM.Rows.RemoveAt(dtM.Rows.Count - 1);

            DataRow drM = dtM.Rows[0];

            // The surviving row's own totals are overwritten by the group sums.
            drM["t_tien_nt2"] = dtM_tien[0].t_tien_nt2;
            drM["t_thue_nt"] = dtM_tien[0].t_thue_nt;
            drM["t_ck_nt"] = dtM_tien[0].t_ck_nt;
            drM["t_tt_nt"] = dtM_tien[0].t_tt_nt;
            drM["t_tien2"] = dtM_tien[0].t_tien2;
            drM["t_thue"] = dtM_tien[0].t_thue;
            drM["t_ck"] = dtM_tien[0].t_ck;
            drM["t_tt"] = dtM_tien[0].t_tt;

            DataTable dtd = ds.Tables[1];

            // sua_tien is set only if the caller's schema has that column.
            if (dtM.Columns.Contains("sua_tien"))
                drM["sua_tien"] = Detector.CheckSuatien(dtd);

            // Item detection runs on the merged lines just before they are shown to the user.
            detector.DetectVT();

            FrmInvPNF frmInv = new FrmInvPNF();
            frmInv.DataSource = ds;
            // ShowDialog returns a nullable bool; GetValueOrDefault turns null into false, so
            // closing without confirming cancels the import.
            if (!(frmInv.ShowDialog().GetValueOrDefault()))
                return null;

            // The catalog lookup is built from the lines as they stand after the dialog closes.
            Dmvt dmvt = Dmvt.GetListByVt(dtd);

            // When M_AR_CK is 0, discount is folded into amounts: a discounted line takes its
            // after-discount amount, its discount is zeroed and its unit price is recomputed.
            // Example: quantity 4 and tien_sau_ck 360 give gia2 90.
            if (Imex.M_AR_CK == 0 && ds.Tables.Count > 1)
            {
                if (dtM.Columns.Contains("sua_thue"))
                    drM["sua_thue"] = 1;

                // co_ck is cleared because no line keeps a discount after this loop.
                drM["co_ck"] = 0;
                string ma_nt = drM["ma_nt"].ToString().Trim();

                DataTable dtD = ds.Tables[1];
                foreach (DataRow dr in dtD.Rows)
                {
                    // UpdatePNF runs on every line, including lines without discount, before the
                    // discount test.
                    dmvt.UpdatePNF(dr);
                    decimal ck = Sys.Data.ToDec(dr["ck"]);
                    if (ck == 0) continue;
                    else
                    {
                        dr["tien_nt2"] = dr["tien_sau_ck_nt"];
                        dr["tien2"] = dr["tien_sau_ck"];
                        dr["ck_nt"] = dr["ck"] = 0;

                        decimal so_luong = Sys.Data.ToDec(dr["so_luong"]);
                        decimal tien_nt2 = Sys.Data.ToDec(dr["tien_nt2"]);
                        decimal tien2 = Sys.Data.ToDec(dr["tien2"]);
                        // Lines with zero quantity keep their unit prices, which avoids dividing
                        // by zero.
                        if (so_luong == 0)
                            continue;

                        if (so_luong != 0)
                        {
                            // In the base currency both prices come from the base amount;
                            // otherwise the foreign price uses tien_nt2 with M_ROUND_GIA_NT
                            // rounding.
                            if (ma_nt == StartupBase.M_MA_NT0)
                                dr["gia_nt2"] = dr["gia2"] = SysFunc.Round(tien2 / so_luong, Sys.Var.M_ROUND_GIA);
                            else
                            {
                                dr["gia_nt2"] = SysFunc.Round(tien_nt2 / so_luong, Sys.Var.M_ROUND_GIA_NT);
                                dr["gia2"] = SysFunc.Round(tien2 / so_luong, Sys.Var.M_ROUND_GIA);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without discount folding, lines only receive the catalog updates.
                foreach (DataRow dr in dtd.Rows)
                    dmvt.UpdatePNF(dr);
            }

            // Update file đính kèm
            string[] filenames_name = filenames.Select(x => Path.GetFileName(x)).ToArray();

            // Names without their directory are used as display names. If the upload returns null,
            // the voucher gets no attachment ids.
            Doc doc = Doc.UploadFiles(stt_rec, ma_ct, filenames, filenames_name);
            if (doc != null)
            {
                drM["doc_ids"] = doc.Doc_Ids;
                drM["doc_files"] = doc.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Adds invoice-specific columns to the master and detail tables only when missing, so a
        /// second call changes nothing. Untyped columns hold strings; amounts are decimal, ngay_ct0
        /// is DateTime and sua_tk_vt is int.
        /// </summary>
        static void AddColumn(DataSet ds)
        {
            DataTable dtM = ds.Tables[0];
            DataTable dtD = ds.Tables[1];
            if (!dtM.Columns.Contains("ten_kh_inv")) dtM.Columns.Add("ten_kh_inv");
            if (!dtM.Columns.Contains("mst_inv")) dtM.Columns.Add("mst_inv");
            if (!dtM.Columns.Contains("hash_inv")) dtM.Columns.Add("hash_inv");

            if (!dtD.Columns.Contains("mst_inv")) dtD.Columns.Add("mst_inv");
            if (!dtD.Columns.Contains("dien_giaii")) dtD.Columns.Add("dien_giaii");
            if (!dtD.Columns.Contains("ma_vt_inv")) dtD.Columns.Add("ma_vt_inv");
            if (!dtD.Columns.Contains("ten_vt_inv")) dtD.Columns.Add("ten_vt_inv");
            if (!dtD.Columns.Contains("dvt_inv")) dtD.Columns.Add("dvt_inv");
            if (!dtD.Columns.Contains("vt_ton_kho")) dtD.Columns.Add("vt_ton_kho");
            if (!dtD.Columns.Contains("sua_tk_vt")) dtD.Columns.Add("sua_tk_vt", typeof(int));
            if (!dtD.Columns.Contains("dmvt_dvt")) dtD.Columns.Add("dmvt_dvt");
            if (!dtD.Columns.Contains("dmvt_dvt_hai")) dtD.Columns.Add("dmvt_dvt_hai");
            if (!dtD.Columns.Contains("tchat")) dtD.Columns.Add("tchat");
            if (!dtD.Columns.Contains("ma_thue_i")) dtD.Columns.Add("ma_thue_i");
            if (!dtD.Columns.Contains("tien_truoc_ck")) dtD.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!dtD.Columns.Contains("tt_nt")) dtD.Columns.Add("tt_nt", typeof(decimal));
            if (!dtD.Columns.Contains("tt")) dtD.Columns.Add("tt", typeof(decimal));
            if (!dtD.Columns.Contains("thue_suati")) dtD.Columns.Add("thue_suati", typeof(decimal));
            if (!dtD.Columns.Contains("gia_sau_ck_nt")) dtD.Columns.Add("gia_sau_ck_nt", typeof(decimal));
            if (!dtD.Columns.Contains("gia_sau_ck")) dtD.Columns.Add("gia_sau_ck", typeof(decimal));
            if (!dtD.Columns.Contains("tien_sau_ck_nt")) dtD.Columns.Add("tien_sau_ck_nt", typeof(decimal));
            if (!dtD.Columns.Contains("tien_sau_ck")) dtD.Columns.Add("tien_sau_ck", typeof(decimal));
            if (!dtD.Columns.Contains("gia_ton")) dtD.Columns.Add("gia_ton", typeof(decimal));
            if (!dtD.Columns.Contains("hash_inv")) dtD.Columns.Add("hash_inv");
            if (!dtD.Columns.Contains("ngay_ct0")) dtD.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!dtD.Columns.Contains("so_seri0")) dtD.Columns.Add("so_seri0");
            if (!dtD.Columns.Contains("so_ct0")) dtD.Columns.Add("so_ct0");


        }

        /// <summary>
        /// Works on the merged dataset before its master rows are collapsed. The exchange rate,
        /// currency and supplier tax code come from the first master row and are applied to every
        /// row and line.
        /// </summary>
        static void Calculate_PNF(DataSet ds)
        {
            DataTable dtM = ds.Tables[0];
            DataTable dtD = ds.Tables[1];
            if (dtM.Rows.Count == 0) return;

            DataRow drM = dtM.Rows[0];
            // The supplier tax code read from the invoice is copied into the voucher's tax code
            // field.
            string mst_inv = drM["mst_inv"].ToString().Trim();
            drM["ma_so_thue"] = mst_inv;

            string ma_nt = drM["ma_nt"].ToString().Trim();
            // The invoice's own rate is kept in ty_giaf, and ty_gia is replaced by the value
            // Dmnt.GetRate returns for this currency.
            drM["ty_giaf"] = drM["ty_gia"];
            decimal ty_giaf = Sys.Data.ToDec(drM["ty_gia"]);
            decimal rate = DalnoLio.Sys.Data.Dmnt.GetRate(ma_nt, ty_giaf);
            drM["ty_gia"] = rate;

            // Voucher dates are taken from the invoice date. In a foreign currency the invoice
            // totals become the _nt totals and base totals are recomputed: t_tien2 1000 at rate
            // 23000 gives t_tien_nt2 1000 and t_tien2 23,000,000, rounded to M_ROUND.
            foreach (DataRow dr in dtM.Rows)
            {
                dr["ngay_ct"] = dr["ngay_lct"] = dr["ngay_ct0"];
                decimal t_tien2 = Sys.Data.ToDec(dr["t_tien2"]);
                decimal t_thue = Sys.Data.ToDec(dr["t_thue"]);
                decimal t_ck = Sys.Data.ToDec(dr["t_ck"]);

                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    dr["t_tien_nt2"] = dr["t_tien2"];
                    dr["t_thue_nt"] = dr["t_thue"];
                    dr["t_ck_nt"] = dr["t_ck"];

                    dr["t_tien2"] = SysFunc.Round(t_tien2 * rate, Sys.Var.M_ROUND);
                    dr["t_thue"] = SysFunc.Round(t_thue * rate, Sys.Var.M_ROUND);
                    dr["t_ck"] = SysFunc.Round(t_ck * rate, Sys.Var.M_ROUND);
                }
                else
                {
                    dr["t_tien_nt2"] = dr["t_tien2"] = SysFunc.Round(t_tien2, Sys.Var.M_ROUND);
                    dr["t_thue_nt"] = dr["t_thue"] = SysFunc.Round(t_thue, Sys.Var.M_ROUND);
                    dr["t_ck_nt"] = dr["t_ck"] = SysFunc.Round(t_ck, Sys.Var.M_ROUND);
                }


            }

            #region Xử lý CK và khuyến mại trên tất cả hóa đơn
            // Xóa dòng CK tổng hóa đơn
            if (dtD.Rows.Count == 0) return;

            // Lines whose tchat matches one of Detector.ds_tchat_ck are invoice-level discount
            // lines.
            DataRow[] ds_invoice_ck = dtD.Rows.Cast<DataRow>().Where(x =>
            {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim()))
                    return true;
                return false;
            }).ToArray();

            bool have_ck_invoice = ds_invoice_ck.Any();

            // Such lines flag co_ck and are removed; AcceptChanges then marks every remaining row
            // as unchanged.
            if (have_ck_invoice)
            {
                drM["co_ck"] = 1;

                foreach (DataRow dr in ds_invoice_ck)
                    dtD.Rows.Remove (dr);

                dtD.AcceptChanges();
            }
            else
            {
                 // With no discount lines, the flag is still set when any line carries a positive
                 // discount.
                 if (dtD.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["ck"]) > 0))
                    drM["co_ck"] = 1;
            }

            #endregion

            // Discount allocation runs first, then tax, on the whole dataset after discount lines
            // are gone and before the per-line derivation below.
            Ult.Pb.Ck(ds);
            Ult.Pb.Thue(ds);

            foreach (DataRow dr in dtD.Rows)
            {
                dr["mst_inv"] = mst_inv;
                dr["gia_ton"] = 0;
                dr["km_ck"] = "0";

                decimal so_luong = Sys.Data.ToDec(dr["so_luong"]);
                decimal gia = Sys.Data.ToDec(dr["gia2"]);
                decimal tien = Sys.Data.ToDec(dr["tien2"]);
                decimal thue = Sys.Data.ToDec(dr["thue"]);
                decimal suat = Sys.Data.ToDec(dr["thue_suati"]);
                dr["tk_thue_i"] = Dmthue.GetTk_thue(dr["ma_thue_i"].ToString().Trim());
                // A negative rate is stored as 0, but the local suat keeps the original value for
                // the test further down.
                dr["thue_suati"] = suat < 0 ? 0 : suat;

                decimal ck = Sys.Data.ToDec(dr["ck"]);

                // In the base currency, amount, tax and discount are rounded here, before the
                // discount check compares them.
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    dr["tien2"] = tien = SysFunc.Round(tien, Sys.Var.M_ROUND);
                    dr["thue"] = thue = SysFunc.Round(thue, Sys.Var.M_ROUND);
                    dr["ck"] = ck = SysFunc.Round(ck, Sys.Var.M_ROUND);
                }

                // If the amount equals pre-discount minus discount, it was an after-discount
                // figure and is restored. Example: quantity 2, price 50, ck 10, tien 90; the
                // rebuilt tien_truoc_ck is 100, 100 - 10 = 90, so tien becomes 100.
                if (ck != 0)
                {
                    decimal tien_truoc_ck = Sys.Data.ToDec(dr["tien_truoc_ck"]);
                    if (tien_truoc_ck == 0 && so_luong != 0 && gia != 0)
                    {
                        if (ma_nt == StartupBase.M_MA_NT0)
                            tien_truoc_ck = SysFunc.Round(so_luong * gia, Sys.Var.M_ROUND);
                        else
                            tien_truoc_ck = SysFunc.Round(so_luong * gia, Sys.Var.M_ROUND_NT);
                    }

                    if (tien_truoc_ck - ck == tien)
                        dr["tien2"] = tien = tien_truoc_ck;
                }

                // A negative rate means no tax. Otherwise a missing tax is computed on the
                // after-discount amount: (100 - 10) * 10 / 100 = 9.
                if (suat < 0)
                {
                    thue = 0;
                    dr["thue_suati"] = 0;
                }
                else if (thue == 0 && suat != 0)
                {
                    thue = (tien - ck) * suat / 100;
                }

                // Tính toán giá trị _nt2 và Quy đổi

                decimal tien_sau_ck_nt = tien - ck;
                // In the base currency, base and _nt values are equal. Otherwise the locals hold
                // invoice-currency values and base values are recomputed: rate 25000, tien 100 and
                // ck 10 give tien 2,500,000, ck 250,000 and tien_sau_ck 2,250,000, while
                // tien_sau_ck_nt stays 90.
                decimal tien_sau_ck = tien_sau_ck_nt;
                decimal gia_nt2 = gia;
                decimal tien_nt2 = tien;
                decimal thue_nt = thue;
                decimal ck_nt = ck;
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    thue_nt = thue = SysFunc.Round(thue, Sys.Var.M_ROUND);
                }
                else
                {
                    thue_nt = SysFunc.Round(thue, Sys.Var.M_ROUND_NT);

                    tien = SysFunc.Round(tien_nt2 * rate, Sys.Var.M_ROUND);
                    thue = SysFunc.Round(thue_nt * rate, Sys.Var.M_ROUND);
                    gia = SysFunc.Round(gia_nt2 * rate, Sys.Var.M_ROUND);
                    ck = SysFunc.Round(ck_nt * rate, Sys.Var.M_ROUND);
                    tien_sau_ck = tien - ck;
                }

                dr["tien_nt2"] = tien_nt2;
                dr["thue_nt"] = thue_nt;
                dr["ck_nt"] = ck_nt;
                dr["tien_sau_ck_nt"] = tien_sau_ck_nt;

                // Tính toán giá trị hóa đơn

                dr["gia_nt2"] = gia_nt2;
                // The line total is the after-discount amount plus tax, in each currency.
                dr["tt_nt"] = tien_sau_ck_nt + thue_nt;

                dr["tien2"] = tien;
                dr["thue"] = thue;
                dr["ck"] = ck;

                dr["tien_sau_ck"] = tien_sau_ck;

                dr["gia2"] = gia;
                dr["tt"] = tien_sau_ck + thue;
            }

            #region Kiểm tra phải xử lý lại thuế không? 
            // Nếu bên nhà cung cấp có khai thuế thì kiểm tra lại thuế theo hóa đơn và xử lý thuế trên phần hỗ trợ

            if (dtD.Rows.Cast<DataRow>().Any(x => Sys.Data.ToDec(x["thue_suati"]) >= 0))
            {
                // Master totals per invoice hash are compared with the sums of that invoice's
                // lines, read through the table's DefaultView.
                var dtM_tien2 = dtM.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"])
                             .Select(s => new
                             {
                                 hash_inv = s.Key.ToString(),
                                 t_tien_nt2 = s.Sum(t => Sys.Data.ToDec(t["t_tien_nt2"])),
                                 t_tien2 = s.Sum(t => Sys.Data.ToDec(t["t_tien2"])),
                                 t_ck_nt = s.Sum(t => Sys.Data.ToDec(t["t_ck_nt"])),
                                 t_ck = s.Sum(t => Sys.Data.ToDec(t["t_ck"])),
                                 t_thue_nt = s.Sum(t => Sys.Data.ToDec(t["t_thue_nt"])),
                                 t_thue = s.Sum(t => Sys.Data.ToDec(t["t_thue"])),
                             }).ToArray();


                var dtD_tien2 = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"])
                            .Select(d => new
                            {
                                hash_inv = d.Key.ToString(),
                                t_tien_nt2 = d.Sum(x => Sys.Data.ToDec(x["tien_nt2"])),
                                t_tien2 = d.Sum(x => Sys.Data.ToDec(x["tien2"])),
                                t_thue_nt = d.Sum(x => Sys.Data.ToDec(x["thue_nt"])),
                                t_thue = d.Sum(x => Sys.Data.ToDec(x["thue"])),
                                t_ck_nt = d.Sum(x => Sys.Data.ToDec(x["ck_nt"])),
                                t_ck = d.Sum(x => Sys.Data.ToDec(x["ck"])),
                            }).ToArray();

                DataRow dr_thue = null;
                foreach (var pb in dtD_tien2)
                {
                    var inv = dtM_tien2.FirstOrDefault(y => y.hash_inv == pb.hash_inv);

                    // When the amount and tax sums equal the invoice's totals exactly, the invoice
                    // needs no adjustment.
                    if (inv.t_tien_nt2 == pb.t_tien_nt2 &&
                        inv.t_tien2 == pb.t_tien2 &&
                        inv.t_thue_nt == pb.t_thue_nt &&
                        inv.t_thue == pb.t_thue)
                        continue;

                    // The voucher is marked as having adjusted tax whenever any invoice differs.
                    if (dtM.Columns.Contains("sua_thue"))
                        drM["sua_thue"] = 1;

                    // Xử lý phần Thuế

                    if (inv.t_thue == 0)
                    {
                        // An invoice declaring zero tax strips tax from each of its lines and
                        // lowers their totals by the same amount.
                        foreach (DataRow dr in dtD.Rows)
                        {
                            if (dr["hash_inv"].ToString() != pb.hash_inv)
                                continue;

                            dr["tt_nt"] = Sys.Data.ToDec(dr["tt_nt"]) - Sys.Data.ToDec(dr["thue_nt"]);
                            dr["tt"] = Sys.Data.ToDec(dr["tt"]) - Sys.Data.ToDec(dr["thue"]);
                            // Reset thông tin về thuế
                            dr["thue_nt"] = 0;
                            dr["thue"] = 0;
                        }
                    }
                    else
                    {
                        // Otherwise the whole tax difference goes onto the line with the largest
                        // tax: invoice tax 100 against a line sum of 99.99 adds 0.01 to that line.
                        dr_thue = dtD.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == pb.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["thue"])).FirstOrDefault();

                        if (dr_thue != null)
                        {
                            dr_thue["thue_nt"] = Sys.Data.ToDec(dr_thue["thue_nt"]) + (inv.t_thue_nt - pb.t_thue_nt);
                            dr_thue["thue"] = Sys.Data.ToDec(dr_thue["thue"]) + (inv.t_thue - pb.t_thue);
                            dr_thue["tt_nt"] = Sys.Data.ToDec(dr_thue["tt_nt"]) + (inv.t_thue_nt - pb.t_thue_nt);
                            dr_thue["tt"] = Sys.Data.ToDec(dr_thue["tt"]) + (inv.t_thue - pb.t_thue);
                        }
                    }


                    // Xử lý phần Chiết khấu

                    if (inv.t_tien_nt2 != 0 && inv.t_ck_nt != 0 && (inv.t_tien_nt2 != pb.t_tien_nt2 || inv.t_ck_nt != pb.t_ck_nt))
                    {
                        // The amount and discount differences go onto the line with the largest
                        // tien2. Example: invoice t_tien_nt2 900 with t_ck_nt 100 against lines
                        // summing 990 adds 10 to that line, and its totals are then recomputed.
                        dr_thue = dtD.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == pb.hash_inv).OrderByDescending(a => Sys.Data.ToDec(a["tien2"])).FirstOrDefault();

                        if (dr_thue != null)
                        {
                            decimal tien_nt2 = inv.t_tien_nt2 + inv.t_ck_nt - pb.t_tien_nt2;
                            decimal tien2 = inv.t_tien2 + inv.t_ck - pb.t_tien2;
                            dr_thue["tien_nt2"] = Sys.Data.ToDec(dr_thue["tien_nt2"]) + tien_nt2;
                            dr_thue["tien2"] = Sys.Data.ToDec(dr_thue["tien2"]) + tien2;
                            dr_thue["ck_nt"] = Sys.Data.ToDec(dr_thue["ck_nt"]) + (inv.t_ck_nt - pb.t_ck_nt);
                            dr_thue["ck"] = Sys.Data.ToDec(dr_thue["ck"]) + (inv.t_ck - pb.t_ck);
                            dr_thue["tt_nt"] = Sys.Data.ToDec(dr_thue["tien_nt2"]) - Sys.Data.ToDec(dr_thue["ck_nt"]) + Sys.Data.ToDec(dr_thue["thue_nt"]);
                            dr_thue["tt"] = Sys.Data.ToDec(dr_thue["tien2"]) - Sys.Data.ToDec(dr_thue["ck"])  + Sys.Data.ToDec(dr_thue["thue"]);
                        }
                    }
                    
                }
            }

            #endregion
        }
   }
}
