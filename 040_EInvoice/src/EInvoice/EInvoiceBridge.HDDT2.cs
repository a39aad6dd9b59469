/*
 * Sends a batch of voucher headers to the e-invoice partner service for the operation chosen by
 * st, then writes the results back to the database. The method checks that partner settings are
 * loaded and has InvData2 build its structure and data from a copy of DsTrans. GetDataFromPartner
 * then reshapes that data for the configured partner. A switch on st calls import (2), adjustment
 * (3), replacement (4) or destroy (9) in EvleRia.EInvoice, and each call returns a DataSet whose
 * first table carries an error and whose second carries issued invoice rows. Failure paths leave
 * chekacc false, and many also call Unlock_Released(getTagHDDT). When chekacc ends true, a shared
 * tail runs the Update_hddt stored procedure for each voucher and updates the adjusted or replaced
 * invoice. Static fields such as pattern, serial, VoucherCode, VoucherTable, sttThayThe and
 * phThayThe are read and overwritten along the way, so their values carry from one call to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using EvleRia;
using System.Security.Cryptography;
using GarriLio;
using FastEInvoiceService;
using System.Data.SqlClient;
using System.Windows.Media.Animation;
using DalnoLio;
using SMPHHD;
using GarviDor;
using System.Linq;


namespace EInvoice
{
public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
{
    /// <summary>
    /// st selects the operation: 2 new, 3 adjustment, 4 replacement, 9 cancellation. chung_thuc is
    /// handed only to the import-and-publish, adjustment and replacement calls; the import-only and
    /// destroy calls take no certificate. The outcome is reported through the static chekacc flag
    /// rather than a return value.
    /// </summary>
    static private void HDDT2(DataTable daFastSource, int st, X509Certificate2 chung_thuc)
    {
        // Any exception not handled by an inner catch ends in the outer handler, which clears
        // chekacc, unlocks getTagHDDT and logs the exception.
        try
        {
            SqlCommand oCommand;
            // Both objects start empty. For st 9, tbOutputHrm is never reassigned, so the tail
            // copies an empty table and counts TablePH rows instead.
            DataSet dsOutputHrm = new DataSet();
            DataTable tbOutputHrm = new DataTable();

            // With no partner settings loaded, the method unlocks and returns with chekacc false
            // and shows no message, unlike the URL check below.
            if (EInfo.dsInfor.Tables.Count == 0)
            {
                
                Unlock_Released(getTagHDDT);
                chekacc = false;
                return;
            }

            // Both the VNPT business URL and the Fast service URL must be set before any data is
            // prepared. If either is empty, message 4133 is shown and nothing is sent.
            if (EInfo.urlVNPT_Business == string.Empty || EInfo.urlFastService == string.Empty)
            {
                Unlock_Released(getTagHDDT);
                Msg.Show(4133, "Kiểm tra lại khai báo tài khoản kết nối phiếu xuất điện tử!", MessageBoxButton.OK, MessageBoxImage.Information);
                chekacc = false;
                return;
            }

            // sttRecDt holds the key of the record the partner treats as the original invoice.
            // tintrang stays 0 and is passed as-is to every service call below.
            string sttRecDt = string.Empty;
            int tintrang = 0;

            //Tạo cấu trúc và format dữ liệu trước khi lập hóa đơn
            InvData2.CreateStruct(st);
            // CreateStruct has to run before PrepareData, which fills the structure it built.
            // Because PrepareData receives DsTrans.Copy(), changes InvData2 makes to the data do
            // not touch DsTrans itself.
            InvData2.PrepareData(DsTrans.Copy(), st);
            sttRecDt = st == 3 ? sttDieuChinh : InvData2.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();

            string pattern_hddt = string.Empty;
            string serial_hddt = string.Empty;
            string so_ct_hddt = string.Empty;
            // stt_rec and so_ct come from the first view row. so_ct is the last argument of every
            // UpdateXML call in this method.
            string stt_rec = InvData2.TablePH.DefaultView[0]["stt_rec"].ToString().Trim();
            string so_ct = InvData2.TablePH.DefaultView[0]["so_ct"].ToString().Trim();
            // tinh_trang_hddt starts as st and status_sent as 1. Both are sent to Update_hddt in
            // the tail, where @tinh_trang_hddt is remapped for st 3 and 4.
            int tinh_trang_hddt = st;
            int status_sent = 1;
            // This is the first header's state before any change. The import branches pass it back
            // to updateCho2 when the service rejects the data. Convert.ToInt32 throws on empty or
            // non-numeric text, which falls to the outer catch.
            int tinh_trang_hddt_ban_dau = Convert.ToInt32(InvData2.TablePH.Rows[0]["tinh_trang_hddt"].ToString().Trim());
            int status = Convert.ToInt32(InvData2.TablePH.Rows[0]["status"].ToString().Trim());
            
            // The result of GetDataFromPartner replaces InvData2.data, so every service call below
            // sends the partner-specific version of the data built above.
            InvData2.data = GetDataFromPartner(EInfo.Partner, st, InvData2.data);
            switch (st)
            {
                case 2: //Nhập mới
                    // M_IMPORT_HDDT selects between import-and-publish (0) and import only (1).
                    switch (M_IMPORT_HDDT)
                    {
                        case 0://Lập và phát hành
                            // State 1 is handed to updateCho2 for the whole header table before
                            // the call. The exception and rejection paths below then pass 1 or the
                            // starting state, and the preview path passes the starting state back.
                            updateCho2(InvData2.TablePH, 1, status);
                            try
                            {
                                // is_draft 0 is passed to EIImportAndPublish; this branch never
                                // sends any other value.
                                int is_draft = 0;

                                dsOutputHrm = EvleRia.EInvoice.EIImportAndPublish(EInfo.Partner, EInfo.proxyServer, EInfo.urlService,
                                    EInfo.urlVNPT_Business, EInfo.urlPortalService,
                                    EInfo.serviceUser, EInfo.servicePass,
                                    EInfo.username, EInfo.password,
                                    pattern, serial,
                                    chung_thuc,
                                    InvData2.data, is_draft, tintrang, M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, Type_HD);
                            }
                            catch (Exception ex)
                            {
                                // If the call throws, the message is shown, the headers get state
                                // 1 through updateCho2, the lock is released, and the method
                                // returns before the shared tail.
                                Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Information);
                                tinh_trang_hddt_ban_dau = 1;
                                updateCho2(InvData2.TablePH, tinh_trang_hddt_ban_dau, status);
                                chekacc = false;
                                Unlock_Released(getTagHDDT);
                                return;
                            }

                            // Rows in the first table mean the service rejected the batch. Column
                            // 0 of row 0 holds the error code and column 1 the text shown to the
                            // user.
                            if (dsOutputHrm.Tables[0].Rows.Count > 0)//Có lỗi trả về rồi
                            {
                                Msg.Show(dsOutputHrm.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                                string error_code = dsOutputHrm.Tables[0].Rows[0][0].ToString().Trim();
                                // State 1 is used only when the code is in error_list_fast and not
                                // in errCodeNotInList; otherwise the starting state is restored.
                                // For example, a code found in both lists keeps the starting
                                // state.
                                if (error_list_fast.Any(x => x == error_code) && !errCodeNotInList.Any(x => x == error_code))
                                {
                                    tinh_trang_hddt_ban_dau = 1;
                                }
                                updateCho2(InvData2.TablePH, tinh_trang_hddt_ban_dau, status);
                                chekacc = false;
                            }
                            else
                            {
                                // In preview mode nothing is written. The starting state is
                                // restored and chekacc stays false, so the tail does not run.
                                if (EInfo.IsPreview == 1)
                                {
                                    updateCho2(InvData2.TablePH, tinh_trang_hddt_ban_dau, status);
                                    chekacc = false;
                                }
                                else
                                {
                                    // The second table holds one row per issued invoice. The tail
                                    // later reads mau_hddt, so_seri_hddt, so_ct_hddt and ngay_hddt
                                    // from it.
                                    tbOutputHrm = dsOutputHrm.Tables[1];

                                    // Only row 0's XML is stored, with its hash. The invoice
                                    // number is left-padded with spaces to the database length of
                                    // so_ct; with a length of 12, "123" becomes nine spaces
                                    // followed by "123". The first argument is empty here, while
                                    // the destroy path passes each row's key.
                                    if (tbOutputHrm.Columns.Contains("xml_inv"))
                                    {
                                        string hashData = GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString());
                                        UpdateXML("", tbOutputHrm.Rows[0]["xml_inv"].ToString(), hashData, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), tbOutputHrm.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
                                    }
                                    // Result row i is paired with TablePH row i by position.
                                    // TablePH must therefore have at least as many rows as the
                                    // result, in the same order.
                                    for (int i = 0; i < tbOutputHrm.Rows.Count; i++)
                                    {
                                        #region Cap nhat cot ma_hddt
                                        if (tbOutputHrm.Columns.Contains("ma_hddt"))
                                        {
                                            // The target table name is taken from each header's
                                            // m_phdbf and placed into the text. Only ma_hddt and
                                            // stt_rec go in as parameters.
                                            string sql_update = string.Format(@"update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim());
                                            SqlCommand cmd_update = new SqlCommand(sql_update);
                                            cmd_update.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = tbOutputHrm.Rows[i]["ma_hddt"].ToString().Trim();
                                            cmd_update.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
                                            Sql.ExcuteNonQuery(cmd_update);
                                        }
                                        #endregion

                                        // Every header gets the hash of row 0's XML, so all
                                        // vouchers in the batch log the same value.
                                        UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString()));
                                    }
                                    // chekacc true is what lets the shared tail write numbers and
                                    // post the vouchers.
                                    chekacc = true;
                                }
                            }
                            break;
                        case 1://Phát hành
                            // Both the username and the password here are copies of the service
                            // credentials. EIImportInv therefore receives the same pair twice.
                            string username = string.Empty;
                            string password = string.Empty;
                            username = EInfo.serviceUser;
                            password = EInfo.servicePass;
                            try
                            {
                                // This call takes only urlService, with no certificate, portal or
                                // Fast URLs. The token flag is true only when M_SD_TOKEN is
                                // exactly "1".
                                dsOutputHrm = EvleRia.EInvoice.EIImportInv(EInfo.Partner, EInfo.proxyServer, EInfo.urlService,
                                EInfo.serviceUser, EInfo.servicePass,
                                username, password,
                                InvData2.data,
                                tintrang,
                                M_SD_TOKEN.Equals("1"), Type_HD);
                            }
                            catch (Exception ex)
                            {
                                Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Information);
                                tinh_trang_hddt_ban_dau = 1;
                                updateCho2(InvData2.TablePH, tinh_trang_hddt_ban_dau, status);
                                chekacc = false;
                                Unlock_Released(getTagHDDT);
                                return;
                            }

                            // The rejection handling matches case 0 but sits in its own try. If
                            // anything inside fails, chekacc is cleared with no message and no
                            // unlock.
                            if (dsOutputHrm.Tables[0].Rows.Count > 0)//Có lỗi trả về rồi
                            {
                                try
                                {
                                    Msg.Show(dsOutputHrm.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                                    string error_code = dsOutputHrm.Tables[0].Rows[0][0].ToString().Trim();
                                    if (error_list_fast.Any(x => x == error_code) && !errCodeNotInList.Any(x => x == error_code))
                                    {
                                        tinh_trang_hddt_ban_dau = 1;
                                    }
                                    updateCho2(InvData2.TablePH, tinh_trang_hddt_ban_dau, status);
                                    chekacc = false;
                                }
                                catch { chekacc = false; }
                            }

                            else
                            {
                                // Unlike case 0, this branch has no IsPreview check, so results
                                // are always written here.
                                tbOutputHrm = dsOutputHrm.Tables[1];

                                if (tbOutputHrm.Columns.Contains("xml_inv"))
                                {
                                    string hashData = GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString());
                                    UpdateXML("", tbOutputHrm.Rows[0]["xml_inv"].ToString(), hashData, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), tbOutputHrm.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
                                }
                                for (int i = 0; i < tbOutputHrm.Rows.Count; i++)
                                {
                                    // Here the data log is written before the ma_hddt update for
                                    // each voucher, the reverse of the order in case 0.
                                    UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString()));
                                    #region Cap nhat cot ma_hddt
                                    if (tbOutputHrm.Columns.Contains("ma_hddt"))
                                    {
                                        // Each pass of the loop updates voucher i with row i's
                                        // ma_hddt.
                                        string sql_update = string.Format(@"update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim());
                                        SqlCommand cmd_update = new SqlCommand(sql_update);
                                        cmd_update.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = tbOutputHrm.Rows[i]["ma_hddt"].ToString().Trim();
                                        cmd_update.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
                                        Sql.ExcuteNonQuery(cmd_update);
                                    }
                                    #endregion
                                }
                                chekacc = true;
                            }
                            break;
                    }
                    break;
                case 3://Điều chỉnh

                    // VoucherCode is overwritten with the first header's code and picks the source
                    // table and adjustment kind below. The tail reassigns it for each row.
                    VoucherCode = InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim();

                    #region Khai báo loại điều chỉnh
                    // adjusttype stays 3 for every code except HD7 and PX7, which set it to 4
                    // below. The value goes straight to EIAdjustment.
                    int adjusttype = 3; //loại điều chỉnh (3: thông tin)

                    // The original invoice header is read from ph21 for HD4 and HDR and from ph81
                    // for every other code; the HD3/HD8 line sets the same ph81 query again. The
                    // key used is stt_rec_hdb, not the voucher being sent.
                    string sqlhp1 = "select mau_hddt, so_seri_hddt, so_ct_hddt, ngay_ct from ph81 where stt_rec=@stt_rec";
                    if (VoucherCode == "HD4" || VoucherCode == "HDR")
                        sqlhp1 = "select mau_hddt, so_seri_hddt, so_ct_hddt, ngay_ct from ph21 where stt_rec=@stt_rec";
                    if (VoucherCode == "HD3" || VoucherCode == "HD8")
                        sqlhp1 = "select mau_hddt, so_seri_hddt, so_ct_hddt, ngay_ct from ph81 where stt_rec=@stt_rec";

                    SqlCommand ophp1 = new SqlCommand(sqlhp1);
                    ophp1.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                    // If no row is found, soct_hddt and ngay_ct stay empty and pattern and serial
                    // keep whatever they already hold.
                    DataTable dthp1 = Sql.ExcuteReader(ophp1).Tables[0];

                    string soct_hddt = string.Empty;
                    string ngay_ct = string.Empty;

                    if (dthp1.Rows.Count > 0)
                    {
                        // pattern and serial are filled only when empty. Because they are static,
                        // a value left from an earlier call wins over the database value.
                        pattern = pattern == string.Empty ? dthp1.Rows[0]["mau_hddt"].ToString().Trim() : pattern;
                        serial = serial == string.Empty ? dthp1.Rows[0]["so_seri_hddt"].ToString().Trim() : serial;
                        soct_hddt = dthp1.Rows[0]["so_ct_hddt"].ToString().Trim();
                        // DateTime.Parse reads the stored text using the current culture. The date
                        // is then reformatted as yyyy-MM-dd for the partner.
                        ngay_ct = DateTime.Parse(dthp1.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");
                    }
                    // Only partners 2 and 6 get the original invoice fields written into Master
                    // row 0. Other partners receive them only through the EIAdjustment arguments.
                    if (EInfo.Partner.Equals(2) || EInfo.Partner.Equals(6))
                    {
                        InvData2.data.Tables["Master"].Rows[0]["so_seri_hddt00"] = serial;
                        InvData2.data.Tables["Master"].Rows[0]["mau_hddt00"] = pattern;
                        InvData2.data.Tables["Master"].Rows[0]["so_ct_hddt00"] = soct_hddt;
                        InvData2.data.Tables["Master"].Rows[0]["ngay_hddt0"] = ngay_ct;
                    }

                    // For HD7/PX7 the original invoice comes from VoucherTable, not from ph81/ph21. The
                    // adjusted record and its header table are then taken from there, and the
                    // table is used to update its status after the send.
                    if (VoucherCode.Equals("HD7") || VoucherCode.Equals("PX7"))
                    {
                        adjusttype = 4; //loại điều chỉnh (4: giảm tăng)
                        // If VoucherTable is empty, the ph81/ph21 values found above are still sent,
                        // with adjusttype 4.
                        if (VoucherTable.Rows.Count > 0)
                        {
                            // The same fill-if-empty rule applies here. Number and date are always
                            // replaced with VoucherTable's values.
                            pattern = pattern == string.Empty ? VoucherTable.Rows[0]["mau_hddt"].ToString().Trim() : pattern;
                            serial = serial == string.Empty ? VoucherTable.Rows[0]["so_seri_hddt"].ToString().Trim() : serial;
                            soct_hddt = VoucherTable.Rows[0]["so_ct_hddt"].ToString().Trim();
                            ngay_ct = DateTime.Parse(VoucherTable.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");
                            // sttRecDt takes sttDieuChinh again, and phDieuChinh names the header
                            // table the tail updates for HD7 and PX7.
                            sttRecDt = sttDieuChinh;
                            phDieuChinh = VoucherTable.Rows[0]["ph"].ToString();
                        }
                    }
                    #endregion

                    #region Them thông tin hoá đơn gốc
                    //Hoá đơn gốc
                    if (EInfo.Partner == 4)
                    {   
                        // For partner 4, option rows carry the original invoice's search key and
                        // an adjustmentType: 1 for HD3 and HD4, 2 for HD8 and HDR. Codes outside
                        // the listed cases add no adjustmentType row. This value is separate from
                        // the adjusttype argument.
                        InvData2.TableOption.Rows.Add("originalInvoice", FInvoice.GetKeySearch(sttRecDt));
                        //Loại điều chỉnh 1: Giảm, 2:Tăng, 3:Thông tin
                        switch (VoucherCode)
                        {
                            case "HD3":
                            case "HD4":
                                InvData2.TableOption.Rows.Add("adjustmentType", "1");
                                break;
                            case "HD8":
                            case "HDR":
                                InvData2.TableOption.Rows.Add("adjustmentType", "2");
                                break;                            
                            case "HD7":
                            case "PX7":
                                // Both flag columns must exist, and is_dc_tang is checked first.
                                // When both flags are "1" the type is 2; when neither is "1", or a
                                // column is missing, the type is 3.
                                if (InvData2.TablePH.Columns.Contains("is_dc_tang") && InvData2.TablePH.Columns.Contains("is_dc_giam"))
                                {
                                    if (InvData2.TablePH.Rows[0]["is_dc_tang"].ToString().Trim() == "1")
                                        InvData2.TableOption.Rows.Add("adjustmentType", "2");
                                    else if (InvData2.TablePH.Rows[0]["is_dc_giam"].ToString().Trim() == "1")
                                        InvData2.TableOption.Rows.Add("adjustmentType", "1");
                                    else
                                        InvData2.TableOption.Rows.Add("adjustmentType", "3");
                                }
                                else
                                {
                                    InvData2.TableOption.Rows.Add("adjustmentType", "3");
                                }
                                break;
                        }
                    }
                    #endregion

                    try
                    {
                        // EIAdjustment receives the original invoice's pattern, serial and number,
                        // the adjustment kind and the original record key sttRecDt.
                        dsOutputHrm = EvleRia.EInvoice.EIAdjustment(EInfo.Partner, EInfo.proxyServer, EInfo.urlService,
                        EInfo.urlVNPT_Business, EInfo.urlPortalService,
                        EInfo.serviceUser, EInfo.servicePass,
                        EInfo.username, EInfo.password,
                        pattern, serial, soct_hddt,
                        chung_thuc,
                        InvData2.data, adjusttype, tintrang,
                        M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN, sttRecDt);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the import branches, this exception path does not call
                        // updateCho2, so header states are left as they were.
                        Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Information);
                        chekacc = false;
                        Unlock_Released(getTagHDDT);
                        return;
                    }

                    // A rejection shows the service text and returns. No error-code lookup or
                    // state change is made for adjustments.
                    if (dsOutputHrm.Tables[0].Rows.Count > 0)
                    {
                        Unlock_Released(getTagHDDT);
                        Msg.Show(dsOutputHrm.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                        chekacc = false;
                        return;
                    }

                    else
                    {
                        // Preview stops here with chekacc false, before any result is written.
                        if (EInfo.IsPreview == 1)
                        {
                            chekacc = false;
                            return;
                        }

                        tbOutputHrm = dsOutputHrm.Tables[1];
                        if (tbOutputHrm.Columns.Contains("xml_inv"))
                        {
                            string hashData = GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString());
                            UpdateXML("", tbOutputHrm.Rows[0]["xml_inv"].ToString(), hashData, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), tbOutputHrm.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
                        }
                        // Each pass pairs result row i with TablePH row i. Of the values set in
                        // the loop, only tinh_trang_hddt and status_sent are read later, by the
                        // tail's Update_hddt call.
                        for (int i = 0; i < tbOutputHrm.Rows.Count; i++)
                        {
                            pattern_hddt = tbOutputHrm.Rows[i]["mau_hddt"].ToString().Trim();
                            serial_hddt = tbOutputHrm.Rows[i]["so_seri_hddt"].ToString().Trim();
                            so_ct_hddt = tbOutputHrm.Rows[i]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                            stt_rec = InvData2.TablePH.DefaultView[i]["stt_rec"].ToString().Trim();
                            tinh_trang_hddt = st;
                            status_sent = 1;

                            #region Cap nhat cot ma_hddt
                            if (tbOutputHrm.Columns.Contains("ma_hddt"))
                            {
                                string sql_update = string.Format(@"update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim());
                                SqlCommand cmd_update = new SqlCommand(sql_update);
                                cmd_update.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = tbOutputHrm.Rows[i]["ma_hddt"].ToString().Trim();
                                cmd_update.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
                                Sql.ExcuteNonQuery(cmd_update);
                            }
                            #endregion

                            // As in the import branches, every header logs the hash of row 0's
                            // XML.
                            UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString()));

                        }
                        chekacc = true;
                    }
                    break;
                case 4: //thay thế
                    // thaythe is always 1 in this branch. sttRecDt is cleared so that it stays
                    // empty unless the lookup below finds the replaced record.
                    VoucherCode = InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim();
                    
                    int thaythe = 1;
                    sttRecDt = string.Empty;
                    string ct = string.Empty;

                    //lay stt rec bi thay the
                    SqlCommand ophp2 = new SqlCommand("SELECT stt_rec0,ngay_ct0, so_ct1,dmct.ma_ct,m_phdbf,m_ctdbf FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " inner join dmct on " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + ".ma_ct=dmct.ma_ct WHERE stt_rec1=@stt_rec");
                    ophp2.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[0]["stt_rec"].ToString().Trim(); ;
                    DataTable dthp2 = Sql.ExcuteReader(ophp2).Tables[0];
                    string ngayThayThe = string.Empty;
                    string ctThayThe = "";
                    string soct2 = "";
                    // With no link row, the static sttThayThe and phThayThe keep whatever they
                    // held before. sttRecDt and ct then stay empty.
                    if (dthp2.Rows.Count > 0)
                    {
                        sttThayThe = dthp2.Rows[0]["stt_rec0"].ToString().Trim();
                        phThayThe = dthp2.Rows[0]["m_phdbf"].ToString().Trim();
                        ctThayThe = dthp2.Rows[0]["m_ctdbf"].ToString().Trim();
                        ct = dthp2.Rows[0]["ma_ct"].ToString().Trim();
                        soct2 = dthp2.Rows[0]["so_ct1"].ToString().Trim();
                        sttRecDt = sttThayThe;
                    }

                    // When CheckPhanBo returns 1, the replaced invoice already has a payment
                    // voucher. The replacement is refused with message 1124 before anything is
                    // sent.
                    if (CheckPhanBo(sttThayThe) == 1)
                    {
                        Unlock_Released(getTagHDDT);
                        Msg.Show(1124, "Không thể thay thế, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Information);
                        chekacc = false;
                        return;
                    }

                    //Lấy lại thông tin hóa đơn bị thay thế
                    sqlhp1 = "select mau_hddt, so_seri_hddt, so_ct_hddt,ngay_ct from " + phThayThe + " where stt_rec=@stt_rec";
                    ophp2 = new SqlCommand(sqlhp1);
                    ophp2.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe;
                    dthp2 = Sql.ExcuteReader(ophp2).Tables[0];
                    string so_ct_HDBiTT = string.Empty;
                    if (dthp2.Rows.Count > 0)
                    {
                        pattern = dthp2.Rows[0]["mau_hddt"].ToString().Trim();
                        serial = dthp2.Rows[0]["so_seri_hddt"].ToString().Trim();
                        so_ct_HDBiTT = dthp2.Rows[0]["so_ct_hddt"].ToString().Trim();
                        ngayThayThe = DateTime.Parse(dthp2.Rows[0]["ngay_ct"].ToString().Trim()).ToString("yyyy-MM-dd");
                    }
                    #region Them thông tin hoá đơn gốc
                    // For partner 4 the original invoice key and adjustmentType 4 are added as
                    // option rows.
                    if (EInfo.Partner == 4)
                    {
                        InvData2.TableOption.Rows.Add("originalInvoice", FInvoice.GetKeySearch(sttRecDt));
                        InvData2.TableOption.Rows.Add("adjustmentType", "4");
                    }
                    #endregion
                    // chekacc is cleared before the call, so every exit up to the successful write
                    // leaves it false.
                    chekacc = false;
                    try
                    {
                        // EIReplace receives the replaced invoice's number twice, as the old
                        // invoice number and again after sttRecDt, along with Type_HD.
                        dsOutputHrm = EvleRia.EInvoice.EIReplace(EInfo.Partner, EInfo.proxyServer, EInfo.urlService,
                        EInfo.urlVNPT_Business, EInfo.urlPortalService,
                        EInfo.serviceUser, EInfo.servicePass,
                        EInfo.username, EInfo.password,
                        pattern, serial,
                        so_ct_HDBiTT, chung_thuc,
                        InvData2.data, thaythe, tintrang,
                       M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService,
                       EInfo.CustomerID, EInfo.networkKey, M_LAN,
                        sttRecDt,
                        so_ct_HDBiTT, Type_HD);

                    }
                    catch (Exception ex)
                    {
                        Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Information);
                        chekacc = false;
                        Unlock_Released(getTagHDDT);
                        return;
                    }

                    // A rejection shows the service text and returns, leaving the replaced
                    // invoice's status unchanged because that update comes later.
                    if (dsOutputHrm.Tables[0].Rows.Count > 0)
                    {
                        Unlock_Released(getTagHDDT);
                        Msg.Show(dsOutputHrm.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                        chekacc = false;
                        return;
                    }

                    else
                    {
                        // Preview returns here, before the replaced invoice is given status 3.
                        if (EInfo.IsPreview == 1)
                        {
                            chekacc = false;
                            return;
                        }
                        tbOutputHrm = dsOutputHrm.Tables[1];
                        if (tbOutputHrm.Columns.Contains("xml_inv"))
                        {
                            string hashData = GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString());
                            UpdateXML("", tbOutputHrm.Rows[0]["xml_inv"].ToString(), hashData, InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), tbOutputHrm.Rows[0]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
                        }
                        for (int i = 0; i < tbOutputHrm.Rows.Count; i++)
                        {
                            pattern_hddt = tbOutputHrm.Rows[i]["mau_hddt"].ToString().Trim();
                            serial_hddt = tbOutputHrm.Rows[i]["so_seri_hddt"].ToString().Trim();
                            so_ct_hddt = tbOutputHrm.Rows[i]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                            stt_rec = InvData2.TablePH.DefaultView[i]["stt_rec"].ToString().Trim();
                            tinh_trang_hddt = st;
                            status_sent = 1;

                            #region Cap nhat cot ma_hddt
                            if (tbOutputHrm.Columns.Contains("ma_hddt"))
                            {
                                string sql_update = string.Format(@"update {0} set ma_hddt = @ma_hddt where stt_rec = @stt_rec", InvData2.TablePH.Rows[i]["m_phdbf"].ToString().Trim());
                                SqlCommand cmd_update = new SqlCommand(sql_update);
                                cmd_update.Parameters.Add("@ma_hddt", SqlDbType.VarChar).Value = tbOutputHrm.Rows[i]["ma_hddt"].ToString().Trim();
                                cmd_update.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
                                Sql.ExcuteNonQuery(cmd_update);
                            }
                            #endregion

                            UpdateDmDataLogs(InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim(), GetHashFromString(tbOutputHrm.Rows[0]["xml_inv"].ToString()));
                        }
                        chekacc = true;
                    }
                    //cập nhật trang thái hóa đơn bị thay thế
                    oCommand = new SqlCommand("UPDATE  " + phThayThe + " set [status] = 3 WHERE stt_rec = @stt_rec");
                    oCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe ?? string.Empty;
                    Sql.ExcuteNonQuery(oCommand);

                    // Post2 runs once per result row for the replaced voucher, using the new
                    // padded number, the replaced voucher's ma_ct and sttThayThe. The tail calls
                    // Post2 again for the new vouchers.
                    for (int i = 0; i < tbOutputHrm.Rows.Count; i++)
                    {
                        Post2(tbOutputHrm.Rows[i]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), ct, sttThayThe);
                    }
                    break;
                case 9: //Gửi hóa đơn huỷ
                    bool kt_loi = false;
                    // isHuyHDDT is set true here and is not reset anywhere in this method.
                    isHuyHDDT = true;
                    // The book checks run only when CheckND51 accepts the first header's ma_qs.
                    if (CheckND51(InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim()))
                    {   
                        if (InvData2.TablePH.Rows[0]["ma_qs"].ToString() != null && InvData2.TablePH.Rows[0]["ngay_ct"].ToString() != null)
                        {
                            //lay ngay lap hd nho nhat cua cac phieu
                            string ngayLapMin = InvData2.TablePH.Rows.Cast<DataRow>().Min(x => DateTime.Parse(x["ngay_ct"].ToString()).ToString("yyyyMMdd"));
                            // CheckQS returns 1 for an invalid book start date and 2 for an
                            // invalid usage right, matching the messages below. Convert.ToInt16
                            // throws for user ids above 32767.
                            int kiemtra = CheckQS(InvData2.TablePH.Rows[0]["ma_qs"].ToString(), ngayLapMin, Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString()));

                            //kiem tra them neu min ngay lap hd cua cac hd=> neu opk thi lay ngay max kiem tra 1 lan nua
                            if (kiemtra != 1 && kiemtra != 2)
                            {
                                string ngayLapMax = InvData2.TablePH.Rows.Cast<DataRow>().Max(x => DateTime.Parse(x["ngay_ct"].ToString()).ToString("yyyyMMdd"));
                                if (ngayLapMin != ngayLapMax) kiemtra = CheckQS(InvData2.TablePH.Rows[0]["ma_qs"].ToString(), ngayLapMax, Convert.ToInt16(SysObj.UserInfo.Rows[0]["user_id"].ToString()));
                            }

                            if (kiemtra == 1)
                            {
                                Msg.Show(460, "Ngày bắt đầu sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Information);
                                kt_loi = true;
                            }

                            if (kiemtra == 2)
                            {
                                Msg.Show(465, "Quyền sử dụng quyển sổ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Information);
                                kt_loi = true;
                            }
                        }
                    }

                    if (kt_loi == false)
                    {
                        // The snapshot of key, table, state and status is taken before any change.
                        // updateCho3(mlist) restores it on every failure path below.
                        List<object[]> mlist = new List<object[]>();
                        mlist = InvData2.TablePH.Rows.Cast<DataRow>()
                        .Select(x => new object[]
                        {
                                x["stt_rec"],
                                x["m_phdbf"],
                                x["tinh_trang_hddt"],
                                x["status"]
                        }).ToList();
                        //Thực hiện sửa lại CTHD
                        try
                        {
                            bool is_huyphieu = false;
                            // The mere presence of the isdelete_voucher column switches on per-row
                            // handling.
                            if (InvData2.TablePH.Columns.Contains("isdelete_voucher")) is_huyphieu = true;

                            foreach (DataRow dr in InvData2.TablePH.Rows)
                            {
                                // The default status is 3. When the column exists and the row's
                                // flag is false, the row keeps its own status; if that text does
                                // not parse, TryParse sets st_trangthai to 0. Casting the flag to
                                // bool throws if the cell is DBNull.
                                int st_trangthai = 3;
                                if (is_huyphieu && !(bool)dr["isdelete_voucher"]) int.TryParse(dr["status"].ToString().Trim(), out st_trangthai);

                                // Each voucher is set to state 8 and posted before the destroy
                                // call is made. chekacc becomes true after the first voucher
                                // succeeds.
                                updateCho(dr["stt_rec"].ToString().Trim(), dr["m_phdbf"].ToString().Trim(), 8, st_trangthai);
                                Post(0, dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim());
                                chekacc = true;

                                if (is_huyphieu)
                                {
                                    string isdelete_voucher = "0";
                                    if ((bool)dr["isdelete_voucher"]) isdelete_voucher = "1";

                                    // The voucher's key is recorded with "1" when its
                                    // isdelete_voucher flag is true and "0" otherwise.
                                    InsertDelVoucher(dr["stt_rec"].ToString().Trim(), isdelete_voucher);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A local failure restores the saved statuses, then leaves the records
                            // unlocked and logged.
                            chekacc = false;
                            updateCho3(mlist);
                            Unlock_Released(getTagHDDT);
                            ErrorLog.CatchMessage(ex);
                        }
                        if (chekacc == true)
                        {
                            // Destroy info is marked true before the call, and every failure path
                            // below marks it false again.
                            UpdateDestroyInfoHL(InvData2.TablePH, true);
                            try
                            {
                                // EIDestroy receives operation code 9 and an empty key string, and
                                // no certificate.
                                dsOutputHrm = EvleRia.EInvoice.EIDestroy(EInfo.Partner, EInfo.proxyServer, EInfo.urlService,
                                EInfo.urlVNPT_Business, EInfo.urlPortalService,
                                EInfo.serviceUser, EInfo.servicePass,
                                EInfo.username, EInfo.password,
                                InvData2.data, 9,
                                M_SD_TOKEN.Equals("0") ? false : true, EInfo.urlFastService, EInfo.CustomerID, EInfo.networkKey, M_LAN,
                                "", Type_HD);
                            }
                            catch (Exception ex)
                            {
                                // If the call throws, the rollback restores the snapshot, posts
                                // each voucher again, unlocks, clears the destroy info and
                                // returns.
                                Msg.Show(ex.Message, MessageBoxButton.OK, MessageBoxImage.Information);
                                chekacc = false;
                                updateCho3(mlist);
                                foreach (DataRow dr in InvData2.TablePH.Rows) Post(0, dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim());
                                Unlock_Released(getTagHDDT);
                                UpdateDestroyInfoHL(InvData2.TablePH, false);
                                return;
                            }

                            // A rejection by the service takes the same rollback as an exception,
                            // after showing the service text.
                            if (dsOutputHrm.Tables[0].Rows.Count > 0)
                            {
                                Msg.Show(dsOutputHrm.Tables[0].Rows[0][1].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
                                updateCho3(mlist);
                                foreach (DataRow dr in InvData2.TablePH.Rows) Post(0, dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim());
                                chekacc = false;
                                Unlock_Released(getTagHDDT);
                                UpdateDestroyInfoHL(InvData2.TablePH, false);
                                return;
                            }
                            else if (dsOutputHrm.Tables[1].Columns.Contains("xml_inv"))
                            {
                                // Unlike the other operations, each returned row stores its own
                                // XML and hash under its own key. The voucher code, book and date
                                // still come from header row 0.
                                foreach (DataRow dr in dsOutputHrm.Tables[1].Rows)
                                    UpdateXML(dr["key"].ToString(), dr["xml_inv"].ToString(), GetHashFromString(dr["xml_inv"].ToString()), InvData2.TablePH.Rows[0]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[0]["ma_qs"].ToString().Trim(), dr["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData2.TablePH.Rows[0]["ngay_ct"].ToString().Trim(), so_ct);
                            }
                            chekacc = true;
                            // tinh_trang_hddt becomes 9, and that value goes to Update_hddt for
                            // every cancelled voucher.
                            tinh_trang_hddt = st;
                        }
                    }
                    else
                    {
                        // The book check already showed its message, so only the flag and the lock
                        // are handled here.
                        chekacc = false;
                        Unlock_Released(getTagHDDT);
                    }
                    break;
            }
            if (chekacc == true)
            {
                // For st 9 the loop walks TablePH because tbOutputHrm is still the empty table
                // created at the start. For every other operation it walks the result rows.
                DataTable tbResultHrm = tbOutputHrm.Copy();
                int len = tbResultHrm.Rows.Count;
                if (st == 9) len = InvData2.TablePH.Rows.Count;
                string pattern1, serial1, so_ct_hddt1, ngay_ct_hddt1; //bien luu tam khi chuyen hoa don huy
                for (int i = 0; i < len; i++)
                {
                    if (st == 9)
                    {
                        // Cancelled vouchers take their values from header columns mau_hd,
                        // so_seri_hddt, so_ct_hddt and ngay_hddt instead of from a service result.
                        pattern1 = InvData2.TablePH.Rows[i]["mau_hd"].ToString().Trim();
                        serial1 = InvData2.TablePH.Rows[i]["so_seri_hddt"].ToString().Trim();
                        so_ct_hddt1 = InvData2.TablePH.Rows[i]["so_ct_hddt"].ToString().Trim();
                        ngay_ct_hddt1 = InvData2.TablePH.Rows[i]["ngay_hddt"].ToString().Trim();
                    }
                    else
                    {
                        // Other operations read result row i, and row i of TablePH supplies ma_ct
                        // and stt_rec below. The result count must therefore not exceed the header
                        // count.
                        pattern1 = tbResultHrm.Rows[i]["mau_hddt"].ToString().Trim();
                        serial1 = tbResultHrm.Rows[i]["so_seri_hddt"].ToString().Trim();
                        so_ct_hddt1 = tbResultHrm.Rows[i]["so_ct_hddt"].ToString().Trim();
                        ngay_ct_hddt1 = tbResultHrm.Rows[i]["ngay_hddt"].ToString().Trim();
                    }

                    oCommand = new SqlCommand();
                    oCommand.CommandText = "Update_hddt";
                    oCommand.CommandType = CommandType.StoredProcedure;
                    // VoucherCode is reassigned for each row, so the adjustment and cancel
                    // switches below use the current voucher's code.
                    VoucherCode = InvData2.TablePH.Rows[i]["ma_ct"].ToString().Trim();
                    oCommand.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = VoucherCode;
                    oCommand.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = pattern1;
                    oCommand.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = serial1;
                    // The number is padded again to the so_ct field length. Text that is already
                    // padded is left unchanged.
                    oCommand.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = so_ct_hddt1.PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' ');
                    //Công văn 634 về update ngày lập hóa đơn, nếu tồn tại bảng cấu hình chương trình và cột "G_CAPNHAT_NGAY_HT" và cấu hình = 0 thì xử lý, còn không sẽ là update mặc định là 1
                    oCommand.Parameters.Add("@update_ngay_ht", SqlDbType.Int).Value = reUpdateNgayHT;
                    oCommand.Parameters.Add("@ngay_ph_hddt", SqlDbType.VarChar).Value = M_DATE_PH_HDDT.ToString("yyyyMMdd");
                    oCommand.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim();
                    oCommand.Parameters.Add("@Sl_in", SqlDbType.Int).Value = status_sent;
                    oCommand.Parameters.Add("@user_id", SqlDbType.Int).Value = M_USER_ID;
                    // Adjustments and replacements store state 2 on the new voucher; imports store
                    // 2 and cancels 9 through tinh_trang_hddt. For a replacement, the new voucher
                    // gets 2 while the replaced one gets 4 below.
                    oCommand.Parameters.Add("@tinh_trang_hddt", SqlDbType.Int).Value = (st == 3 || st == 4) ? 2 : tinh_trang_hddt;
                    oCommand.Parameters.Add("@ma_ncc", SqlDbType.Int).Value = EInfo.Partner;
                    // @isUpdate_dmqs is added only for partner 7. Other partners send no value for
                    // it.
                    if (EInfo.Partner == 7) oCommand.Parameters.Add("@isUpdate_dmqs", SqlDbType.Int).Value = 0;
                    oCommand.Parameters.Add("@ngay_hddt", SqlDbType.VarChar).Value = ngay_ct_hddt1;

                    Sql.ExcuteNonQuery(oCommand);

                    //Cập nhật hóa đơn đã được điều chỉnh
                    switch (st)
                    {
                        case 3: //Cập nhật hóa đơn bị điều chỉnh
                            switch (VoucherCode)
                            {
                                case "HD7":
                                case "PX7":
                                    // The state is written into the SQL text through
                                    // LTRIM(STR(n)); STR pads 3 to ten characters and LTRIM leaves
                                    // "3". Styles 112 and 108 give yyyymmdd and hh:mm:ss. HD7 and
                                    // PX7 update the table in phDieuChinh.
                                    oCommand = new SqlCommand("UPDATE  " + phDieuChinh + " set tinh_trang_hddt = LTRIM(STR(" + tinh_trang_hddt.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD3":
                                case "HD8":
                                    // HD3 and HD8 adjust invoices kept in PH81.
                                    oCommand = new SqlCommand("UPDATE  PH81 set tinh_trang_hddt = LTRIM(STR(" + tinh_trang_hddt.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                                    break;
                                case "HD4":
                                case "HDR":
                                    // HD4, HDR and any other code update PH21.
                                    oCommand = new SqlCommand("UPDATE  PH21 set tinh_trang_hddt = LTRIM(STR(" + tinh_trang_hddt.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                                    break;
                                default:
                                    oCommand = new SqlCommand("UPDATE  PH21 set tinh_trang_hddt = LTRIM(STR(" + tinh_trang_hddt.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                                    break;
                            }
                            // The same sttDieuChinh key is used for every row of the loop, so the
                            // update repeats with identical values when several rows exist.
                            oCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttDieuChinh ?? string.Empty;
                            
                            Sql.ExcuteNonQuery(oCommand);
                            break;
                        case 4: //Cập nhật hóa đơn bị thay thế
                            // The replaced invoice gets tinh_trang_hddt 4 in its own header table,
                            // on top of the status 3 set after the replace call.
                            oCommand = new SqlCommand("UPDATE  " + phThayThe + " set tinh_trang_hddt = LTRIM(STR(" + tinh_trang_hddt.ToString() + ")),[date]=CONVERT(varchar(8), getdate(), 112),[time]=CONVERT(VARCHAR(8),GETDATE(),108),[user_id]=CONVERT(varchar(10)," + M_USER_ID.ToString() + ") WHERE stt_rec = @stt_rec");
                            oCommand.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttThayThe ?? string.Empty;
                            Sql.ExcuteNonQuery(oCommand);
                            break;
                        case 9:
                            // For partner 4, cancelling an adjustment or replacement voucher
                            // updates the invoice it pointed to through Update_hdb.
                            if (EInfo.Partner == 4)
                            {
                                string sttdcTemp = "";
                                string maCtTemp = "";
                                string phTemp = "";
                                // lấy thông tin để cập nhật lại hóa đơn bị điều chỉnh
                                switch (VoucherCode)
                                {
                                    case "HD7":
                                    case "PX7":
                                        // HD7 and PX7 name their target through stt_rec_dc and
                                        // ma_ct_dc. The header table is taken from GetHdInfor and
                                        // stays empty if it returns no row.
                                        sttdcTemp = InvData2.TablePH.Rows[i]["stt_rec_dc"].ToString().Trim();
                                        maCtTemp = InvData2.TablePH.Rows[i]["ma_ct_dc"].ToString().Trim();
                                        // VoucherTable is replaced by an empty table, so the adjustment
                                        // data loaded for the screen is discarded.
                                        VoucherTable = new DataTable();
                                        SqlCommand cmdGetHdInfor = new SqlCommand("exec GetHdInfor @ma_ct, @stt_rec");
                                        cmdGetHdInfor.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = maCtTemp;
                                        cmdGetHdInfor.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttdcTemp;
                                        DataSet dshdInfor = Sql.ExcuteReader(cmdGetHdInfor);
                                        if (dshdInfor.Tables[0].Rows.Count > 0)
                                            phTemp = dshdInfor.Tables[0].Rows[0]["ph"].ToString();
                                        break;
                                    case "HD8":
                                    case "HD3":
                                        // The key comes from TableCT row 0 for every header row i.
                                        // HD8 and HD3 map to HDA in ph81.
                                        sttdcTemp = InvData2.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
                                        maCtTemp = "HDA";
                                        phTemp = "ph81";
                                        break;
                                    case "HD4":
                                    case "HDR":
                                        // HD4 and HDR map to HD1 in ph21. Other codes reach
                                        // Update_hdb with empty strings.
                                        sttdcTemp = InvData2.TableCT.Rows[0]["stt_rec_hdb"].ToString().Trim();
                                        maCtTemp = "HD1";
                                        phTemp = "ph21";
                                        break;
                                    default:
                                        break;
                                }
                                
                                Update_hdb(sttdcTemp, maCtTemp, phTemp);
                            }
                            break;
                    }
                    // Cancelled vouchers were already posted with Post(0) before the destroy call,
                    // so only other operations post here, with the new padded number.
                    if (st != 9)
                    {
                        Post2(tbResultHrm.Rows[i]["so_ct_hddt"].ToString().Trim().PadLeft(SysObj.GetDatabaseFieldLength("so_ct"), ' '), InvData2.TablePH.Rows[i]["ma_ct"].ToString().Trim(), InvData2.TablePH.Rows[i]["stt_rec"].ToString().Trim());

                    }
                }
            }
        }
        catch (Exception ex)
        {
            // This handler is reached after any unhandled failure, including a partial database
            // write in the tail. Only the flag, the lock and the log are handled here.
            chekacc = false;
            Unlock_Released(getTagHDDT);
            ErrorLog.CatchMessage(ex);
        }

    }
}
}
