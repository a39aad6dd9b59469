/*
 * Loads the per-run settings for e-invoice processing and gives a few checks that use them. Run
 * reads system options and variables into static fields, creates six empty ma_ct/stt_rec/so_ct
 * tables plus a one-row date table, and passes this class's multi-tax check and reduction list to
 * the shared run fields. The multi-tax voucher list is built on first read and then cached, so its
 * content depends on M_MUTI_TAX_HDDT at that moment. isDateHDDT looks for issued invoices dated
 * after a given date, and ky_lai and the three-argument ProcessEI both call the four-argument
 * ProcessEI with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Data.SqlClient;
using DalnoLio;
using SMPHHD;
using System.Reflection;
using System.Net.Mail;
using GarriLio;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using DataTable = System.Data.DataTable;
using Image = System.Drawing.Image;
using EvleRia;

namespace EInvoice
{
    public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
    {

        /// <summary>
        /// Returns the voucher codes treated as multi-tax-rate, building and caching the array in
        /// VoucherMultiTaxRates on first use.
        /// </summary>
        public static string[] List_ct_nhieu_ts
        {
            get
            {
                // While VoucherMultiTaxRates stays set, a later change to M_MUTI_TAX_HDDT does not
                // change the result.
                if (VoucherMultiTaxRates != null)
                    return VoucherMultiTaxRates;

                List<string> _result = new List<string>();

                _result.AddRange("HD1;HD4;HDR;HDS".Split(new[] { ';' }));

                if (M_MUTI_TAX_HDDT == "1")
                    _result.AddRange(SysObj.GetSysVar("M_MA_CT_NHIEU_TS").ToString().Trim().Split(new[] { ';' }));

                VoucherMultiTaxRates = _result.ToArray();

                return VoucherMultiTaxRates;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the cached list. A null ma_ct gives false because
        /// Split never yields null entries.
        /// </summary>
        public static bool IsNhieuts(string ma_ct)
        {
            return List_ct_nhieu_ts.Contains(ma_ct);
        }

        /// <summary>
        /// Phuong thuc thuc hien
        /// </summary>
        public static void Run()
        {
            // GetDataFromPartner and DieuChinhLoai90 read this engine's own lists in its runs.
            IsNhieutsOfRun = IsNhieuts;
            ds_ma_ct_dc_giam_of_run = ds_ma_ct_dc_giam;
            try
            {
                SysObj.SynchroFile(".", "EvreDex.Crypto.dll");

                // These six tables share one three-column layout. Each Run replaces them with new
                // empty instances, so rows from an earlier run are dropped.
                dtVoucherEdit_hddt = new DataTable();
                dtVoucherEdit_hddt.Columns.Add("ma_ct", typeof(string));
                dtVoucherEdit_hddt.Columns.Add("stt_rec", typeof(string));
                dtVoucherEdit_hddt.Columns.Add("so_ct", typeof(string));

                dtVoucherEdit_postct00 = new DataTable();
                dtVoucherEdit_postct00.Columns.Add("ma_ct", typeof(string));
                dtVoucherEdit_postct00.Columns.Add("stt_rec", typeof(string));
                dtVoucherEdit_postct00.Columns.Add("so_ct", typeof(string));

                dtVoucherEdit_sdhddt = new DataTable();
                dtVoucherEdit_sdhddt.Columns.Add("ma_ct", typeof(string));
                dtVoucherEdit_sdhddt.Columns.Add("stt_rec", typeof(string));
                dtVoucherEdit_sdhddt.Columns.Add("so_ct", typeof(string));

                dtVoucher_released = new DataTable();
                dtVoucher_released.Columns.Add("ma_ct", typeof(string));
                dtVoucher_released.Columns.Add("stt_rec", typeof(string));
                dtVoucher_released.Columns.Add("so_ct", typeof(string));

                dtCheck_DC = new DataTable();
                dtCheck_DC.Columns.Add("ma_ct", typeof(string));
                dtCheck_DC.Columns.Add("stt_rec", typeof(string));
                dtCheck_DC.Columns.Add("so_ct", typeof(string));

                dtCheck_TT = new DataTable();
                dtCheck_TT.Columns.Add("ma_ct", typeof(string));
                dtCheck_TT.Columns.Add("stt_rec", typeof(string));
                dtCheck_TT.Columns.Add("so_ct", typeof(string));

                // dt thong tin export HDDT
                dtInfo = new DataTable();
                dtInfo.TableName = "TbInfo";
                dtInfo.Columns.Add("StartDate", typeof(DateTime));
                dtInfo.Columns.Add("EndDate", typeof(DateTime));
                // The single row sets both StartDate and EndDate to today's date with no time
                // part.
                dtInfo.Rows.Add(new object[] { DateTime.Now.Date, DateTime.Now.Date });

                // Thong tin cac file cau hinh
                BaseCurrencyCode = SysObj.GetOption("M_MA_NT0").ToString();
                // Reads user_id from the first row of UserInfo. Convert.ToInt16 throws if the
                // value is not numeric or is outside the short range.
                M_USER_ID = Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString());
                M_ngay_ct0 = (DateTime)SysObj.GetSysVar("M_NGAY_KY1");

                M_SD_HDDT = (string)SysObj.GetOption("M_SD_HDDT");
                M_SD_TOKEN = (string)SysObj.GetOption("M_SD_TOKEN");

                // int.Parse throws on an empty or non-numeric option. The outer catch rethrows it,
                // so Run stops before setting the fields that follow.
                M_KT_NGAY_HDDT = int.Parse(SysObj.GetOption("M_KT_NGAY_HDDT").ToString().Trim());
                M_IMPORT_HDDT = int.Parse(SysObj.GetOption("M_IMPORT_HDDT").ToString().Trim());

                M_KHONG_THUE = SysObj.GetOption("M_KHONG_THUE").ToString().Trim();
                M_KO_TINH_THUE = SysObj.GetOption("M_KO_TINH_THUE").ToString().Trim();
                M_THUE_THUHO = SysObj.GetOption("M_THUE_THUHO").ToString().Trim();
                M_THUE_TS_35 = SysObj.GetOption("M_THUE_TS_35").ToString().Trim();
                M_THUE_TS_07 = SysObj.GetOption("M_THUE_TS_07").ToString().Trim();

                M_TACHGOP_3507 = int.Parse(SysObj.GetOption("M_TACHGOP_3507").ToString().Trim());

                // Only the VNPT partner reads this option. Every other partner gets an empty
                // string.
                if (EvleRia.EInfo.Partner.Equals(PartnerCode.VNPT))
                    M_TIEN_0_THUE = SysObj.GetOption("M_TIEN_0_THUE").ToString().Trim();
                else
                    M_TIEN_0_THUE = string.Empty;

                M_THEM_CK_HDDT = SysObj.GetOption("M_THEM_CK_HDDT").ToString().Trim();

                M_PH_HDDT_HD4 = SysObj.GetSysVar("M_PH_HDDT_HD4").ToString().Trim();

                M_RELEASED_FC = SysObj.GetOption("M_RELEASED_FC").ToString().Trim();

                M_READ_LAN = SysObj.GetOption("M_READ_LAN").ToString().Trim();

                M_NGAY_KY_HD = SysObj.GetOption("M_NGAY_KY_HD").ToString().Trim();

                // For VNPT with token signing, M_NGAY_KY_HD is forced to "0" whatever the option
                // says.
                if (EInfo.Partner == PartnerCode.VNPT && M_SD_TOKEN == "1") M_NGAY_KY_HD = "0";

                M_MUTI_TAX_HDDT = SysObj.GetOption("M_MUTI_TAX_HDDT").ToString().Trim();

                M_STT_GHICHU = SysObj.GetOption("M_STT_GHICHU").ToString().Trim();

                // Read through Sys.Option rather than GetOption, and defaults to "1" when empty.
                M_TEN_CK = Sys.Option["M_TEN_CK"].ToString();

                if (string.IsNullOrEmpty(M_TEN_CK))
                    M_TEN_CK = "1";

                // The only option with a fallback. Any exception while reading or converting it
                // leaves "0".
                try
                {
                    M_TEMP_SUM_KM = SysObj.GetOption("M_TEMP_SUM_KM").ToString().Trim();
                }
                catch
                {
                    M_TEMP_SUM_KM = "0";
                }

                M_NHIEU_TS = 0;

                // Token use is turned off whenever e-invoice use is not "1".
                if (!M_SD_HDDT.Equals("1"))
                    M_SD_TOKEN = "0";

                M_EDIT_DC_TT = int.Parse(SysObj.GetOption("M_EDIT_DC_TT").ToString().Trim());
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace, so callers see the same exception
                // as without the catch.
                throw;
            }
        }

        /// <summary>
        /// Check so ngay lap hddt so voi hoa don ban ra
        /// </summary>
        /// <param name="_so_seri">So seri</param>
        /// <param name="_ngay_ct">Ngay Ky</param>
        /// <param name="_mau_hddt">Mau</param>
        /// <returns>True/False</returns>
        static bool isDateHDDT(string _so_seri, string _ngay_ct, string _mau_hddt)
        {
            // When the check is turned off, the method always returns true.
            if (M_KT_NGAY_HDDT == 1)
            {
                // The two lists are paired by index, 12 entries each. For example, i = 0 queries
                // table PH81 and labels its row "HDA - PH81".
                string pmpost = "HDA;HD1;HDS;PXF;HD7;HD3;HD4;HD8;PXD;PXE;PXV;PX7";
                string[] ctflagpos = "PH81;PH21;PH68;PH86;PH27;PH23;PH24;PH28;PH84;PH85;PH95;PH67".Split(new[] { ';' });

                string[] pmpostlst = pmpost.Split(';');

                string sqlStr = string.Empty;

                for (int i = 0; i < ctflagpos.Count(); i++)
                {
                    // Each SELECT returns at most one row from its table: same serial and
                    // template, already issued (status not 0, serial and number filled) and
                    // ngay_ct later than the date given. @ngay_ct is parsed as dd/mm/yyyy (style
                    // 103). Both sides become yyyy/mm/dd strings (style 111), so comparing the
                    // text compares the dates in order.
                    sqlStr += string.Format(@"SELECT TOP 1 stt_rec,'{0}' FROM {1} 
                                               WHERE so_seri=@so_seri 
                                               AND tinh_trang_hddt<>0 
                                               AND mau_hddt =@mau_hddt 
                                               AND ISNULL(so_seri_hddt,'')<>'' 
                                               AND ISNULL(so_ct_hddt,'')<>'' 
                                               AND convert(varchar,ngay_ct,111) > CONVERT(VARCHAR,CONVERT(SMALLDATETIME,@ngay_ct,103),111)",
                                        pmpostlst[i].ToString() + " - " + ctflagpos[i].ToString(),
                                        ctflagpos[i].ToString());

                    // UNION ALL goes only between SELECTs, not after the last one.
                    if (i < ctflagpos.Count() - 1)
                        sqlStr += "\n	UNION ALL \n";
                }

                SqlCommand sqlComm = new SqlCommand(sqlStr);
                // Null arguments are sent as empty strings, which match only rows whose stored
                // value is empty.
                sqlComm.Parameters.AddWithValue("@so_seri", _so_seri ?? string.Empty);
                sqlComm.Parameters.AddWithValue("@ngay_ct", _ngay_ct ?? string.Empty);
                sqlComm.Parameters.AddWithValue("@mau_hddt", _mau_hddt ?? string.Empty);
                DataSet ds = DalnoLio.Sql.ExcuteReader(sqlComm);

                // Any row means a later issued invoice exists for this serial and template. For
                // example, checking 15/03/2024 when PH21 has an issued row dated 20/03/2024
                // returns false.
                if (ds.Tables[0].Rows.Count > 0)
                    return false;
            }

            return true;
        }

        public static void ky_lai(int st, DataSet dsSource, string msbm, string type_hd)
        {
            // Both invoice data objects get the same key before processing, so the key has to be
            // set before the ProcessEI call.
            InvData.InvoiceKey = msbm;
            InvData2.InvoiceKey = msbm;
            ProcessEI(st, dsSource, type_hd, false);
        }

        /// <summary>
        /// Same as calling the four-argument overload with false for its last parameter.
        /// </summary>
        public static void ProcessEI(int st, DataSet dsSource, string _type_hd)
        {
            ProcessEI(st, dsSource, _type_hd, false);
        }
    }
}
