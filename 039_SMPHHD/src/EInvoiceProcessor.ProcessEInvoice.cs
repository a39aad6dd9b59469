/*
 * Sends one voucher's electronic invoice to the configured partner service and writes the outcome
 * back to the database. The operation is chosen by st: 2 issues through EIImportAndPublish or
 * EIImportInv, depending on M_IMPORT_HDDT; 3 adjusts, 4 replaces and 9 cancels. InvData is built
 * for stt_rec and reshaped by GetDataFromPartner, and each branch reads header row 0 of TablePH
 * and sends InvData.data. A result DataSet holds error rows (code in column 0, message in column
 * 1) in its first table and the issued invoice's XML, template, serial and number in its second.
 * Each branch sets the shared static chekacc, and only a true value lets the tail run Update_hddt,
 * mark the linked original, call Post and set isSuccess.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Interop;
using EvleRia;
using FastEInvoiceService;
using DalnoLio;
using GarviDor;
using GarriLio;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase
    {



        #region HDDT
        /// <summary>
        /// stt_rec is the voucher key, st the operation code, and chung_thuc the certificate handed
        /// to the service calls (for cancellation only when partner 4 uses a token). isSuccess
        /// starts false and becomes true only right after Update_hddt runs. The outer catch does
        /// not reset it, so an exception in the later follow-up updates or in Post still leaves it
        /// true.
        /// </summary>
        private static void ProcessEInvoice(string stt_rec, int st, X509Certificate2 chung_thuc, out bool isSuccess)
        {
            isSuccess = false;
            try
            {
                SqlCommand cmd;
                // ds receives each service call's result DataSet, and dtAttachFile later points at
                // its second table.
                DataSet ds = new DataSet();
                DataTable dtAttachFile = new DataTable();
                // With no tables in EInfo.dsInfor the method stops at once, without a message,
                // after releasing the lock and clearing chekacc.
                if (EInfo.dsInfor.Tables.Count == 0)
                {
                     Unlock_Released(getTagHDDT);
                    chekacc = false;
                    return;
                }
                // Both urlVNPT_Business and urlFastService must be non-empty whatever the partner;
                // if either is empty, message 4133 is shown and the method leaves.
                if (EInfo.urlVNPT_Business == string.Empty || EInfo.urlFastService == string.Empty)
                {
                    Unlock_Released(getTagHDDT);
                    Msg.Show(4133, "Kiểm tra lại khai báo tài khoản kết nối hóa đơn điện tử!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    chekacc = false;
                    return;
                }

                string sttHdGoc = string.Empty;

                // This local 0 is passed to every send call alongside EInfo.proxyServer.
                int proxyServer = 0;
                // CreateStruct must run before PrepareData, which fills InvData for stt_rec from a
                // copy of DsTrans, so the caller's DsTrans tables are not changed by the
                // preparation.
                InvData.CreateStruct(st);
                InvData.PrepareData(DsTrans.Copy(), stt_rec, st);
                // sttHdGoc is the key of the original invoice: sttDieuChinh for an adjustment and
                // the current record's own key otherwise. The replace branch clears it and sets it
                // again from the link table.
                sttHdGoc = st == 3 ? sttDieuChinh : InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();

                // These four values stay empty until a branch succeeds, and they are what
                // Update_hddt finally stores. Only the issue path with ngay_hddt in the response
                // fills ngay_ct_hddt, so the other operations send an empty date.
                string mau_hddt = string.Empty;
                string so_seri_hddt = string.Empty;
                string so_ct_hddt = string.Empty;
                string ngay_ct_hddt = string.Empty;
                // Invoice_code, the header so_ct, is passed to every UpdateXML call.
                string invoice_no = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                string Invoice_code = InvData.TablePH.DefaultView[0]["so_ct"].ToString().Trim();
                // iTinhTrangHDon defaults to st and so_lan_inhd to 1. The success paths set them
                // again, mostly to the same values, but the EIImportInv path for partner 1 uses 1.
                int iTinhTrangHDon = st;
                int so_lan_inhd = 1;

                // The header's state before sending is saved here, and failure paths write this
                // pair back through updateCho. Convert.ToInt32 throws on an empty or non-numeric
                // value, which ends in the outer catch.
                int tinh_trang_hddt_old = Convert.ToInt32(InvData.TablePH.Rows[0]["tinh_trang_hddt"].ToString().Trim());
                int status_old = Convert.ToInt32(InvData.TablePH.Rows[0]["status"].ToString().Trim());
                // The partner-specific reshaping replaces InvData.data, the DataSet that every
                // service call below sends.
                InvData.data = GetDataFromPartner(EInfo.Partner, st, InvData.data);
                // For ISSUE documents, an option table whose first row has an empty value stops
                // the run with message 46952. A missing option table, or one with no rows, passes.
                if (Type_HD.Equals("ISSUE"))
                {
                    if (InvData.data.Tables.Contains("option"))
                    {
                        if (InvData.data.Tables["option"].Rows.Count > 0)
                        {
                            if (string.IsNullOrEmpty(InvData.data.Tables["option"].Rows[0]["value"].ToString().Trim()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(46952, "Khai báo loại hóa đơn trên portal không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                chekacc = false;
                                return;
                            }
                        }
                    }
                }
                // Any st other than 2, 3, 4 or 9 matches no case here.
                switch (st)
                {
                    case 2:
                        // M_IMPORT_HDDT 0 sends and publishes in a single EIImportAndPublish call.
                        // M_IMPORT_HDDT 1 uses EIImportInv, except in preview, where only partner
                        // 1 calls EIImportAndPublish.
                        switch (M_IMPORT_HDDT)
                        {
                            case 0:
                                // The header state is written before the call. Partner 4 outside
                                // preview uses updateCho2 on InvData2.TablePH with 1. Partner 1
                                // outside preview writes 1 in place of the saved tinh_trang_hddt.
                                // Every other combination writes the saved pair unchanged.
                                if (EInfo.Partner == 4 && EInfo.IsPreview != 1)
                                    updateCho2(InvData2.TablePH, 1, status_old);
                                else if (EInfo.Partner == 1)
                                {
                                    if (EInfo.IsPreview != 1)
                                        tinh_trang_hddt_old = 1;
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                }
                                else
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                try
                                {
                                    // update_ngay_ht is 0 for an issue, while the replace path
                                    // passes 1. M_SD_TOKEN "0" maps to false and any other value
                                    // to true.
                                    int update_ngay_ht = 0;

                                        ds = EInvoice.EIImportAndPublish(EInfo.Partner,
                                        EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, chung_thuc,
                                        InvData.data, update_ngay_ht, proxyServer, M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, Type_HD);
                                    
                                }
                                catch (Exception ex)
                                {
                                    // If the call throws, the message is shown and the header is
                                    // written back with tinh_trang_hddt 1 and the saved status.
                                    // The lock is then released and the method returns.
                                    Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    tinh_trang_hddt_old = 1;
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                    chekacc = false;
                                    Unlock_Released(getTagHDDT);
                                    return;
                                }

                                // Error rows mean the partner refused the invoice. The message
                                // from column 1 is shown and the state pair is written back, so
                                // chekacc false skips Update_hddt.
                                if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count > 0)
                                {
                                    Msg.Show(ds.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);

                                    string error_code = string.Empty;
                                    // For partner 4, the error code in column 0 decides the state.
                                    // A code missing from errCodeNotInList turns tinh_trang_hddt
                                    // into 1, and a listed code keeps the saved value. For
                                    // example, a saved 0 with an unlisted code writes 1, and with
                                    // a listed code writes 0.
                                    if (EInfo.Partner.Equals(4))
                                    {
                                        error_code = ds.Tables[0].Rows[0][0].ToString().Trim();
                                        if (!errCodeNotInList.Any(x => x == error_code))
                                        {
                                            tinh_trang_hddt_old = 1;
                                        }
                                    }
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                    chekacc = false;
                                }
                                else if (EInfo.IsPreview == 1)
                                {
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                    chekacc = false;
                                }
                                else
                                {
                                    // On success, the first row of the second table carries the
                                    // issued invoice's data.
                                    dtAttachFile = ds.Tables[1];
                                    // When the response has xml_inv, the XML and its
                                    // GetHashFromString hash are stored with the header's ma_ct,
                                    // ma_qs and ngay_ct, the padded invoice number and
                                    // Invoice_code.
                                    if (dtAttachFile.Columns.Contains("xml_inv"))
                                        UpdateXML(stt_rec, dtAttachFile.Rows[0]["xml_inv"].ToString(), GetHashFromString(dtAttachFile.Rows[0]["xml_inv"].ToString()), InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                        InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(),
                                        Invoice_code);

                                    // Partner 7 takes template and serial from the
                                    // generalInvoiceInfo table that was sent, instead of from the
                                    // response.
                                    mau_hddt = EInfo.Partner != 7 ? dtAttachFile.Rows[0]["mau_hddt"].ToString().Trim() : InvData.data.Tables["generalInvoiceInfo"].Rows[0]["mau_hddt"].ToString().Trim();
                                    so_seri_hddt = EInfo.Partner != 7 ? dtAttachFile.Rows[0]["so_seri_hddt"].ToString().Trim() : InvData.data.Tables["generalInvoiceInfo"].Rows[0]["so_seri_hddt"].ToString().Trim();
                                    // The number is trimmed and then left-padded with spaces to
                                    // the so_ct field length. For example, with a length of 12,
                                    // "123" becomes nine spaces followed by "123".
                                    so_ct_hddt = dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                                    // ngay_hddt is optional in the response; without it,
                                    // ngay_ct_hddt stays empty.
                                    if (dtAttachFile.Columns.Contains("ngay_hddt"))
                                        ngay_ct_hddt = dtAttachFile.Rows[0]["ngay_hddt"].ToString().Trim();

                                    invoice_no = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                                    iTinhTrangHDon = st;
                                    so_lan_inhd = 1;
                                    // If the response has ma_hddt, it is written straight into the
                                    // header table named by m_phdbf for this stt_rec. The table
                                    // name is placed in the text, and both values go in as
                                    // parameters.
                                    if (dtAttachFile.Columns.Contains("ma_hddt"))
                                    {
                                        string strUpdateMaHDDT = string.Format("update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim());
                                        SqlCommand cmdMaHDDT = new SqlCommand(strUpdateMaHDDT);
                                        cmdMaHDDT.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dtAttachFile.Rows[0]["ma_hddt"].ToString().Trim();
                                        cmdMaHDDT.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                                        DalnoLio.Sql.ExcuteNonQuery(cmdMaHDDT);
                                    }
                                    // chekacc true lets the shared tail run Update_hddt and Post.
                                    chekacc = true;
                                }
                                break;

                            case 1:
                                // Separate login values for EIImportInv, which still receives
                                // serviceUser and servicePass in their own arguments.
                                string userNameToServiceVNPT = string.Empty;
                                string passWordToServiceVNPT = string.Empty;

                                if (EInfo.IsPreview != 1)
                                {
                                    // With M_SD_TOKEN "1", partner 1 uses the account username and
                                    // password. Otherwise it uses serviceUser, and servicePass
                                    // passed through EInvoiceService.DecryptString and then
                                    // InvoiceFunc.Encrypt.
                                    if (EInfo.Partner.Equals(1))
                                    {
                                        userNameToServiceVNPT = M_SD_TOKEN.Equals("1") ? EInfo.username : EInfo.serviceUser;
                                        try
                                        {
                                            passWordToServiceVNPT = M_SD_TOKEN.Equals("1") ? EInfo.password : InvoiceFunc.Encrypt(EInvoiceService.DecryptString(EInfo.servicePass));
                                        }
                                        catch (Exception)
                                        {
                                            // If that conversion throws, InvoiceFunc.Decrypt of
                                            // the stored servicePass is used instead.
                                            passWordToServiceVNPT = InvoiceFunc.Decrypt(EInfo.servicePass);
                                        }
                                    }
                                    else
                                    {
                                        // Other partners pass the service credentials exactly as
                                        // stored.
                                        userNameToServiceVNPT = EInfo.serviceUser;
                                        passWordToServiceVNPT = EInfo.servicePass;
                                    }

                                    

                                    // In this call only M_SD_TOKEN "1" counts as token use,
                                    // whereas the other send calls treat every value but "0" as
                                    // true.
                                    try
                                    {
                                        ds = EInvoice.EIImportInv(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.serviceUser, EInfo.servicePass,
                                            userNameToServiceVNPT, passWordToServiceVNPT, InvData.data, proxyServer, M_SD_TOKEN.Equals("1"), Type_HD);                                        
                                    }
                                    catch (Exception ex)
                                    {
                                        // A thrown call writes back the saved pair unchanged,
                                        // unlike the M_IMPORT_HDDT 0 path, which forces 1. It then
                                        // releases the lock and returns.
                                        Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                        chekacc = false;
                                        Unlock_Released(getTagHDDT);
                                        return;
                                    }
                                    // Error rows show the partner's message and write the saved
                                    // state back. If showing or writing throws, the empty catch
                                    // still leaves chekacc false.
                                    if (ds.Tables[0].Rows.Count > 0)
                                    {
                                        try
                                        {
                                            Msg.Show(ds.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                            chekacc = false;
                                        }
                                        catch
                                        {
                                            chekacc = false;
                                        }
                                    }
                                    else
                                    {
                                        // Success handling follows the M_IMPORT_HDDT 0 path,
                                        // except that the number is padded here without trimming
                                        // it first.
                                        dtAttachFile = ds.Tables[1];
                                        if (dtAttachFile.Columns.Contains("xml_inv"))
                                        {
                                            UpdateXML(stt_rec, dtAttachFile.Rows[0]["xml_inv"].ToString(), GetHashFromString(dtAttachFile.Rows[0]["xml_inv"].ToString()), InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                                InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(),
                                                Invoice_code);
                                        }
                                        

                                        mau_hddt = dtAttachFile.Rows[0]["mau_hddt"].ToString().Trim();
                                        so_seri_hddt = dtAttachFile.Rows[0]["so_seri_hddt"].ToString().Trim();
                                        so_ct_hddt = dtAttachFile.Rows[0]["so_ct_hddt"].ToString().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');

                                        invoice_no = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                                        // Partner 1 stores 1 instead of st, so Update_hddt
                                        // receives tinh_trang_hddt 1 rather than 2 for this path.
                                        iTinhTrangHDon = EInfo.Partner.Equals(1) ? 1 : st;
                                        so_lan_inhd = 1;
                                        if (dtAttachFile.Columns.Contains("ma_hddt"))
                                        {
                                            string strUpdateMaHDDT = string.Format("update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim());
                                            SqlCommand cmdMaHDDT = new SqlCommand(strUpdateMaHDDT);
                                            cmdMaHDDT.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dtAttachFile.Rows[0]["ma_hddt"].ToString().Trim();
                                            cmdMaHDDT.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                                            DalnoLio.Sql.ExcuteNonQuery(cmdMaHDDT);
                                        }
                                        
                                        chekacc = true;
                                    }
                                }
                                else
                                {
                                    // In preview only partner 1 does any work. It writes the saved
                                    // state, calls EIImportAndPublish and writes the saved state
                                    // again whether or not error rows come back. chekacc is
                                    // cleared either way. Other partners make no call in preview.
                                    if (EInfo.Partner == 1)
                                    {
                                        updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                        try
                                        {
                                            int update_ngay_htVNpt = 0;

                                            ds = EInvoice.EIImportAndPublish(EInfo.Partner,
                                        EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, chung_thuc,
                                        InvData.data, update_ngay_htVNpt, proxyServer, M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, Type_HD);
                                            
                                        }
                                        catch (Exception ex)
                                        {
                                            // A thrown preview call writes tinh_trang_hddt 1 with
                                            // the saved status, releases the lock and returns.
                                            Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            tinh_trang_hddt_old = 1;
                                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                            chekacc = false;
                                            Unlock_Released(getTagHDDT);
                                            return;
                                        }
                                        // The error message is shown when rows come back. In both
                                        // outcomes the header returns to its saved pair, because a
                                        // preview must not leave the record marked.
                                        if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count > 0)
                                        {
                                            Msg.Show(ds.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                            chekacc = false;
                                        }
                                        else
                                        {
                                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                            chekacc = false;
                                        }

                                    }
                                }
                                break;
                        }

                        break;

                    case 3:
                        // st_dc is the adjustment kind passed to EIAdjustment. It starts at 3 and
                        // may be changed below by partner and voucher code.
                        int st_dc = 3;

                        // This table maps a voucher code to the header table holding that voucher,
                        // for example HD4 to PH24 and PXV to PH95. It is used to read the invoice
                        // being adjusted.
                        IDictionary<string, string> arrayMauBienban = new Dictionary<string, string>();
                        arrayMauBienban.Add("HD4", "PH24");
                        arrayMauBienban.Add("HD5", "PH25");
                        arrayMauBienban.Add("HDR", "PH60");
                        arrayMauBienban.Add("HD3", "PH23");
                        arrayMauBienban.Add("PNF", "PH76");
                        arrayMauBienban.Add("HD8", "PH28");
                        arrayMauBienban.Add("HDA", "PH81");
                        arrayMauBienban.Add("HD1", "PH21");
                        arrayMauBienban.Add("PXF", "PH86");
                        arrayMauBienban.Add("PXD", "PH84");
                        arrayMauBienban.Add("PXE", "PH85");
                        arrayMauBienban.Add("PXV", "PH95");

                        // ma_ct_hdb is characters two to four of the trimmed stt_rec_hdb; a key
                        // "AHD4…" gives "HD4". An empty stt_rec_hdb leaves it empty. A non-empty
                        // key shorter than four characters makes Substring throw, ending in the
                        // outer catch.
                        string ma_ct_hdb = "";
                        if(!string.IsNullOrEmpty(stt_rec_hdb))
                            ma_ct_hdb = stt_rec_hdb.Trim().Substring(1, 3);

                        string bientanbien = "";
                        // Every key has three characters and ma_ct_hdb has at most three. So
                        // Contains only matches an identical key, which the indexer then finds,
                        // and an empty code matches nothing.
                        if (arrayMauBienban.Keys.Any(x => ma_ct_hdb.Contains(x)))
                            bientanbien = arrayMauBienban[ma_ct_hdb];

                        // Without a mapped table, the current VoucherCode chooses ph21 for HD4,
                        // HD5 and HDR, or ph81 for HD3, PNF and HD8. Any other code falls back to
                        // ph81 on the next line.
                        if (String.IsNullOrEmpty(bientanbien))
                        {
                            if (VoucherCode == "HD4" || VoucherCode == "HD5" || VoucherCode == "HDR")
                                bientanbien = "ph21";
                            if (VoucherCode == "HD3" || VoucherCode == "PNF" || VoucherCode == "HD8")
                                bientanbien = "ph81";
                        }

                        
                        bientanbien = String.IsNullOrEmpty(bientanbien) ? "ph81" : bientanbien;

                        // This reads the original invoice's template, serial, number and date from
                        // the chosen table. The table name is part of the text, and only
                        // stt_rec_hdb is a parameter.
                        string strCmdBD = "select mau_hddt, so_seri_hddt, so_ct_hddt, ngay_ct from " + bientanbien + " where stt_rec=@stt_rec";
                        SqlCommand cmdBD = new SqlCommand(strCmdBD);
                        cmdBD.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                        DataTable dtBD = DalnoLio.Sql.ExcuteReader(cmdBD).Tables[0];
                        string ngay_ct_hddtbd = string.Empty;
                        string so_ct_hddtbd = string.Empty;

                        // With no row, the number and date stay empty and pattern and serial are
                        // untouched.
                        if (dtBD.Rows.Count > 0)
                        {

                            // pattern and serial are taken from the original only when still
                            // empty, while number and date always are. DateTime.Parse uses the
                            // current culture and throws on text it cannot read, and the date is
                            // rewritten as yyyy-MM-dd.
                            pattern = pattern == string.Empty ? dtBD.Rows[0]["mau_hddt"].ToString().Trim() : pattern;
                            serial = serial == string.Empty ? dtBD.Rows[0]["so_seri_hddt"].ToString().Trim() : serial;
                            so_ct_hddtbd = dtBD.Rows[0]["so_ct_hddt"].ToString().Trim();
                            ngay_ct_hddtbd = DateTime.Parse(dtBD.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");

                        }

                        // Partners 2 and 6 receive the original invoice's serial, template, number
                        // and date in the Master row's so_seri_hddt00, mau_hddt00, so_ct_hddt00
                        // and ngay_hddt0 columns.
                        if (EInfo.Partner.Equals(2) || EInfo.Partner.Equals(6))
                        {
                            InvData.data.Tables["Master"].Rows[0]["so_seri_hddt00"] = serial;
                            InvData.data.Tables["Master"].Rows[0]["mau_hddt00"] = pattern;
                            InvData.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = so_ct_hddtbd;
                            InvData.data.Tables["Master"].Rows[0]["ngay_hddt0"] = ngay_ct_hddtbd;
                        }

                        // HD7 and PX7 take the original invoice from VoucherTable instead.
                        if (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7"))
                        {
                            if (EInfo.Partner.Equals(2))
                            {
                                // Partner 2 refuses HD7 and PX7. The supplier name is read from
                                // dmncc by partner number, as ten_ncc when M_LAN is "V" and
                                // ten_ncc2 otherwise, and message 3391 is shown before returning.
                                SqlCommand cmdNCC = new SqlCommand(string.Format("select ten_ncc,ten_ncc2 from dmncc where ma_ncc = {0}", EInfo.Partner));
                                string ten_NCC = string.Empty;
                                DataSet dsNCC = DalnoLio.Sql.ExcuteReader(cmdNCC);
                                if (dsNCC.Tables.Count > 0 && dsNCC.Tables[0].Rows.Count > 0)
                                {
                                    ten_NCC = M_LAN.Equals("V") ? dsNCC.Tables[0].Rows[0]["ten_ncc"].ToString() : dsNCC.Tables[0].Rows[0]["ten_ncc2"].ToString();
                                }
                                Unlock_Released(getTagHDDT);
                                Msg.Show(3391, "[" + ten_NCC + "] không hỗ trợ chức năng điều chỉnh thông tin!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                chekacc = false;
                                return;
                            }
                            // For the other partners, st_dc becomes 4 and VoucherTable's first row
                            // overrides the number and date read above. pattern and serial are
                            // kept if already set, and partner 6 also gets the number and date in
                            // Master.
                            st_dc = 4;
                            if (VoucherTable.Rows.Count > 0)
                            {
                                pattern = pattern == string.Empty ? VoucherTable.Rows[0]["mau_hddt"].ToString().Trim() : pattern;
                                serial = serial == string.Empty ? VoucherTable.Rows[0]["so_seri_hddt"].ToString().Trim() : serial;
                                so_ct_hddtbd = VoucherTable.Rows[0]["so_ct_hddt"].ToString().Trim();
                                if (EInfo.Partner.Equals(6))
                                    InvData.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = so_ct_hddtbd;

                                ngay_ct_hddtbd = DateTime.Parse(VoucherTable.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");
                                if (EInfo.Partner.Equals(6))
                                    InvData.data.Tables["Master"].Rows[0]["ngay_hddt0"] = ngay_ct_hddtbd;
                                // phDieuChinh receives VoucherTable's ph column; after Update_hddt
                                // it names the table whose original record is marked.
                                sttHdGoc = sttDieuChinh;
                                phDieuChinh = VoucherTable.Rows[0]["ph"].ToString();
                            }
                        }

                        // Partners 1 and 3 send 3 for HD3, HD4, PNF and HD5 and 2 for HD8 and HDR.
                        // HD7 and PX7 keep the 4 set above.
                        if (EInfo.Partner == 1 || EInfo.Partner == 3)
                        {
                            switch (VoucherCode)
                            {
                                case "HD3":
                                case "HD4":
                                case "PNF":
                                case "HD5":
                                    st_dc = 3;
                                    break;
                                case "HD8":
                                case "HDR":
                                    st_dc = 2;
                                    break;
                            }

                        }
                        // Partner 4 carries the adjustment in TableOption, and st_dc is left as
                        // set above. originalInvoice is the search key that GetKeySearch builds
                        // from sttHdGoc. adjustmentType is 1 for HD3, HD4, PNF and HD5, 2 for HD8
                        // and HDR. For HD7 or PX7 it is 2 when is_dc_tang is "1", else 1 when
                        // is_dc_giam is "1", else 3, and also 3 when either column is missing.
                        if (EInfo.Partner == 4)
                        {
                            InvData.TableOption.Rows.Add("originalInvoice", EvleRia.FInvoice.GetKeySearch(sttHdGoc));
                            switch (VoucherCode)
                            {
                                case "HD3":
                                case "HD4":
                                case "PNF":
                                case "HD5":
                                    InvData.TableOption.Rows.Add("adjustmentType","1");
                                    break;
                                case "HD8":
                                case "HDR":
                                    InvData.TableOption.Rows.Add("adjustmentType", "2");
                                    break;
                                case "HD7":
                                case "PX7":
                                    if (InvData.TablePH.Columns.Contains("is_dc_tang") && InvData.TablePH.Columns.Contains("is_dc_giam"))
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
                            }
                        }
                        // Partner 5 puts the kind into st_dc: 2 for HD3, HD4, PNF and HD5, and 1
                        // for HD8 and HDR. For HD7 or PX7 it is 1 when is_dc_tang is "1", 2 when
                        // is_dc_giam is "1", otherwise 3. For example, VoucherCode HD8 sends st_dc
                        // 1 to partner 5 but 2 to partner 1.
                        if (EInfo.Partner == 5)
                        {
                            switch (VoucherCode)
                            {
                                case "HD3":
                                case "HD4":
                                case "PNF":
                                case "HD5":
                                    st_dc = 2;
                                    break;
                                case "HD8":
                                case "HDR":
                                    st_dc = 1;
                                    break;
                                case "HD7":
                                case "PX7":
                                    if (InvData.TablePH.Columns.Contains("is_dc_tang") && InvData.TablePH.Columns.Contains("is_dc_giam"))
                                    {
                                        if (InvData.TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                            st_dc = 1;
                                        else if (InvData.TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                            st_dc = 2; 
                                        else
                                            st_dc = 3; 
                                    }
                                    else
                                    {
                                        st_dc = 3; 
                                    }
                                    break;
                            }
                        }
                        
                        // EIAdjustment receives the original invoice's number so_ct_hddtbd and its
                        // key sttHdGoc. A thrown call shows the message, releases the lock and
                        // returns without writing the header state back.
                        try
                        {
                            ds = EInvoice.EIAdjustment(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, so_ct_hddtbd, chung_thuc,
                                InvData.data, st_dc, proxyServer, M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, sttHdGoc, Type_HD);
                        }
                        catch (Exception ex)
                        {
                            Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            chekacc = false;
                            Unlock_Released(getTagHDDT);
                            return;
                        }

                        // On error rows the lock is released before the message appears. A partner
                        // 4 code not in errCodeNotInList turns the state into 1 before the pair is
                        // written back.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(ds.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            string error_code = string.Empty;
                            if (EInfo.Partner.Equals(4))
                            {
                                error_code = ds.Tables[0].Rows[0][0].ToString().Trim();
                                if (!errCodeNotInList.Any(x => x == error_code))
                                {
                                    tinh_trang_hddt_old = 1;
                                }
                            }
                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                            chekacc = false;
                        }
                        else
                        {
                            // A preview only clears chekacc; here, unlike the issue preview, no
                            // state is written back.
                            if (EInfo.IsPreview == 1)
                            {
                                chekacc = false;
                            }
                            else
                            {
                                // Success stores the XML, template, serial, padded number and
                                // optional ma_hddt the same way the issue path does.
                                dtAttachFile = ds.Tables[1];
                                if (dtAttachFile.Columns.Contains("xml_inv")) UpdateXML(stt_rec, dtAttachFile.Rows[0]["xml_inv"].ToString(), GetHashFromString(dtAttachFile.Rows[0]["xml_inv"].ToString()), InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                    InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(),
                                    Invoice_code);
                                mau_hddt = dtAttachFile.Rows[0]["mau_hddt"].ToString().Trim();
                                so_seri_hddt = dtAttachFile.Rows[0]["so_seri_hddt"].ToString().Trim();
                                so_ct_hddt = dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                                invoice_no = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                                iTinhTrangHDon = st;
                                so_lan_inhd = 1;
                                if (dtAttachFile.Columns.Contains("ma_hddt"))
                                {
                                    string strUpdateMaHDDT = string.Format("update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim());
                                    SqlCommand cmdMaHDDT = new SqlCommand(strUpdateMaHDDT);
                                    cmdMaHDDT.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dtAttachFile.Rows[0]["ma_hddt"].ToString().Trim();
                                    cmdMaHDDT.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                                    DalnoLio.Sql.ExcuteNonQuery(cmdMaHDDT);
                                }
                                chekacc = true;
                            }
                            
                        }
                        break;

                    case 4:
                        // The replace call passes 1 for update_ngay_ht. sttHdGoc is cleared so
                        // that it only holds a key once the link row is found.
                        int update_ngay_htRep = 1;
                        sttHdGoc = string.Empty;
                        string strMaCtr = string.Empty;

                        // This looks up which record the current voucher replaces: dmpxtt for
                        // ISSUE documents and dmhdtt otherwise, matching stt_rec1 to stt_rec. The
                        // join to dmct supplies the replaced voucher's header table (m_phdbf) and
                        // detail table (m_ctdbf).
                        cmd = new SqlCommand("SELECT stt_rec0,ngay_ct0, so_ct1,dmct.ma_ct,m_phdbf,m_ctdbf FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt")
                            + " inner join dmct on " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + ".ma_ct=dmct.ma_ct WHERE stt_rec1=@stt_rec");

                        cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec;
                        DataTable dtRep = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];
                        string ngay_ct_hddtRep = string.Empty;
                        string phPXRep = "";
                        string ma_cts = "";
                        // The replaced record's key and header table are stored in the shared
                        // sttThayThe and phThayThe, which the tail uses to stamp that record.
                        if (dtRep.Rows.Count > 0)
                        {
                            sttThayThe = dtRep.Rows[0]["stt_rec0"].ToString().Trim();
                            phThayThe = dtRep.Rows[0]["m_phdbf"].ToString().Trim();
                            phPXRep = dtRep.Rows[0]["m_ctdbf"].ToString().Trim();
                            strMaCtr = dtRep.Rows[0]["ma_ct"].ToString().Trim();
                            ma_cts = dtRep.Rows[0]["so_ct1"].ToString().Trim();

                            sttHdGoc = sttThayThe;
                        }
                        // A CheckPhanBo result of 1 for the replaced record blocks the replacement
                        // with message 1124.
                        if (CheckPhanBo(sttThayThe) == 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(1124, "Không thể thay thế, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            chekacc = false;
                            return;
                        }

                        // This reads the replaced invoice's template, serial, number and date from
                        // its own header table.
                        cmd = new SqlCommand("select mau_hddt, so_seri_hddt, so_ct_hddt,ngay_ct from " + phThayThe + " where stt_rec=@stt_rec");
                        cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                        dtRep = DalnoLio.Sql.ExcuteReader(cmd).Tables[0];
                        string so_ct_hddtRep = string.Empty;
                        if (dtRep.Rows.Count > 0)
                        {
                            // Unlike the adjustment, a found row overwrites pattern and serial
                            // unconditionally.
                            pattern = dtRep.Rows[0]["mau_hddt"].ToString().Trim();
                            serial = dtRep.Rows[0]["so_seri_hddt"].ToString().Trim();
                            so_ct_hddtRep = dtRep.Rows[0]["so_ct_hddt"].ToString().Trim();
                            ngay_ct_hddtRep = DateTime.Parse(dtRep.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");
                        }

                        // Partners 2 and 6 get the replaced invoice's reference in the same Master
                        // columns that the adjustment fills.
                        if (EInfo.Partner.Equals(2) || EInfo.Partner.Equals(6))
                        {
                            InvData.data.Tables["Master"].Rows[0]["so_seri_hddt00"] = serial;
                            InvData.data.Tables["Master"].Rows[0]["mau_hddt00"] = pattern;
                            InvData.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = so_ct_hddtRep;
                            InvData.data.Tables["Master"].Rows[0]["ngay_hddt0"] = ngay_ct_hddtRep;
                        }
                        // Partner 4 marks a replacement with adjustmentType 4 next to the
                        // originalInvoice key.
                        if (EInfo.Partner == 4)
                        {
                            InvData.TableOption.Rows.Add("originalInvoice", EvleRia.FInvoice.GetKeySearch(sttHdGoc));
                            InvData.TableOption.Rows.Add("adjustmentType", "4");
                        }
                        // chekacc is cleared before the call, so every exit below starts from
                        // false.
                        chekacc = false;

                        try
                        {
                            // The replaced invoice's number is passed twice: once before the
                            // certificate and again after sttHdGoc.
                            ds = EInvoice.EIReplace(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password, pattern, serial, so_ct_hddtRep, chung_thuc,
                                InvData.data, update_ngay_htRep, proxyServer, M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, sttHdGoc, so_ct_hddtRep, Type_HD);
                        }
                        catch (Exception ex)
                        {
                            Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            chekacc = false;
                            Unlock_Released(getTagHDDT);
                            return;
                        }
                        // Error rows are handled as for the adjustment: release the lock, show the
                        // message, apply the partner 4 code rule and write the pair back.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(ds.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            string error_code = string.Empty;
                            if (EInfo.Partner.Equals(4))
                            {
                                error_code = ds.Tables[0].Rows[0][0].ToString().Trim();
                                if (!errCodeNotInList.Any(x => x == error_code))
                                {
                                    tinh_trang_hddt_old = 1;
                                }
                            }
                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                            chekacc = false;
                        }
                        else
                        {
                            // A preview only clears chekacc.
                            if (EInfo.IsPreview == 1)
                            {
                                chekacc = false;
                            }
                            else
                            {
                                // Success stores the returned XML, template, serial, number and
                                // optional ma_hddt in the same way as an issue.
                                dtAttachFile = ds.Tables[1];
                                if (dtAttachFile.Columns.Contains("xml_inv")) UpdateXML(stt_rec, dtAttachFile.Rows[0]["xml_inv"].ToString(), GetHashFromString(dtAttachFile.Rows[0]["xml_inv"].ToString()), InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                    InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(),
                                    Invoice_code);
                                mau_hddt = dtAttachFile.Rows[0]["mau_hddt"].ToString().Trim();
                                so_seri_hddt = dtAttachFile.Rows[0]["so_seri_hddt"].ToString().Trim();
                                so_ct_hddt = dtAttachFile.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                                invoice_no = InvData.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
                                iTinhTrangHDon = st;
                                so_lan_inhd = 1;
                                if (dtAttachFile.Columns.Contains("ma_hddt"))
                                {
                                    string strUpdateMaHDDT = string.Format("update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim());
                                    SqlCommand cmdMaHDDT = new SqlCommand(strUpdateMaHDDT);
                                    cmdMaHDDT.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = dtAttachFile.Rows[0]["ma_hddt"].ToString().Trim();
                                    cmdMaHDDT.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                                    DalnoLio.Sql.ExcuteNonQuery(cmdMaHDDT);
                                }
                                chekacc = true;
                                // After a successful replacement, the replaced voucher gets
                                // [status] 3 and is reposted with Post(0, its ma_ct, its key). The
                                // only exception is a header whose isdelete_voucher is false.
                                // Without that column this step always runs.
                                if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                {
                                    if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                    {
                                        // The (bool) cast needs a non-null bool in
                                        // isdelete_voucher; DBNull throws into the outer catch.
                                        if ((bool)InvData.TablePH.Rows[0]["isdelete_voucher"])
                                        {
                                            cmd = new SqlCommand("UPDATE  " + phThayThe + " set [status] = " + 3 + " WHERE stt_rec = @stt_rec");
                                            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                                            DalnoLio.Sql.ExcuteNonQuery(cmd);

                                            Post(0, strMaCtr, sttThayThe);
                                        }
                                    }
                                }
                                else
                                {
                                    cmd = new SqlCommand("UPDATE  " + phThayThe + " set [status] = " + 3 + " WHERE stt_rec = @stt_rec");
                                    cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                                    DalnoLio.Sql.ExcuteNonQuery(cmd);

                                    Post(0, strMaCtr, sttThayThe);
                                }
                            }
                        }
                        break;

                    // HUỶ
                    case 9:
                        // This is the cancellation branch. isHuyHDDT is set for the rest of the
                        // class. chekND51 records a failed book check, and in that case the
                        // cancellation is skipped with chekacc false.
                        bool chekND51 = false;
                        isHuyHDDT = true;
                        // Only a book that CheckND51 accepts is checked further, with CheckQS
                        // receiving ma_qs, ngay_ct as yyyyMMdd and the user id as a 16-bit number.
                        if (CheckND51(InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim()))
                        {
                            if (InvData.TablePH.Rows[0]["ma_qs"].ToString() != null && InvData.TablePH.Rows[0]["ngay_ct"].ToString() != null)
                            {
                                // A result of 1 rejects the book's start date with message 460, 2
                                // rejects the user's right to the book with message 4658, and any
                                // other result passes.
                                int nCheck = CheckQS(InvData.TablePH.Rows[0]["ma_qs"].ToString(), DateTime.Parse(InvData.TablePH.Rows[0]["ngay_ct"].ToString()).ToString("yyyyMMdd"), Convert.ToInt16(DalnoLio.StartupBase.SysObj.UserInfo.Rows[0]["user_id"].ToString()));
                                if (nCheck == 1)
                                {
                                    Msg.Show(460, "Ngày bắt đầu sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    chekND51 = true;
                                }
                                else if (nCheck == 2)
                                {
                                    Msg.Show(4658, "Quyền sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    chekND51 = true;
                                }
                            }
                        }
                        if (!chekND51)
                        {
                            try
                            {
                                // With isdelete_voucher present, status_temp is 3 when the voucher
                                // is deleted too. Otherwise it is the header's current status, and
                                // int.TryParse leaves 0 when that is not numeric.
                                if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                {
                                    int status_temp = 3;

                                    if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                    {
                                        if (!(bool)InvData.TablePH.Rows[0]["isdelete_voucher"])
                                            int.TryParse(InvData.TablePH.Rows[0]["status"].ToString().Trim(), out status_temp);
                                    }

                                    // The header is marked tinh_trang_hddt 8 before the service is
                                    // contacted.
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), 8, status_temp);

                                    // Post runs between the two writes. When the voucher is kept,
                                    // the same state is written again after posting.
                                    Post(0, VoucherCode, stt_rec);

                                    if (InvData.TablePH.Columns.Contains("isdelete_voucher"))
                                    {
                                        if (!(bool)InvData.TablePH.Rows[0]["isdelete_voucher"])
                                            updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), 8, status_temp);
                                    }
                                    chekacc = true;

                                    string status_insert = "0";

                                    // InsertDelVoucher records the key with "1" when voucher and
                                    // invoice are both removed, and "0" otherwise.
                                    if ((bool)InvData.TablePH.Rows[0]["isdelete_voucher"])
                                        status_insert = "1"; //Xoa Chung tu+ Hoa Don

                                    InsertDelVoucher(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), status_insert);
                                }
                                else
                                {
                                    // Without the isdelete_voucher column, the header becomes 8
                                    // with status 3 and is then posted.
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), 8, 3);
                                    Post(0, VoucherCode, stt_rec);

                                    chekacc = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while marking clears chekacc, releases the lock and
                                // logs the error, so no service call follows.
                                chekacc = false;
                                Unlock_Released(getTagHDDT);
                                ErrorLog.CatchMessage(ex);
                            }
                            if (chekacc)
                            {
                                // The template, serial and number are read back from the header
                                // table. They feed Update_hddt and are also left in the shared
                                // pattern and serial.
                                SqlCommand cmdC = new SqlCommand(string.Format("select mau_hddt, so_seri_hddt, so_ct_hddt from {0} where stt_rec=@stt_rec", InvData.TablePH.DefaultView[0]["m_phdbf"].ToString().Trim()));
                                cmdC.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.DefaultView[0]["stt_rec"].ToString();
                                DataTable dtC = DalnoLio.Sql.ExcuteReader(cmdC).Tables[0];
                                pattern = string.Empty;
                                serial = string.Empty;
                                string so_ct_hddts = string.Empty;
                                if (dtC.Rows.Count > 0)
                                {
                                    // The number stays trimmed here; the tail pads it to the so_ct
                                    // field length before storing.
                                    mau_hddt = pattern = dtC.Rows[0]["mau_hddt"].ToString().Trim();
                                    so_seri_hddt = serial = dtC.Rows[0]["so_seri_hddt"].ToString().Trim();
                                    so_ct_hddt = so_ct_hddts = dtC.Rows[0]["so_ct_hddt"].ToString().Trim();
                                }
                                else
                                {
                                    // No header row means there is nothing to cancel: the lock is
                                    // released and the method returns.
                                    Unlock_Released(getTagHDDT);
                                    chekacc = false;
                                    return;
                                }

                                // UpdateDestroyInfo is called with true before contacting the
                                // service, and with false on both failure paths below, using
                                // ngay_ct and the user id from SysObj.UserInfo.
                                if (chekacc) UpdateDestroyInfo(stt_rec, (DateTime)InvData.TablePH.DefaultView[0]["ngay_ct"], (int)DalnoLio.StartupBase.SysObj.UserInfo.Rows[0]["user_id"], true);

                                try
                                {
                                    // The certificate goes only to partner 4 with M_SD_TOKEN "1";
                                    // every other case passes null.
                                    ds = EInvoice.EIDestroy(EInfo.Partner, EInfo.proxyServer, EInfo.urlService, EInfo.urlVNPT_Business, EInfo.urlPortalService, EInfo.serviceUser, EInfo.servicePass, EInfo.username, EInfo.password,
                                        InvData.data, st, M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, stt_rec, Type_HD, EInfo.Partner == 4 && M_SD_TOKEN == "1" ? chung_thuc: null);
                                    
                                }
                                catch (Exception ex)
                                {
                                    Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    chekacc = false;
                                    // A thrown call writes the saved pair back, reposts the
                                    // voucher, releases the lock and records the failed
                                    // cancellation.
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                    Post(0, VoucherCode, stt_rec);
                                    Unlock_Released(getTagHDDT);

                                    //HỦY LỖI -- GỌI HÀM UPDATE THÔNG TIN
                                    UpdateDestroyInfo(stt_rec, (DateTime)InvData.TablePH.DefaultView[0]["ngay_ct"], (int)DalnoLio.StartupBase.SysObj.UserInfo.Rows[0]["user_id"], false);
                                    return;
                                }
                                if (ds.Tables[0].Rows.Count > 0)
                                {
                                    Msg.Show(ds.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    chekacc = false;
                                    string error_code = string.Empty;
                                    if (EInfo.Partner.Equals(4))
                                    {
                                        // A partner 4 code not in errCodeNotInList keeps the
                                        // record at 8. A listed code, or any other partner,
                                        // restores the saved state.
                                        error_code = ds.Tables[0].Rows[0][0].ToString().Trim();
                                        if (!errCodeNotInList.Any(x => x == error_code))
                                        {
                                            tinh_trang_hddt_old = 8;
                                        }
                                    }
                                    updateCho(InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim(), InvData.TablePH.Rows[0]["m_phdbf"].ToString().Trim(), tinh_trang_hddt_old, status_old);
                                    // The voucher is reposted and the failure recorded before
                                    // returning.
                                    Post(0, VoucherCode, stt_rec);

                                    //HỦY LỖI -- GỌI HÀM UPDATE THÔNG TIN
                                    UpdateDestroyInfo(stt_rec, (DateTime)InvData.TablePH.DefaultView[0]["ngay_ct"], (int)DalnoLio.StartupBase.SysObj.UserInfo.Rows[0]["user_id"], false);

                                    return;
                                }
                                if (ds.Tables[1].Columns.Contains("xml_inv"))
                                {
                                    // Partner 3 does not store the XML even when xml_inv is
                                    // returned.
                                    if (EInfo.Partner != 3)
                                        UpdateXML(stt_rec, ds.Tables[1].Rows[0]["xml_inv"].ToString(), GetHashFromString(ds.Tables[1].Rows[0]["xml_inv"].ToString()), InvData.TablePH.Rows[0]["ma_ct"].ToString().Trim(),
                                             InvData.TablePH.Rows[0]["ma_qs"].ToString().Trim(), ds.Tables[1].Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData.TablePH.Rows[0]["ngay_ct"].ToString().Trim(),
                                             Invoice_code);
                                }
                                chekacc = true;
                                // For a cancellation Update_hddt stores 9, and the template,
                                // serial and number come from the header read above.
                                iTinhTrangHDon = st;
                            }
                        }
                        else chekacc = false;
                        break;

                }
                // This tail runs only when a branch set chekacc. Update_hddt stores the invoice
                // data first, then the linked original record is stamped, then the voucher is
                // posted.
                if (chekacc)
                {
                    cmd = new SqlCommand();
                    cmd.CommandText = "Update_hddt";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Update_hddt is a stored procedure; all values go in as typed parameters.
                    cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = VoucherCode;
                    cmd.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = mau_hddt;
                    cmd.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = so_seri_hddt;
                    // so_ct_hddt is padded again. This leaves values already at field length
                    // unchanged but pads the trimmed number from the cancellation path.
                    cmd.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = so_ct_hddt.PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                    if (EInfo.Partner == 1)
                    {
                        // For partner 1, the system variable M_UPDATE_NGAY_VNPT equal to "1" sets
                        // the shared reUpdateNgayHT to 1; otherwise it keeps its current value.
                        string value_update_ngay = DalnoLio.StartupBase.SysObj.GetSysVar("M_UPDATE_NGAY_VNPT").ToString().Trim();
                        if (value_update_ngay.Equals("1")) reUpdateNgayHT = 1;
                    }
                    cmd.Parameters.Add("@update_ngay_ht", SqlDbType.Int).Value = reUpdateNgayHT;
                    cmd.Parameters.Add("@ngay_ph_hddt", SqlDbType.VarChar).Value = M_DATE_PH_HDDT.ToString("yyyyMMdd");
                    cmd.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                    cmd.Parameters.Add("@Sl_in", SqlDbType.Int).Value = so_lan_inhd;
                    cmd.Parameters.Add("@user_id", SqlDbType.Int).Value = M_USER_ID;
                    SqlParameter pTinhTrangHD = cmd.Parameters.Add("@tinh_trang_hddt", SqlDbType.Int);
                    // Adjustments and replacements store 2. Other operations store iTinhTrangHDon,
                    // for example 2 for an issue (1 on the partner 1 EIImportInv path) and 9 for a
                    // cancellation.
                    switch (st)
                    {
                        case 3:
                        case 4:
                            pTinhTrangHD.Value = 2;
                            break;
                        default:
                            pTinhTrangHD.Value = iTinhTrangHDon;
                            break;
                    }
                    cmd.Parameters.Add("@ma_ncc", SqlDbType.Int).Value = EInfo.Partner;
                    // Partner 7 alone adds @isUpdate_dmqs 0. @drd_hddt is sent only when the
                    // header has that column, true when its trimmed value is "1".
                    if (EInfo.Partner == 7) cmd.Parameters.Add("@isUpdate_dmqs", SqlDbType.Int).Value = 0;
                    cmd.Parameters.Add("@ngay_hddt", SqlDbType.VarChar).Value = ngay_ct_hddt;
                    cmd.Parameters.Add("@isNotSuccess", SqlDbType.Bit).Value = false;
                    if (InvData.TablePH.Columns.Contains("drd_hddt"))
                        cmd.Parameters.Add("@drd_hddt", SqlDbType.Bit).Value = InvData.TablePH.DefaultView[0]["drd_hddt"].ToString().Trim() == "1";
                    DalnoLio.Sql.ExcuteNonQuery(cmd);
                    // isSuccess marks that Update_hddt ran; nothing after this line changes it.
                    isSuccess = true;

                    // update du lieu hoa don
                    switch (st)
                    {
                        // For an adjustment, the adjusted original record is stamped with
                        // tinh_trang_hddt equal to iTinhTrangHDon (3 here), the date as yyyymmdd,
                        // the time as hh:mi:ss and M_USER_ID.
                        case 3:
                            // The table comes from characters two to four of sttDieuChinh. HD7,
                            // PX7, PXD, PXE and PXV use phDieuChinh, the other listed codes use
                            // fixed tables, and unknown codes use PH21.
                            string updateDC = sttDieuChinh.Substring(1, 3);
                            switch (updateDC)
                            {
                                case "HD7":
                                case "PX7":
                                case "PXD":
                                case "PXE":
                                case "PXV":
                                    // LTRIM(STR(n)) converts the number to text without the
                                    // leading spaces that STR pads with, so 3 is stored as "3".
                                    cmd = new SqlCommand("UPDATE  " + phDieuChinh + " set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD3":
                                    cmd = new SqlCommand("UPDATE  PH23 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "PNF":
                                    cmd = new SqlCommand("UPDATE  PH76 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "HD8":
                                    cmd = new SqlCommand("UPDATE  PH28 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "HD4":
                                    cmd = new SqlCommand("UPDATE  PH24 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "HD5":
                                    cmd = new SqlCommand("UPDATE  PH25 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "HDR":
                                    cmd = new SqlCommand("UPDATE  PH60 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "HDA":
                                    cmd = new SqlCommand("UPDATE  PH81 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                case "HD1":
                                    cmd = new SqlCommand("UPDATE  PH21 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");

                                    break;
                                default:
                                    cmd = new SqlCommand("UPDATE  PH21 set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                                    break;
                            }

                            // The key of the adjusted original, not the current voucher, selects
                            // the row.
                            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttDieuChinh;
                            DalnoLio.Sql.ExcuteNonQuery(cmd);
                            break;
                        case 4:
                            // For a replacement, the replaced record in phThayThe gets 4 with the
                            // same date, time and user stamps.
                            cmd = new SqlCommand("UPDATE  " + phThayThe + " set tinh_trang_hddt = LTRIM(STR(" + iTinhTrangHDon.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                            DalnoLio.Sql.ExcuteNonQuery(cmd);
                            break;
                        // After a partner 4 cancellation, Update_hdb is told which earlier invoice
                        // the cancelled document referred to, by key, voucher code and header
                        // table.
                        case 9:
                            if (EInfo.Partner == 4)
                            {
                                string vAmount = "";
                                string ma_ct = "";
                                string ph_hdb = "";
                                switch (VoucherCode)
                                {
                                    case "HD7":
                                    case "PX7":
                                        // For HD7 and PX7, key and code come from the header's
                                        // stt_rec_dc and ma_ct_dc. The table name is the ph column
                                        // of GetHdInfor's first row, and it stays empty when no
                                        // row comes back.
                                        vAmount = InvData.TablePH.Rows[0]["stt_rec_dc"].ToString().Trim();
                                        ma_ct = InvData.TablePH.Rows[0]["ma_ct_dc"].ToString().Trim();
                                        // VoucherTable is replaced by an empty table here, so its
                                        // earlier contents no longer exist for later calls.
                                        VoucherTable = new DataTable();
                                        cmd = new SqlCommand("exec GetHdInfor @ma_ct, @stt_rec");
                                        cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ct;
                                        cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = vAmount;
                                        DataSet dscdctt = DalnoLio.Sql.ExcuteReader(cmd);
                                        if (dscdctt.Tables[0].Rows.Count > 0)
                                            ph_hdb = dscdctt.Tables[0].Rows[0]["ph"].ToString();
                                        break;
                                    case "HD3":
                                    case "HD8":
                                    case "PNF":
                                        // HD3, HD8 and PNF use the first detail row's stt_rec_hdb
                                        // with HDA and ph81, while HD4, HD5 and HDR use it with
                                        // HD1 and ph21.
                                        vAmount = InvData.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
                                        ma_ct = "HDA";
                                        ph_hdb = "ph81";
                                        break;
                                    case "HD4":
                                    case "HD5":
                                    case "HDR":
                                        vAmount = InvData.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
                                        ma_ct = "HD1";
                                        ph_hdb = "ph21";
                                        break;
                                }

                                // For any other voucher code, Update_hdb receives three empty
                                // strings.
                                Update_hdb(vAmount, ma_ct, ph_hdb);
                            }
                            break;
                    }

                    // Cancellation already called Post inside its own branch, so only the other
                    // operations post here.
                    if (st != 9)
                    {
                        Post(0, VoucherCode, stt_rec);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception clears chekacc, releases the lock and is logged rather than
                // rethrown, so the caller learns the outcome only from isSuccess.
                chekacc = false;
                Unlock_Released(getTagHDDT);
                ErrorLog.CatchMessage(ex);
            }
        }
        #endregion
    }
}
