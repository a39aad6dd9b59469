/*
 * Sends one voucher through an e-invoice service operation and records the outcome in the SQL
 * voucher tables. The operation comes from st: 2 issues through EIImportAndPublish or EIImportInv
 * (chosen by M_IMPORT_HDDT), 3 adjusts through EIAdjustment, 4 replaces through EIReplace and 9
 * destroys through EIDestroy. Each branch prepares InvData, calls the service, treats any row in
 * the reply's first table as a rejection and reads the issued invoice from the second; most
 * failure paths write the voucher back with updateCho and release the lock with Unlock_Released.
 * Success paths set the static chekacc, which gates the shared tail: the Update_hddt procedure,
 * st-specific updates of the original invoice, and Post. Values pass between steps through class
 * fields such as pattern, serial, sttThayThe, phThayThe, phDieuChinh and VoucherTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation.Peers;
using EvleRia;
using FastEInvoiceService;
using DalnoLio;
using SMPHHD;
using GarviDor;
using GarriLio;
using SysLib;
using FInvoice = EvleRia.FInvoice;

namespace EInvoice
{
    public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
    {
        #region ProcessEInvoiceStatus
        /// <summary>
        /// Runs one operation for the voucher keyed by stt_rec; chung_thuc is the X509 certificate
        /// handed to every service call except EIImportInv. Nothing is returned: the outcome shows
        /// in chekacc and in the status columns written back to the voucher tables.
        /// </summary>
        private static void ProcessEInvoiceStatus(string stt_rec, int st, System.Security.Cryptography.X509Certificates.X509Certificate2 chung_thuc)
        {
            // The outer handler catches whatever no inner handler takes, including format and cast
            // failures when header columns are read; it clears chekacc, releases the lock and logs
            // the exception.
            try
            {
                // sqlCommand is reused for several unrelated statements; ds_rs holds the service
                // reply, and dt holds whichever table is being read at the time.
                SqlCommand sqlCommand;
                DataSet ds_rs = new DataSet();
                DataTable dt = new DataTable();
                // With no connection settings loaded the method stops silently: no message is
                // shown, only the lock is released and chekacc cleared.
                if (EInfo.dsInfor.Tables.Count == 0)
                {
                    Unlock_Released(getTagHDDT);
                    chekacc = false;return;
                }
                // Both urlVNPT_Business and urlFastService must be non-empty for every partner and
                // every st; otherwise message 4133 is shown and nothing is sent.
                if (EInfo.urlVNPT_Business == string.Empty || EInfo.urlFastService == string.Empty)
                {
                    Unlock_Released(getTagHDDT);
                    Msg.Show(4133, "Kiểm tra lại khai báo tài khoản kết nối phiếu xuất điện tử!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    chekacc = false;
                    return;
                }
                string sttDC = string.Empty;
                // IsCheckRelease stays 0 and is passed unchanged into each service call that takes
                // it.
                int IsCheckRelease = 0;
                // CreateStruct must run before PrepareData so that the tables filled from the
                // DsTrans copy have the layout for this st; working on Copy() keeps DsTrans itself
                // unchanged by the preparation.
                InvData.CreateStruct(st);
                InvData.PrepareData(DsTrans.Copy(), stt_rec, st);
                // sttDC is the key of the invoice this one refers to: for an adjustment it comes
                // from sttDieuChinh, otherwise it starts as the voucher's own key, and the replace
                // branch later clears it and refills it from the replacement link.
                sttDC = st == 3 ? sttDieuChinh : InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();

                string pattern_hddt = string.Empty;
                string serial_hddt = string.Empty;
                string serial_no = string.Empty;
                string date_hddt = string.Empty;
                // key_voucher_no, the header so_ct, is the last argument of every UpdateXML call
                // below.
                string key_db = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                string key_voucher_no = InvData.TablePH.DefaultView[0]["so_ct"].ToString().Trim();
                // Status is what Update_hddt stores for st 2 and 9, and what the follow-up updates
                // for st 3 and 4 write to the original invoice; only the EIImportInv path changes
                // it away from st, and only for partner 1.
                int Status = st;//Tình trạng ban đầu
                // count_print_copy is 1 on every path and reaches Update_hddt as @Sl_in.
                int count_print_copy = 1;
                // The header's current tinh_trang_hddt and status are kept so that failure paths
                // can write them back through updateCho. Convert.ToInt32 throws on an empty or
                // non-numeric value, which lands in the outer handler.
                int TinhTrangHDDT = Convert.ToInt32(InvData.TablePH.Rows[0]["tinh_trang_hddt"].ToString().Trim());
                int StatusPhieu = Convert.ToInt32(InvData.TablePH.Rows[0]["status"].ToString().Trim());

                // InvData.data is replaced by what GetDataFromPartner returns for this partner and
                // st. The Master and generalInvoiceInfo tables written or read below belong to the
                // returned set, and every later service call sends it.
                InvData.data = GetDataFromPartner(EInfo.Partner, st, InvData.data);
                // st selects the operation: 2 issues a new invoice, 3 adjusts, 4 replaces and 9
                // destroys. Any other value reaches the final chekacc check with chekacc
                // unchanged.
                switch (st)
                {
                    case 2://2.Import + Publish
                        // M_IMPORT_HDDT 0 calls EIImportAndPublish and 1 calls EIImportInv; any
                        // other value leaves case 2 without a service call.
                        switch (M_IMPORT_HDDT)
                        {
                            #region 1.PXT

                            case 0:
                                // Before the call the voucher is marked through updateCho, or
                                // through updateCho2 on InvData2 for partner 4 outside preview.
                                // Partner 1 forces tinh_trang_hddt to 1 first, so a voucher read
                                // with 0 is stored as 1, and a later failure also writes 1 back.
                                // Partner 4 in preview mode falls through to the plain updateCho
                                // branch.
                                if (EInfo.Partner == 4 && EInfo.IsPreview != 1)
                                    updateCho2(InvData2.TablePH, 1, StatusPhieu);
                                else if (EInfo.Partner == 1)
                                {
                                    TinhTrangHDDT = 1;
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), TinhTrangHDDT,
                                        StatusPhieu);
                                }
                                else
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                        TinhTrangHDDT,
                                        StatusPhieu);
                                try
                                {
                                    int Check_Pattern_Serial_NoInf = 0;
                                    string CheckSoCtPhHddt = string.Empty;

                                    // EIImportAndPublish receives the partner's connection
                                    // settings, the pattern and serial fields, the certificate and
                                    // the payload; its token flag is true for any M_SD_TOKEN other
                                    // than "0". The reply is read as Tables[0] for errors (column
                                    // 0 code, column 1 message) and Tables[1] for the issued
                                    // invoice.
                                    ds_rs = EvleRia.EInvoice.EIImportAndPublish(
                                        EInfo.Partner,
                                        EInfo.proxyServer,
                                        EInfo.urlService,
                                        EInfo.urlVNPT_Business,
                                        EInfo.urlPortalService,
                                        EInfo.serviceUser,
                                        EInfo.servicePass,
                                        EInfo.username,
                                        EInfo.password,
                                        pattern,
                                        serial,
                                        chung_thuc,
                                        InvData.data,
                                        Check_Pattern_Serial_NoInf,
                                        IsCheckRelease,
                                        (M_SD_TOKEN.Equals("0") ? 0 : 1) == 1,
                                        EInfo.urlFastService,
                                        EInfo.CustomerID,
                                        EInfo.networkKey,
                                        M_LAN,
                                        Type_HD
                                        );
                                }
                                catch (Exception ex)
                                {
                                    // A thrown call counts as failed: the voucher is stored with
                                    // tinh_trang_hddt 1 and its original status, the lock is
                                    // released, and the return skips Update_hddt.
                                    Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    TinhTrangHDDT = 1;
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), TinhTrangHDDT,
                                        StatusPhieu);
                                    chekacc = false;
                                    Unlock_Released(getTagHDDT);
                                    return;
                                }
                                // Any row in Tables[0] means the service rejected the request; the
                                // text in column 1 is shown as is.
                                if (ds_rs.Tables[0].Rows.Count > 0)
                                {
                                    Msg.Show(ds_rs.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk);
                                    string error_code = string.Empty;
                                    // For partner 4 only, the error code decides the stored state:
                                    // a code in error_list_fast that is not also in
                                    // errCodeNotInList sets tinh_trang_hddt to 1. Any other code
                                    // keeps the value read at the start; for example, a code
                                    // present in both lists keeps it.
                                    if (EInfo.Partner.Equals(4))
                                    {
                                        error_code = ds_rs.Tables[0].Rows[0][0].ToString().Trim();
                                        if (error_list_fast.Any(x => x == error_code) && !errCodeNotInList.Any(x => x == error_code)
                                        )
                                        {
                                            TinhTrangHDDT = 1;
                                        }
                                    }
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                        TinhTrangHDDT,
                                        StatusPhieu);
                                    chekacc = false;
                                }
                                else if (EInfo.IsPreview == 1)
                                {
                                    // In preview mode nothing from the reply is stored: the
                                    // voucher is rewritten with the values read at the start, and
                                    // clearing chekacc skips the final update block.
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), TinhTrangHDDT, StatusPhieu);
                                    chekacc = false;
                                }
                                else
                                {
                                    // Tables[1] row 0 carries the issued invoice. UpdateXML runs
                                    // only when the reply includes xml_inv. It stores that XML
                                    // with GetHashFromString of the same text and the issued
                                    // number left-padded with spaces to the so_ct column length.
                                    dt = ds_rs.Tables[1];
                                    if (dt.Columns.Contains("xml_inv"))
                                        UpdateXML(stt_rec,
                                            dt.Rows[0]["xml_inv"].ToString(),
                                            GetHashFromString(dt.Rows[0]["xml_inv"].ToString()),
                                            InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                            InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(),
                                            dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                                                .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' '),
                                            InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), key_voucher_no
                                        );
                                    // Partner 7 takes pattern and serial from the
                                    // generalInvoiceInfo table of the payload it sent; every other
                                    // partner takes them from the reply.
                                    pattern_hddt = EInfo.Partner != 7
                                        ? dt.Rows[0]["mau_hddt"].ToString().Trim()
                                        : InvData.data.Tables["generalInvoiceInfo"].Rows[0]["mau_hddt"].ToString()
                                            .Trim();
                                    serial_hddt = EInfo.Partner != 7 ? dt.Rows[0]["so_seri_hddt"].ToString().Trim() : InvData.data.Tables["generalInvoiceInfo"].Rows[0]["so_seri_hddt"].ToString().Trim();
                                    // Padding example: issued number "123" with a so_ct length of
                                    // 8 gives five spaces followed by "123". PadLeft never
                                    // shortens, so a value at or over that length is left as is.
                                    serial_no = dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                                        .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                                    // date_hddt is filled only on this path; every other path
                                    // sends it to Update_hddt as an empty string.
                                    if (dt.Columns.Contains("ngay_hddt"))
                                        date_hddt = dt.Rows[0]["ngay_hddt"].ToString().Trim();
                                    key_db = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                                    Status = st;
                                    count_print_copy = 1;
                                    // When the reply carries ma_hddt, it is written directly to
                                    // the header table named in m_phdbf for this voucher, before
                                    // the shared Update_hddt call runs.
                                    if (dt.Columns.Contains("ma_hddt"))
                                    {
                                        string queryString =
                                            $"update {InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
                                        SqlCommand queryCommand = new SqlCommand(queryString);
                                        queryCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dt.Rows[0]["ma_hddt"].ToString().Trim();
                                        queryCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                                        Sql.ExcuteNonQuery(queryCommand);
                                    }

                                    // chekacc true lets the block after the switch run Update_hddt
                                    // and Post for this voucher.
                                    chekacc = true;
                                }

                                break;

                            #endregion 2.PXT

                            #region 2.PXK

                            case 1:
                                string user;
                                string pass;
                                user = string.Empty;
                                pass = string.Empty;
                                // For partner 1 the login depends on token mode. M_SD_TOKEN "1"
                                // uses username and password. Otherwise it uses serviceUser, with
                                // servicePass decoded by EInvoiceService.DecryptString and
                                // re-encoded by InvoiceFunc.Encrypt; if that conversion throws,
                                // InvoiceFunc.Decrypt of servicePass is used. Other partners use
                                // serviceUser and servicePass directly.
                                if (EInfo.Partner.Equals(1))
                                {
                                    user = M_SD_TOKEN.Equals("1") ? EInfo.username : EInfo.serviceUser;
                                    try
                                    {
                                        pass = M_SD_TOKEN.Equals("1") ? EInfo.password :
                                            InvoiceFunc.Encrypt(EInvoiceService.DecryptString(EInfo.servicePass));
                                    }
                                    catch (Exception)
                                    {
                                        pass = InvoiceFunc.Decrypt(EInfo.servicePass);
                                    }
                                }
                                else
                                {
                                    user = EInfo.serviceUser;
                                    pass = EInfo.servicePass;
                                }

                                try
                                {
                                    // EIImportInv gets both the raw service credentials and the
                                    // user and pass chosen above, but no certificate. Here the
                                    // token flag is true only for M_SD_TOKEN "1", while the other
                                    // calls treat any value other than "0" as true.
                                    ds_rs = EvleRia.EInvoice.EIImportInv(
                                        EInfo.Partner,
                                        EInfo.proxyServer,
                                        EInfo.urlService,
                                        EInfo.serviceUser,
                                        EInfo.servicePass,
                                        user,
                                        pass,
                                        InvData.data,
                                        IsCheckRelease,
                                        M_SD_TOKEN.Equals("1") ? 1 == 1 : 0 == 1, Type_HD
                                        );
                                }
                                catch (Exception ex)
                                {
                                    // A thrown call here writes back the tinh_trang_hddt and
                                    // status read at the start, unchanged.
                                    Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                        TinhTrangHDDT,
                                        StatusPhieu);
                                    chekacc = false;
                                    Unlock_Released(getTagHDDT);
                                    return;
                                }

                                if (ds_rs.Tables[0].Rows.Count > 0)
                                {
                                    // This inner catch keeps a failure while showing the message
                                    // or in updateCho away from the outer handler; chekacc is
                                    // cleared either way.
                                    try
                                    {
                                        Msg.Show(ds_rs.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK,
                                            MessageBoxImage.Asterisk);
                                        updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                            InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                            TinhTrangHDDT,
                                            StatusPhieu);
                                        chekacc = false;
                                    }
                                    catch
                                    {
                                        chekacc = false;
                                    }
                                }
                                else
                                {
                                    // Stored as on the publish path, except that pattern and
                                    // serial always come from the reply and no ngay_hddt is read.
                                    dt = ds_rs.Tables[1];
                                    if (dt.Columns.Contains("xml_inv"))
                                        UpdateXML(stt_rec,
                                            dt.Rows[0]["xml_inv"].ToString(),
                                            GetHashFromString(dt.Rows[0]["xml_inv"].ToString()),
                                            InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                            InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(),
                                            dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                                                .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' '),
                                            InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), key_voucher_no
                                        );
                                    pattern_hddt = dt.Rows[0]["mau_hddt"].ToString().Trim();
                                    serial_hddt = dt.Rows[0]["so_seri_hddt"].ToString().Trim();
                                    // so_ct_hddt is padded here without trimming first, so any
                                    // spaces around it in the reply count toward the column
                                    // length.
                                    serial_no = dt.Rows[0]["so_ct_hddt"].ToString()
                                        .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                                    key_db = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                                    // Partner 1 stores state 1 instead of st. With st 2,
                                    // Update_hddt then receives tinh_trang_hddt 1 for partner 1
                                    // and 2 for every other partner.
                                    Status = EInfo.Partner.Equals(1) ? 1 : st;
                                    count_print_copy = 1;
                                    if (dt.Columns.Contains("ma_hddt"))
                                    {
                                        string queryString =
                                            $"update {InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
                                        SqlCommand queryCommand = new SqlCommand(queryString);
                                        queryCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dt.Rows[0]["ma_hddt"].ToString().Trim();
                                        queryCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                                        Sql.ExcuteNonQuery(queryCommand);
                                    }

                                    chekacc = true;
                                }

                                break;

                            #endregion 3.PXK
                        }
                        break;
                    // The adjustment path finds the original invoice, copies its pattern, serial,
                    // number and date into the call, picks the partner-specific adjustment kind,
                    // then calls EIAdjustment. loai_dieu_chinh starts at 3 and is changed below by
                    // voucher code and partner.
                    case 3:
                        VoucherCodeMatcher __PH_21 = new VoucherCodeMatcher();
                        int loai_dieu_chinh = 3;
                        //Key/value
                        IDictionary<string, string> maCT =
                            new Dictionary<string, string>();

                        #region Hoá Đơn

                        maCT.Add("HD4", "PH24");
                        maCT.Add("HDR", "PH60");
                        maCT.Add("HD3", "PH23");
                        maCT.Add("HD8", "PH28");
                        maCT.Add("HDA", "PH81");
                        maCT.Add("HD1", "PH21");

                        #endregion Hoá Đơn

                        #region Phiếu

                        maCT.Add("PXF", "PH86");
                        maCT.Add("PXD", "PH84");
                        maCT.Add("PXE", "PH85");
                        maCT.Add("PXV", "PH95");

                        #endregion Phiếu

                        // The code is characters 1 to 3 of the trimmed stt_rec_hdb; a key
                        // beginning "AHD1" gives "HD1". Substring throws if the trimmed key is
                        // shorter than four characters, and that ends in the outer handler.
                        __PH_21.ma_ct_hdb = "";
                        if (!string.IsNullOrEmpty(stt_rec_hdb))
                            __PH_21.ma_ct_hdb = stt_rec_hdb.Trim().Substring(1, 3);
                        string __table = "";
                        // The table is taken from maCT only when VoucherCodeMatcher accepts one of
                        // its keys; the lookup itself then uses ma_ct_hdb as the key.
                        if (maCT.Keys.Any(__PH_21.MatchesVoucherType))
                            __table = maCT[__PH_21.ma_ct_hdb];
                        // Without a match, the current VoucherCode decides: HD4 and HDR read the
                        // original from ph21, HD3 and HD8 from ph81, and every other code falls
                        // back to ph81. For example, an empty stt_rec_hdb with VoucherCode "HDR"
                        // queries ph21.
                        if (string.IsNullOrEmpty(__table))
                        {
                            if (VoucherCode == "HD4" || VoucherCode == "HDR")
                                __table = "ph21";
                            if (VoucherCode == "HD3" || VoucherCode == "HD8")
                                __table = "ph81";
                        }

                        __table = string.IsNullOrEmpty(__table) ? "ph81" : __table;
                        string __query = "select mau_hddt, so_seri_hddt, so_ct_hddt, ngay_ct from " + __table +
                                         " where stt_rec=@stt_rec";
                        SqlCommand __sql = new SqlCommand(__query);
                        __sql.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                        dt = Sql.ExcuteReader(__sql).Tables[0];
                        string voucher_no_hdb = string.Empty;
                        string date_hdb = string.Empty;
                        // pattern and serial are fields and are filled only while still empty, so
                        // values already set win over the original invoice's. The original's
                        // number and date (as yyyy-MM-dd) are always taken when a row exists, and
                        // DateTime.Parse throws on an unparsable ngay_ct.
                        if (dt.Rows.Count > 0)
                        {
                            pattern = pattern == string.Empty ? dt.Rows[0]["mau_hddt"].ToString().Trim() : pattern;
                            serial = serial == string.Empty ? dt.Rows[0]["so_seri_hddt"].ToString().Trim() : serial;
                            voucher_no_hdb = dt.Rows[0]["so_ct_hddt"].ToString().Trim();
                            date_hdb = DateTime.Parse(dt.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");
                        }

                        // Partners 2 and 6 get the original invoice's identity in the Master row
                        // columns ending in 00 and 0; other partners do not get these columns.
                        if (EInfo.Partner.Equals(2) || EInfo.Partner.Equals(6))
                        {
                            InvData.data.Tables["Master"].Rows[0]["so_seri_hddt00"] = serial;
                            InvData.data.Tables["Master"].Rows[0]["mau_hddt00"] = pattern;
                            InvData.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = voucher_no_hdb;
                            InvData.data.Tables["Master"].Rows[0]["ngay_hddt0"] = date_hdb;
                        }

                        // For HD7 and PX7 the original is taken from VoucherTable rather than from
                        // the stt_rec_hdb lookup.
                        if (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7"))
                        {
                            // Partner 2 does not accept this kind of adjustment. The partner's
                            // name is read from dmncc (ten_ncc when M_LAN is "V", ten_ncc2
                            // otherwise) for message 3391, and the method returns before any
                            // service call.
                            if (EInfo.Partner.Equals(2))
                            {
                                SqlCommand sql_ncc =
                                    new SqlCommand(string.Format("select ten_ncc,ten_ncc2 from dmncc where ma_ncc = {0}",
                                        EInfo.Partner)
                                    );
                                string ten_ncc = string.Empty;
                                DataSet ds =
                                    Sql.ExcuteReader(sql_ncc);
                                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                                    ten_ncc = M_LAN.Equals("V")
                                        ? ds.Tables[0].Rows[0]["ten_ncc"].ToString()
                                        : ds.Tables[0].Rows[0]["ten_ncc2"].ToString();
                                Unlock_Released(getTagHDDT);
                                Msg.Show(3391, "[" + ten_ncc + "] không hỗ trợ chức năng điều chỉnh thông tin!",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                chekacc = false;
                                return;
                            }

                            // Kind 4 stays for partners 1, 3 and 4, whose code switches below do
                            // not change it for HD7 and PX7; partner 5 overrides it.
                            loai_dieu_chinh = 4;

                            if (VoucherTable.Rows.Count > 0)
                            {
                                pattern = pattern == string.Empty
                                    ? VoucherTable.Rows[0]["mau_hddt"].ToString().Trim()
                                    : pattern;
                                serial = serial == string.Empty
                                    ? VoucherTable.Rows[0]["so_seri_hddt"].ToString().Trim()
                                    : serial;
                                voucher_no_hdb = VoucherTable.Rows[0]["so_ct_hddt"].ToString().Trim();
                                // For partner 6 these writes replace the number and date set from
                                // the stt_rec_hdb lookup. The pattern and serial in the Master row
                                // keep the values written earlier.
                                if (EInfo.Partner.Equals(6))
                                    InvData.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = voucher_no_hdb;
                                date_hdb = DateTime.Parse(VoucherTable.Rows[0]["ngay_ct"].ToString().Trim())
                                    .ToString("yyyy-MM-dd");
                                if (EInfo.Partner.Equals(6)) InvData.data.Tables["Master"].Rows[0]["ngay_hddt0"] = date_hdb;
                                // phDieuChinh holds the header table of the adjusted voucher; the
                                // post-success update writes tinh_trang_hddt there for HD7 and
                                // PX7.
                                sttDC = sttDieuChinh;
                                phDieuChinh = VoucherTable.Rows[0]["ph"].ToString();
                            }
                        }

                        // Partners 1 and 3 send kind 3 for HD3 and HD4 and kind 2 for HD8 and HDR.
                        if (EInfo.Partner == 1 || EInfo.Partner == 3)
                        {
                            switch (VoucherCode)
                            {
                                case "HD3":
                                case "HD4":
                                    loai_dieu_chinh = 3;
                                    break;
                                case "HD8":
                                case "HDR":
                                    loai_dieu_chinh = 2;
                                    break;
                            }
                        }
                        // Partner 4 gets the adjustment as TableOption rows instead:
                        // originalInvoice is FInvoice.GetKeySearch of sttDC, and adjustmentType is
                        // "1" for HD3 and HD4 and "2" for HD8 and HDR.
                        if (EInfo.Partner == 4)
                        {
                            InvData.TableOption.Rows.Add("originalInvoice",
                                FInvoice.GetKeySearch(sttDC));
                            switch (VoucherCode)
                            {
                                case "HD3":
                                    InvData.TableOption.Rows.Add("adjustmentType", "1");
                                    break;
                                case "HD4":
                                    InvData.TableOption.Rows.Add("adjustmentType", "1");
                                    break;
                                case "HD8":
                                    InvData.TableOption.Rows.Add("adjustmentType", "2");
                                    break;
                                case "HDR":
                                    InvData.TableOption.Rows.Add("adjustmentType", "2");
                                    break;
                                case "HD7":
                                    // For HD7 and PX7 the header flags decide: is_dc_tang "1"
                                    // gives "2", otherwise is_dc_giam "1" gives "1", otherwise
                                    // "3". Without both columns the type is "3". A row with both
                                    // flags "1" gives "2", because is_dc_tang is tested first.
                                    if (InvData.TablePH.Columns.Contains("is_dc_tang") &&
                                        InvData.TablePH.Columns.Contains("is_dc_giam"))
                                    {
                                        if (InvData.TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                            InvData.TableOption.Rows.Add("adjustmentType", "2");
                                        else if (InvData.TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                            InvData.TableOption.Rows.Add("adjustmentType", "1");
                                        else
                                            InvData.TableOption.Rows.Add("adjustmentType", "3");
                                    }
                                    else
                                    {
                                        InvData.TableOption.Rows.Add("adjustmentType", "3");
                                    }

                                    break;
                                case "PX7":
                                    if (InvData.TablePH.Columns.Contains("is_dc_tang") &&
                                        InvData.TablePH.Columns.Contains("is_dc_giam"))
                                    {
                                        if (InvData.TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                            InvData.TableOption.Rows.Add("adjustmentType", "2");
                                        else if (InvData.TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                            InvData.TableOption.Rows.Add("adjustmentType", "1");
                                        else
                                            InvData.TableOption.Rows.Add("adjustmentType", "3");
                                    }
                                    else
                                    {
                                        InvData.TableOption.Rows.Add("adjustmentType", "3");
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }

                        // Partner 5 numbers the kinds the other way round from partner 4's
                        // adjustmentType: HD3 and HD4 give 2, HD8 and HDR give 1. For HD7 and PX7,
                        // is_dc_tang "1" gives 1, is_dc_giam "1" gives 2, and anything else gives
                        // 3. So HD8 is adjustmentType "2" for partner 4 but loai_dieu_chinh 1 for
                        // partner 5.
                        if (EInfo.Partner == 5)
                        {
                            switch (VoucherCode)
                            {
                                case "HD3":
                                    loai_dieu_chinh = 2;
                                    break;
                                case "HD4":
                                    loai_dieu_chinh = 2;
                                    break;
                                case "HD8":
                                    loai_dieu_chinh = 1;
                                    break;
                                case "HDR":
                                    loai_dieu_chinh = 1;
                                    break;
                                case "HD7":
                                case "PX7":
                                    if (InvData.TablePH.Columns.Contains("is_dc_tang") &&
                                        InvData.TablePH.Columns.Contains("is_dc_giam"))
                                    {
                                        if (InvData.TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                            loai_dieu_chinh = 1;
                                        else if (InvData.TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                            loai_dieu_chinh = 2;
                                        else
                                            loai_dieu_chinh = 3;
                                    }
                                    else
                                    {
                                        loai_dieu_chinh = 3;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }


                        try
                        {
                            // EIAdjustment gets the original's number (voucher_no_hdb), the
                            // adjustment kind and sttDC as the original's key, along with the
                            // usual settings, certificate and payload.
                            ds_rs = EvleRia.EInvoice.EIAdjustment(
                                EInfo.Partner,
                                EInfo.proxyServer,
                                EInfo.urlService,
                                EInfo.urlVNPT_Business,
                                EInfo.urlPortalService,
                                EInfo.serviceUser,
                                EInfo.servicePass,
                                EInfo.username,
                                EInfo.password,
                                pattern,
                                serial,
                                voucher_no_hdb,
                                chung_thuc,
                                InvData.data,
                                loai_dieu_chinh,
                                IsCheckRelease,
                                (M_SD_TOKEN.Equals("0") ? 0 : 1) == 1,
                                EInfo.urlFastService,
                                EInfo.CustomerID,
                                EInfo.networkKey,
                                M_LAN,
                                sttDC, Type_HD
                                );
                        }
                        catch (Exception ex)
                        {
                            // A thrown call leaves the voucher's stored state as it was: there is
                            // no updateCho here, only the message, the lock release and the
                            // return.
                            Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            chekacc = false;
                            Unlock_Released(getTagHDDT);
                            return;
                        }

                        // On a rejected adjustment the lock is released first. The same partner-4
                        // error-code rule as on the issue path then sets tinh_trang_hddt before
                        // updateCho, and the return skips Update_hddt.
                        if (ds_rs.Tables[0].Rows.Count > 0)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(ds_rs.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                            string error_code = string.Empty;
                            if (EInfo.Partner.Equals(4))
                            {
                                error_code = ds_rs.Tables[0].Rows[0][0].ToString().Trim();
                                if (error_list_fast.Any(x => x == error_code) && !errCodeNotInList.Any(x => x == error_code)
                                )
                                {
                                    TinhTrangHDDT = 1;
                                }
                            }

                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                TinhTrangHDDT,
                                StatusPhieu);
                            chekacc = false;
                            return;
                        }

                        // Preview ends here with chekacc false and nothing written to the
                        // database.
                        if (EInfo.IsPreview == 1)
                        {
                            chekacc = false;
                            return;
                        }

                        // Success is stored as for a new issue, except that pattern and serial
                        // always come from the reply and date_hddt stays empty.
                        dt = ds_rs.Tables[1];
                        if (dt.Columns.Contains("xml_inv"))
                            UpdateXML(stt_rec,
                                dt.Rows[0]["xml_inv"].ToString(),
                                GetHashFromString(dt.Rows[0]["xml_inv"].ToString()),
                                InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(),
                                dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                                    .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' '),
                                InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), key_voucher_no
                            );
                        pattern_hddt = dt.Rows[0]["mau_hddt"].ToString().Trim();
                        serial_hddt = dt.Rows[0]["so_seri_hddt"].ToString().Trim();
                        serial_no = dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                            .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                        key_db = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                        Status = st;
                        count_print_copy = 1;
                        if (dt.Columns.Contains("ma_hddt"))
                        {
                            string queryString =
                                $"update {InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
                            SqlCommand queryCommand = new SqlCommand(queryString);
                            queryCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dt.Rows[0]["ma_hddt"].ToString().Trim();
                            queryCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                            Sql.ExcuteNonQuery(queryCommand);
                        }

                        chekacc = true;
                        break;

                    // The replace path: a link table names the invoice being replaced, and after a
                    // successful EIReplace the old voucher is marked and posted.
                    case 4://Replace + Publish
                        // loai_hddt_thaythe is fixed at 1 for EIReplace.
                        int loai_hddt_thaythe = 1;
                        sttDC = string.Empty;
                        string voucher_no = string.Empty;

                        // The link table is dmpxtt when Type_HD is "ISSUE" and dmhdtt otherwise.
                        // stt_rec1 holds the new voucher's key and stt_rec0 the replaced one's;
                        // the join to dmct supplies the replaced voucher's code and table names.
                        string sqlSttRecThayThe =
                            "SELECT stt_rec0,ngay_ct0, so_ct1,dmct.ma_ct,m_phdbf,m_ctdbf FROM " +
                            (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " inner join dmct on " +
                            (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + ".ma_ct=dmct.ma_ct WHERE stt_rec1=@stt_rec";
                        sqlCommand = new SqlCommand(sqlSttRecThayThe);
                        sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec;
                        dt = Sql.ExcuteReader(sqlCommand).Tables[0];
                        string DateReplace = string.Empty;
                        string m_ctdbf = "";
                        string m_phdbf = "";
                        // sttThayThe and phThayThe are fields, so the follow-up update after
                        // Update_hddt can reach the replaced voucher. voucher_no receives its code
                        // ma_ct, which is later used for Post.
                        if (dt.Rows.Count > 0)
                        {
                            sttThayThe = dt.Rows[0]["stt_rec0"].ToString().Trim();
                            phThayThe = dt.Rows[0]["m_phdbf"].ToString().Trim();
                            m_ctdbf = dt.Rows[0]["m_ctdbf"].ToString().Trim();
                            voucher_no = dt.Rows[0]["ma_ct"].ToString().Trim();
                            m_phdbf = dt.Rows[0]["so_ct1"].ToString().Trim();
                            sttDC = sttThayThe;
                        }

                        // CheckPhanBo returning 1 for the replaced voucher blocks the replacement
                        // with message 1124 before anything is sent.
                        if (CheckPhanBo(sttThayThe) == 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(1124, "Không thể thay thế, đã có chứng từ thanh toán cho hoá đơn này!"
                                , MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            chekacc = false;
                            return;
                        }

                        // Unlike the adjustment path, pattern and serial here are always
                        // overwritten with the replaced invoice's values when its row exists.
                        sqlCommand =
                            new SqlCommand("select mau_hddt, so_seri_hddt, so_ct_hddt,ngay_ct from " + phThayThe +
                                           " where stt_rec=@stt_rec");
                        sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                        dt = Sql.ExcuteReader(sqlCommand).Tables[0];
                        string voucher_code = string.Empty;
                        if (dt.Rows.Count > 0)
                        {
                            pattern = dt.Rows[0]["mau_hddt"].ToString().Trim();
                            serial = dt.Rows[0]["so_seri_hddt"].ToString().Trim();
                            voucher_code = dt.Rows[0]["so_ct_hddt"].ToString().Trim();
                            DateReplace = DateTime.Parse(dt.Rows[0]["ngay_ct"].ToString().Trim())
                                .ToString("yyyy-MM-dd");
                        }

                        if (EInfo.Partner.Equals(2) || EInfo.Partner.Equals(6))
                        {
                            InvData.data.Tables["Master"].Rows[0]["so_seri_hddt00"] = serial;
                            InvData.data.Tables["Master"].Rows[0]["mau_hddt00"] = pattern;
                            InvData.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = voucher_code;
                            InvData.data.Tables["Master"].Rows[0]["ngay_hddt0"] = DateReplace;
                        }

                        // Partner 4 gets originalInvoice plus adjustmentType "4" in its option
                        // rows for a replacement.
                        if (EInfo.Partner == 4)
                        {
                            InvData.TableOption.Rows.Add("originalInvoice",
                                FInvoice.GetKeySearch(sttDC));
                            InvData.TableOption.Rows.Add("adjustmentType",
                                "4");
                        }


                        // chekacc is cleared before the call, so any early return below leaves it
                        // false.
                        chekacc = false;

                        try
                        {
                            // voucher_code, the replaced invoice's number, is passed twice: once
                            // in the number slot and once after sttDC.
                            ds_rs = EvleRia.EInvoice.EIReplace(
                                EInfo.Partner,
                                EInfo.proxyServer,
                                EInfo.urlService,
                                EInfo.urlVNPT_Business,
                                EInfo.urlPortalService,
                                EInfo.serviceUser,
                                EInfo.servicePass,
                                EInfo.username,
                                EInfo.password,
                                pattern,
                                serial,
                                voucher_code,
                                chung_thuc,
                                InvData.data,
                                loai_hddt_thaythe,
                                IsCheckRelease,
                                (M_SD_TOKEN.Equals("0") ? 0 : 1) == 1,
                                EInfo.urlFastService,
                                EInfo.CustomerID,
                                EInfo.networkKey,
                                M_LAN,
                                sttDC, voucher_code
                                , Type_HD
                            );
                        }
                        catch (Exception ex)
                        {
                            Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            chekacc = false;
                            Unlock_Released(getTagHDDT);
                            return;
                        }

                        // Failure handling matches the adjustment path: the lock is released, the
                        // partner-4 error-list rule applies, updateCho writes the start values,
                        // and the return skips Update_hddt.
                        if (ds_rs.Tables[0].Rows.Count > 0)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(ds_rs.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                            string error_code = string.Empty;
                            if (EInfo.Partner.Equals(4))
                            {
                                error_code = ds_rs.Tables[0].Rows[0][0].ToString().Trim();
                                if (error_list_fast.Any(x => x == error_code) && !errCodeNotInList.Any(x => x == error_code)
                                )
                                {
                                    TinhTrangHDDT = 1;
                                }
                            }

                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                TinhTrangHDDT,
                                StatusPhieu);
                            chekacc = false;
                            return;
                        }

                        if (EInfo.IsPreview == 1)
                        {
                            chekacc = false;
                            return;
                        }

                        dt = ds_rs.Tables[1];
                        if (dt.Columns.Contains("xml_inv"))
                            UpdateXML(stt_rec,
                                dt.Rows[0]["xml_inv"].ToString(),
                                GetHashFromString(dt.Rows[0]["xml_inv"].ToString()),
                                InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(),
                                dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                                    .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' '),
                                InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), key_voucher_no
                            );
                        pattern_hddt = dt.Rows[0]["mau_hddt"].ToString().Trim();
                        serial_hddt = dt.Rows[0]["so_seri_hddt"].ToString().Trim();
                        serial_no = dt.Rows[0]["so_ct_hddt"].ToString().Trim()
                            .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                        key_db = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                        Status = st;
                        count_print_copy = 1;
                        if (dt.Columns.Contains("ma_hddt"))
                        {
                            string queryString =
                                $"update {InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim()} set ma_hddt = @ma_hddt where stt_rec = @stt_rec";
                            SqlCommand queryCommand = new SqlCommand(queryString);
                            queryCommand.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dt.Rows[0]["ma_hddt"].ToString().Trim();
                            queryCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                            Sql.ExcuteNonQuery(queryCommand);
                        }

                        chekacc = true;
                        // After success the replaced voucher gets status 3 and is posted with its
                        // own code. When the header has isdelete_voucher this happens only if that
                        // flag is true; without the column it always happens. The (bool) cast
                        // throws for a DBNull value.
                        if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                        {
                            if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                            {
                                if ((bool) InvData.TablePH.Rows[0]["isdelete_voucher"])
                                {
                                    sqlCommand = new SqlCommand("UPDATE  " + phThayThe +
                                                                " set [status] = 3 WHERE stt_rec = @stt_rec");
                                    sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                                    Sql.ExcuteNonQuery(sqlCommand);
                                    Post(0, voucher_no, sttThayThe);
                                }
                            }
                        }
                        else
                        {
                            sqlCommand = new SqlCommand("UPDATE  " + phThayThe +
                                                        " set [status] = 3 WHERE stt_rec = @stt_rec");
                            sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                            Sql.ExcuteNonQuery(sqlCommand);
                            Post(0, voucher_no, sttThayThe);
                        }
                        break;

                    // The destroy path checks the book, marks the voucher locally first, then asks
                    // the service; a rejection or exception rolls the local marks back.
                    case 9://9.Destroy
                        bool isND51Invalid = false;
                        // isHuyHDDT is a field and is set before any check, so it stays true even
                        // when the book check stops the destroy.
                        isHuyHDDT = true;
                        // Only books for which CheckND51 is true are checked. CheckQS on the book
                        // code, the voucher date as yyyyMMdd and the current user id returns 1 or
                        // 2 for the two rejected cases (messages 460 and 4658); any other result
                        // passes. Convert.ToInt16 throws for a user id outside the Int16 range.
                        if (CheckND51(InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim()))
                        {
                            if (InvData.TablePH.Rows[0]["ma_qs"].ToString() != null && InvData.TablePH.Rows[0]["ngay_ct"].ToString() != null)
                            {
                                var quiNgay = DateTime.Parse(InvData.TablePH.Rows[0]["ngay_ct"].ToString()).ToString("yyyyMMdd");
                                int check = CheckQS(InvData.TablePH.Rows[0]["ma_qs"].ToString(), quiNgay, Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString()));
                                if (check == 1)
                                {
                                    Msg.Show(460, "Ngày bắt đầu sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    isND51Invalid = true;
                                }
                                else if (check == 2)
                                {
                                    Msg.Show(4658, "Quyền sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    isND51Invalid = true;
                                }
                            }
                        }
                        if (!isND51Invalid)
                        {
                            try
                            {
                                // With isdelete_voucher present, status 3 is written when the flag
                                // is true, and the header's current status is kept when it is
                                // false (TryParse leaves 0 if that is not a number).
                                // tinh_trang_hddt becomes 8 either way, the voucher is posted, and
                                // InsertDelVoucher records the key with "1" for a deleted voucher
                                // and "0" otherwise.
                                if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                {
                                    int status_voucher = 3;
                                    if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                    {
                                        if (!(bool)InvData.TablePH.Rows[0]["isdelete_voucher"])
                                            Int32.TryParse(InvData.TablePH.Rows[0]["status"].ToString().Trim(), out status_voucher);
                                    }

                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                        8,
                                        status_voucher);
                                    Post(0, VoucherCode, stt_rec);

                                    if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                    {
                                        // For a voucher that is kept, the same updateCho is
                                        // repeated after Post.
                                        if (!(bool)InvData.TablePH.Rows[0]["isdelete_voucher"])
                                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                                InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                                8,
                                                status_voucher);

                                    }
                                    chekacc = true;
                                    string dspsl_cancel = "0";
                                    if ((bool)InvData.TablePH.Rows[0]["isdelete_voucher"]) dspsl_cancel = "1";
                                    InsertDelVoucher(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), dspsl_cancel);
                                }
                                else
                                {
                                    // Without the isdelete_voucher column the voucher always gets
                                    // tinh_trang_hddt 8 and status 3 before being posted.
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                    InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                    8,
                                    3);
                                    Post(0, VoucherCode, stt_rec);
                                    chekacc = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in the local marking clears chekacc, so the service is
                                // not called.
                                chekacc = false;
                                Unlock_Released(getTagHDDT);
                                ErrorLog.CatchMessage(ex);
                            }

                            if (chekacc)
                            {
                                // Pattern, serial and number are read again from the header table
                                // in the database rather than from InvData. If no row comes back,
                                // the destroy stops with the local marks already written.
                                string query =
                                    $"select mau_hddt, so_seri_hddt, so_ct_hddt from {InvData.TablePH.DefaultView[0]["m_phdbf"].ToString().Trim()} where stt_rec=@stt_rec";

                                sqlCommand =
                                    new SqlCommand(query);

                                    sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value =
                                    InvData.TablePH.DefaultView[0]["stt_rec"].ToString();
                                DataTable __data = Sql.ExcuteReader(sqlCommand).Tables[0];
                                pattern = string.Empty;
                                serial = string.Empty;
                                string _serial_no = string.Empty;
                                if (__data.Rows.Count > 0)
                                {
                                    pattern_hddt = pattern = __data.Rows[0]["mau_hddt"].ToString().Trim();
                                    serial_hddt = serial = __data.Rows[0]["so_seri_hddt"].ToString().Trim();
                                    serial_no = _serial_no = __data.Rows[0]["so_ct_hddt"].ToString().Trim();
                                }
                                else
                                {
                                    Unlock_Released(getTagHDDT);
                                    chekacc = false;
                                    return;
                                }
                                
                                // UpdateDestroyInfo runs with true before the service call and
                                // with false on each failure path below. ngay_ct and user_id are
                                // cast directly, so they must hold DateTime and int values.
                                if (chekacc) UpdateDestroyInfo(stt_rec, (DateTime) InvData.TablePH.DefaultView[0]["ngay_ct"], (int) SysObj.UserInfo.Rows[0]["user_id"], true);

                                string reqid = string.Empty;
                                try
                                {
                                    // EIDestroy gets the fixed operation code 9, the voucher key
                                    // and the certificate; the invoice identity goes only through
                                    // the payload, with no pattern or serial arguments.
                                    ds_rs = EvleRia.EInvoice.EIDestroy(
                                    EInfo.Partner,
                                    EInfo.proxyServer,
                                    EInfo.urlService,
                                    EInfo.urlVNPT_Business,
                                    EInfo.urlPortalService,
                                    EInfo.serviceUser,
                                    EInfo.servicePass,
                                    EInfo.username,
                                    EInfo.password,
                                    InvData.data,
                                    9,
                                    (M_SD_TOKEN.Equals("0") ? 0 : 1) == 1,
                                    EInfo.urlFastService,
                                    EInfo.CustomerID,
                                    EInfo.networkKey,
                                    M_LAN,
                                    stt_rec, Type_HD, chung_thuc
                                    );
                                }
                                catch (Exception ex)
                                {
                                    // A thrown call restores the start values through updateCho,
                                    // reverses UpdateDestroyInfo and posts again before returning,
                                    // undoing the marks set above.
                                    Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    chekacc = false;
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                        TinhTrangHDDT,
                                        StatusPhieu);
                                    Unlock_Released(getTagHDDT);
                                    UpdateDestroyInfo(stt_rec, (DateTime)InvData.TablePH.DefaultView[0]["ngay_ct"], (int)SysObj.UserInfo.Rows[0]["user_id"], false);
                                    Post(0, VoucherCode, stt_rec);
                                    return;
                                }

                                // A rejection undoes the marks the same way, with the partner-4
                                // error-code rule applied to tinh_trang_hddt, and then continues
                                // with chekacc false.
                                if (ds_rs.Tables[0].Rows.Count > 0)
                                {
                                    Msg.Show(ds_rs.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk);
                                    string error_code = string.Empty;
                                    if (EInfo.Partner.Equals(4))
                                    {
                                        error_code = ds_rs.Tables[0].Rows[0][0].ToString().Trim();
                                        if (error_list_fast.Any(x => x == error_code) && !errCodeNotInList.Any(x => x == error_code)
                                        )
                                        {
                                            TinhTrangHDDT = 1;
                                        }
                                    }
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(),
                                        TinhTrangHDDT,
                                        StatusPhieu);
                                    UpdateDestroyInfo(stt_rec, (DateTime)InvData.TablePH.DefaultView[0]["ngay_ct"], (int)SysObj.UserInfo.Rows[0]["user_id"], false);
                                    Post(0, VoucherCode, stt_rec);
                                    chekacc = false;
                                }
                                else
                                {
                                    // Partner 3 does not store the returned XML on destroy. Status
                                    // 9 is what Update_hddt then stores.
                                    if (ds_rs.Tables[1].Columns.Contains("xml_inv"))
                                        if (EInfo.Partner != 3)
                                            UpdateXML(stt_rec, ds_rs.Tables[1].Rows[0]["xml_inv"].ToString(),
                                            GetHashFromString(ds_rs.Tables[1].Rows[0]["xml_inv"].ToString()),
                                            InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                            InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim()
                                            , ds_rs.Tables[1].Rows[0]["so_ct_hddt"].ToString().Trim()
                                                        .PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' ')
                                            , InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), key_voucher_no);
                                    chekacc = true;
                                    Status = st;
                                }
                            }
                        }
                        else chekacc = false;
                        break;
                }
                // This is the shared success block: Update_hddt stores the invoice identity and
                // state for the voucher, then st-specific follow-ups update the original invoice,
                // then the voucher is posted.
                if (chekacc)
                {
                    sqlCommand = new SqlCommand();
                    sqlCommand.CommandText = "Update_hddt";
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    sqlCommand.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = VoucherCode;
                    sqlCommand.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = pattern_hddt;
                    sqlCommand.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value =
                        serial_hddt;
                    // The destroy path sets serial_no from the header without padding, so this
                    // call is what aligns it. On the other paths it is already at column length
                    // and stays as is.
                    sqlCommand.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = serial_no.PadLeft(StartupBase.SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                    // reUpdateNgayHT is a field: partner 1 sets it to 1 when system variable
                    // M_UPDATE_NGAY_VNPT is "1". Nothing here resets it, so otherwise its existing
                    // value is sent.
                    if (EInfo.Partner == 1)
                    {
                        string _UpdateNgayVNPT = StartupBase.SysObj.GetSysVar("M_UPDATE_NGAY_VNPT").ToString().Trim();
                        if (_UpdateNgayVNPT.Equals("1")) reUpdateNgayHT = 1;
                    }
                    sqlCommand.Parameters.Add("@update_ngay_ht", SqlDbType.Int).Value = reUpdateNgayHT;
                    sqlCommand.Parameters.Add("@ngay_ph_hddt", SqlDbType.VarChar).Value =
                        M_DATE_PH_HDDT.ToString("yyyyMMdd");
                    sqlCommand.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value =
                        InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                    sqlCommand.Parameters.Add("@Sl_in", SqlDbType.Int).Value = count_print_copy;
                    sqlCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = M_USER_ID;
                    // Replace and adjust store tinh_trang_hddt 2 for the new voucher. Issue stores
                    // Status (2, or 1 for partner 1 through EIImportInv), and destroy stores 9.
                    sqlCommand.Parameters.Add("@tinh_trang_hddt", SqlDbType.Int).Value = st == 3 || st == 4 ? 2 : Status;
                    sqlCommand.Parameters.Add("@ma_ncc", SqlDbType.Int).Value = EInfo.Partner;
                    // Only partner 7 sends @isUpdate_dmqs, and always with 0.
                    if (EInfo.Partner == 7)
                        sqlCommand.Parameters.Add("@isUpdate_dmqs", SqlDbType.Int).Value = 0;
                    sqlCommand.Parameters.Add("@ngay_hddt", SqlDbType.VarChar).Value = date_hddt;
                    Sql.ExcuteNonQuery(sqlCommand);
                    // The follow-ups write tinh_trang_hddt on the original invoice, together with
                    // the current date (style 112, yyyymmdd), time (style 108, hh:mi:ss) and user.
                    // Status is inlined as a number, so an adjusted original gets "3" and a
                    // replaced one "4".
                    switch (st)
                    {
                        case 3:
                        {
                            // The target table comes from characters 1 to 3 of sttDieuChinh. HD7,
                            // PX7, PXD, PXE and PXV use phDieuChinh; HD3, HD8, HD4, HDR and HDA
                            // use their maCT tables; HD1 and any other code use PH21.
                            string dau_ct = sttDieuChinh.Substring(1, 3);
                            switch (dau_ct)
                            {
                                case "HD7":
                                case "PX7":
                                case "PXD":
                                case "PXE":
                                case "PXV":
                                    sqlCommand = new SqlCommand("UPDATE  " + phDieuChinh +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD3":
                                    sqlCommand = new SqlCommand("UPDATE  PH23" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD8":
                                    sqlCommand = new SqlCommand("UPDATE  PH28" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD4":
                                    sqlCommand = new SqlCommand("UPDATE  PH24" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                case "HDR":
                                    sqlCommand = new SqlCommand("UPDATE  PH60" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                case "HDA":
                                    sqlCommand = new SqlCommand("UPDATE  PH81" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD1":
                                    sqlCommand = new SqlCommand("UPDATE  PH21" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                                default:
                                    sqlCommand = new SqlCommand("UPDATE  PH21" +
                                                                " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                                "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                                " WHERE stt_rec = @stt_rec");
                                    break;
                            }

                            // The row key is sttDieuChinh itself, whichever table was chosen.
                            sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttDieuChinh;
                            Sql.ExcuteNonQuery(sqlCommand);
                            break;
                        }
                        // The replaced voucher is reached through the sttThayThe and phThayThe
                        // fields filled in the replace path.
                        case 4:
                            sqlCommand = new SqlCommand("UPDATE  " + phThayThe +
                                                        " set tinh_trang_hddt = LTRIM(STR(" + Status.ToString() +
                                                        "))" + ", [date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ")" +
                                                        " WHERE stt_rec = @stt_rec");
                            sqlCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                            Sql.ExcuteNonQuery(sqlCommand);
                            break;
                        case 9:
                            // For a partner 4 destroy, the invoice the destroyed one referred to
                            // is found and passed to Update_hdb. HD7 and PX7 read stt_rec_dc and
                            // ma_ct_dc from the header and take the table from GetHdInfor. HD3 and
                            // HD8 use the detail's stt_rec_hdb with HDA and ph81, and HD4 and HDR
                            // use it with HD1 and ph21, the same pairs as the adjustment fallback.
                            if (EInfo.Partner == 4)
                            {
                                string STTREC = "";
                                string MA_CT = "";
                                string MA_PH = "";
                                switch (VoucherCode)
                                {
                                    case "HD7":
                                    case "PX7":
                                        STTREC = InvData.TablePH.Rows[0]["stt_rec_dc"].ToString().Trim();
                                        MA_CT = InvData.TablePH.Rows[0]["ma_ct_dc"].ToString().Trim();
                                        // The VoucherTable field is replaced with an empty table
                                        // here, dropping whatever it held before.
                                        VoucherTable = new DataTable();
                                        SqlCommand sql_cmd = new SqlCommand("exec GetHdInfor @ma_ct, @stt_rec");
                                        sql_cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = MA_CT;
                                        sql_cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = STTREC;
                                        DataSet ds = Sql.ExcuteReader(sql_cmd);
                                        // Without a GetHdInfor row MA_PH stays empty; reading
                                        // ds.Tables[0] needs the procedure to return at least one
                                        // result set.
                                        if (ds.Tables[0].Rows.Count > 0) MA_PH = ds.Tables[0].Rows[0]["ph"].ToString();
                                        break;
                                    case "HD3":

                                    case "HD8":
                                        STTREC = InvData.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
                                        MA_CT = "HDA";
                                        MA_PH = "ph81";
                                        break;
                                    case "HD4":

                                    case "HDR":
                                        STTREC = InvData.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
                                        MA_CT = "HD1";
                                        MA_PH = "ph21";
                                        break;
                                    default:

                                        break;
                                }
                                // Update_hdb is called for every voucher code; codes not listed
                                // above pass three empty strings.
                                Update_hdb(STTREC, MA_CT, MA_PH);
                            }

                            break;
                    }

                    // The destroy path already posted during its local marking, so only the other
                    // operations post here.
                    if (st != 9)
                    {
                        Post(0, VoucherCode, stt_rec);
                    }
                    
                }
            }
            catch (Exception e)
            {
                chekacc = false;
                Unlock_Released(getTagHDDT);
                ErrorLog.CatchMessage(e);
            }
        }
        #endregion ProcessEInvoiceStatus
    }
}
