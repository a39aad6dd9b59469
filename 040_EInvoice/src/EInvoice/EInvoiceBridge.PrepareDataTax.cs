/*
 * Fills per-tax-rate tax and amount totals on each invoice header in a two-table DataSet and
 * adjusts the line-level tax to match. Table 0 holds one row per invoice and table 1 holds its
 * lines, linked by header stt_rec equal to line key. PrepareDataTax first copies a document code
 * from dsSource0 onto each header and adds any missing bucket columns. It then takes one of two
 * paths depending on IsNhieuts: a header-rate path that recomputes line tax, or a line-rate path
 * that sums the lines into the buckets. PrepareDataTaxBeforeDiscount separately recomputes tax on
 * the pre-discount amount for lines that carry a discount.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using DalnoLio;
using GarriLio;
using EvleRia;
using SysLib;

namespace EInvoice
{
    public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
    {
        /// <summary>
        /// Changes ds in place and returns the same instance. Afterwards every header has decimal
        /// bucket columns t_thue* and t_tien*, and every line has thue_suati. The temporary ma_ct
        /// column is removed before returning.
        /// </summary>
        public static DataSet PrepareDataTax(DataSet ds, int st)
        {
            // dsSource0 is shared class state and must already hold a table 0 with stt_rec and
            // ma_ct. It is read here but never changed.
            DataSet dsSource = dsSource0;

            // ma_ct is added only for the routing below and is removed again at the end, so
            // callers never see it unless it was already present.
            if (!ds.Tables[0].Columns.Contains("ma_ct"))
            {
                DataColumn col = new DataColumn("ma_ct", typeof(string));
                ds.Tables[0].Columns.Add(col);
            }

            // Nested scan: for each header, the first source row whose trimmed stt_rec matches
            // supplies ma_ct, and the break stops the search there. A header with no match keeps a
            // null ma_ct, which reads as an empty string further down.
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

            // Commits the ma_ct copy so that the later bucket edits start from an unchanged row
            // state.
            ds.AcceptChanges();

            // Each bucket column is decimal with default 0. Rows that get no assignment below
            // therefore read 0 rather than DBNull. The _vnpt columns duplicate the 8 and 10
            // figures as separate fields.
            if (!ds.Tables[0].Columns.Contains("t_thuefree"))
            {
                DataColumn col = new DataColumn("t_thuefree", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue0"))
            {
                DataColumn col = new DataColumn("t_thue0", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue5"))
            {
                DataColumn col = new DataColumn("t_thue5", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue35"))
            {
                DataColumn col = new DataColumn("t_thue35", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue07"))
            {
                DataColumn col = new DataColumn("t_thue07", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue8"))
            {
                DataColumn col = new DataColumn("t_thue8", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue8_vnpt"))
            {
                DataColumn col = new DataColumn("t_thue8_vnpt", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_thue10_vnpt"))
            {
                DataColumn col = new DataColumn("t_thue10_vnpt", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }

            // thue_suati lives on the line table and receives the tax rate used for each line.
            if (!ds.Tables[1].Columns.Contains("thue_suati"))
            {
                DataColumn col = new DataColumn("thue_suati", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[1].Columns.Add(col);
            }
            // The amount buckets t_tien* mirror the tax buckets t_thue* one for one. Every branch
            // below writes a matching pair.
            if (!ds.Tables[0].Columns.Contains("t_tienfree"))
            {
                DataColumn col = new DataColumn("t_tienfree", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien0"))
            {
                DataColumn col = new DataColumn("t_tien0", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien5"))
            {
                DataColumn col = new DataColumn("t_tien5", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien35"))
            {
                DataColumn col = new DataColumn("t_tien35", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien07"))
            {
                DataColumn col = new DataColumn("t_tien07", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien8"))
            {
                DataColumn col = new DataColumn("t_tien8", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien8_vnpt"))
            {
                DataColumn col = new DataColumn("t_tien8_vnpt", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            if (!ds.Tables[0].Columns.Contains("t_tien10_vnpt"))
            {
                DataColumn col = new DataColumn("t_tien10_vnpt", typeof(decimal));
                col.DefaultValue = 0;
                ds.Tables[0].Columns.Add(col);
            }
            // Each header is processed on its own. The lines are selected by comparing the
            // header's trimmed stt_rec with each line's trimmed key.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                var ma_nt = ds.Tables[0].Rows[i]["ma_nt"].ToString().Trim();
                var ma_ct = ds.Tables[0].Rows[i]["ma_ct"].ToString().Trim();
                var stt_rec = ds.Tables[0].Rows[i]["stt_rec"].ToString().Trim();
                // When IsNhieuts is false for the header's ma_ct, the single header rate drives
                // everything: the whole invoice goes into one bucket and line tax is recomputed
                // from that rate. Otherwise the lines' own rates are used.
                if (!IsNhieuts(ma_ct))
                {
                    var thue_suat = 0m;
                    thue_suat = DalnoLio.Sys.Data.ToDec(ds.Tables[0].Rows[i]["thue_suat"]);
                    // M_TACHGOP_3507 equal to 0 merges rates. 3.5 shares the 5 bucket, and 7
                    // shares the 10 path. Any other value gives 3.5 and 7 their own t_*35 and
                    // t_*07 buckets.
                    if (M_TACHGOP_3507.Equals(0))
                    {
                        // Exact decimal comparison against the header rate. A rate outside the
                        // listed values, such as -1 or -2, goes to the free bucket.
                        if (thue_suat == 0)
                        {
                            ds.Tables[0].Rows[i]["t_thue0"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien0"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 5 || thue_suat == 3.5m)
                        {
                            ds.Tables[0].Rows[i]["t_thue5"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien5"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 8)
                        {
                            // Rate 8 fills both t_*8 and the t_*8_vnpt copy with the header's own
                            // t_thue and t_tien.
                            ds.Tables[0].Rows[i]["t_thue8"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien8"] = ds.Tables[0].Rows[i]["t_tien"];

                            ds.Tables[0].Rows[i]["t_thue8_vnpt"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien8_vnpt"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 10 || thue_suat == 7)
                        {
                            // Rates 10 and 7 write t_*8 as well as t_*10_vnpt, so t_*8 carries
                            // both the 8 and the 10 groups.
                            ds.Tables[0].Rows[i]["t_thue8"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien8"] = ds.Tables[0].Rows[i]["t_tien"];

                            ds.Tables[0].Rows[i]["t_thue10_vnpt"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien10_vnpt"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else
                        {
                            ds.Tables[0].Rows[i]["t_thuefree"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tienfree"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                    }
                    else
                    {
                        // Split mode follows the same routing except that 3.5 and 7 land in their
                        // own columns.
                        if (thue_suat == 0)
                        {
                            ds.Tables[0].Rows[i]["t_thue0"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien0"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 3.5m)
                        {
                            ds.Tables[0].Rows[i]["t_thue35"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien35"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 5)
                        {
                            ds.Tables[0].Rows[i]["t_thue5"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien5"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 7)
                        {
                            ds.Tables[0].Rows[i]["t_thue07"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien07"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 8)
                        {
                            ds.Tables[0].Rows[i]["t_thue8"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien8"] = ds.Tables[0].Rows[i]["t_tien"];

                            ds.Tables[0].Rows[i]["t_thue8_vnpt"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien8_vnpt"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else if (thue_suat == 10)
                        {
                            // As in merged mode, rate 10 fills both t_*8 and t_*10_vnpt.
                            ds.Tables[0].Rows[i]["t_thue8"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien8"] = ds.Tables[0].Rows[i]["t_tien"];

                            ds.Tables[0].Rows[i]["t_thue10_vnpt"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tien10_vnpt"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                        else
                        {
                            ds.Tables[0].Rows[i]["t_thuefree"] = ds.Tables[0].Rows[i]["t_thue"];
                            ds.Tables[0].Rows[i]["t_tienfree"] = ds.Tables[0].Rows[i]["t_tien"];
                        }
                    }

                    // Recomputes every line of this invoice from the header rate. Lines belonging
                    // to other invoices are skipped.
                    for (int j = 0; j < ds.Tables[1].Rows.Count; j++)
                    {
                        if (!stt_rec.Equals(ds.Tables[1].Rows[j]["key"].ToString().Trim()))
                            continue;

                        // Stamps the header rate onto each line so the line rate always agrees
                        // with the header on this path.
                        if (ds.Tables[1].Columns.Contains("thue_suati"))
                            ds.Tables[1].Rows[j]["thue_suati"] = thue_suat;

                        if (ds.Tables[1].Columns.Contains("thue"))
                        {
                            decimal tien = 0;
                            decimal ck = 0;
                            decimal thue = 0;

                            // Decimal places for rounding come from system variable M_ROUND.
                            // int.Parse throws if that value is not an integer.
                            int round = int.Parse(SysObj.GetSysVar("M_ROUND").ToString().Trim());
                            // M_ROUND_NT is used only when the invoice currency differs from
                            // BaseCurrencyCode and M_RELEASED_FC is "1".
                            if (BaseCurrencyCode != ma_nt.Trim() && M_RELEASED_FC == "1") round = int.Parse(SysObj.GetSysVar("M_ROUND_NT").ToString().Trim());
                            if (ds.Tables[1].Columns.Contains("tien")) decimal.TryParse(ds.Tables[1].Rows[j]["tien"].ToString(), out tien);
                            if (ds.Tables[1].Columns.Contains("ck")) decimal.TryParse(ds.Tables[1].Rows[j]["ck"].ToString(), out ck);

                            // Tax is charged on the net amount. Example: tien 1000, ck 100, rate
                            // 10, round 0 gives (900 * 10) / 100 = 90.
                            thue = SysFunc.Round((tien - ck) * thue_suat / 100, round);
                            // Special rates -1 and -2 have no tax, so thue is forced to 0 after
                            // the multiplication.
                            if (thue_suat == -1 || thue_suat == -2) thue = 0; //spi 1073 
                                                                              //01022019 bang tien - CK

                            //SPI1113: hàng khuyến mại đính kèm thì thuế =0 và thuế suất =0
                            if (EInfo.Partner == 5)
                                if (ds.Tables[1].Columns.Contains("km_ck"))
                                {
                                    // With Partner 5, a nonzero km_ck on a line zeroes both its
                                    // tax and its rate. A failed parse leaves km_ck at 0, and the
                                    // line is then left unchanged.
                                    decimal km_ck = 0;
                                    decimal.TryParse(ds.Tables[1].Rows[j]["km_ck"].ToString().Trim(), out km_ck);
                                    if (km_ck != 0)
                                    {
                                        thue = 0;
                                        ds.Tables[1].Rows[j]["thue_suati"] = 0;
                                    }
                                }

                            // Overwrites whatever tax value the line carried before.
                            ds.Tables[1].Rows[j]["thue"] = thue;
                        }
                    }

                    // Commits the recomputed lines before balancing reads them back.
                    ds.Tables[1].AcceptChanges();

                    //Cân bảng vì FKT cộng tổng thuế  = SUM(thuế hàng hóa)
                    if (EInfo.Partner != 5)
                    {
                        // Partner 5 skips balancing, so its line taxes may not add up to the
                        // header t_thue. For other partners the lines are copied into a scratch
                        // table with the same schema.
                        DataTable _invoice = ds.Tables[1].Clone();
                        // CopyToDataTable keeps the order of the enumeration, so _invoice row k
                        // matches the k-th line of this invoice in table 1. The write-back below
                        // depends on this.
                        ds.Tables[1].AsEnumerable().Where(x => x["key"].ToString().Trim() == stt_rec).CopyToDataTable(_invoice, LoadOption.PreserveChanges);
                        decimal t_thue = DalnoLio.Sys.Data.ToDec(ds.Tables[0].Rows[i]["t_thue"]);
                        decimal tong_thue = 0;
                        for (int j = 0; j < _invoice.Rows.Count; j++)
                        {
                            decimal thue = 0;
                            decimal.TryParse(_invoice.Rows[j]["thue"].ToString(), out thue);
                            tong_thue += thue;
                        }

                        // Any rounding gap between the header total and the sum of the lines goes
                        // onto the last line. Example: t_thue 100 with three lines of 33.33 gives
                        // a sum of 99.99, so the last line becomes 33.34. Nothing is adjusted when
                        // the invoice has no lines.
                        if (t_thue != tong_thue && _invoice.Rows.Count > 0)
                        {
                            //cần cân bằng, cộng chênh lệch vào dòng cuối
                            decimal thue_last_row = 0;
                            decimal.TryParse(_invoice.Rows[_invoice.Rows.Count - 1]["thue"].ToString(), out thue_last_row);
                            // The last line absorbs the full difference, which can also be
                            // negative when the lines sum above the header.
                            _invoice.Rows[_invoice.Rows.Count - 1]["thue"] = thue_last_row + (t_thue - tong_thue); // cộng vào dòng cuối
                        }
                        _invoice.AcceptChanges();

                        // Walks table 1 in its original order and copies the balanced values back
                        // by position. k counts only this invoice's lines.
                        int k = 0;
                        // The loop stops once every scratch row has been copied back.
                        for (int j = 0; j < ds.Tables[1].Rows.Count && k < _invoice.Rows.Count; j++)
                        {
                            if (stt_rec.Equals(ds.Tables[1].Rows[j]["key"].ToString().Trim()))
                                ds.Tables[1].Rows[j]["thue"] = _invoice.Rows[k++]["thue"];//Đưa lại dvị cho DS  
                        }
                    }
                }
                else
                {
                    // Line-rate path. The header rate serves here only to test whether all lines
                    // share it.
                    var thue_suat = 0m;
                    thue_suat = DalnoLio.Sys.Data.ToDec(ds.Tables[0].Rows[i]["thue_suat"]);

                    // Scratch copy of this invoice's lines, read-only on this path and used only
                    // for classification and summing.
                    DataTable _invoice = ds.Tables[1].Clone();
                    ds.Tables[1].AsEnumerable().Where(x => x["key"].ToString().Trim() == stt_rec).CopyToDataTable(_invoice, LoadOption.PreserveChanges);
                    // mau_thue becomes false at the first line whose thue_suati differs from the
                    // header rate. An invoice with no lines counts as uniform.
                    bool mau_thue = true;
                    for (int j = 0; j < _invoice.Rows.Count; j++)
                    {
                        if (_invoice.Columns.Contains("thue_suati"))
                        {
                            decimal thue_suat1 = 0;
                            decimal.TryParse(_invoice.Rows[j]["thue_suati"].ToString().Trim(), out thue_suat1);
                            if (thue_suat != thue_suat1)
                            {
                                mau_thue = false;
                                break;
                            }
                        }
                    }

                    // Uniform case: the header totals are rebuilt from the lines and placed into
                    // one bucket, using the same routing as the header-rate path.
                    if (mau_thue)
                    {
                        // Writes back the rate already read from this header, now stored as a
                        // decimal.
                        ds.Tables[0].Rows[i]["thue_suat"] = thue_suat;

                        decimal tong_thue = 0, tong_ck = 0, tong_tien = 0;

                        //ds.Tables[1] duoc nhan tu HDDT tổng tiền trước chiết khấu.
                        tong_thue = ds.Tables[1].AsEnumerable().Where(x => x["key"].ToString().Trim() == stt_rec).Select(p => p.Field<decimal?>("thue")).Sum().Value;
                        // Field<decimal?> skips null cells, and Sum over nullable decimals returns
                        // 0 for no rows, so .Value does not fail on an invoice with no lines.
                        tong_tien = ds.Tables[1].AsEnumerable().Where(x => x["key"].ToString().Trim() == stt_rec).Select(p => p.Field<decimal?>("tien")).Sum().Value;

                        // The line discounts are summed only when option M_IN_TIEN_HANG is "1".
                        // Otherwise tong_ck stays 0 and t_tien is the gross sum.
                        if (SysObj.GetOption("M_IN_TIEN_HANG").ToString().Trim().Equals("1"))
                            tong_ck = ds.Tables[1].AsEnumerable().Where(x => x["key"].ToString().Trim() == stt_rec).Select(p => p.Field<decimal?>("ck")).Sum().Value;

                        // The header totals are replaced with the sums from the lines, so any
                        // earlier header figures are discarded.
                        ds.Tables[0].Rows[i]["t_thue"] = tong_thue;
                        // t_tien is net of discount. The bucket amounts below receive tong_tien,
                        // which is the amount before discount.
                        ds.Tables[0].Rows[i]["t_tien"] = tong_tien - tong_ck;

                        // Same merged and split routing as the header-rate path, with the summed
                        // line totals in place of the header's own fields.
                        if (M_TACHGOP_3507.Equals(0))
                        {
                            if (thue_suat == 0)
                            {
                                ds.Tables[0].Rows[i]["t_thue0"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien0"] = tong_tien;
                            }
                            else if (thue_suat == 5 || thue_suat == 3.5m)
                            {
                                ds.Tables[0].Rows[i]["t_thue5"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien5"] = tong_tien;
                            }
                            else if (thue_suat == 8)
                            {
                                ds.Tables[0].Rows[i]["t_thue8"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien8"] = tong_tien;

                                ds.Tables[0].Rows[i]["t_thue8_vnpt"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien8_vnpt"] = tong_tien;
                            }
                            else if (thue_suat == 10 || thue_suat == 7)
                            {
                                ds.Tables[0].Rows[i]["t_thue8"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien8"] = tong_tien;

                                ds.Tables[0].Rows[i]["t_thue10_vnpt"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien10_vnpt"] = tong_tien;
                            }
                            else
                            {
                                ds.Tables[0].Rows[i]["t_thuefree"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tienfree"] = tong_tien;
                            }
                        }
                        else
                        {
                            if (thue_suat == 0)
                            {
                                ds.Tables[0].Rows[i]["t_thue0"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien0"] = tong_tien;
                            }
                            else if (thue_suat == 3.5m)
                            {
                                ds.Tables[0].Rows[i]["t_thue35"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien35"] = tong_tien;
                            }
                            else if (thue_suat == 5)
                            {
                                ds.Tables[0].Rows[i]["t_thue5"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien5"] = tong_tien;
                            }
                            else if (thue_suat == 7)
                            {
                                ds.Tables[0].Rows[i]["t_thue07"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien07"] = tong_tien;
                            }
                            else if (thue_suat == 8)
                            {
                                ds.Tables[0].Rows[i]["t_thue8"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien8"] = tong_tien;

                                ds.Tables[0].Rows[i]["t_thue8_vnpt"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien8_vnpt"] = tong_tien;
                            }
                            else if (thue_suat == 10)
                            {
                                ds.Tables[0].Rows[i]["t_thue8"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien8"] = tong_tien;

                                ds.Tables[0].Rows[i]["t_thue10_vnpt"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tien10_vnpt"] = tong_tien;
                            }
                            else
                            {
                                ds.Tables[0].Rows[i]["t_thuefree"] = tong_thue;
                                ds.Tables[0].Rows[i]["t_tienfree"] = tong_tien;
                            }
                        }
                    }
                    else
                    {
                        // Mixed-rate case: each line adds its tax and its net amount into the
                        // bucket for its own rate. All sixteen totals are then written, including
                        // zeros.
                        decimal thue0 = 0, thue55 = 0, thue35 = 0, thue7 = 0, thue8 = 0, thue81 = 0, thue101 = 0, thuefree = 0,
                            tien0 = 0, tien55 = 0, tien35 = 0, tien7 = 0, tien8 = 0, tien81 = 0, tien101 = 0, tienfree = 0;
                        // Example in split mode: a line at 10 with tien 1000 and thue 100, and a
                        // line at 5 with tien 200 and thue 10. The result is t_thue8 = 100,
                        // t_thue10_vnpt = 100 and t_thue5 = 10, and the tien buckets follow the
                        // same pattern.
                        for (int j = 0; j < _invoice.Rows.Count; j++)
                        {
                            decimal thue_suat1 = 0;
                            // If thue_suati fails to parse, the rate stays 0 and the line lands in
                            // the 0 bucket. Rates such as -1 fall through to free.
                            decimal.TryParse(_invoice.Rows[j]["thue_suati"].ToString().Trim(), out thue_suat1);

                            decimal thue_temp = 0;
                            decimal tien_temp = 0;
                            decimal ck_temp = 0;
                            decimal.TryParse(_invoice.Rows[j]["thue"].ToString().Trim(), out thue_temp);
                            decimal.TryParse(_invoice.Rows[j]["tien"].ToString().Trim(), out tien_temp);

                            // The discount is subtracted only for Partner 1. For any other partner
                            // the buckets hold amounts before discount.
                            if (EInfo.Partner == 1)
                                decimal.TryParse(_invoice.Rows[j]["ck"].ToString().Trim(), out ck_temp);

                            // Merged mode adds 3.5 into the 5 accumulators and 7 into the 8 and
                            // 101 accumulators, so thue35 and thue7 stay 0.
                            if (M_TACHGOP_3507.Equals(0))
                            {
                                if (thue_suat1 == 0)
                                {
                                    thue0 += thue_temp;
                                    tien0 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 5 || thue_suat1 == 3.5m)
                                {
                                    thue55 += thue_temp;
                                    tien55 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 8)
                                {
                                    thue8 += thue_temp;
                                    tien8 += tien_temp - ck_temp;
                                    thue81 += thue_temp;
                                    tien81 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 10 || thue_suat1 == 7)
                                {
                                    thue8 += thue_temp;
                                    tien8 += tien_temp - ck_temp;
                                    thue101 += thue_temp;
                                    tien101 += tien_temp - ck_temp;
                                }
                                else
                                {
                                    thuefree += thue_temp;
                                    tienfree += tien_temp - ck_temp;
                                }
                            }
                            else
                            {
                                if (thue_suat1 == 0)
                                {
                                    thue0 += thue_temp;
                                    tien0 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 3.5m)
                                {
                                    thue35 += thue_temp;
                                    tien35 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 5)
                                {
                                    thue55 += thue_temp;
                                    tien55 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 7)
                                {
                                    thue7 += thue_temp;
                                    tien7 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 8)
                                {
                                    thue8 += thue_temp;
                                    tien8 += tien_temp - ck_temp;
                                    thue81 += thue_temp;
                                    tien81 += tien_temp - ck_temp;
                                }
                                else if (thue_suat1 == 10)
                                {
                                    thue8 += thue_temp;
                                    tien8 += tien_temp - ck_temp;
                                    thue101 += thue_temp;
                                    tien101 += tien_temp - ck_temp;
                                }
                                else
                                {
                                    thuefree += thue_temp;
                                    tienfree += tien_temp - ck_temp;
                                }
                            }
                        }

                        // Every bucket is assigned, which clears values left from the column
                        // defaults or from earlier processing.
                        ds.Tables[0].Rows[i]["t_thue0"] = thue0;
                        ds.Tables[0].Rows[i]["t_thue5"] = thue55;
                        ds.Tables[0].Rows[i]["t_thue35"] = thue35;
                        ds.Tables[0].Rows[i]["t_thue07"] = thue7;
                        ds.Tables[0].Rows[i]["t_thue8"] = thue8;
                        ds.Tables[0].Rows[i]["t_thue8_vnpt"] = thue81;
                        ds.Tables[0].Rows[i]["t_thue10_vnpt"] = thue101;
                        ds.Tables[0].Rows[i]["t_thuefree"] = thuefree;

                        // Only the bucket columns change here. The header's own t_thue and t_tien
                        // are left as they were on this branch.
                        ds.Tables[0].Rows[i]["t_tien0"] = tien0;
                        ds.Tables[0].Rows[i]["t_tien5"] = tien55;
                        ds.Tables[0].Rows[i]["t_tien35"] = tien35;
                        ds.Tables[0].Rows[i]["t_tien07"] = tien7;
                        ds.Tables[0].Rows[i]["t_tien8"] = tien8;
                        ds.Tables[0].Rows[i]["t_tien8_vnpt"] = tien81;
                        ds.Tables[0].Rows[i]["t_tien10_vnpt"] = tien101;
                        ds.Tables[0].Rows[i]["t_tienfree"] = tienfree;
                    }
                }
            }

            // Drops the helper column so the returned table 0 keeps its incoming schema, apart
            // from the bucket columns added above.
            ds.Tables[0].Columns.Remove("ma_ct");
            ds.AcceptChanges();

            // Returns the same DataSet that was passed in, now fully accepted, with no pending row
            // changes.
            return ds;
        }

        #region Fill bang thue

        /// <summary>
        /// Recomputes line tax on the amount before discount, but only for lines whose ck is
        /// nonzero. Other lines keep their thue. Header totals are not touched, so the lines may no
        /// longer add up to the header t_thue.
        /// </summary>
        public static DataSet PrepareDataTaxBeforeDiscount(DataSet ds)
        {
            foreach (DataRow r_hd in ds.Tables[0].Rows)
            {
                // The document type is taken as characters 1 to 3 of stt_rec rather than from
                // dsSource0. An stt_rec shorter than four characters makes Substring throw.
                var loai_ct = r_hd["stt_rec"].ToString().Trim().Substring(1, 3);
                var stt_rec = r_hd["stt_rec"].ToString().Trim();

                // Invoices whose type satisfies IsNhieuts are left unchanged when M_THEM_CK_HDDT
                // is "1".
                if (IsNhieuts(loai_ct) && M_THEM_CK_HDDT.Equals("1"))
                    continue;

                // Scans every line for each header and keeps only the lines whose trimmed key
                // equals the header stt_rec.
                foreach (DataRow r_hhdv in ds.Tables[1].Rows)
                {
                    if (!r_hhdv["key"].ToString().Trim().Equals(stt_rec))
                        continue;

                    string round = "M_ROUND";
                    // Same precision rule as PrepareDataTax: M_ROUND_NT applies only for a
                    // non-base currency when M_RELEASED_FC is "1".
                    if (BaseCurrencyCode != r_hd["ma_nt"].ToString().Trim() && M_RELEASED_FC == "1") round = "M_ROUND_NT";

                    // int.Parse throws if the chosen system variable is not an integer.
                    int loc_round = int.Parse(SysObj.GetSysVar(round).ToString().Trim());

                    // The direct cast needs thue_suati to hold a non-null decimal. A DBNull or a
                    // value of another type throws InvalidCastException.
                    var thue_suat = (decimal)r_hhdv["thue_suati"];
                    // -1 and -2 become rate 0 before multiplying, so such lines get 0 tax.
                    if (thue_suat == -1 || thue_suat == -2) thue_suat = 0; //spi 1073 

                    decimal ck = 0;
                    decimal.TryParse(r_hhdv["ck"].ToString(), out ck);
                    // Example: tien 1000, ck 100, rate 10, round 0 gives thue 100 instead of the
                    // net 90. The tien and thue cells must also hold decimals for these casts to
                    // succeed.
                    if (ck != 0)
                        r_hhdv["thue"] = SysFunc.Round((decimal)r_hhdv["tien"] * thue_suat / 100, loc_round);
                }
            }


            // Only the line table is committed. Headers are read here but not modified.
            ds.Tables[1].AcceptChanges();
            return ds;
        }

        #endregion

    }
}
