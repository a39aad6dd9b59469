/*
 * Imports XML invoice files into a copy of a voucher DataSet. The first table holds master rows,
 * the second holds detail rows, and an optional third holds per-invoice tax rows. Import picks the
 * XML paths, checks their MD5 hashes through Detector, then maps each file into a fresh clone and
 * merges it into the accumulating set, tagging every detail row with its file hash and invoice
 * header fields. Calculate converts currency, handles ck rows, reconciles tax and ck against each
 * file's master totals, fills the third table and may collapse the details through Group1 or
 * Group2. After the user confirms FrmInvDV, UpdateKH fills account and payment-term fields and the
 * files are uploaded.
 */
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;
using LorlaNor;
using Smdmdoc;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace TordaZo
{
    /// <summary>
    /// Stateless apart from Mst_count, so calls share that one static value.
    /// </summary>
    internal class ImexDV
    {
        /// <summary>
        /// Number of distinct mst_inv values among detail rows, set near the end of Calculate and
        /// read later by UpdateKH in the same Import call; it keeps the last call's value between
        /// imports.
        /// </summary>
        internal static int Mst_count;

        //stt_rec: k truyền giá trị thì lưu mới, truyền vào là: lưu update
        public static DataSet Import(string stt_rec, string ma_ct, DataSet ds, string[] filenames)
        {
            // Every failed check returns null rather than throwing, so the caller must treat null
            // as "nothing imported"; at least a master and a detail table are required.
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;

            // Only .xml paths are parsed, but the full filenames array is still uploaded at the
            // end, so non-XML attachments travel with the voucher.
            string[] filexmls = filenames.Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (filexmls == null || filexmls.Length == 0) return null;

            // Columns are added to the caller's tables before cloning so the clone inherits them;
            // Clone copies structure only, so the returned set starts with no rows even though the
            // caller's set keeps the new columns.
            AddColumn(ds);
            ds = ds.Clone();

            // Primary keys are dropped so rows merged from several files cannot collide on key
            // values.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;

            // Detector is built on the empty clone, and the same set is filled by the loop below
            // before CheckInvoice and DetectDV are called on it.
            var d = new Detector(ds);

            //check hash: 1 file xml có 1 dòng cha và vài dòng chi tiết ms có hash giống nhau
            string[] mds = filexmls.Select(x => Data.GetMD5HashFromFile(x)).ToArray();
            // Hashes are taken per file content, so one bad hash rejects the whole batch before
            // any file is read.
            if (!d.CheckHash(mds)) return null;

            //map file 
            foreach (string xml in filexmls)
            {
                // Each file maps into its own empty clone, so rows from earlier files do not
                // affect the mapping; the results are merged afterwards.
                var ds1 = ds.Clone();

                // Đọc xml
                var ds2 = Ult.ReadXml(xml);
                // A file that cannot be read aborts the import and discards rows already merged
                // from earlier files.
                if (ds2 == null) return null;

                //map dataset
                var map = new Mapping(stt_rec, ma_ct, ds2, ds1);
                map.Map();

                // A file that yields no master row is treated as an invalid sample and aborts the
                // whole import.
                if (ds1.Tables[0].Rows.Count == 0)
                {
                    Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                    return null;
                }

                //update hash, mst
                string hash = Data.GetMD5HashFromFile(xml);
                // Only the first master row of the file gets the hash; its header values are then
                // copied onto every detail row so later grouping by hash_inv can tie each detail
                // back to its own invoice.
                DataRow r = ds1.Tables[0].Rows[0];
                r["hash_inv"] = hash;

                foreach (DataRow r1 in ds1.Tables[1].Rows)
                {
                    r1["hash_inv"] = hash;
                    r1["mst_inv"] = r["mst_inv"];
                    r1["ten_kh_t"] = r["ten_kh_inv"];
                    r1["dia_chi_t"] = r["dia_chi"];
                    r1["kh_mau_hd"] = r["kh_mau_hd"];
                    r1["ngay_ct0"] = r["ngay_ct0"];
                    r1["so_seri0"] = r["so_seri0"];
                    r1["so_ct0"] = r["so_ct0"];
                }

                //cộng dồn
                foreach (DataTable table in ds1.Tables)
                {
                    var t = ds.Tables[table.TableName];
                    // The table is matched by name; Ignore drops any column that ds lacks, though
                    // ds1 is a clone of ds so the schemas match.
                    t.Merge(table, true, MissingSchemaAction.Ignore);
                }
            }

            // kiểm tra toàn bộ mẫu
            var dt = ds.Tables[0];
            // rm is the first file's master row; co_ck, doc_ids and doc_files are written only
            // there.
            if (dt.Rows.Count == 0) return null;

            var rm = dt.Rows[0];
            // Checks run on the merged set, so they see all files together.
            if (!d.CheckInvoice()) return null;

            // Calculate must run before DetectDV and the dialog, which receive the already
            // converted and reconciled rows.
            Calculate(ds);
            d.DetectDV();

            var frm = new FrmInvDV();
            frm.DataSource = ds;
            // ShowDialog returns a nullable bool, so both Cancel and closing the window (null)
            // abandon the import.
            if (frm.ShowDialog() != true) return null;

            var dt1 = ds.Tables[1];
            // When M_AP_CK is 0, ck is folded into the amounts: for example tien_sau_ck 900 with
            // so_luong 3 gives tien 900, ck 0 and gia 300. Rows with ck 0 are left as they are.
            if (Imex.M_AP_CK == 0 && ds.Tables.Count > 1)
            {
                //ck sẽ update vào tien sau ck và ck = 0 => ko ck
                rm["co_ck"] = 0;

                string ma_nt = rm["ma_nt"].ToString().Trim();
                foreach (DataRow r in dt1.Rows)
                {
                    decimal ck = r["ck"].ToDec();
                    if (ck == 0) continue;

                    r["tien_nt"] = r["tien_sau_ck_nt"];
                    r["tien"] = r["tien_sau_ck"];
                    r["ck_nt"] = r["ck"] = 0;

                    decimal so_luong = r["so_luong"].ToDec();
                    decimal tien_nt = r["tien_nt"].ToDec();
                    decimal tien = r["tien"].ToDec();
                    // With zero quantity the amounts are still folded but no price can be derived,
                    // so gia keeps its old value.
                    if (so_luong == 0) continue;

                    if (so_luong != 0)
                    {
                        // In the base currency both prices share one rounding; otherwise the
                        // foreign and base prices are each rounded with their own precision.
                        if (ma_nt == StartupBase.M_MA_NT0)
                        {
                            r["gia_nt"] = r["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                        }
                        else
                        {
                            r["gia_nt"] = SysFunc.Round(tien_nt / so_luong, Var.M_ROUND_GIA_NT);
                            r["gia"] = SysFunc.Round(tien / so_luong, Var.M_ROUND_GIA);
                        }
                    }
                }
            }
            // With Gop_ht "1" tax is zeroed on the detail rows after the dialog; the third table
            // keeps the tax rows Calculate built.
            if (Hddv.Loc.Gop_ht == "1")
            {
                foreach (DataRow r in dt1.Rows)
                {
                    r["thue_nt"] = r["thue"] = 0;
                }
            }

            // Runs after the dialog, so it reads ma_kh as it stands once the dialog has closed.
            UpdateKH(ds);

            // The upload type of each file is the text after its last underscore, e.g.
            // "inv_2_pdf.xml" gives "pdf.xml"; a name without underscores gives the whole path.
            string[] types = filenames.Select(x =>
            {
                var t = x.Split('_');
                return t[t.Length - 1];
            }).ToArray();
            var doc = Smdmdoc.Doc.UploadFiles(stt_rec, ma_ct, filenames, types);
            // A null upload result leaves doc_ids and doc_files untouched, and the import still
            // succeeds.
            if (doc != null)
            {
                rm["doc_ids"] = doc.Doc_Ids;
                rm["doc_files"] = doc.Doc_FileNames;
            }
            return ds;
        }

        /// <summary>
        /// Columns that already exist are kept with their own type; new ones are strings unless a
        /// type is given. Only the master and detail tables are extended.
        /// </summary>
        private static void AddColumn(DataSet ds)
        {
            DataTable dt = ds.Tables[0];
            DataTable dt1 = ds.Tables[1];

            if (!dt.Columns.Contains("ten_kh_inv")) dt.Columns.Add("ten_kh_inv");
            if (!dt.Columns.Contains("mst_inv")) dt.Columns.Add("mst_inv");
            if (!dt.Columns.Contains("hash_inv")) dt.Columns.Add("hash_inv");
            if (!dt.Columns.Contains("t_tien")) dt.Columns.Add("t_tien", typeof(decimal));
            if (!dt.Columns.Contains("kh_mau_hd")) dt.Columns.Add("kh_mau_hd");

            if (!dt1.Columns.Contains("mst_inv")) dt1.Columns.Add("mst_inv");
            if (!dt1.Columns.Contains("ma_vt_inv")) dt1.Columns.Add("ma_vt_inv");
            if (!dt1.Columns.Contains("ten_vt_inv")) dt1.Columns.Add("ten_vt_inv");
            if (!dt1.Columns.Contains("dvt_inv")) dt1.Columns.Add("dvt_inv");

            if (!dt1.Columns.Contains("tchat")) dt1.Columns.Add("tchat");
            if (!dt1.Columns.Contains("tien_truoc_ck")) dt1.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!dt1.Columns.Contains("tt_nt")) dt1.Columns.Add("tt_nt", typeof(decimal));
            if (!dt1.Columns.Contains("tt")) dt1.Columns.Add("tt", typeof(decimal));
            if (!dt1.Columns.Contains("tien")) dt1.Columns.Add("tien", typeof(decimal));
            if (!dt1.Columns.Contains("gia")) dt1.Columns.Add("gia", typeof(decimal));

            if (!dt1.Columns.Contains("ma_thue_i")) dt1.Columns.Add("ma_thue_i");
            if (!dt1.Columns.Contains("thue_suati")) dt1.Columns.Add("thue_suati", typeof(decimal));
            if (!dt1.Columns.Contains("hash_inv")) dt1.Columns.Add("hash_inv");
            if (!dt1.Columns.Contains("ngay_ct0")) dt1.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!dt1.Columns.Contains("kh_mau_hd")) dt1.Columns.Add("kh_mau_hd");
            if (!dt1.Columns.Contains("so_seri0")) dt1.Columns.Add("so_seri0");
            if (!dt1.Columns.Contains("so_ct0")) dt1.Columns.Add("so_ct0");
        }

        /// <summary>
        /// Works on the merged set in place, reading rate, currency and dates from the first master
        /// row. Order matters: currency conversion, then ck handling, then per-row amounts, then
        /// tax reconciliation, tax merging, filling the third table and finally grouping, because
        /// each step reads columns the previous one wrote.
        /// </summary>
        private static void Calculate(DataSet ds)
        {
            DataTable dt = ds.Tables[0];
            DataTable dt1 = ds.Tables[1];

            if (dt.Rows.Count == 0) return;
            DataRow r0 = dt.Rows[0];

            //tính mst: lấy theo mst tổng hợp
            string mst = r0["mst_inv"].ToString().Trim();
            // The tax code of the first master row becomes the voucher's ma_so_thue even when
            // several files are merged.
            r0["ma_so_thue"] = mst;

            //tính lại tỷ giá theo ngoại tệ
            string ma_nt = r0["ma_nt"].ToString().Trim();
            // The rate read from the XML is kept in ty_giaf before it is replaced by the rate from
            // Dmnt.
            r0["ty_giaf"] = r0["ty_gia"];

            //dò tìm nt 0
            decimal tg = r0["ty_gia"].ToDec();
            decimal ty_gia = Data.Dmnt.GetRate(ma_nt, tg);
            r0["ty_gia"] = ty_gia;

            //xuất hóa đơn: common
            foreach (DataRow r in dt.Rows)
            {
                // Every master row takes its dates from its own ngay_ct0.
                r["ngay_ct"] = r["ngay_lct"] = r["ngay_ct0"];

                // The XML totals are treated as foreign-currency values; for example t_tien_nt 100
                // at ty_gia 23000 gives t_tien 2,300,000, rounded with M_ROUND. In the base
                // currency both columns keep the same value.
                r["t_tien_nt"] = r["t_tien"];
                r["t_thue_nt"] = r["t_thue"];
                r["t_ck_nt"] = r["t_ck"];

                //thay đổi các giá trị khi nt qui đổi sang vnd
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    r["t_tien"] = SysFunc.Round((r["t_tien_nt"].ToDec()) * ty_gia, Var.M_ROUND);
                    r["t_thue"] = SysFunc.Round((r["t_thue_nt"].ToDec()) * ty_gia, Var.M_ROUND);
                    r["t_ck"] = SysFunc.Round((r["t_ck_nt"].ToDec()) * ty_gia, Var.M_ROUND);
                }
            }

            // Without detail rows the third table and the grouping are skipped.
            if (dt1.Rows.Count == 0) return;

            //ck: xử lý ck => thêm logic ò, bổ sung: trường hợp thuế  = 0
            DataRow[] drs = dt1.Rows.Cast<DataRow>().Where(x =>
            {
                // Detail rows whose tchat matches a ck kind are removed, and their presence marks
                // the voucher co_ck; AcceptChanges then commits the remaining rows as unchanged.
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim())) return true;
                return false;
            }).ToArray();
            bool co_ck = drs.Any();
            if (co_ck)
            {
                r0["co_ck"] = 1;
                foreach (DataRow dr in drs) dt1.Rows.Remove(dr);
                dt1.AcceptChanges();
            }
            else
            {
                //Vẫn xử lý trường hợp ô ck > 0
                if (dt1.Rows.Cast<DataRow>().Any(x => x["ck"].ToDec() > 0))
                    r0["co_ck"] = 1;
            }

            //pb thuế
            Ult.Pb.Thue(ds);

            //bổ sung ps, xtk đối với trường hợp xuất nt
            foreach (DataRow r in dt1.Rows)
            {
                r["dien_giaii"] = r["ten_vt_inv"];
                r["dvt"] = r["dvt_inv"];

                decimal so_luong = r["so_luong"].ToDec();
                decimal gia = r["gia"].ToDec();
                decimal tien = r["tien"].ToDec();
                decimal thue = r["thue"].ToDec();
                decimal thue_suat = r["thue_suati"].ToDec();
                decimal ck = r["ck"].ToDec();

                decimal tien_truoc_ck = r["tien_truoc_ck"].ToDec();
                // If tien equals tien_truoc_ck minus ck, the XML gave tien net of ck, so the gross
                // value is restored: 1000 - 100 == 900 sets tien to 1000.
                if (tien_truoc_ck - ck == tien) r["tien"] = tien = tien_truoc_ck;

                //bổ sung tính thuế trường hợp ko phải là loại có, ko và khýct
                if (thue_suat < 0)
                {
                    thue = 0;
                    r["thue_suati"] = 0;
                }
                else if (thue == 0 && thue_suat != 0)
                {
                    //tính lại thuế theo số tiền sau ck
                    thue = (tien - ck) * thue_suat / 100;
                }

                // The _nt values are the raw XML values; tien_sau_ck_nt stays unrounded.
                decimal tien_sau_ck = tien - ck;
                decimal tien_sau_ck_nt = tien_sau_ck;

                decimal gia_nt = gia;

                decimal tien_nt = tien;

                decimal thue_nt = thue;

                decimal ck_nt = ck;
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    thue_nt = thue = SysFunc.Round(thue, Var.M_ROUND);
                }
                else
                {
                    // For foreign currency each base amount is converted and rounded separately,
                    // and tien_sau_ck is rebuilt from the rounded parts: tien_nt 50, ck_nt 5,
                    // ty_gia 24000 gives tien 1,200,000, ck 120,000 and tien_sau_ck 1,080,000.
                    thue_nt = SysFunc.Round(thue_nt, Var.M_ROUND_NT);

                    tien = SysFunc.Round(tien_nt * ty_gia, Var.M_ROUND);
                    thue = SysFunc.Round(thue_nt * ty_gia, Var.M_ROUND);
                    gia = SysFunc.Round(gia_nt * ty_gia, Var.M_ROUND);
                    ck = SysFunc.Round(ck_nt * ty_gia, Var.M_ROUND);
                    tien_sau_ck = tien - ck;
                }

                r["tien_nt"] = tien_nt;
                r["thue_nt"] = thue_nt;
                r["ck_nt"] = ck_nt;

                r["tien_sau_ck_nt"] = tien_sau_ck_nt;

                r["gia_nt"] = gia_nt;
                // tt is always the amount after ck plus tax, in each currency.
                r["tt_nt"] = tien_sau_ck_nt + thue_nt;

                r["tien"] = tien;
                r["thue"] = thue;
                r["ck"] = ck;

                r["tien_sau_ck"] = tien_sau_ck;

                r["gia"] = gia;
                r["tt"] = tien_sau_ck + thue;

                r["loai_hd"] = "1";
                r["ma_ms"] = Hddv.Loc.Ma_ms;

                r["thue_suat"] = r["thue_suati"];
                r["mst_t"] = r["mst_inv"];
                r["ten_vt_t"] = r["ten_vt_inv"];
                // The tax account is looked up from the row's own tax code.
                r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString().Trim());
            }

            //so sánh thuế tổng
            if (dt1.Rows.Cast<DataRow>().Any(x => x["thue_suati"].ToDec() >= 0))
            {
                // Master totals per file hash, built so the detail sums of the same file can be
                // compared against them.
                var cts = dt.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt = s.Sum(t => t["t_tien_nt"].ToDec()),
                    t_tien = s.Sum(t => t["t_tien"].ToDec()),
                    t_ck_nt = s.Sum(t => t["t_ck_nt"].ToDec()),
                    t_ck = s.Sum(t => t["t_ck"].ToDec()),
                    t_thue_nt = s.Sum(t => t["t_thue_nt"].ToDec()),
                    t_thue = s.Sum(t => t["t_thue"].ToDec()),
                }).ToArray();

                var ivs = ds.Tables[1]
                    .DefaultView.Cast<DataRowView>().GroupBy(g => g["hash_inv"])
                    .Select(d => new
                    {
                        hash_inv = d.Key.ToString(),
                        thue_nt = d.Sum(x => x["thue_nt"].ToDec()),
                        thue = d.Sum(x => x["thue"].ToDec()),
                        ck_nt = d.Sum(x => x["ck_nt"].ToDec()),
                        ck = d.Sum(x => x["ck"].ToDec()),
                    })
                    .ToArray();

                DataRow max;
                foreach (var iv in ivs)
                {
                    var ct = cts.FirstOrDefault(y => y.hash_inv == iv.hash_inv);
                    // A file whose tax sums already match is skipped entirely, including its ck
                    // adjustment below.
                    if (ct.t_thue_nt == iv.thue_nt && ct.t_thue == iv.thue) continue;

                    //từ đây sửa logic theo kiểu if (ct.thue == 0) else
                    if (dt.Columns.Contains("sua_thue")) dt.Rows[0]["sua_thue"] = 1;
                    // Master tax 0 means the invoice total already includes tax, so tax is taken
                    // out of tt and zeroed on that file's rows.
                    if (ct.t_thue == 0)
                    {
                        //Trường hợp: hoá đơn trước thuế: tt=gồm giá trị thuế: set thuế = 0
                        foreach (var r in dt1.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == iv.hash_inv))
                        {
                            r["tt_nt"] = r["tt_nt"].ToDec() - r["thue_nt"].ToDec();
                            r["tt"] = r["tt"].ToDec() - r["thue"].ToDec();

                            r["thue_nt"] = 0;
                            r["thue"] = 0;
                        }
                    }
                    else
                    {
                        //Trường hợp chênh lệch do nhiều mẫu: gán vào dòng max thuế
                        DataRow dr = dt1.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == iv.hash_inv)
                            .OrderByDescending(a => a["thue"].ToDec()).FirstOrDefault();

                        // Otherwise the whole difference goes to the file's row with the largest
                        // tax: master 1000 against details 999 adds 1 to that row's thue and tt.
                        if (dr != null)
                        {
                            dr["thue_nt"] = dr["thue_nt"].ToDec() + (ct.t_thue_nt - iv.thue_nt);
                            dr["thue"] = dr["thue"].ToDec() + (ct.t_thue - iv.thue);

                            dr["tt_nt"] = dr["tt_nt"].ToDec() + (ct.t_thue_nt - iv.thue_nt);
                            dr["tt"] = dr["tt"].ToDec() + (ct.t_thue - iv.thue);
                        }
                    }

                    //ck: tính lại theo logic tương tự
                    max = dt1.Rows.Cast<DataRow>().Where(z => z["hash_inv"].ToString() == iv.hash_inv)
                            .OrderByDescending(a => a["ck"].ToDec()).FirstOrDefault();
                    // The ck difference goes to the row with the largest ck, and that row's
                    // after-ck amounts and tt are then rebuilt from its own values.
                    if (max != null)
                    {
                        max["ck_nt"] = max["ck_nt"].ToDec() + (ct.t_ck_nt - iv.ck_nt);
                        max["ck"] = max["ck"].ToDec() + (ct.t_ck - iv.ck);

                        max["tien_sau_ck_nt"] = max["tien_nt"].ToDec() - max["ck_nt"].ToDec();
                        max["tien_sau_ck"] = max["tien"].ToDec() - max["ck"].ToDec();

                        max["tt_nt"] = max["tien_sau_ck_nt"].ToDec() + max["thue_nt"].ToDec();
                        max["tt"] = max["tien_sau_ck"].ToDec() + max["thue"].ToDec();
                    }
                }
            }

            //Gộp thuế: thuế gtgt: xử lý những trường hợp không có tk, ứ có phần trăm thuế, mã thuế
            if (Hddv.Loc.Gop_thue == "1")
            {
                // With Gop_thue "1" tax is folded into the amounts and cleared: tien 1000 with
                // thue 100 becomes tien 1100 and thue 0, while tt already held the tax and stays
                // unchanged.
                foreach (var r in dt1.Rows.Cast<DataRow>())
                {
                    r["tien_nt"] = r["tien_nt"].ToDec() + r["thue_nt"].ToDec();
                    r["tien"] = r["tien"].ToDec() + r["thue"].ToDec();

                    r["tien_sau_ck_nt"] = r["tien_sau_ck_nt"].ToDec() + r["thue_nt"].ToDec();
                    r["tien_sau_ck"] = r["tien_sau_ck"].ToDec() + r["thue"].ToDec();

                    r["thue_nt"] = r["thue"] = 0;
                    r["ma_thue_i"] = "00";
                    r["thue_suat"] = r["thue_suati"] = 0;
                }
            }

            //đếm số mẫu hoá đơn
            Mst_count = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(a => a["mst_inv"]).Count();
            // When details come from several tax codes there is no single customer name, so the
            // master name is blanked.
            if (Mst_count > 1) dt.Rows[0]["ten_kh_inv"] = "";   //kô có kh

            //tổng hợp thuế vào ct
            var dt2 = ds.Tables[1]
                .DefaultView.Cast<DataRowView>().GroupBy(a => new { hash_inv = a["hash_inv"], mst_inv = a["mst_inv"], kh_mau_hd = a["kh_mau_hd"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue_i = a["ma_thue_i"].ToString().Trim(), thue_suati = a["thue_suati"] })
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
                    t_tien_nt = d.Sum(x => x["tien_sau_ck_nt"].ToDec()),
                    t_tien = d.Sum(x => x["tien_sau_ck"].ToDec()),
                    ma_thue = d.Key.ma_thue_i,
                    thue_suat = d.Key.thue_suati.ToDec(),
                    t_thue_nt = d.Sum(x => x["thue_nt"].ToDec()),
                    t_thue = d.Sum(x => x["thue"].ToDec()),
                }).OrderBy(c => c.stt_rec0).ToArray();

            // The third table is filled only when the set has one.
            if (ds.Tables.Count > 2)
            foreach (var d in dt2)
            {
                DataRow ct = ds.Tables[2].NewRow();

                ct["stt_rec"] = r0["stt_rec"];
                ct["stt_rec0"] = d.stt_rec0;
                ct["hash_inv"] = d.hash_inv;
                ct["ma_ct"] = Imex.Ma_ct;
                ct["ma_ms"] = Hddv.Loc.Ma_ms;

                ct["kh_mau_hd"] = d.kh_mau_hd;
                ct["ngay_ct"] = d.ngay_ct0;
                ct["ngay_ct0"] = d.ngay_ct0;
                ct["so_seri0"] = d.so_seri0;
                ct["so_ct0"] = d.so_ct0;

                ct["ten_kh"] = d.ten_kh_t;
                ct["dia_chi"] = d.dia_chi_t;
                ct["ten_vt"] = d.ten_vt_inv;
                ct["ma_so_thue"] = d.mst_inv;

                ct["ma_thue"] = d.ma_thue;
                ct["tk_thue_no"] = Dmthue.GetTk_thue(d.ma_thue);

                ct["t_tien_nt"] = d.t_tien_nt;
                ct["t_tien"] = d.t_tien;

                ct["thue_suat"] = d.thue_suat;

                ct["t_thue_nt"] = d.t_thue_nt;
                ct["t_thue"] = d.t_thue;

                ct["t_tt_nt"] = d.t_tien_nt + d.t_thue_nt;
                ct["t_tt"] = d.t_tien + d.t_thue;

                //update ct trường hợp nt
                if (ma_nt != StartupBase.M_MA_NT0)
                {
                    decimal ct_thue = SysFunc.Round(d.thue_suat * d.t_tien / 100, Var.M_ROUND);
                    ct["t_thue"] = ct_thue;
                    ct["t_tt"] = d.t_tien + ct_thue;
                }

                ds.Tables[2].Rows.Add(ct);
            }

            // ck row removal above can leave the detail table empty, in which case grouping is
            // skipped.
            if (ds.Tables[1].Rows.Count == 0) return;

            //gộp tài khoản xuất
            switch (Hddv.Loc.Gop_ht)
            {
                case "1": Group1(ds); break;
                case "2": Group2(ds); break;
            }
        }

        /// <summary>
        /// The row with the largest tien is the template for the single merged row; amounts are
        /// summed over all details, and invoice-specific fields are blanked with loai_hd set to
        /// "0".
        /// </summary>
        private static void Group1(DataSet ds)
        {
            DataRow r = ds.Tables[1].Rows.Cast<DataRow>().OrderByDescending(x => x["tien"]).First();
            // ItemArray copies the values before Clear removes the row.
            object[] objs = r.ItemArray;

            string dvt = r["dvt_inv"].ToString();
            bool same_dvt = true;

            decimal sla = 0;
            decimal tn = 0;
            decimal t = 0;
            decimal tn_thue = 0;
            decimal thue = 0;
            decimal ck_nt = 0;
            decimal ck = 0;
            decimal tt_nt = 0;
            decimal tt = 0;
            foreach (DataRow item in ds.Tables[1].Rows)
            {
                if (!dvt.Equals(item["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase))
                    same_dvt = false;

                sla += item["so_luong"].ToDec();
                tn += item["tien_nt"].ToDec();
                t += item["tien"].ToDec();
                tn_thue += item["thue_nt"].ToDec();
                thue += item["thue"].ToDec();
                ck_nt += item["ck_nt"].ToDec();
                ck += item["ck"].ToDec();
                tt_nt += item["tt_nt"].ToDec();
                tt += item["tt"].ToDec();
            }

            ds.Tables[1].Clear();
            ds.Tables[1].Rows.Add(objs);

            DataRow r1 = ds.Tables[1].Rows[0];
            DataRow r0 = ds.Tables[0].Rows[0];
            string ma_nt = r0["ma_nt"].ToString().Trim();

            r1["loai_hd"] = "0";
            r1["ma_ms"] = "";
            r1["ngay_ct0"] = DBNull.Value;
            r1["so_seri0"] = "";
            r1["so_ct0"] = "";
            r1["kh_mau_hd"] = "";
            r1["thue_suat"] = 0;
            r1["ten_kh_t"] = "";
            r1["dia_chi_t"] = "";
            r1["mst_t"] = "";
            r1["ten_vt_t"] = "";
            r1["ma_thue_i"] = "";
            r1["tk_thue_i"] = "";

            // Quantity and price survive only if every row shares the template's dvt_inv, compared
            // case-insensitively: quantities 2 and 3 with tien 200 and 300 give so_luong 5 and gia
            // 100.
            if (!same_dvt) sla = 0;
            r1["so_luong"] = sla;

            r1["tien_nt"] = tn;
            r1["tien"] = t;
            if (same_dvt)
            {
                if (ma_nt == StartupBase.M_MA_NT0)
                {
                    if (sla != 0) r1["gia_nt"] = r1["gia"] = SysFunc.Round(t / sla, Var.M_ROUND_GIA);
                }
                else
                {
                    if (sla != 0)
                    {
                        r1["gia_nt"] = SysFunc.Round(tn / sla, Var.M_ROUND_GIA_NT);
                        r1["gia"] = SysFunc.Round(t / sla, Var.M_ROUND_GIA);
                    }
                }
            }
            else
            {
                // With mixed units no meaningful quantity or price exists, so both are zeroed
                // along with dvt.
                r1["so_luong"] = r1["gia_nt"] = r1["gia"] = 0;
                r1["dvt"] = "";
            }

            r1["thue_nt"] = tn_thue;
            r1["thue"] = thue;
            r1["ck_nt"] = ck_nt;
            r1["ck"] = ck;
            r1["tt_nt"] = tt_nt;
            r1["tt"] = tt;

            // The after-ck amounts are rebuilt from the summed totals instead of summed directly.
            r1["tien_sau_ck_nt"] = tn - ck_nt;
            r1["tien_sau_ck"] = t - ck;
        }

        /// <summary>
        /// Like Group1 but one row per key, and the template row keeps its invoice fields; hash_inv
        /// and kh_mau_hd are not part of the key.
        /// </summary>
        private static void Group2(DataSet ds)
        {
            // GroupBy is deferred and enumerated only in the loop below, so it runs over a copy;
            // grouping the live table would find it already cleared.
            var multiple = ds.Tables[1]
                .Copy().Rows.Cast<DataRow>().GroupBy(a => new { mst_inv = a["mst_inv"], ngay_ct0 = a["ngay_ct0"], so_seri0 = a["so_seri0"], so_ct0 = a["so_ct0"], ma_thue_i = a["ma_thue_i"].ToString().Trim(), thue_suati = a["thue_suati"] });
            ds.Tables[1].Clear();

            //hợp nhất các tài khoản xuất theo mst
            foreach (var g in multiple)
            {
                DataRow r = g.OrderByDescending(x => x["tien"]).First();
                object[] objs = r.ItemArray;

                string dvt = r["dvt_inv"].ToString();
                bool same_dvt = true;

                decimal sla = 0;
                decimal tn = 0;
                decimal t = 0;
                decimal tn_thue = 0;
                decimal thue = 0;
                decimal ck_nt = 0;
                decimal ck = 0;
                decimal tt_nt = 0;
                decimal tt = 0;
                foreach (DataRow item in g)
                {
                    if (!dvt.Equals(item["dvt_inv"].ToString(), StringComparison.OrdinalIgnoreCase))
                        same_dvt = false;

                    sla += item["so_luong"].ToDec();
                    tn += item["tien_nt"].ToDec();
                    t += item["tien"].ToDec();
                    tn_thue += item["thue_nt"].ToDec();
                    thue += item["thue"].ToDec();
                    ck_nt += item["ck_nt"].ToDec();
                    ck += item["ck"].ToDec();
                    tt_nt += item["tt_nt"].ToDec();
                    tt += item["tt"].ToDec();
                }

                DataRow r1 = ds.Tables[1].NewRow();
                // Values are copied from the template, and the summed fields then overwrite them.
                r1.ItemArray = objs;
                ds.Tables[1].Rows.Add(r1);

                // Mixed units zero the quantity and price of this group only.
                if (!same_dvt) sla = 0;
                DataRow r0 = ds.Tables[0].Rows[0];
                string ma_nt = r0["ma_nt"].ToString().Trim();

                r1["so_luong"] = sla;

                r1["tien_nt"] = tn;
                r1["tien"] = t;

                if (same_dvt)
                {
                    if (ma_nt == StartupBase.M_MA_NT0)
                    {
                        if (sla != 0) r1["gia_nt"] = r1["gia"] = SysFunc.Round(t / sla, Var.M_ROUND_GIA);
                    }
                    else
                    {
                        if (sla != 0)
                        {
                            r1["gia_nt"] = SysFunc.Round(tn / sla, Var.M_ROUND_GIA_NT);
                            r1["gia"] = SysFunc.Round(t / sla, Var.M_ROUND_GIA);
                        }
                    }
                }
                else
                {
                    r1["so_luong"] = r1["gia_nt"] = r1["gia"] = 0;
                    r1["dvt"] = "";
                }

                r1["thue_nt"] = tn_thue;
                r1["thue"] = thue;
                r1["ck_nt"] = ck_nt;
                r1["ck"] = ck;
                r1["tt_nt"] = tt_nt;
                r1["tt"] = tt;

                r1["tien_sau_ck_nt"] = tn - ck_nt;
                r1["tien_sau_ck"] = t - ck;
            }
        }

        //cập nhật tk,
        private static void UpdateKH(DataSet ds)
        {
            // Copies customer data onto the first master row and, when a third table exists, onto
            // every one of its rows.
            if (ds == null || ds.Tables.Count == 0) return;
            DataTable dt = ds.Tables[0];
            if (dt.Rows.Count == 0) return;

            DataRow r = dt.Rows[0];

            // Skips when the master table has neither a ma_kh nor a ma_nx column.
            if (!dt.Columns.Contains("ma_kh") && !dt.Columns.Contains("ma_nx")) return;

            //update ck
            DataTable kh = Dmkh.GetListBykh(r["ma_kh"].ToString().Trim());
            // If the customer is not found, these defaults are still written to the third table's
            // rows below.
            object ma_thck = "", han_tt = 0;
            if (kh.Rows.Count > 0)
            {
                r["ma_nx"] = kh.Rows[0]["tk"];
                ma_thck = kh.Rows[0]["ma_thck"];
                han_tt = kh.Rows[0]["han_tt"];

                if (dt.Columns.Contains("ma_thckhd") && dt.Columns.Contains("han_tthd"))
                {
                    r["ma_thckhd"] = ma_thck;
                    r["han_tthd"] = han_tt;
                }
            }

            if (ds.Tables.Count < 3) return;
            DataTable dt1 = ds.Tables[2];

            Dictionary<string, string> pairs = new Dictionary<string, string>();
            // Maps each third-table column to the master column it copies from; ma_kh is copied
            // only when a single mst_inv was found, so mixed invoices are not tied to one
            // customer.
            if (dt1.Columns.Contains("tk_du")) pairs.Add("tk_du", "ma_nx");
            if (Mst_count == 1)
            {
                if (dt1.Columns.Contains("ma_kh")) pairs.Add("ma_kh", "ma_kh");
            }

            foreach (DataRow r1 in dt1.Rows)
            {
                //update ck
                if (dt1.Columns.Contains("ma_thck") && dt1.Columns.Contains("han_tt"))
                {
                    r1["ma_thck"] = ma_thck;
                    r1["han_tt"] = han_tt;
                }

                foreach (var ps in pairs)
                {
                    r1[ps.Key] = r[ps.Value];
                }
            }
        }
    }
}
