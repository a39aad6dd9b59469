/*
 * Imports one or more XML invoice files into a copy of a voucher DataSet whose table 0 holds
 * header rows and table 1 holds line rows. Import hashes the files through Detector, maps each
 * file with Mapping into its own empty clone, and merges that clone into one shared clone. It then
 * rejects mixed supplier tax codes and calls Calculate_PNF, which converts currency, drops
 * discount-type lines and reconciles tax per invoice hash. The header rows are collapsed to one
 * row with summed totals and FrmInvPNF is shown; when Imex.M_AR_CK is zero, discounts are then
 * folded into line prices. AddColumn must run before cloning so that the mapped columns exist in
 * every copy.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;

using Sm;
using LorlaNor;
using System.Data;
using System.IO;

#endregion

namespace TordaZo
{
    class ImexPNF
    {
        /// <summary>
        /// Returns null whenever input is rejected or the dialog is not confirmed; otherwise it
        /// returns the filled clone, and the caller's own tables receive no rows.
        /// </summary>
        public static DataSet Import(String stt_rec, String ma_ct, DataSet ds, String[] filenames)
        {
            if (ds == null || ds.Tables.Count < 2) return null;
            if (filenames == null || filenames.Length == 0) return null;
            // Only .xml names are read as invoices, but the full filenames array, including any
            // non-XML files, is still passed to the upload at the end.
            var xml_fns = filenames.Where(f => Path.GetExtension(f).Equals(".xml", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (xml_fns == null || xml_fns.Length == 0) return null;

            // AddColumn alters the caller's ds schema before Clone, which copies that schema
            // without rows, so the caller's tables also keep the added columns.
            AddColumn(ds);
            ds = ds.Clone();
            // Without primary keys, DataTable.Merge appends the rows from each file instead of
            // matching and overwriting rows that share key values.
            ds.Tables[0].PrimaryKey = null;
            ds.Tables[1].PrimaryKey = null;
            if (ds.Tables.Count > 2) ds.Tables[2].PrimaryKey = null;

            // The detector is built on the clone before any rows are merged into it.
            Detector detector = new Detector(ds);

            // The hashes of every XML file are checked together before any file is read, and a
            // failed check aborts the whole import.
            var sss = xml_fns.Select(x => Sys.Data.GetMD5HashFromFile(x)).ToArray();
            if (!detector.CheckHash(sss))
                return null;

            foreach (var xml_fn in xml_fns)
            {
                // A fresh empty clone per file guarantees that Rows[0] of table 0 is this file's
                // header after mapping.
                var ds0 = ds.Clone();
                var ds2 = Ult.ReadXml(xml_fn);
                if (ds2 == null)
                {
                    // One unreadable file aborts everything, and rows merged from earlier files
                    // are lost with the local clone.
                    return null;
                }

                Mapping map = new Mapping(stt_rec, ma_ct, ds2, ds0);
                map.Map();
                // No header row after mapping means the file did not fit the expected layout.
                if (ds0.Tables[0].Rows.Count == 0)
                {
                    Ult.Msg.Show(21, "Dữ liệu mẫu không hợp lệ!");
                    return null;
                }

                // The file hash is the key that later ties line rows to their header row when
                // Calculate_PNF groups by hash_inv, so it is stamped on both.
                var hash_inv = Sys.Data.GetMD5HashFromFile(xml_fn);
                var tm1 = ds0.Tables[0].Rows[0];
                tm1["hash_inv"] = hash_inv;

                // Each line also copies its invoice's date, serial and number, so it stays
                // identifiable after the header rows are collapsed.
                foreach (DataRow r in ds0.Tables[1].Rows)
                {
                    r["hash_inv"] = hash_inv;
                    r["ngay_ct0"] = tm1["ngay_ct0"];
                    r["so_seri0"] = tm1["so_seri0"];
                    r["so_ct0"] = tm1["so_ct0"];
                }

                foreach (DataTable t0 in ds0.Tables)
                {
                    var t = ds.Tables[t0.TableName];
                    // Tables are matched by name, which is safe because ds0 is a clone of ds;
                    // MissingSchemaAction.Ignore drops any columns that mapping added beyond the
                    // shared schema.
                    t.Merge(t0, true, MissingSchemaAction.Ignore);
                }
            }
            
            DataTable tm = ds.Tables[0];
            if (tm.Rows.Count == 0) return null;
            // Every header row must carry the same supplier tax code; for example, files with
            // codes 0101 and 0202 are rejected, and a blank code counts as a distinct value.
            if (tm.Rows.Cast<DataRow>().Select(x => x["mst_inv"].ToString()).Distinct().Count() > 1)
            {
                Ult.Msg.Show(33, "Không thể import hóa đơn của 2 nhà cung cấp khác nhau!");
                return null;
            }

            if (!detector.CheckInvoice())
                return null;

            // Calculate_PNF converts totals on every header row, so it must run before those rows
            // are collapsed below.
            Calculate_PNF(ds);

            // Only l[0], the first stt_rec group, is written back; when all header rows share one
            // stt_rec, it is the sum over all files, so invoices with t_tt 100 and 250 give 350.
            var l = tm.Rows.Cast<DataRow>().GroupBy(x => x["stt_rec"]).Select(g => new
                {
                    t_tien2 = g.Sum(s => s["t_tien2"].ToDec()),
                    t_thue = g.Sum(s => s["t_thue"].ToDec()),
                    t_ck = g.Sum(s => s["t_ck"].ToDec()),
                    t_tien_nt2 = g.Sum(s => s["t_tien_nt2"].ToDec()),
                    t_thue_nt = g.Sum(s => s["t_thue_nt"].ToDec()),
                    t_ck_nt = g.Sum(s => s["t_ck_nt"].ToDec()),
                    t_tt = g.Sum(s => s["t_tt"].ToDec()),
                }).ToArray();

            // Rows are removed from the end, so the first file's header survives with its own
            // hash_inv and dates but receives the summed totals.
            while (tm.Rows.Count > 1)
                tm.Rows.RemoveAt(tm.Rows.Count - 1);
            DataRow r1 = tm.Rows[0];
            // Foreign and base totals are each set to their own sums.
            r1["t_tien_nt2"] = l[0].t_tien_nt2;
            r1["t_tien2"] = l[0].t_tien2;
            r1["t_thue_nt"] = l[0].t_thue_nt;
            r1["t_thue"] = l[0].t_thue;
            r1["t_ck_nt"] = l[0].t_ck_nt;
            r1["t_ck"] = l[0].t_ck;
            // t_tt_nt takes the same summed t_tt value; there is no separate foreign-currency sum
            // for it.
            r1["t_tt_nt"] = r1["t_tt"] = l[0].t_tt;

            DataTable dmvt = ds.Tables[1];

            if (tm.Columns.Contains("sua_tien"))
                r1["sua_tien"] = Detector.CheckSuatien(dmvt);

            detector.DetectVT();

            FrmInvPNF f = new FrmInvPNF();
            f.DataSource = ds;
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog returns null
            // before any line is changed or any file is uploaded.
            if (f.ShowDialog() != true) return null;

            // The list built from the lines table updates every line through UpdatePNF in both
            // branches below.
            var lsMadThis = Dmvt.GetListByVt(dmvt);
            // With M_AR_CK zero, discounts are folded into the line amounts: a discounted line
            // takes its after-discount amounts, its discount is zeroed and its price is
            // re-derived, so tien_sau_ck 900 with so_luong 3 gives gia2 300.
            if (Imex.M_AR_CK == 0 && ds.Tables.Count > 1)
            {
                if (tm.Columns.Contains("sua_thue"))
                    r1["sua_thue"] = 1;
                r1["co_ck"] = 0;

                var ma_nt1 = r1["ma_nt"].ToString().Trim();
                var dmvt1 = ds.Tables[1];
                foreach (DataRow r in dmvt1.Rows)
                {
                    lsMadThis.UpdatePNF(r);

                    var ck = r["ck"].ToDec();
                    // Lines without a discount keep the amounts and prices that Calculate_PNF gave
                    // them.
                    if (ck == 0)
                        continue;

                    r["tien_nt2"] = r["tien_sau_ck_nt"];
                    r["tien2"] = r["tien_sau_ck"];
                    r["ck_nt"] = r["ck"] = 0;

                    var so_luong = r["so_luong"].ToDec();
                    var tien_nt2 = r["tien_nt2"].ToDec();
                    var tien2 = r["tien2"].ToDec();

                    // With zero quantity the amounts are already replaced, but the prices are left
                    // as they were.
                    if (so_luong == 0)
                    {
                        // không thể tính được
                        continue;
                    }

                    if (so_luong != 0)
                    {
                        // In base currency both prices come from the base amount; otherwise the
                        // foreign price is rounded with M_ROUND_GIA_NT and the base price with
                        // M_ROUND_GIA.
                        if (ma_nt1 == StartupBase.M_MA_NT0)
                            r["gia2"] = r["gia_nt2"] = SysFunc.Round(tien2 / so_luong, Var.M_ROUND_GIA);
                        else
                        {
                            r["gia_nt2"] = SysFunc.Round(tien_nt2 / so_luong, Var.M_ROUND_GIA_NT);
                            r["gia2"] = SysFunc.Round(tien2 / so_luong, Var.M_ROUND_GIA);
                        }
                    }
                }
            }
            else
            {
                foreach (DataRow r in dmvt.Rows)
                    lsMadThis.UpdatePNF(r);
            }

            // Upload names are the text after the last underscore, so abc_hd01.xml becomes
            // hd01.xml; a path without an underscore is kept whole.
            var fns2 = filenames.Select(x => {
                var f2 = x.Split('_');
                return f2[f2.Length - 1];
            }).ToArray();

            // When UploadFiles returns null, doc_ids and doc_files are left unchanged.
            var doc = Smdmdoc.Doc.UploadFiles(stt_rec, ma_ct, filenames, fns2);
            if (doc != null)
            {
                r1["doc_ids"] = doc.Doc_Ids;
                r1["doc_files"] = doc.Doc_FileNames;
            }

            return ds;
        }

        /// <summary>
        /// Each column is added only when absent, so repeated calls add nothing; columns added
        /// without a type are string columns.
        /// </summary>
        static void AddColumn(DataSet ds)
        {
            var dmctu = ds.Tables[0];
            var dmvt = ds.Tables[1];
            if (!dmctu.Columns.Contains("ten_kh_inv"))
                dmctu.Columns.Add("ten_kh_inv");
            if (!dmctu.Columns.Contains("mst_inv"))
                dmctu.Columns.Add("mst_inv");
            if (!dmctu.Columns.Contains("hash_inv"))
                dmctu.Columns.Add("hash_inv");

            if (!dmvt.Columns.Contains("mst_inv"))
                dmvt.Columns.Add("mst_inv");
            if (!dmvt.Columns.Contains("dien_giaii"))
                dmvt.Columns.Add("dien_giaii");
            if (!dmvt.Columns.Contains("ma_vt_inv"))
                dmvt.Columns.Add("ma_vt_inv");
            if (!dmvt.Columns.Contains("ten_vt_inv"))
                dmvt.Columns.Add("ten_vt_inv");
            if (!dmvt.Columns.Contains("dvt_inv"))
                dmvt.Columns.Add("dvt_inv");
            if (!dmvt.Columns.Contains("vt_ton_kho"))
                dmvt.Columns.Add("vt_ton_kho");
            if (!dmvt.Columns.Contains("sua_tk_vt"))
                dmvt.Columns.Add("sua_tk_vt", typeof(int));
            if (!dmvt.Columns.Contains("dmvt_dvt"))
                dmvt.Columns.Add("dmvt_dvt");
            if (!dmvt.Columns.Contains("dmvt_dvt_hai"))
                dmvt.Columns.Add("dmvt_dvt_hai");

            if (!dmvt.Columns.Contains("tchat"))
                dmvt.Columns.Add("tchat");
            if (!dmvt.Columns.Contains("ma_thue_i"))
                dmvt.Columns.Add("ma_thue_i");
            if (!dmvt.Columns.Contains("tien_truoc_ck"))
                dmvt.Columns.Add("tien_truoc_ck", typeof(decimal));
            if (!dmvt.Columns.Contains("tt_nt"))
                dmvt.Columns.Add("tt_nt", typeof(decimal));
            if (!dmvt.Columns.Contains("tt"))
                dmvt.Columns.Add("tt", typeof(decimal));
            if (!dmvt.Columns.Contains("thue_suati"))
                dmvt.Columns.Add("thue_suati", typeof(decimal));
            if (!dmvt.Columns.Contains("gia_sau_ck_nt"))
                dmvt.Columns.Add("gia_sau_ck_nt", typeof(decimal));
            if (!dmvt.Columns.Contains("gia_sau_ck"))
                dmvt.Columns.Add("gia_sau_ck", typeof(decimal));
            if (!dmvt.Columns.Contains("tien_sau_ck_nt"))
                dmvt.Columns.Add("tien_sau_ck_nt", typeof(decimal));
            if (!dmvt.Columns.Contains("tien_sau_ck"))
                dmvt.Columns.Add("tien_sau_ck", typeof(decimal));

            if (!dmvt.Columns.Contains("gia_ton"))
                dmvt.Columns.Add("gia_ton", typeof(decimal));

            // hash
            if (!dmvt.Columns.Contains("hash_inv"))
                dmvt.Columns.Add("hash_inv");
            if (!dmvt.Columns.Contains("ngay_ct0"))
                dmvt.Columns.Add("ngay_ct0", typeof(DateTime));
            if (!dmvt.Columns.Contains("so_seri0"))
                dmvt.Columns.Add("so_seri0");
            if (!dmvt.Columns.Contains("so_ct0"))
                dmvt.Columns.Add("so_ct0");
        }

        /// <summary>
        /// Works on the merged set before the header rows are collapsed; it reads the currency,
        /// rate and tax code from header row 0 and applies them to all rows.
        /// </summary>
        static void Calculate_PNF(DataSet ds)
        {
            var dmctu = ds.Tables[0];
            var dmvt = ds.Tables[1];

            if (dmctu.Rows.Count == 0)
                return;

            DataRow r1 = dmctu.Rows[0];
            var mst_inv = r1["mst_inv"].ToString().Trim();
            r1["ma_so_thue"] = mst_inv;

            var ma_nt1 = r1["ma_nt"].ToString().Trim();
            // The invoice's own rate is kept in ty_giaf, and ty_gia is replaced by the rate that
            // Dmnt.GetRate returns for the currency and that rate.
            r1["ty_giaf"] = r1["ty_gia"];
            var ty_gia = r1["ty_gia"].ToDec();
            var ty_gia_m = Sys.Data.Dmnt.GetRate(ma_nt1, ty_gia);
            r1["ty_gia"] = ty_gia_m;

            // Invoice totals arrive in the invoice currency, so they move into the _nt columns and
            // base values are recomputed; for example, t_tien2 100 at rate 24000 gives t_tien_nt2
            // 100 and t_tien2 2400000, rounded with M_ROUND.
            foreach (DataRow r in dmctu.Rows)
            {
                r["ngay_ct"] = r["ngay_lct"] = r["ngay_ct0"];
                r["t_tien_nt2"] = r["t_tien2"];
                r["t_thue_nt"] = r["t_thue"];
                r["t_ck_nt"] = r["t_ck"];
                if (ma_nt1 != StartupBase.M_MA_NT0)
                {
                    r["t_tien2"] = SysFunc.Round(r["t_tien_nt2"].ToDec() * ty_gia_m, Var.M_ROUND);
                    r["t_thue"] = SysFunc.Round(r["t_thue_nt"].ToDec() * ty_gia_m, Var.M_ROUND);
                    r["t_ck"] = SysFunc.Round(r["t_ck_nt"].ToDec() * ty_gia_m, Var.M_ROUND);
                }
            }
            
            if (dmvt.Rows.Count == 0)
                return;

            // Lines whose tchat is in Detector.ds_tchat_ck are discount lines; they are removed
            // and co_ck is set, and AcceptChanges marks the remaining rows unchanged.
            DataRow[] dmvtCK = dmvt.Rows.Cast<DataRow>().Where(x => {
                if (Detector.ds_tchat_ck.Any(a => a == x["tchat"].ToString().Trim()))
                    return true;
                return false;
            }).ToArray();
            if (dmvtCK.Any())
            {
                r1["co_ck"] = 1;
                foreach (var x in dmvtCK)
                    dmvt.Rows.Remove(x);
                dmvt.AcceptChanges();
            }
            else
            {
                // Without discount lines, co_ck is still set when any line carries a positive ck.
                if (dmvt.Rows.Cast<DataRow>().Any(x => x["ck"].ToDec() > 0))
                    r1["co_ck"] = 1;
            }

            // Ult.Pb.Thue runs before the loop reads thue, thue_suati and ma_thue_i.
            Ult.Pb.Thue(ds);
            bool autoThue = false;
            foreach (DataRow r in dmvt.Rows)
            {
                r["mst_inv"] = mst_inv;
                r["gia_ton"] = 0;
                r["km_ck"] = "0";

                var so_luong = r["so_luong"].ToDec();
                var gia2 = r["gia2"].ToDec();
                var tien2 = r["tien2"].ToDec();
                var thue = r["thue"].ToDec();
                var thue_suati = r["thue_suati"].ToDec();
                r["tk_thue_i"] = Dmthue.GetTk_thue(r["ma_thue_i"].ToString().Trim());
                // A negative rate is stored as 0, but the local thue_suati keeps its sign so the
                // branch below zeroes the tax.
                r["thue_suati"] = thue_suati < 0 ? 0 : thue_suati;

                var ck = r["ck"].ToDec();

                var tien_truoc_ck = r["tien_truoc_ck"].ToDec();
                // If tien2 equals tien_truoc_ck minus ck, it held the net amount and is replaced
                // by the gross; for example, 1000 - 100 == 900 makes tien2 1000.
                if (tien_truoc_ck - ck == tien2)
                    r["tien2"] = tien2 = tien_truoc_ck;

                // A missing tax with a nonzero rate is computed on the net amount: tien2 1000, ck
                // 100 and rate 10 give thue 90, and autoThue triggers reconciliation later.
                if (thue_suati < 0)
                {
                    thue = 0;
                    r["thue_suati"] = 0;
                }
                else if (thue == 0 && thue_suati != 0)
                {
                    thue = (tien2 - ck) * thue_suati / 100;
                    autoThue = true;
                }

                // Variables without a trailing underscore keep the invoice-currency values before
                // any conversion; in base currency only the tax is rounded.
                var tien_sau_ck_ = tien2 - ck;
                var tien_sau_ck = tien_sau_ck_;
                var gia = gia2;
                var tien = tien2;
                var thue_ = thue;
                var ck_ = ck;
                if (ma_nt1 == StartupBase.M_MA_NT0)
                {
                    thue_ = thue = SysFunc.Round(thue, Var.M_ROUND);
                }
                else
                {
                    // In a foreign currency the tax is rounded with M_ROUND_NT first, then each
                    // base value is the foreign value times the rate, rounded with M_ROUND, and
                    // the base net is recomputed from the converted amounts.
                    thue_ = SysFunc.Round(thue, Var.M_ROUND_NT);

                    tien2 = SysFunc.Round(tien * ty_gia_m, Var.M_ROUND);
                    thue = SysFunc.Round(thue_ * ty_gia_m, Var.M_ROUND);
                    gia2 = SysFunc.Round(gia * ty_gia_m, Var.M_ROUND);
                    ck = SysFunc.Round(ck_ * ty_gia_m, Var.M_ROUND);
                    tien_sau_ck_ = tien2 - ck;
                }

                // The _nt columns get invoice-currency values and the others get base values; tt
                // in each currency is net plus tax.
                r["tien_nt2"] = tien;
                r["thue_nt"] = thue_;
                r["ck_nt"] = ck_;
                r["tien_sau_ck_nt"] = tien_sau_ck;
                r["gia_nt2"] = gia;
                r["tt_nt"] = tien_sau_ck + thue_;

                r["tien2"] = tien2;
                r["thue"] = thue;
                r["ck"] = ck;
                r["tien_sau_ck"] = tien_sau_ck_;
                r["gia2"] = gia2;
                r["tt"] = tien_sau_ck_ + thue;
            }

            // When any tax was computed rather than read, the summed line tax per invoice hash is
            // compared with that invoice's header totals.
            if (autoThue && dmvt.Rows.Cast<DataRow>().Any(x => x["thue_suati"].ToDec() >= 0))
            {
                // check compare

                var g1 = dmctu.Rows.Cast<DataRow>().GroupBy(g => g["hash_inv"]).Select(s => new
                {
                    hash_inv = s.Key.ToString(),
                    t_tien_nt2 = s.Sum(t => t["t_tien_nt2"].ToDec()),
                    t_tien2 = s.Sum(t => t["t_tien2"].ToDec()),
                    t_ck_nt = s.Sum(t => t["t_ck_nt"].ToDec()),
                    t_ck = s.Sum(t => t["t_ck"].ToDec()),
                    t_thue_nt = s.Sum(t => t["t_thue_nt"].ToDec()),
                    t_thue = s.Sum(t => t["t_thue"].ToDec()),
                }).ToArray();
                
                // Line sums are taken through DefaultView and grouped by hash_inv so that each
                // invoice's lines are compared with its own header.
                var g = ds.Tables[1].DefaultView.Cast<DataRowView>().GroupBy(a => a["hash_inv"]).Select(d => new
                {
                    hash_inv = d.Key.ToString(),
                    thue_nt = d.Sum(x => x["thue_nt"].ToDec()),
                    thue = d.Sum(x => x["thue"].ToDec()),
                    ck_nt = d.Sum(x => x["ck_nt"].ToDec()),
                    ck = d.Sum(x => x["ck"].ToDec()),
                }).ToArray();
                
                DataRow r2 = null;
                foreach (var pb in g)
                {
                    var pb1 = g1.FirstOrDefault(y => y.hash_inv == pb.hash_inv);
                    // An invoice whose line tax matches its header in both currencies is left
                    // untouched.
                    if (pb1.t_thue_nt == pb.thue_nt && pb1.t_thue == pb.thue)
                        continue;

                    if (dmctu.Columns.Contains("sua_thue"))
                        r1["sua_thue"] = 1;

                    // A zero header tax clears every line tax of that invoice and subtracts it
                    // from tt; otherwise the difference goes to the line with the largest base
                    // tax, so a header of 100 against lines summing to 99 adds 1 to that line's
                    // thue and tt.
                    if (pb1.t_thue == 0)
                    {
                        foreach (DataRow r in dmvt.Rows)
                        {
                            if (r["hash_inv"].ToString() != pb.hash_inv)
                                continue;

                            r["tt_nt"] = r["tt_nt"].ToDec() - r["thue_nt"].ToDec();
                            r["tt"] = r["tt"].ToDec() - r["thue"].ToDec();
                            r["thue_nt"] = r["thue"] = 0;
                        }
                    }
                    else
                    {
                        r2 = dmvt.Rows.Cast<DataRow>().Where(x => x["hash_inv"].ToString() == pb.hash_inv).OrderByDescending(a => a["thue"].ToDec()).FirstOrDefault();
                        if (r2 != null)
                        {
                            r2["thue_nt"] = r2["thue_nt"].ToDec() + (pb1.t_thue_nt - pb.thue_nt);
                            r2["thue"] = r2["thue"].ToDec() + (pb1.t_thue - pb.thue);
                            r2["tt_nt"] = r2["tt_nt"].ToDec() + (pb1.t_thue_nt - pb.thue_nt);
                            r2["tt"] = r2["tt"].ToDec() + (pb1.t_thue - pb.thue);
                        }
                    }

                    // For every mismatched invoice, the discount difference is added to its line
                    // with the largest ck, without changing tt.
                    r2 = dmvt.Rows.Cast<DataRow>().Where(x => x["hash_inv"].ToString() == pb.hash_inv).OrderByDescending(a => a["ck"].ToDec()).FirstOrDefault();
                    if (r2 != null)
                    {
                        r2["ck_nt"] = r2["ck_nt"].ToDec() + (pb1.t_ck_nt - pb.ck_nt);
                        r2["ck"] = r2["ck"].ToDec() + (pb1.t_ck - pb.ck);
                    }
                }
            }
        }
    }
}
