/*
 * Fills per-rate tax and amount totals on invoice header rows (Tables[0]) from their detail lines
 * (Tables[1]); a line belongs to a header when its trimmed key equals the header's trimmed
 * stt_rec. PrepareDataTax first borrows ma_ct from the shared dsSource0 by stt_rec and adds
 * zero-defaulted bucket columns. Then, for each header, it either copies the header total into one
 * rate bucket and recomputes and balances the line taxes, or, when IsNhieuts(ma_ct) holds,
 * rebuilds the header buckets from the lines as stored. PrepareDataTaxBeforeDiscount saves each
 * line's thue in thue_sau_ck_tmp and recomputes thue on tien alone where ck is nonzero; it reads
 * thue_suati, which PrepareDataTax adds. GetTinhChat maps a code by EInfo.Partner, and both
 * DataSet methods change the given DataSet in place and return that same instance.
 */
using EvleRia;
using DalnoLio;
using GarriLio;
using SysLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase
    {
        /// <summary>
        /// Expects Tables[0] to hold headers with stt_rec, ma_nt, thue_suat, t_thue and t_tien, and
        /// Tables[1] to hold lines with key. Steps run in a fixed order: fill ma_ct, add the bucket
        /// columns, fill the buckets per header, then drop ma_ct. The bucket code depends on the
        /// columns added before it.
        /// </summary>
        public static DataSet PrepareDataTax(DataSet ds, int st)
        {
            // Only the first table of dsSource0 is read, and it is never written; it supplies
            // ma_ct for each stt_rec so the per-header branch below can be chosen.
            DataSet dsSource = dsSource0;
            // ma_ct is a working column only; it is removed again just before the method returns.
            if (!ds.Tables[0].Columns.Contains("ma_ct"))
            {
                DataColumn dataColumn = new DataColumn("ma_ct", typeof(string));
                ds.Tables[0].Columns.Add(dataColumn);
            }
            // Every header is compared with every source row, and the first stt_rec match wins
            // because of the break. A header with no match keeps DBNull in ma_ct, which ToString
            // turns into an empty string when it is passed to IsNhieuts.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                for (int j = 0; j < dsSource.Tables[0].Rows.Count; j++)
                {
                    if (ds.Tables[0].Rows[i]["stt_rec"].ToString().Trim().Equals(dsSource.Tables[0].Rows[j]["stt_rec"].ToString().Trim()))
                    {
                        ds.Tables[0].Rows[i]["ma_ct"] = dsSource.Tables[0].Rows[j]["ma_ct"];
                        break;
                    }
                }
            }
            // Commits the ma_ct writes so that the later bucket writes start from unchanged rows.
            ds.AcceptChanges();
            // Each bucket column is added with DefaultValue 0, which also fills rows that already
            // exist. The branches below can then write only the buckets that apply and leave the
            // rest at zero. A column that is already present keeps whatever values it had.
            if (!ds.Tables[0].Columns.Contains("t_thuefree"))
            {
                DataColumn dataColumn = new DataColumn("t_thuefree", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue0"))
            {
                DataColumn dataColumn = new DataColumn("t_thue0", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue5"))
            {
                DataColumn dataColumn = new DataColumn("t_thue5", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue35"))
            {
                DataColumn dataColumn = new DataColumn("t_thue35", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue07"))
            {
                DataColumn dataColumn = new DataColumn("t_thue07", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue8"))
            {
                DataColumn dataColumn = new DataColumn("t_thue8", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue8_vnpt"))
            {
                DataColumn dataColumn = new DataColumn("t_thue8_vnpt", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue10_vnpt"))
            {
                DataColumn dataColumn = new DataColumn("t_thue10_vnpt", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            // thue_suati is added to the detail table, so it always exists from here on. Later
            // Contains checks on it therefore always pass, and the mixed-rate loop can read it
            // without a check.
            if (!ds.Tables[1].Columns.Contains("thue_suati"))
            {
                DataColumn dataColumn = new DataColumn("thue_suati", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[1].Columns.Add(dataColumn);
            }
            // The t_tien buckets mirror the t_thue buckets one for one, so an amount and its tax
            // always land in matching names.
            if (!ds.Tables[0].Columns.Contains("t_tienfree"))
            {
                DataColumn dataColumn = new DataColumn("t_tienfree", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien0"))
            {
                DataColumn dataColumn = new DataColumn("t_tien0", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien5"))
            {
                DataColumn dataColumn = new DataColumn("t_tien5", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien35"))
            {
                DataColumn dataColumn = new DataColumn("t_tien35", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien07"))
            {
                DataColumn dataColumn = new DataColumn("t_tien07", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien8"))
            {
                DataColumn dataColumn = new DataColumn("t_tien8", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien8_vnpt"))
            {
                DataColumn dataColumn = new DataColumn("t_tien8_vnpt", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien10_vnpt"))
            {
                DataColumn dataColumn = new DataColumn("t_tien10_vnpt", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[0].Columns.Add(dataColumn);
            }

            // Each header takes one of two paths. When IsNhieuts(ma_ct) is false, the header rate
            // and totals drive the lines. When it is true, the lines drive the header.
            for (int k = 0; k < ds.Tables[0].Rows.Count; k++)
            {
                string ma_nt = ds.Tables[0].Rows[k]["ma_nt"].ToString().Trim();
                string ma_ct = ds.Tables[0].Rows[k]["ma_ct"].ToString().Trim();
                string stt_rec = ds.Tables[0].Rows[k]["stt_rec"].ToString().Trim();
                // In this path the header's single thue_suat is spread onto every one of its
                // lines, and the header's own t_thue and t_tien are copied unchanged into one
                // bucket.
                if (!IsNhieuts(ma_ct))
                {
                    decimal thue_suat = Sys.Data.ToDec(ds.Tables[0].Rows[k]["thue_suat"]);
                    // When M_TACHGOP_3507 is 0, 3.5 is merged into the 5 bucket and 7 is merged
                    // with 10. Any other value gives 3.5 and 7 buckets of their own (t_thue35,
                    // t_thue07). For example, with a rate of 3.5 the tax lands in t_thue5 in the
                    // first mode and in t_thue35 in the second.
                    if (M_TACHGOP_3507 == 0)
                    {
                        if (thue_suat == decimal.Zero)
                        {
                            ds.Tables[0].Rows[k]["t_thue0"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien0"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 5 || thue_suat == 3.5m)
                        {
                            ds.Tables[0].Rows[k]["t_thue5"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien5"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 8)
                        {
                            // A rate of 8 fills both t_thue8 and t_thue8_vnpt with the same
                            // amounts.
                            ds.Tables[0].Rows[k]["t_thue8"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien8"] = ds.Tables[0].Rows[k]["t_tien"];
                            ds.Tables[0].Rows[k]["t_thue8_vnpt"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien8_vnpt"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 10 || thue_suat == 7)
                        {
                            // Rates 10 and 7 also go into t_thue8 and t_tien8, and additionally
                            // into t_thue10_vnpt and t_tien10_vnpt. So t_thue8 alone does not tell
                            // 8 apart from 10 or 7; the _vnpt pair does.
                            ds.Tables[0].Rows[k]["t_thue8"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien8"] = ds.Tables[0].Rows[k]["t_tien"];
                            ds.Tables[0].Rows[k]["t_thue10_vnpt"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien10_vnpt"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else
                        {
                            // Every rate not matched above, including -1 and -2, goes into the
                            // free bucket.
                            ds.Tables[0].Rows[k]["t_thuefree"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tienfree"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                    }
                    else
                    {
                        // Separate mode: each of 0, 3.5, 5, 7, 8 and 10 is tested on its own.
                        if (thue_suat == decimal.Zero)
                        {
                            ds.Tables[0].Rows[k]["t_thue0"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien0"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 3.5m)
                        {
                            ds.Tables[0].Rows[k]["t_thue35"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien35"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 5)
                        {
                            ds.Tables[0].Rows[k]["t_thue5"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien5"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 7)
                        {
                            ds.Tables[0].Rows[k]["t_thue07"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien07"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 8)
                        {
                            ds.Tables[0].Rows[k]["t_thue8"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien8"] = ds.Tables[0].Rows[k]["t_tien"];
                            ds.Tables[0].Rows[k]["t_thue8_vnpt"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien8_vnpt"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else if (thue_suat == 10 || thue_suat == 7)
                        {
                            // A rate of 7 is already taken by the t_thue07 branch above, so only
                            // 10 reaches this branch.
                            ds.Tables[0].Rows[k]["t_thue8"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien8"] = ds.Tables[0].Rows[k]["t_tien"];
                            ds.Tables[0].Rows[k]["t_thue10_vnpt"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tien10_vnpt"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                        else
                        {
                            ds.Tables[0].Rows[k]["t_thuefree"] = ds.Tables[0].Rows[k]["t_thue"];
                            ds.Tables[0].Rows[k]["t_tienfree"] = ds.Tables[0].Rows[k]["t_tien"];
                        }
                    }

                    // Walks every detail line of this header, gives it the header rate and
                    // recomputes its tax from its own tien and ck.
                    int j = 0;
                    while (j < ds.Tables[1].Rows.Count)
                    {
                        // Matching uses trimmed keys on both sides, the same test used by the copy
                        // and write-back steps further down.
                        if (!stt_rec.Equals(ds.Tables[1].Rows[j]["key"].ToString().Trim()))
                        {
                            j++;
                            continue;
                        }

                        if (ds.Tables[1].Columns.Contains("thue_suati"))
                        {
                            // Overwrites whatever rate the line had, so all lines of a single-rate
                            // invoice end up with the header's rate.
                            ds.Tables[1].Rows[j]["thue_suati"] = thue_suat;
                        }

                        if (ds.Tables[1].Columns.Contains("thue"))
                        {
                            decimal tien = 0m;
                            decimal ck = 0m;
                            decimal thue = 0m;
                            // Rounding precision is read for each line. int.Parse throws if the
                            // system variable is not integer text.
                            int round = int.Parse(SysObj.GetSysVar("M_ROUND").ToString().Trim());
                            // Foreign-currency invoices use M_ROUND_NT, but only when
                            // M_RELEASED_FC is "1"; otherwise M_ROUND applies to them too.
                            if ((BaseCurrencyCode != ma_nt) && M_RELEASED_FC == "1") round = int.Parse(SysObj.GetSysVar("M_ROUND_NT").ToString().Trim());
                            // A missing tien or ck column, or text that does not parse, leaves the
                            // value at 0.
                            if (ds.Tables[1].Columns.Contains("tien"))
                                decimal.TryParse(ds.Tables[1].Rows[j]["tien"].ToString(), out tien);
                            if (ds.Tables[1].Columns.Contains("ck"))
                                decimal.TryParse(ds.Tables[1].Rows[j]["ck"].ToString(), out ck);
                            // Tax is charged on the amount after discount. Example: tien 1000, ck
                            // 100, rate 10 gives 900 × 0.10 = 90, which is then passed to
                            // SysFunc.Round with the chosen precision.
                            thue = SysFunc.Round((tien - ck) * (thue_suat / 100), round);
                            // Rates -1 and -2 always produce zero tax; without this they would
                            // yield a negative tax.
                            if (thue_suat == -1m || thue_suat == -2m) thue = decimal.Zero;
                            // For partner 5, a line with a nonzero km_ck gets zero tax and a line
                            // rate of 0, overriding the header rate written above.
                            if (EInfo.Partner == 5)
                            {
                                if (ds.Tables[1].Columns.Contains("km_ck"))
                                {
                                    decimal kmck = 0m;
                                    decimal.TryParse(ds.Tables[1].Rows[j]["km_ck"].ToString().Trim(), out kmck);
                                    if (kmck != decimal.Zero)
                                    {
                                        thue = decimal.Zero;
                                        ds.Tables[1].Rows[j]["thue_suati"] = 0;
                                    }
                                }
                            }

                            // Written only when the detail table has a thue column; without one
                            // the line keeps just the new rate.
                            ds.Tables[1].Rows[j]["thue"] = thue;
                        }

                        j++;
                    }

                    // Commits the recomputed lines before they are copied out, so the copy below
                    // starts with no pending changes.
                    ds.Tables[1].AcceptChanges();
                    // Balancing against the header total runs for every partner except 5. For
                    // partner 5 the rounded line taxes may not add up to t_thue.
                    if (EInfo.Partner != 5)
                    {
                        // key is trimmed here as in the loop above, so every row recalculated
                        // above is included in the copy.
                        DataTable invLines = ds.Tables[1].Clone();
                        (from x in ds.Tables[1].AsEnumerable()
                         where x["key"].ToString().Trim() == stt_rec
                         select x).CopyToDataTable(invLines, LoadOption.PreserveChanges);
                        // headerTax is the header tax total and lineTaxSum the sum of the recalculated
                        // line taxes. Any gap between them comes from rounding each line separately.
                        decimal headerTax = Sys.Data.ToDec(ds.Tables[0].Rows[k]["t_thue"]);
                        decimal lineTaxSum = decimal.Zero;
                        // A line tax that does not parse counts as 0 in the sum.
                        for (int l = 0; l < invLines.Rows.Count; l++)
                        {
                            decimal lineTax = 0m;
                            decimal.TryParse(invLines.Rows[l]["thue"].ToString(), out lineTax);
                            lineTaxSum += lineTax;
                        }

                        // The whole difference goes onto the last detail line, so the line taxes
                        // add up exactly to t_thue. Example: header 100, lines 33 + 33 + 33 = 99,
                        // so the last line becomes 34. An invoice without detail lines is left
                        // as it is.
                        if (headerTax != lineTaxSum && invLines.Rows.Count > 0)
                        {
                            decimal lastLineTax = 0m;
                            decimal.TryParse(invLines.Rows[invLines.Rows.Count - 1]["thue"].ToString(), out lastLineTax);
                            invLines.Rows[invLines.Rows.Count - 1]["thue"] = lastLineTax + (headerTax - lineTaxSum);
                        }

                        // The adjusted copy is committed before its values are moved back into the
                        // real detail table.
                        invLines.AcceptChanges();
                        // Write-back relies on order: invLines was filled by a where-filter in
                        // table order, so the m-th matching row of Tables[1] gets the m-th copied
                        // value. Only the last line can differ from what is already there.
                        int m = 0;
                        for (int r = 0; r < ds.Tables[1].Rows.Count && m < invLines.Rows.Count; r++)
                        {
                            if (stt_rec.Equals(ds.Tables[1].Rows[r]["key"].ToString().Trim()))
                            {
                                ds.Tables[1].Rows[r]["thue"] = invLines.Rows[m]["thue"];
                                m++;
                            }
                        }
                    }
                }
                else
                {
                    // In this path the line taxes are used as stored, without recomputation, and
                    // the header buckets are built from them.
                    decimal thue_suat = Sys.Data.ToDec(ds.Tables[0].Rows[k]["thue_suat"]);
                    DataTable invLines = ds.Tables[1].Clone();
                    (from x in ds.Tables[1].AsEnumerable()
                     where x["key"].ToString().Trim() == stt_rec
                     select x).CopyToDataTable(invLines, LoadOption.PreserveChanges);
                    // sameRate stays true only when every detail line has the header's rate. In that
                    // case a single bucket is filled from line sums. Otherwise each line is spread
                    // by its own rate.
                    bool sameRate = true;
                    // An invoice with no lines leaves sameRate true. A line whose rate text does
                    // not parse counts as 0, so it breaks sameRate unless the header rate is 0.
                    for (int n = 0; n < invLines.Rows.Count; n++)
                    {
                        if (invLines.Columns.Contains("thue_suati"))
                        {
                            decimal thue_suati = 0m;
                            decimal.TryParse(invLines.Rows[n]["thue_suati"].ToString().Trim(), out thue_suati);
                            if (thue_suat != thue_suati)
                            {
                                sameRate = false;
                                break;
                            }
                        }
                    }

                    if (sameRate)
                    {
                        // Writes back the same rate that was read, so thue_suat itself does not
                        // change.
                        ds.Tables[0].Rows[k]["thue_suat"] = thue_suat;
                        // Sum over decimal? skips nulls and returns 0 for no rows, so .Value below
                        // does not throw. Field<decimal?> does require thue and tien to be decimal
                        // columns.
                        decimal? sumThue = (from p in ds.Tables[1].AsEnumerable()
                                         where p["key"].ToString().Trim() == stt_rec
                                         select p).Sum((DataRow p) => p.Field<decimal?>("thue"));
                        decimal? sumTien = (from p in ds.Tables[1].AsEnumerable()
                                         where p["key"].ToString().Trim() == stt_rec
                                         select p).Sum((DataRow p) => p.Field<decimal?>("tien"));
                        decimal sumCk = 0m;
                        // Header t_tien becomes the line tien minus ck. ck is subtracted only when
                        // M_IN_TIEN_HANG is "1" and Partner is not 4. The per-rate t_tien buckets
                        // below still use the gross sum sumTien.
                        if (EInfo.Partner != 4 && SysObj.GetOption("M_IN_TIEN_HANG").ToString().Trim()
                            .Equals("1"))
                            sumCk = (from p in ds.Tables[1].AsEnumerable()
                                      where p["key"].ToString().Trim() == stt_rec
                                      select p).Sum((DataRow p) => p.Field<decimal?>("ck")).Value;
                        // The header totals are replaced by the line sums. Example: two lines with
                        // tien 600 and 400, ck 50 in total, and the option on give t_tien 950,
                        // while the rate bucket below gets 1000.
                        ds.Tables[0].Rows[k]["t_thue"] = sumThue.Value;
                        ds.Tables[0].Rows[k]["t_tien"] = sumTien.Value - sumCk;
                        // Same bucket mapping as in the first path, but filled from the line sums
                        // instead of the header's own totals.
                        if (M_TACHGOP_3507 == 0)
                        {
                            if (thue_suat == decimal.Zero)
                            {
                                ds.Tables[0].Rows[k]["t_thue0"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien0"] = sumTien.Value;
                            }
                            else if (thue_suat == 5 || thue_suat == 3.5m)
                            {
                                ds.Tables[0].Rows[k]["t_thue5"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien5"] = sumTien.Value;
                            }
                            else if (thue_suat == 8)
                            {
                                ds.Tables[0].Rows[k]["t_thue8"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien8"] = sumTien.Value;
                                ds.Tables[0].Rows[k]["t_thue8_vnpt"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien8_vnpt"] = sumTien.Value;
                            }
                            else if (thue_suat == 10 || thue_suat == 7)
                            {
                                ds.Tables[0].Rows[k]["t_thue8"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien8"] = sumTien.Value;
                                ds.Tables[0].Rows[k]["t_thue10_vnpt"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien10_vnpt"] = sumTien.Value;
                            }
                            else
                            {
                                ds.Tables[0].Rows[k]["t_thuefree"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tienfree"] = sumTien.Value;
                            }
                        }
                        else
                        {
                            // Separate mode here tests 10 alone in its last named branch; a rate
                            // of 7 goes to t_thue07.
                            if (thue_suat == decimal.Zero)
                            {
                                ds.Tables[0].Rows[k]["t_thue0"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien0"] = sumTien.Value;
                            }
                            else if (thue_suat == 3.5m)
                            {
                                ds.Tables[0].Rows[k]["t_thue35"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien35"] = sumTien.Value;
                            }
                            else if (thue_suat == 5)
                            {
                                ds.Tables[0].Rows[k]["t_thue5"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien5"] = sumTien.Value;
                            }
                            else if (thue_suat == 7)
                            {
                                ds.Tables[0].Rows[k]["t_thue07"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien07"] = sumTien.Value;
                            }
                            else if (thue_suat == 8)
                            {
                                ds.Tables[0].Rows[k]["t_thue8"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien8"] = sumTien.Value;
                                ds.Tables[0].Rows[k]["t_thue8_vnpt"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien8_vnpt"] = sumTien.Value;
                            }
                            else if (thue_suat == 10)
                            {
                                ds.Tables[0].Rows[k]["t_thue8"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien8"] = sumTien.Value;
                                ds.Tables[0].Rows[k]["t_thue10_vnpt"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tien10_vnpt"] = sumTien.Value;
                            }
                            else
                            {
                                ds.Tables[0].Rows[k]["t_thuefree"] = sumThue.Value;
                                ds.Tables[0].Rows[k]["t_tienfree"] = sumTien.Value;
                            }
                        }
                    }
                    else
                    {
                        // Mixed rates: sixteen running totals start at zero, and all sixteen are
                        // written back afterwards. Any earlier bucket values on the header are
                        // therefore replaced. Header t_thue and t_tien are not touched in this
                        // case.
                        decimal t_thue0 = decimal.Zero;
                        decimal t_thue5 = decimal.Zero;
                        decimal t_thue35 = decimal.Zero;
                        decimal t_thue07 = decimal.Zero;
                        decimal t_thue8 = decimal.Zero;
                        decimal t_thue8_vnpt = decimal.Zero;
                        decimal t_thue10_vnpt = decimal.Zero;
                        decimal t_thuefree = decimal.Zero;
                        decimal t_tien0 = decimal.Zero;
                        decimal t_tien5 = decimal.Zero;
                        decimal t_tien35 = decimal.Zero;
                        decimal t_tien07 = decimal.Zero;
                        decimal t_tien8 = decimal.Zero;
                        decimal t_tien8_vnpt = decimal.Zero;
                        decimal t_tien10_vnpt = decimal.Zero;
                        decimal t_tienfree = decimal.Zero;
                        for (int n = 0; n < invLines.Rows.Count; n++)
                        {
                            // Values that fail to parse count as 0. thue and tien are read without
                            // a Contains check, so both columns must exist in the detail table.
                            decimal thue_suati = 0m;
                            decimal.TryParse(invLines.Rows[n]["thue_suati"].ToString().Trim(), out thue_suati);
                            decimal thue = 0m;
                            decimal.TryParse(invLines.Rows[n]["thue"].ToString().Trim(), out thue);
                            decimal tien = 0m;
                            decimal.TryParse(invLines.Rows[n]["tien"].ToString().Trim(), out tien);
                            decimal ck = 0m;
                            // Discount is subtracted from the per-rate amounts only for partner 1;
                            // for other partners the buckets hold gross tien.
                            if (EInfo.Partner == 1)
                                decimal.TryParse(invLines.Rows[n]["ck"].ToString().Trim(), out ck);
                            // Merged mode maps rates as above and then uses continue, so the
                            // separate-mode mapping below runs only when M_TACHGOP_3507 is
                            // nonzero.
                            if (M_TACHGOP_3507 == 0)
                            {
                                if (thue_suati == decimal.Zero)
                                {
                                    t_thue0 += thue;
                                    t_tien0 += tien - ck;
                                }
                                else if (thue_suati == 5 || thue_suati == 3.5m)
                                {
                                    t_thue5 += thue;
                                    t_tien5 += tien - ck;
                                }
                                else if (thue_suati == 8)
                                {
                                    t_thue8 += thue;
                                    t_tien8 += tien - ck;
                                    t_thue8_vnpt += thue;
                                    t_tien8_vnpt += tien - ck;
                                }
                                else if (thue_suati == 10 || thue_suati == 7)
                                {
                                    t_thue8 += thue;
                                    t_tien8 += tien - ck;
                                    t_thue10_vnpt += thue;
                                    t_tien10_vnpt += tien - ck;
                                }
                                else
                                {
                                    t_thuefree += thue;
                                    t_tienfree += tien - ck;
                                }

                                continue;
                            }

                            // Example in separate mode: a line at 5 with tien 200 and thue 10 plus
                            // a line at 10 with tien 300 and thue 30 give t_tien5 200 and t_thue5
                            // 10, and 300 and 30 in both t_tien8/t_thue8 and
                            // t_tien10_vnpt/t_thue10_vnpt.
                            if (thue_suati == decimal.Zero)
                            {
                                t_thue0 += thue;
                                t_tien0 += tien - ck;
                            }
                            else if (thue_suati == 3.5m)
                            {
                                t_thue35 += thue;
                                t_tien35 += tien - ck;
                            }
                            else if (thue_suati == 5)
                            {
                                t_thue5 += thue;
                                t_tien5 += tien - ck;
                            }
                            else if (thue_suati == 7)
                            {
                                t_thue07 += thue;
                                t_tien07 += tien - ck;
                            }
                            else if (thue_suati == 8)
                            {
                                t_thue8 += thue;
                                t_tien8 += tien - ck;
                                t_thue8_vnpt += thue;
                                t_tien8_vnpt += tien - ck;
                            }
                            else if (thue_suati == 10)
                            {
                                t_thue8 += thue;
                                t_tien8 += tien - ck;
                                t_thue10_vnpt += thue;
                                t_tien10_vnpt += tien - ck;
                            }
                            else
                            {
                                t_thuefree += thue;
                                t_tienfree += tien - ck;
                            }
                        }

                        // Every bucket is assigned, including those left at zero, so no value from
                        // an earlier pass survives on this header.
                        ds.Tables[0].Rows[k]["t_thue0"] = t_thue0;
                        ds.Tables[0].Rows[k]["t_thue5"] = t_thue5;
                        ds.Tables[0].Rows[k]["t_thue35"] = t_thue35;
                        ds.Tables[0].Rows[k]["t_thue07"] = t_thue07;
                        ds.Tables[0].Rows[k]["t_thue8"] = t_thue8;
                        ds.Tables[0].Rows[k]["t_thue8_vnpt"] = t_thue8_vnpt;
                        ds.Tables[0].Rows[k]["t_thue10_vnpt"] = t_thue10_vnpt;
                        ds.Tables[0].Rows[k]["t_thuefree"] = t_thuefree;
                        ds.Tables[0].Rows[k]["t_tien0"] = t_tien0;
                        ds.Tables[0].Rows[k]["t_tien5"] = t_tien5;
                        ds.Tables[0].Rows[k]["t_tien35"] = t_tien35;
                        ds.Tables[0].Rows[k]["t_tien07"] = t_tien07;
                        ds.Tables[0].Rows[k]["t_tien8"] = t_tien8;
                        ds.Tables[0].Rows[k]["t_tien8_vnpt"] = t_tien8_vnpt;
                        ds.Tables[0].Rows[k]["t_tien10_vnpt"] = t_tien10_vnpt;
                        ds.Tables[0].Rows[k]["t_tienfree"] = t_tienfree;
                    }
                }
            }

            // ma_ct is dropped unconditionally, so a ma_ct column that came in with the caller's
            // data is removed as well.
            ds.Tables[0].Columns.Remove("ma_ct");
            // Commits all header and line edits, so the returned DataSet reports no pending
            // changes.
            ds.AcceptChanges();
            return ds;
        }

        /// <summary>
        /// Maps a code according to EInfo.Partner. Partners 4 and 5 get the input back unchanged.
        /// Partner 1 gets "1"→"0", "2"→"1", "3"→"2" and "4"→"4".
        /// </summary>
        public static string GetTinhChat(string tchat)
        {
            // Any other partner, and any partner-1 code outside "1" to "4", yields the empty
            // string.
            string result = "";
            if (EInfo.Partner == 4 || EInfo.Partner == 5)
                result = tchat;
            if (EInfo.Partner == 1)
            {
                switch (tchat)
                {
                    case "1":
                        result = "0";
                        break;
                    case "2":
                        result = "1";
                        break;
                    case "3":
                        result = "2";
                        break;
                    case "4":
                        result = "4";
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Changes the given DataSet in place and returns it. Every detail line it handles must
        /// have a non-null decimal thue_suati and a decimal tien, or the casts below throw.
        /// </summary>
        public static DataSet PrepareDataTaxBeforeDiscount(DataSet ds)
        {
            // The working column starts at 0 on every existing line, so lines that are skipped
            // below keep 0 there.
            if (!ds.Tables[1].Columns.Contains("thue_sau_ck_tmp"))
            {
                DataColumn dataColumn = new DataColumn("thue_sau_ck_tmp", typeof(decimal));
                dataColumn.DefaultValue = 0;
                ds.Tables[1].Columns.Add(dataColumn);
            }

            // Headers are matched to lines by trimmed stt_rec against trimmed key, the same link
            // used by PrepareDataTax.
            foreach (DataRow headerRow in ds.Tables[0].Rows)
            {
                // Takes the three characters after the first one of the trimmed stt_rec. Substring
                // throws if the trimmed value is shorter than four characters.
                string tmps = headerRow["stt_rec"].ToString().Trim().Substring(1, 3);
                string key = headerRow["stt_rec"].ToString().Trim();
                // Lines of a header are left untouched when IsNhieuts accepts that fragment and
                // M_THEM_CK_HDDT is "1".
                if (IsNhieuts(tmps) && M_THEM_CK_HDDT.Equals("1"))
                {
                    continue;
                }

                foreach (DataRow lineRow in ds.Tables[1].Rows)
                {
                    if (!lineRow["key"].ToString().Trim().Equals(key))
                    {
                        continue;
                    }

                    // Same precision choice as in PrepareDataTax: M_ROUND_NT for a foreign
                    // currency when M_RELEASED_FC is "1", otherwise M_ROUND.
                    string name = "M_ROUND";
                    if (BaseCurrencyCode != headerRow["ma_nt"].ToString().Trim() && M_RELEASED_FC == "1")
                        name = "M_ROUND_NT";
                    int round = int.Parse(SysObj.GetSysVar(name).ToString().Trim());
                    // Rates -1 and -2 are treated as 0 here, so such lines get zero tax if they
                    // are recomputed.
                    decimal thue_suati = (decimal)lineRow["thue_suati"];
                    if (thue_suati == -1m || thue_suati == -2m) thue_suati = decimal.Zero;
                    decimal ck = 0m;
                    decimal.TryParse(lineRow["ck"].ToString(), out ck);
                    // The current thue is saved before it may be overwritten, so thue_sau_ck_tmp
                    // holds the tax as it stood on entry.
                    lineRow["thue_sau_ck_tmp"] = lineRow["thue"];
                    // Only lines with a nonzero ck are recomputed, and on tien alone, without
                    // subtracting ck. Example: tien 1000, ck 100, rate 10 gives thue 100, while
                    // thue_sau_ck_tmp keeps the earlier value, such as 90.
                    if (ck != decimal.Zero)
                        lineRow["thue"] = SysFunc.Round((decimal)lineRow["tien"] * (thue_suati / 100), round);
                }
            }

            // Commits the line edits; the header table is not changed by this method.
            ds.Tables[1].AcceptChanges();
            return ds;
        }
    }
}
