/*
 * Drives one electronic-invoice action over the vouchers tagged in a grid's DataSet, and st
 * selects the path: judging by its prompts, 2 issues, 3 adjusts, 4 replaces and 9 cancels.
 * ProcessEI reads option switches, rejects oversized batches and runs a chain of status checks on
 * each tagged voucher. It then builds DsTrans, either from dsSource as given or by re-querying the
 * vouchers that changed. After that it fills e-mail fields, validates customer data and reconciles
 * voucher dates with today. Depending on st, partner and M_SD_TOKEN, it hands vouchers to
 * ProcessEInvoiceStatus or HDDT2. State moves through static members such as DsTrans, getTagHDDT,
 * VoucherCode and chekacc, and many exits call Unlock_Released on getTagHDDT before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Data.SqlClient;
using System.Data;
using DalnoLio;
using SMPHHD;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using GarviDor;
using GarriLio;
using System.Windows.Forms;
using System.Collections;
using EvleRia;
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;

namespace EInvoice
{
    /// <summary>
    /// Class EVROTRO - Startup class 
    /// </summary>
    public partial class EInvoiceBridge : SMPHHD.EInvoiceProcessor
    {
        /// <summary>
        /// st picks the action. dsSource holds master rows in Tables[0], with a bool tag column
        /// marking the selection, and detail rows in Tables[1]. For reloading, Tables[2] holds one
        /// query row per voucher type. _type_hd defaults to INVOICES, and IsPreview ends up in
        /// EInfo.IsPreview. Nothing is returned: results reach the caller through static fields,
        /// message boxes and rows dropped from dsSource.
        /// </summary>
        public static void ProcessEI(int st, DataSet dsSource, string _type_hd, bool IsPreview)
        {
            // Each option is read as text, trimmed and parsed, and a value of 1 switches the
            // matching check on below. These parses run before the try block further down, so a
            // value that int.Parse rejects throws out of this method instead of reaching ErrorLog.
            int M_KT_DAPH = int.Parse(SysObj.GetOption("M_KT_DAPH").ToString().Trim());
            int M_KT_POST_SOCAI = int.Parse(SysObj.GetOption("M_KT_POST_SOCAI").ToString().Trim());
            int M_KT_SDHDDT = int.Parse(SysObj.GetOption("M_KT_SDHDDT").ToString().Trim());
            int M_KT_EDIT_DEL = int.Parse(SysObj.GetOption("M_KT_EDIT_DEL").ToString().Trim());
            int M_KT_DC_TT = int.Parse(SysObj.GetOption("M_KT_DC_TT").ToString().Trim());
            int M_RELOAD_VOUCHER= int.Parse(SysObj.GetOption("M_RELOAD_VOUCHER").ToString().Trim());

            // M_LIMIT_HDDT is read through GetSysVar, unlike the other settings, and caps how many
            // tagged vouchers one call may handle. M_LIMIT_HDDT_CT caps the detail lines per
            // voucher and is only checked for partner 4.
            M_LIMIT_HDDT = int.Parse(SysObj.GetSysVar("M_LIMIT_HDDT").ToString().Trim());
            M_LIMIT_HDDT_CT = int.Parse(SysObj.GetOption("M_LIMIT_HDDT_CT").ToString().Trim());

            // st is kept in the static _getst; the not-receiving-mail check further down reads
            // _getst rather than st. Run is called before any selection is copied.
            _getst = st;
            Run();
            getTagHDDT = new DataTable();
            daDmPostHDDT = GetDmPostHDDT();
            // Clone copies only the schema, and Where with CopyToDataTable then fills getTagHDDT
            // with the tagged rows of Tables[0]. This snapshot is taken from dsSource before any
            // reload, and it is the table that Unlock_Released receives on the exit paths.
            getTagHDDT = dsSource.Tables[0].Clone();
            dsSource.Tables[0].AsEnumerable().Where(x => x.Field<bool>("tag")).CopyToDataTable(getTagHDDT, LoadOption.PreserveChanges);
            // Example: with M_LIMIT_HDDT at 50, tagging 51 vouchers shows message 1269 and returns
            // before any voucher is marked released.
            if (getTagHDDT.Rows.Count > M_LIMIT_HDDT)
            {
                Msg.Show(1269, "Số lượng phiếu xuất vượt quá số lượng phát hành cho phép!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // For partner 4, each tagged voucher's detail count is compared with M_LIMIT_HDDT_CT.
            // The offending so_ct values are gathered into one message instead of stopping at the
            // first.
            if (EInfo.Partner == 4)
            {
                string mst = string.Empty;
                DataTable dt = new DataTable();
                dt = dsSource.Tables[1].Clone();
                foreach (DataRow dw in getTagHDDT.Rows)
                {
                    // A fresh copy of Tables[1] is filtered on the voucher's stt_rec, so
                    // DefaultView.Count is the number of detail rows for that voucher alone.
                    dt = dsSource.Tables[1].Copy();
                    dt.DefaultView.RowFilter = string.Format("stt_rec = '{0}'", dw["stt_rec"].ToString().Trim());
                    if (dt.DefaultView.Count > M_LIMIT_HDDT_CT)
                    {
                        mst += string.Format(";{0}", dw["so_ct"].ToString().Trim());
                    }
                }
                if (!string.IsNullOrEmpty(mst))
                {
                    // Every entry was added with a leading semicolon, so dropping the first
                    // character turns ;0005;0009 into 0005;0009.
                    mst = mst.Substring(1, mst.Length - 1);
                    Msg.Show(1569, string.Format("Số dòng chi tiết của các phiếu xuất [{0}] vượt quá số lượng cho phép!", mst), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }
            if (getTagHDDT.Rows.Count > 0)
            {
                #region "Check khoá sổ"
                bool isRelease = false;
                // When M_KT_EDIT_DEL is 1, checkVoucher_Released with st is asked about every
                // tagged row, and the loop does not stop at the first hit. Any hit unlocks the
                // batch, shows Mes_checkVoucher_Released and ends the call.
                if (M_KT_EDIT_DEL == 1)
                {
                    foreach (DataRow dw in getTagHDDT.Rows)
                    {
                        if (checkVoucher_Released(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), dw["so_ct"].ToString().Trim(), st))
                            isRelease = true;
                    }
                }
                if (isRelease)
                {
                    Unlock_Released(getTagHDDT);
                    Mes_checkVoucher_Released(st);
                    return;
                }
                // Only when no row was reported is each tagged voucher marked through
                // UpdateInvReleased with 1. The processing paths below call UpdateInvReleased with
                // 0 for each voucher they handle, and most exits from here on call
                // Unlock_Released.
                if (M_KT_EDIT_DEL == 1)
                {
                    foreach (DataRow dw in getTagHDDT.Rows)
                        UpdateInvReleased(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), 1);
                }

                #endregion

                #region "Check chứng từ sửa hóa đơn điện tử"
                // MesCV_Released is reset to empty. Flags isRelease2 to isRelease6 each record one
                // kind of blocking status. They are reported in the fixed order 2, 5, 4, 3, 6, and
                // only the first flag that is set produces a message.
                MesCV_Released = string.Empty;
                bool isRelease2 = false;
                bool isRelease3 = false;
                bool isRelease4 = false;
                bool isRelease5 = false;
                bool isRelease6 = false;
                if (M_KT_DAPH == 1 || M_KT_POST_SOCAI == 1 || M_KT_SDHDDT == 1 || M_KT_EDIT_DEL == 1 || M_KT_DC_TT == 1)
                {
                    foreach (DataRow dw in getTagHDDT.Rows)
                    {
                        // The release check without st runs only for a new document, that is with
                        // InvData.InvoiceKey empty, M_KT_DAPH on and st other than 9. Once it sets
                        // isRelease2, the later rows skip every other check, because that flag
                        // alone decides the outcome.
                        if (InvData.InvoiceKey == string.Empty && M_KT_DAPH == 1 && st != 9 && checkVoucher_Released(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), dw["so_ct"].ToString().Trim()))
                            isRelease2 = true;
                        if (!isRelease2)
                        {
                            // The remaining checks form a chain for each row: a hit sets its flag,
                            // and continue moves on to the next row. Each later check also needs
                            // the previous flag to be clear. So once any row has set isRelease5,
                            // the posting check is skipped for all following rows, and the same
                            // holds down the chain.
                            if (M_KT_SDHDDT == 1)
                            {
                                if (checkCT_SDHDDT(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), dw["so_ct"].ToString().Trim(), st))
                                {
                                    isRelease5 = true;
                                    continue;
                                }
                            }
                            if (M_KT_POST_SOCAI == 1 && !isRelease5)
                            {
                                if (checkPostCT00(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), dw["so_ct"].ToString().Trim(), st))
                                {
                                    isRelease4 = true;
                                    continue;
                                }
                            }
                            if (M_KT_EDIT_DEL == 1 && !isRelease4)
                            {
                                if (checkVoucherEdit(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), dw["so_ct"].ToString().Trim(), st))
                                {
                                    isRelease3 = true;
                                    continue;
                                }
                            }
                            // checkDC_TT is asked only when issuing, with st equal to 2.
                            if (st == 2)
                            {
                                if (M_KT_DC_TT == 1 && !isRelease3)
                                {
                                    if (checkDC_TT(dw["ma_ct"].ToString().Trim(), dw["stt_rec"].ToString().Trim(), dw["so_ct"].ToString().Trim()))
                                    {
                                        isRelease6 = true;
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    // Each branch unlocks the batch and shows the message for its own kind of
                    // status. Because of the order, when several kinds were found, the earliest
                    // flag in 2, 5, 4, 3, 6 decides which message is shown.
                    if (isRelease2)
                    {
                        Unlock_Released(getTagHDDT);
                        MesCheckVoucher_Released();
                        return;
                    }
                    if (isRelease5)
                    {
                        Unlock_Released(getTagHDDT);
                        Mes_checkCT_SDHDDT(st);
                        return;
                    }
                    if (isRelease4)
                    {
                        Unlock_Released(getTagHDDT);
                        Mes_checkPostCT00(st);
                        return;
                    }
                    if (isRelease3)
                    {
                        Unlock_Released(getTagHDDT);
                        showListVoucherEdit(st);
                        return;
                    }
                    if (isRelease6)
                    {
                        Unlock_Released(getTagHDDT);
                        Mes_checkDC_TT();
                        return;
                    }
                }

                // M_RELOAD_VOUCHER decides where DsTrans comes from. With 0, or with 1 while an
                // InvoiceKey is set, the grid's DataSet is used as it is. With 1 and no
                // InvoiceKey, the vouchers that changed since loading are read again from the
                // database.
                if (M_RELOAD_VOUCHER == 0)
                {
                    DsTrans = dsSource;
                }
                else if (M_RELOAD_VOUCHER == 1 && InvData.InvoiceKey != string.Empty)
                {
                    DsTrans = dsSource;
                }
                else if (M_RELOAD_VOUCHER == 1 && InvData.InvoiceKey == string.Empty)
                {
                    // Each row of Tables[2] describes one voucher type. It carries its ma_ct, a
                    // command text, and the PhFilter, CtFilter, GtFilter and isRep values that are
                    // fed to that command.
                    DataTable dt = new DataTable();
                    dt = dsSource.Tables[2].Copy();
                    DataTable ctTable = null;
                    DataTable mainTable = null;

                    // dvTag shows the tagged rows of the current ma_ct. For each row,
                    // checkVoucher_Changes decides from its date and time columns whether the row
                    // must be re-read. Rows to re-read are collected into a list, while the others
                    // are copied from Tables[0] and Tables[1] into mainTable and ctTable.
                    DataView dvTag = new DataView(dsSource.Tables[0]);
                    foreach (DataRow dr in dt.Rows)
                    {
                        string Tag = "tag = 1 AND ma_ct = '" + dr["ma_ct"].ToString().Trim() + "'";
                        dvTag.RowFilter = "tag = 1 AND ma_ct = '" + dr["ma_ct"].ToString().Trim() + "'";
                        int count = dvTag.Count;
                        string stt_rec = string.Empty;
                        for (int i = 0; i < count; i++)
                        {
                            if (checkVoucher_Changes(dvTag[i]["ma_ct"].ToString(), dvTag[i]["stt_rec"].ToString(), dvTag[i]["date"].ToString(), dvTag[i]["time"].ToString()))
                            {
                                // Each stale stt_rec is quoted, and a comma follows it unless it
                                // is the last row of the view. Example: with A and B stale and C
                                // unchanged, the list becomes 'A','B', ending in a trailing comma.
                                stt_rec = stt_rec + "'" + dvTag[i]["stt_rec"].ToString().Trim() + "'";
                                if (i < count - 1)
                                    stt_rec += ",";
                            }
                            else
                            {
                                DataView dvMain = new DataView(dsSource.Tables[0]);
                                dvMain.RowFilter = "stt_rec = '" + dvTag[i]["stt_rec"].ToString().Trim() + "'";
                                DataTable tableMain = dvMain.ToTable();

                                DataView dvCT = new DataView(dsSource.Tables[1]);
                                dvCT.RowFilter = "stt_rec = '" + dvTag[i]["stt_rec"].ToString().Trim() + "'";
                                DataTable tableCT = dvCT.ToTable();

                                // The first piece becomes the accumulator, and later pieces are
                                // combined through MergeDataTable; the same pattern is used for
                                // the re-queried tables below.
                                if (mainTable == null)
                                    mainTable = tableMain;
                                else
                                    mainTable = MergeDataTable(mainTable, tableMain);

                                if (ctTable == null)
                                    ctTable = tableCT;
                                else
                                    ctTable = MergeDataTable(ctTable, tableCT);
                            }
                        }

                        string filter = dr["PhFilter"].ToString().Trim();
                        // A trailing comma is left when the view's last row was not stale.
                        // Stripping it turns 'A','B', into 'A','B', which fits inside IN ( ).
                        if (stt_rec.Length > 0 && stt_rec.LastIndexOf(",") == (stt_rec.Length - 1))
                            stt_rec = stt_rec.Substring(0, stt_rec.Length - 1);
                        // If this voucher type has no stale row, no query runs, and only its
                        // copied rows represent it.
                        if (!string.IsNullOrEmpty(stt_rec))
                            filter = filter + " AND stt_rec IN (" + stt_rec + ")";
                        else
                            continue;
                        // The command text comes from the Tables[2] row. ma_ct and the three
                        // filters are passed as parameters, and PhFilter is narrowed to the stale
                        // stt_rec list. isRep must parse as an integer.
                        SqlCommand cmd = new SqlCommand(dr["text"].ToString().Trim());
                        cmd.Parameters.Add("@ma_ct", SqlDbType.Char).Value = dr["ma_ct"].ToString().Trim();
                        cmd.Parameters.Add("@PhFilter", SqlDbType.NVarChar, 4000).Value = filter;
                        cmd.Parameters.Add("@isRep", SqlDbType.Int).Value = int.Parse(dr["isRep"].ToString().Trim());
                        cmd.Parameters.Add("@CtFilter", SqlDbType.NVarChar, 4000).Value = dr["CtFilter"].ToString().Trim();
                        cmd.Parameters.Add("@GtFilter", SqlDbType.NVarChar, 4000).Value = dr["GtFilter"].ToString().Trim();

                        // The command's first result is taken as master rows and its second as
                        // details. Both are removed from dataSet, because an ADO.NET DataTable can
                        // belong to only one DataSet at a time.
                        DataSet dataSet = Sql.ExcuteReader(cmd);
                        DataTable tableMainNew = dataSet.Tables[0];
                        DataTable tableCTNew = dataSet.Tables[1];
                        dataSet.Tables.Remove(tableMainNew);
                        dataSet.Tables.Remove(tableCTNew);

                        if (mainTable == null)
                            mainTable = tableMainNew;
                        else
                            mainTable = MergeDataTable(mainTable, tableMainNew);

                        if (ctTable == null)
                            ctTable = tableCTNew;
                        else
                            ctTable = MergeDataTable(ctTable, tableCTNew);
                    }
                    // dvMaster is sorted on stt_rec because DataView.FindRows searches on the sort
                    // key. Every row of mainTable is marked as tagged. Where the grid still has
                    // the same voucher, its isrecieve_mail_hddt value replaces the one read back,
                    // so the choice made in the grid is kept.
                    DataView dvMaster = new DataView(dsSource.Tables[0]);
                    dvMaster.Sort = "stt_rec";
                    foreach (DataRow dr in mainTable.Rows)
                    {
                        dr["tag"] = 1;
                        string sttRec = dr["stt_rec"].ToString().Trim();
                        DataRowView[] drViews = dvMaster.FindRows(sttRec);
                        if (drViews.Any() && mainTable.Columns.Contains("isrecieve_mail_hddt"))
                            dr["isrecieve_mail_hddt"] = drViews[0]["isrecieve_mail_hddt"];
                    }
                    // Master and detail rows are ordered by ngay_ct and then so_ct, and ToTable
                    // turns that order into the rows themselves. The so_ct continuity checks later
                    // walk through the rows in this order. The final tables are named tbMain and
                    // tbDetail.
                    mainTable.DefaultView.Sort = "ngay_ct, so_ct";
                    mainTable = mainTable.DefaultView.ToTable();
                    mainTable.TableName = "tbMain";
                    ctTable.DefaultView.Sort = "ngay_ct, so_ct";
                    ctTable = ctTable.DefaultView.ToTable();
                    ctTable.TableName = "tbDetail";

                    DsTrans = new DataSet();
                    DsTrans.Tables.Add(mainTable);
                    DsTrans.Tables.Add(ctTable);

                    // TableNTInfo is copied rather than moved, because the original table still
                    // belongs to dsSource.
                    if (dsSource.Tables.Contains("TableNTInfo"))
                    {
                        DataTable dtNTInfo = new DataTable();
                        dtNTInfo = dsSource.Tables["TableNTInfo"].Copy();
                        DsTrans.Tables.Add(dtNTInfo);
                    }
                }
            }
            else
            {
                // With nothing tagged, DsTrans is dsSource as it was passed in.
                DsTrans = dsSource;
            }
            #endregion
            // dsSource0 keeps a reference to the incoming DataSet.
            dsSource0 = dsSource;

            // An empty _type_hd is treated as INVOICES. ISSUE changes several steps below: it
            // applies the user's e-mail, skips customer validation, and makes the adjustment and
            // replacement checks read dmpxtt instead of dmhdtt.
            Type_HD = _type_hd;
            if (string.IsNullOrEmpty(Type_HD))
                Type_HD = "INVOICES";

            if (Type_HD.Equals("ISSUE"))
            {

                // For ISSUE, the e_mail from the first row of SysObj.UserInfo overwrites e_mail on
                // every master row. This happens only when the column exists and the address is
                // not empty. AcceptChanges then resets the row states.
                string email_user = "";
                if (SysObj.UserInfo.Columns.Contains("e_mail"))
                    email_user = SysObj.UserInfo.Rows[0]["e_mail"].ToString().Trim();

                if (!string.IsNullOrEmpty(email_user))
                    if (DsTrans.Tables[0].Columns.Contains("e_mail"))
                    {
                        for (int i = 0; i < DsTrans.Tables[0].Rows.Count; i++)
                        {
                            DsTrans.Tables[0].Rows[i]["e_mail"] = email_user;
                        }
                    }
                DsTrans.Tables[0].AcceptChanges();

            }

            // When e_mail_hddt exists, each master row's e_mail becomes the result of JoinMail
            // applied to e_mail and e_mail_hddt, and AcceptChanges follows.
            if (DsTrans.Tables[0].Columns.Contains("e_mail_hddt"))
            {
                for(int i = 0; i < DsTrans.Tables[0].Rows.Count;i++)
                {
                    string email1 = DsTrans.Tables[0].Rows[i]["e_mail"].ToString().Trim();
                    string email2 = DsTrans.Tables[0].Rows[i]["e_mail_hddt"].ToString().Trim();
                    email1 = JoinMail(email1, email2);
                    DsTrans.Tables[0].Rows[i]["e_mail"] = email1;
                }
                DsTrans.Tables[0].AcceptChanges();

            }

            // Outside ISSUE, every master row of DsTrans, tagged or not, is checked for customer
            // data. The first missing value unlocks the batch, shows its message and ends the
            // call.
            if (!Type_HD.Equals("ISSUE"))
            {
                for (int i = 0; i < DsTrans.Tables[0].Rows.Count; i++)
                {
                    string loai_kh = DsTrans.Tables[0].Rows[i]["loai_kh"].ToString();
                    bool isnhanmail = true;

                    // isnhanmail stays true when the column is missing, which leaves only the name
                    // check for loai_kh 1.
                    if (DsTrans.Tables[0].Columns.Contains("isrecieve_mail_hddt"))
                        isnhanmail = (bool)DsTrans.Tables[0].Rows[i]["isrecieve_mail_hddt"];
                    // loai_kh 1 with mail receipt on needs only ten_kh. With receipt off it needs
                    // ten_kh, dia_chi and ma_so_thue, checked in that order. loai_kh 0 needs
                    // ten_kh, and any other value is not checked.
                    switch (loai_kh)
                    {
                        case "1":
                            if (isnhanmail)
                            {
                                if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ten_kh"].ToString()))
                                {
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(1466, "Tên khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    return;
                                }
                            }
                            else if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ten_kh"].ToString()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(1466, "Tên khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                            else if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["dia_chi"].ToString()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(1467, "Địa chỉ khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                            else if(string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ma_so_thue"].ToString()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(1468, "Mã số thuế khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                            break;
                        case "0":
                            if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ten_kh"].ToString()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(1466, "Tên khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            // VoucherCode comes from the first tagged row. The branches under case 3 and case 4
            // dispatch on it.
            DataRow getMA_CT = DsTrans.Tables[0].Rows.Cast<DataRow>().FirstOrDefault(x => x.Field<bool>("tag"));
            // If no row is tagged, VoucherCode keeps whatever value it held before.
            if (getMA_CT != null)
                VoucherCode = (string)getMA_CT["ma_ct"];

            // Previews go on only for partners 4 and 7. For any other partner, a preview unlocks
            // the batch and ends the call.
            if (IsPreview)
                EInfo.IsPreview = 1;
            else
                EInfo.IsPreview = 0;
            if (EInfo.IsPreview == 1 && EInfo.Partner != 4 && EInfo.Partner != 7)
            {
                Unlock_Released(getTagHDDT);
                return;
            }

            #region try catch
            try
            {

                // dt_tag is rebuilt from DsTrans, so after a reload it holds the fresh rows in
                // ngay_ct, so_ct order. getTagHDDT still holds the grid's rows for unlocking.
                // iRows is the number of tagged rows.
                DataTable dt_tag = DsTrans.Tables[0].Clone();
                DsTrans.Tables[0].AsEnumerable().Where(x => x.Field<bool>("tag")).CopyToDataTable(dt_tag, LoadOption.PreserveChanges);
                DataRow[] dRow = dt_tag.Select();
                int iRows = dRow.Count();

                // An empty selection ends here with a message for previews, issuing and replacing.
                // Adjusting and cancelling repeat the count check inside their own cases.
                if (EInfo.IsPreview == 1)
                {
                    if (iRows == 0)
                    {
                        Msg.Show(30501, "Chọn phiếu xuất trước khi xem mẫu in!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                }
                else
                {
                    if (st == 2 && iRows == 0)
                    {
                        Msg.Show(3050, "Chọn phiếu xuất trước khi phát hành!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    else if (st == 4 && iRows == 0)
                    {
                        Msg.Show(4112, "Chọn phiếu xuất trước khi thay thế!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                }
                // When cancelling, any tagged voucher for which CheckPhanBo returns 1 unlocks the
                // batch and stops the whole call with message 1129.
                foreach (DataRow dw in dRow)
                {
                    if (st == 9)
                    {
                        if (CheckPhanBo(dw["stt_rec"].ToString()) == 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(1129, "Không thể hủy, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                }

                // For anything but a cancel, and only without an InvoiceKey, the first tagged
                // so_ct must follow the last number stored in dmscthddt for the current pattern
                // and serial. Example: with a stored 120, a first tag of 121 passes silently,
                // while 125 asks the user, defaulting to No. If dmscthddt has no row, nothing is
                // checked. A so_ct that is not numeric throws into the catch below.
                int tagsize = 0;
                if (dt_tag.Rows.Count > 0 && st != 9 && InvData.InvoiceKey == string.Empty)
                {
                    tagsize = int.Parse(dt_tag.Rows[0]["so_ct"].ToString());
                    var cmd = new SqlCommand("SELECT so_ct_hddt from dmscthddt WHERE mau_hddt = @mau_hddt and so_seri_hddt = @so_seri_hddt");
                    // A null pattern or serial is sent as an empty string.
                    cmd.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = (object)pattern ?? string.Empty;
                    cmd.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = (object)serial ?? string.Empty;
                    DataSet ds = Sql.ExcuteReader(cmd);
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        int so_ct_hddt = int.Parse(ds.Tables[0].Rows[0]["so_ct_hddt"].ToString());
                        // Answering Yes sets isWarringLT, which also silences the gap prompt for
                        // issuing in case 2.
                        if (tagsize != (so_ct_hddt + 1))
                        {
                            if (Msg.Show(31, "Số chứng từ không liên tục, mẫu số [" + pattern + "], ký hiệu [" + serial + "] có số cuối cùng là [" + so_ct_hddt.ToString() + "]. Có chắc chắn phát hành phiếu xuất?",
                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                            {
                                Unlock_Released(getTagHDDT);
                                return;
                            }
                            isWarringLT = true;
                        }
                    }
                }

                string getInv = string.Empty;
                // getInv_UnRecMail lists the vouchers whose buyer is marked as not receiving the
                // document. If the list is not empty, the user must confirm, with No as the
                // default. The check is skipped for cancels and when the column is missing.
                if (_getst != 9 && dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                    getInv = getInv_UnRecMail(dt_tag).Trim();
                if (getInv != string.Empty)
                {
                    if (Msg.Show(7547, "Phiếu xuất [" + getInv + "] có khai báo người mua không nhận phiếu xuất, thông tin hđ sẽ không có địa chỉ, mst. Có chắc chắn phát hành phiếu xuất?",
                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    {
                        Unlock_Released(getTagHDDT);
                        return;
                    }
                }

                // today is the date part of the local clock, and M_DATE_PH_HDDT records it.
                // Outside preview, each tagged row whose ngay_ct differs from today is listed by
                // so_ct, together with its distinct dates.
                DateTime today = DateTime.Now.Date;
                M_DATE_PH_HDDT = DateTime.Now.Date;
                bool isDateHT = false;
                string NgayHD = string.Empty;
                if (EInfo.IsPreview == 0 )
                    if (M_NGAY_KY_HD.Equals("1"))  //Ký theo ngày phiếu
                    {
                        List<string> a = new List<string>();
                        List<string> dts = new List<string>();
                        foreach (DataRow dr in dt_tag.Rows)
                        {
                            if (today != (DateTime)dr["ngay_ct"])
                            {
                                isDateHT = true;
                                a.Add(dr["so_ct"].ToString().Trim());
                                string date = ((DateTime)dr["ngay_ct"]).ToString("dd-MM-yyyy");
                                // dts keeps each differing date once. Two vouchers sharing one
                                // older date therefore show both numbers in the message but only
                                // one date.
                                if (!dts.Any(x => x == date))
                                    dts.Add(date);
                            }
                        }

                        if (st != 9 && isDateHT)
                        {
                            string result = string.Join(", ", a.ToArray());
                            string result2 = string.Join(", ", dts.ToArray());
                            if (Msg.Show(33192, "Số chứng từ [" + result + "] có ngày phiếu xuất [" + result2 + "] khác ngày máy trạm (máy đang làm việc) [" + today.ToString("dd-MM-yyyy") + "], chương trình sẽ vẫn phát hành phiếu xuất này. Bạn có muốn chương trình tự cập nhật ngày phiếu xuất bằng ngày máy trạm (máy đang làm việc) hay không?",
                                                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                            {

                            }
                            else
                            {
                                Msg.Show(3320, "Ngày phiếu xuất được phát hành sẽ là ngày [" + today.ToString("dd-MM-yyyy") + "]", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                // reUpdateNgayHT is set to 1. Every master row of DsTrans, tagged
                                // or not, gets today as ngay_ct. dt_tag was copied earlier and
                                // keeps its own values.
                                reUpdateNgayHT = 1;
                                foreach (DataRow dr in DsTrans.Tables[0].Rows)
                                {
                                    if (DsTrans.Tables[0].Columns.Contains("ngay_ct"))
                                        dr["ngay_ct"] = today;
                                }
                                DsTrans.Tables[0].AcceptChanges();
                            }
                        }
                    }
                    else  //Ký theo ngày máy trạm
                    {
                        // Under any other M_NGAY_KY_HD value, a mismatch blocks the vouchers
                        // unless the user accepts moving them to today. Here Yes is the default,
                        // and No unlocks the batch and ends the call.
                        List<string> a = new List<string>();
                        List<string> dts = new List<string>();
                        foreach (DataRow dr in dt_tag.Rows)
                        {
                            if (today != (DateTime)dr["ngay_ct"])
                            {
                                isDateHT = true;
                                a.Add(dr["so_ct"].ToString().Trim());
                                string date = ((DateTime)dr["ngay_ct"]).ToString("dd-MM-yyyy");
                                if (!dts.Any(x => x == date))
                                    dts.Add(date);
                            }
                        }

                        if (st != 9 && isDateHT)
                        {
                            string result = string.Join(", ", a.ToArray());
                            string result2 = string.Join(", ", dts.ToArray());
                            if (Msg.Show(3201, "Số chứng từ [" + result + "] có ngày phiếu xuất  [" + result2 + "] khác ngày máy trạm (máy đang làm việc) [" + today.ToString("dd-MM-yyyy") + "], chương trình sẽ không phát hành phiếu xuất này. Bạn có muốn chương trình tự cập nhật ngày phiếu xuất bằng ngày máy trạm (máy đang làm việc) rồi phát hành hay không?",
                                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.No)
                            {
                                Unlock_Released(getTagHDDT);
                                return;
                            }
                            Msg.Show(3320, "Ngày phiếu xuất được phát hành sẽ là ngày [" + today.ToString("dd-MM-yyyy") + "]", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                            reUpdateNgayHT = 1;
                            foreach (DataRow dr in DsTrans.Tables[0].Rows)
                            {
                                if (DsTrans.Tables[0].Columns.Contains("ngay_ct"))
                                    dr["ngay_ct"] = today;
                            }
                            DsTrans.Tables[0].AcceptChanges();
                        }
                    }

                // A preview under M_NGAY_KY_HD 0 puts today on every master row.
                if (EInfo.IsPreview == 1)
                    if (M_NGAY_KY_HD.Equals("0"))
                    {
                        foreach (DataRow dr in DsTrans.Tables[0].Rows)
                        {
                            if (DsTrans.Tables[0].Columns.Contains("ngay_ct"))
                                dr["ngay_ct"] = today;
                        }
                        DsTrans.Tables[0].AcceptChanges();
                    }

                switch (st)
                {
                    #region case2
                    case 2:
                        if (dt_tag.Rows.Count > 0)
                        {
                            // This is the continuity check for issuing. tagsize starts from the
                            // first tagged so_ct set above, and each following row must be exactly
                            // one higher. Example: 121, 122, 124 asks once, at 124. After a Yes,
                            // or after the earlier dmscthddt warning, isWarringLT suppresses
                            // further prompts.
                            for (int i = 1; i < dt_tag.Rows.Count; i++)
                            {
                                int tagsize_2 = int.Parse(dt_tag.Rows[i]["so_ct"].ToString());
                                if (tagsize_2 != tagsize + 1)
                                {
                                    if (!isWarringLT)
                                    {
                                        if (Msg.Show(30, "Các phiếu xuất đã chọn không liên tục, có chắc chắn phát hành phiếu xuất?",
                                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                                        {
                                            Unlock_Released(getTagHDDT);
                                            return;
                                        }
                                        isWarringLT = true;
                                    }
                                }
                                tagsize = tagsize_2;
                            }
                        }
                        bool isDieuCHinh = false;
                        // In preview, each adjusting voucher (HD3, HD4, HD8 or HDR) is checked
                        // against the voucher it adjusts. stt_rec_hdb is taken from the first of
                        // its detail rows.
                        if (EInfo.IsPreview == 1)
                        {
                            for (int i = 0; i < dt_tag.Rows.Count; i++)
                            {
                                string macts = dt_tag.Rows[i]["ma_ct"].ToString().Trim();
                                if (macts.Equals("HD3") || macts.Equals("HD4") || macts.Equals("HD8") || macts.Equals("HDR"))
                                {
                                    DataTable dts = DsTrans.Tables[1].Copy();
                                    // Each tagged voucher's own details are used.
                                    dts.DefaultView.RowFilter = "stt_rec='" + dt_tag.Rows[i]["stt_rec"]?.ToString() + "'";
                                    dts = dts.DefaultView.ToTable();
                                    string despattern2 = "";
                                    if (dts.Rows.Count > 0)
                                    {
                                        stt_rec_hdb = dts.DefaultView[0]["stt_rec_hdb"].ToString();

                                        bool ishd4 = false;
                                        if (macts.Equals("HD4") || macts.Equals("HD3") || macts.Equals("HD8") || macts.Equals("HDR"))
                                            ishd4 = true;
                                        if (ishd4)
                                        {
                                            cmd = new SqlCommand("checkIsAdjust");
                                            cmd.CommandType = CommandType.StoredProcedure;
                                            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                                            // checkIsAdjust receives HD1 as ma_ct for HD4 and HDR,
                                            // and HDA for HD3 and HD8.
                                            if (macts == "HD4" || macts == "HDR")
                                                cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = "HD1";
                                            if (macts == "HD3" || macts == "HD8")
                                                cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = "HDA";
                                            DataTable tbdc = Sql.ExcuteReader(cmd).Tables[0];
                                            if (tbdc.Rows.Count > 0)
                                            {
                                                // The process goes on only when the adjusted
                                                // voucher's tinh_trang_hddt is 2 or 3. The adjusting
                                                // voucher is then confirmed and handled alone, and
                                                // isDieuCHinh skips the batch confirmation below.
                                                // Any other status names the adjusted document by
                                                // so_ct_hddt, or by so_ct when that is blank, and
                                                // ends the call.
                                                if (tbdc.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("2") || tbdc.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("3"))
                                                {
                                                    sttDieuChinh = tbdc.DefaultView[0]["stt_rec"].ToString();
                                                    ma_ctDieuChinh = tbdc.DefaultView[0]["ma_ct"].ToString();
                                                    if (Msg.Show(3012, "Hệ thống sẽ xác thực các phiếu xuất đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?",
                                                                    MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                                                    {
                                                        isDieuCHinh = true;
                                                        // Token mode 0 processes without a certificate. Mode
                                                        // 1 asks EvleRia.EInvoice.GetCertificate outside
                                                        // preview and stops if none is returned.
                                                        switch (M_SD_TOKEN)
                                                        {
                                                            case "0":
                                                                if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                                    update_recieve_mail(dt_tag.Rows[i]["ma_ct"].ToString(), dt_tag.Rows[i]["stt_rec"].ToString(), dt_tag.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                                ProcessEInvoiceStatus(dt_tag.Rows[i]["stt_rec"].ToString(), st, null);
                                                                UpdateInvReleased(dt_tag.Rows[i]["ma_ct"].ToString().Trim(), dt_tag.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                                break;
                                                            case "1":
                                                                X509Certificate2 certificate = null;
                                                                if (EInfo.IsPreview != 1)
                                                                {
                                                                    certificate = EvleRia.EInvoice.GetCertificate();
                                                                    if (certificate == null)
                                                                    {
                                                                        Unlock_Released(getTagHDDT);
                                                                        return;
                                                                    }
                                                                }
                                                                if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                                    update_recieve_mail(dt_tag.Rows[i]["ma_ct"].ToString(), dt_tag.Rows[i]["stt_rec"].ToString(), dt_tag.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                                ProcessEInvoiceStatus(dt_tag.Rows[i]["stt_rec"].ToString(), st, certificate);
                                                                UpdateInvReleased(dt_tag.Rows[i]["ma_ct"].ToString().Trim(), dt_tag.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                                break;
                                                        }

                                                        // When chekacc is true after processing, the voucher
                                                        // is removed from the grid's DataSet through
                                                        // DropRowFromFrame, and a completion message
                                                        // follows.
                                                        if (chekacc == true)
                                                        {
                                                            DropRowFromFrame(dsSource, dt_tag.Rows[i]["stt_rec"].ToString());
                                                            Msg.Show(3090, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Unlock_Released(getTagHDDT);
                                                        return;
                                                    }
                                                }
                                                else
                                                {
                                                    despattern2 = tbdc.DefaultView[0]["so_ct_hddt"].ToString().Trim() == string.Empty
                                                                ? tbdc.DefaultView[0]["so_ct"].ToString().Trim()
                                                                : tbdc.DefaultView[0]["so_ct_hddt"].ToString().Trim();
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despattern2 + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                    return;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            despattern2 = dt_tag.Rows[i]["so_ct"].ToString().Trim();
                                            Unlock_Released(getTagHDDT);
                                            Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despattern2 + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        // This is the general path: one confirmation covers the whole batch and
                        // shows despattern.
                        if (!isDieuCHinh)
                        {

                            if (Msg.Show(3012,
                                    "Hệ thống sẽ xác thực các phiếu xuất đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?",
                                    MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                            {
                                // Partner 4 outside preview sends the whole batch at once through
                                // HDDT2 and UpdateInvReleased2. With M_KT_NGAY_HDDT on, every
                                // row's date is checked first, so a single failing row stops the
                                // batch before anything is sent.
                                if (EInfo.Partner == 4 && EInfo.IsPreview != 1)
                                {
                                    string ngayHT = String.Empty;
                                    X509Certificate2 certificate = null;
                                    switch (M_SD_TOKEN)
                                    {
                                        case "0":
                                            if (M_KT_NGAY_HDDT == 1)
                                            {
                                                for (int i = 0; i < dt_tag.Rows.Count; i++)
                                                {
                                                    string so_seri = dt_tag.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = dt_tag.Rows[i]["mau_hddt"].ToString().Trim();
                                                    // isDateHDDT receives the first ten characters of
                                                    // ngay_ct's string form, together with the row's
                                                    // serial and pattern.
                                                    ngayHT = dt_tag.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngayHT, mau_hddt))
                                                    {
                                                        Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        Unlock_Released(getTagHDDT);
                                                        return;
                                                    }
                                                }
                                            }
                                            if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                update_recieve_mail2(dt_tag);
                                            // The batch is processed without a certificate, and
                                            // each row is then dropped from dsSource when chekacc
                                            // is true.
                                            HDDT2(dt_tag, st, null);
                                            UpdateInvReleased2(dt_tag, 0);
                                            if (chekacc == true)
                                            {
                                                for (int y = 0; y < dt_tag.Rows.Count; y++)
                                                    DropRowFromFrame(dsSource, dt_tag.Rows[y]["stt_rec"].ToString());
                                            }
                                            break;
                                        case "1":
                                            // Token mode 1 needs a certificate before the date
                                            // checks run, and getting none ends the call.
                                            certificate = EvleRia.EInvoice.GetCertificate();
                                            if (certificate == null)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                return;
                                            }
                                            bool isSuccess = true;
                                            if (M_KT_NGAY_HDDT == 1)
                                                for (int i = 0; i < dt_tag.Rows.Count; i++)
                                                {
                                                    string so_seri = dt_tag.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = dt_tag.Rows[i]["mau_hddt"].ToString().Trim();
                                                    ngayHT = dt_tag.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngayHT, mau_hddt))
                                                    {
                                                        Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        Unlock_Released(getTagHDDT);
                                                        return;
                                                    }
                                                }
                                            if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                update_recieve_mail2(dt_tag);
                                            HDDT2(dt_tag, st, certificate);
                                            UpdateInvReleased2(dt_tag, 0);
                                            if (chekacc == true)
                                            {
                                                for (int y = 0; y < dt_tag.Rows.Count; y++)
                                                    DropRowFromFrame(dsSource, dt_tag.Rows[y]["stt_rec"].ToString());
                                            }
                                            if (!isSuccess)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                return;
                                            }
                                            break;
                                        default: break;
                                    }
                                }
                                else
                                {
                                    // Other partners, and previews, are processed row by row. A
                                    // failed date check stops the loop, but the rows before it
                                    // have already been processed. Example: with three rows and
                                    // the third failing, the first two are handled and message
                                    // 3154 is shown.
                                    switch (M_SD_TOKEN)
                                    {
                                        case "0":
                                            bool 상태 = true;
                                            string ngayHT = string.Empty;
                                            for (int i = 0; i < dt_tag.Rows.Count; i++)
                                            {
                                                // VoucherCode is reset per row, since one batch may mix
                                                // voucher types.
                                                VoucherCode = dt_tag.Rows[i]["ma_ct"].ToString().Trim();
                                                if (M_KT_NGAY_HDDT == 1)
                                                {
                                                    string so_seri = dt_tag.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = dt_tag.Rows[i]["mau_hddt"].ToString().Trim();
                                                    ngayHT = dt_tag.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngayHT, mau_hddt))
                                                    {
                                                        상태 = false;
                                                        break;
                                                    }
                                                }
                                                if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                    update_recieve_mail(dt_tag.Rows[i]["ma_ct"].ToString(), dt_tag.Rows[i]["stt_rec"].ToString(), dt_tag.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                // ProcessEInvoiceStatus handles one voucher by
                                                // stt_rec and st. UpdateInvReleased with 0 follows
                                                // for that same voucher, and chekacc decides whether
                                                // it is dropped from the grid.
                                                ProcessEInvoiceStatus(dt_tag.Rows[i]["stt_rec"].ToString(), st, null);
                                                UpdateInvReleased(dt_tag.Rows[i]["ma_ct"].ToString().Trim(), dt_tag.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                if (chekacc == true)
                                                    DropRowFromFrame(dsSource, dt_tag.Rows[i]["stt_rec"].ToString());
                                            }
                                            if (!상태)
                                            {
                                                Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                Unlock_Released(getTagHDDT);
                                                return;
                                            }
                                            break;
                                        case "1":
                                            X509Certificate2 certificate = null;
                                            // Partner 6 and previews carry on with a null
                                            // certificate even in token mode 1.
                                            if (EInfo.IsPreview != 1)
                                            {
                                                if (EInfo.Partner == 6)
                                                {

                                                }
                                                else
                                                {
                                                    certificate = EvleRia.EInvoice.GetCertificate();
                                                    if (certificate == null)
                                                    {
                                                        Unlock_Released(getTagHDDT);
                                                        return;
                                                    }
                                                }
                                            }
                                            ngayHT = String.Empty;
                                            bool isSuccess = true;
                                            for (int i = 0; i < dt_tag.Rows.Count; i++)
                                            {
                                                VoucherCode = dt_tag.Rows[i]["ma_ct"].ToString().Trim();
                                                if (M_KT_NGAY_HDDT == 1)
                                                {
                                                    string so_seri = dt_tag.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = dt_tag.Rows[i]["mau_hddt"].ToString().Trim();
                                                    ngayHT = dt_tag.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngayHT, mau_hddt))
                                                    {
                                                        isSuccess = false;
                                                        break;
                                                    }
                                                }
                                                if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                    update_recieve_mail(dt_tag.Rows[i]["ma_ct"].ToString(), dt_tag.Rows[i]["stt_rec"].ToString(), dt_tag.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                ProcessEInvoiceStatus(dt_tag.Rows[i]["stt_rec"].ToString(), st, certificate);
                                                UpdateInvReleased(dt_tag.Rows[i]["ma_ct"].ToString().Trim(), dt_tag.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                if (chekacc == true)
                                                    DropRowFromFrame(dsSource, dt_tag.Rows[i]["stt_rec"].ToString());
                                            }
                                            if (!isSuccess)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                return;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                // The final completion message depends only on chekacc after the
                                // last voucher.
                                if (chekacc == true)
                                {
                                    Msg.Show(3070, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                }
                            }
                            else
                            {
                                Unlock_Released(getTagHDDT);
                                return;
                            }
                        }
                        break;
                    #endregion
                    #region case3
                    case 3:
                        // Adjustment works on exactly one voucher. With zero selected, the call
                        // returns without unlocking; with more than one, it unlocks first.
                        if (iRows == 0)
                        {
                            Msg.Show(3055, "Chọn phiếu xuất trước khi điều chỉnh!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        else if (iRows > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(3060, "Điều chỉnh phiếu xuất điện tử mỗi lần chỉ được chọn 1 bản ghi!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        string ngayHT2 = string.Empty;
                        string so_seri2 = string.Empty;
                        string mau_hddt2 = string.Empty;
                        // HD7 and PX7 name the adjusted voucher directly through stt_rec_dc and
                        // ma_ct_dc. HD3, HD4, HD8 and HDR find it through their detail rows. Any
                        // other code leaves the switch with nothing done.
                        switch (VoucherCode)
                        {
                            #region "case_pt3"
                            case "HD7":
                            case "PX7":
                                sttDieuChinh = dt_tag.DefaultView[0]["stt_rec_dc"].ToString();
                                ma_ctDieuChinh = dt_tag.DefaultView[0]["ma_ct_dc"].ToString();
                                VoucherTable = new DataTable();
                                // GetHdInfor loads the adjusted voucher. kt holds only when a
                                // result table exists and its first row has tinh_trang_hddt 2 or
                                // 3.
                                SqlCommand cmdHd = new SqlCommand("exec GetHdInfor @ma_ct, @stt_rec");
                                cmdHd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ctDieuChinh;
                                cmdHd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttDieuChinh;
                                DataSet dsdctt = Sql.ExcuteReader(cmdHd);
                                bool kt;
                                if (dsdctt.Tables.Count > 0 &&
                                    (dsdctt.Tables[0].DefaultView[0]["tinh_trang_hddt"].ToString().Equals("2") ||
                                     dsdctt.Tables[0].DefaultView[0]["tinh_trang_hddt"].ToString().Equals("3")))
                                    kt = true;
                                else kt = false;
                                if (kt)
                                {
                                    VoucherTable = dsdctt.Tables[0];
                                    // With M_EDIT_DC_TT at 0, an existing row in dmpxtt (for
                                    // ISSUE) or dmhdtt whose stt_rec1 is the adjusted voucher
                                    // blocks this adjustment with message 3291.
                                    if (M_EDIT_DC_TT == 0)
                                    {
                                        SqlCommand hdthayknvt = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") +
                                                           " WHERE stt_rec1 = @stt_rec1");

                                        hdthayknvt.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value = sttDieuChinh;
                                        DataTable tbhdthayknvt = Sql.ExcuteReader(hdthayknvt).Tables[0];
                                        if (tbhdthayknvt.Rows.Count > 0)
                                        {
                                            Unlock_Released(getTagHDDT);
                                            Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + dt_tag.DefaultView[0]["so_ct"].ToString().Trim() + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                    }
                                    if (
                                        Msg.Show(3012,
                                            "Hệ thống sẽ xác thực các phiếu xuất đang được chọn [" +
                                            despattern + "], bạn có chắc chắn thực hiện không?",
                                            MessageBoxButton.OKCancel, MessageBoxImage.Information) ==
                                        MessageBoxResult.OK)
                                    {
                                        switch (M_SD_TOKEN)
                                        {
                                            // In both token modes, isDateHDDT checks the voucher's
                                            // date before anything is sent. Mode 1 first fetches a
                                            // certificate, unless the partner is 6 or this is a
                                            // preview.
                                            case "0":
                                                ngayHT2 = dt_tag.DefaultView[0]["ngay_ct"].ToString().Trim()
                                                    .Substring(0, 10);
                                                so_seri2 = dt_tag.DefaultView[0]["so_seri"].ToString().Trim();
                                                mau_hddt2 = dt_tag.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                if (!isDateHDDT(so_seri2, ngayHT2, mau_hddt2)) //Check ngày hóa đơn
                                                {
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3154,
                                                        "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!",
                                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                    return;
                                                }

                                                if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                    update_recieve_mail(dt_tag.DefaultView[0]["ma_ct"].ToString(),
                                                        dt_tag.DefaultView[0]["stt_rec"].ToString(),
                                                        dt_tag.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, null);
                                                UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(),
                                                    dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                break;
                                            case "1":
                                                X509Certificate2 certificate = null;
                                                if (EInfo.Partner != 6 && EInfo.IsPreview != 1)
                                                {
                                                    certificate = EvleRia.EInvoice.GetCertificate();
                                                    if (certificate == null)
                                                    {
                                                        Unlock_Released(getTagHDDT);
                                                        return;
                                                    }
                                                }

                                                ngayHT2 = dt_tag.DefaultView[0]["ngay_ct"].ToString().Trim()
                                                    .Substring(0, 10);
                                                so_seri2 = dt_tag.DefaultView[0]["so_seri"].ToString().Trim();
                                                mau_hddt2 = dt_tag.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                if (!isDateHDDT(so_seri2, ngayHT2, mau_hddt2)) //Check ngày hóa đơn
                                                {
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3154,
                                                        "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!",
                                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                    return;
                                                }

                                                if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                    update_recieve_mail(dt_tag.DefaultView[0]["ma_ct"].ToString(),
                                                        dt_tag.DefaultView[0]["stt_rec"].ToString(),
                                                        dt_tag.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, certificate);
                                                UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(),
                                                    dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                break;
                                        }
                                        // On success, the single voucher is dropped from dsSource
                                        // and message 3090 is shown.
                                        if (chekacc == true)
                                        {
                                            DropRowFromFrame(dsSource, dt_tag.DefaultView[0]["stt_rec"].ToString());
                                            Msg.Show(3090, "Chương trình đã thực hiện xong!", MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                                        }
                                    }
                                    else
                                    {
                                        Unlock_Released(getTagHDDT);
                                        return;
                                    }
                                }
                                else
                                {
                                    // The number shown is so_ct_hddt from VoucherTable when that
                                    // table has a row with a non-blank value. Otherwise it is the
                                    // tagged voucher's so_ct.
                                    string despattern3 = VoucherTable != null && VoucherTable.Rows.Count > 0 &&
                                                 VoucherTable.DefaultView[0]["so_ct_hddt"].ToString().Trim() != string.Empty
                                        ? VoucherTable.DefaultView[0]["so_ct_hddt"].ToString().Trim()
                                        : dt_tag.DefaultView[0]["so_ct"].ToString().Trim();
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despattern3 + "] không hợp lệ!",
                                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    return;
                                }
                                break;
                            #endregion

                            #region "case_ph3"
                            case "HD3":
                            case "HD4":
                            case "HD8":
                            case "HDR":
                                // The tagged voucher's detail rows are filtered by stt_rec, and
                                // the first one with a non-empty stt_rec_hdb supplies the adjusted
                                // voucher. If none has one, breaked stays 0 and the first detail
                                // row is used; its empty stt_rec_hdb then leads to the
                                // invalid-process message below.
                                DataTable tb4 = DsTrans.Tables[1].Copy();
                                DataView dv4 = tb4.DefaultView;
                                string dv4Filter = "stt_rec='";
                                dv4Filter = dv4Filter +
                                            dt_tag.DefaultView[0]["stt_rec"]?.ToString() + "'";
                                dv4.RowFilter = dv4Filter;
                                tb4 = tb4.DefaultView.ToTable();
                                string despatternDC = "";
                                if (tb4.Rows.Count > 0)
                                {
                                    int breaked = 0;
                                    for (int i = 0; i < tb4.DefaultView.Count; i++)
                                    {
                                        if (!string.IsNullOrEmpty(tb4.DefaultView[i]["stt_rec_hdb"].ToString().Trim()))
                                        {
                                            breaked = i;
                                            break;
                                        }
                                    }
                                    stt_rec_hdb = tb4.DefaultView[breaked]["stt_rec_hdb"].ToString().Trim();
                                    string despattern2 = "";
                                    // Characters 1 to 3 of stt_rec_hdb become the ma_ct passed to
                                    // checkIsAdjust, so a value whose second to fourth characters
                                    // are HDA sends HDA. When that substring is empty, HD1 is used
                                    // for HD4 and HDR, and HDA for HD3 and HD8.
                                    if (!string.IsNullOrEmpty(tb4.DefaultView[breaked]["stt_rec_hdb"].ToString().Trim()))
                                        despattern2 = tb4.DefaultView[breaked]["stt_rec_hdb"].ToString().Trim().Substring(1, 3);

                                    // The adjusted voucher's id, ngay_hdb and so_hdb must all be
                                    // present. If any is missing, message 3291 names the tagged
                                    // voucher's own so_ct.
                                    if (stt_rec_hdb != string.Empty && tb4.DefaultView[breaked]["ngay_hdb"].ToString() != string.Empty && tb4.DefaultView[breaked]["so_hdb"].ToString() != string.Empty)
                                    {
                                        // Check chứng từ bị điều chỉnh
                                        cmd = new SqlCommand("checkIsAdjust");
                                        cmd.CommandType = CommandType.StoredProcedure;
                                        cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                                        if (VoucherCode == "HD4" || VoucherCode == "HDR")
                                            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = despattern2 == "" ? "HD1" : despattern2;
                                        if (VoucherCode == "HD3" || VoucherCode == "HD8")
                                            cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = despattern2 == "" ? "HDA" : despattern2;

                                        DataTable tbdc = Sql.ExcuteReader(cmd).Tables[0];
                                        if (tbdc.Rows.Count > 0)
                                        {
                                            // With M_EDIT_DC_TT at 0, an existing row in dmpxtt or
                                            // dmhdtt whose stt_rec1 is stt_rec_hdb refuses the
                                            // adjustment. The message names the adjusted document
                                            // by so_ct_hddt, falling back to so_ct.
                                            if (M_EDIT_DC_TT == 0)
                                            {
                                                SqlCommand hdthayknvt = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") +
                                                                   " WHERE stt_rec1 = @stt_rec1");

                                                hdthayknvt.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value =
                                                    stt_rec_hdb;
                                                DataTable tbhdthayknvt = Sql.ExcuteReader(hdthayknvt).Tables[0];
                                                if (tbhdthayknvt.Rows.Count > 0)
                                                {
                                                    despatternDC = tbdc.DefaultView[0]["so_ct_hddt"].ToString().Trim() == string.Empty
                                                            ? tbdc.DefaultView[0]["so_ct"].ToString().Trim()
                                                            : tbdc.DefaultView[0]["so_ct_hddt"].ToString().Trim();
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despatternDC + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                    return;
                                                }
                                            }
                                            // As in preview, only status 2 or 3 of the adjusted
                                            // voucher lets the adjustment go ahead. sttDieuChinh
                                            // and ma_ctDieuChinh are set from the checkIsAdjust
                                            // result.
                                            if (tbdc.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("2") || tbdc.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("3"))
                                            {
                                                sttDieuChinh = tbdc.DefaultView[0]["stt_rec"].ToString();
                                                ma_ctDieuChinh = tbdc.DefaultView[0]["ma_ct"].ToString();
                                                if (Msg.Show(3012, "Hệ thống sẽ xác thực các phiếu xuất đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?",
                                                                MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                                                {
                                                    // Both token modes check the voucher date before
                                                    // sending. Mode 1 fetches a certificate unless the
                                                    // partner is 6 or this is a preview.
                                                    switch (M_SD_TOKEN)
                                                    {
                                                        case "0":
                                                        ngayHT2 = dt_tag.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                        so_seri2 = dt_tag.DefaultView[0]["so_seri"].ToString().Trim();
                                                        mau_hddt2 = dt_tag.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                        if (!isDateHDDT(so_seri2, ngayHT2, mau_hddt2))
                                                        {
                                                            Unlock_Released(getTagHDDT);
                                                            Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!",
                                                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                            return;
                                                        }
                                                        if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                            update_recieve_mail(dt_tag.DefaultView[0]["ma_ct"].ToString(), dt_tag.DefaultView[0]["stt_rec"].ToString(), dt_tag.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                        ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, null);
                                                        UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(), dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                        break;
                                                        case "1":
                                                        X509Certificate2 certificate = null;
                                                        if (EInfo.Partner != 6 && EInfo.IsPreview != 1)
                                                        {
                                                            certificate = EvleRia.EInvoice.GetCertificate();
                                                            if (certificate == null)
                                                            {
                                                                Unlock_Released(getTagHDDT);
                                                                return;
                                                            }
                                                        }
                                                        ngayHT2 = dt_tag.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                        so_seri2 = dt_tag.DefaultView[0]["so_seri"].ToString().Trim();
                                                        mau_hddt2 = dt_tag.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                        if (!isDateHDDT(so_seri2, ngayHT2, mau_hddt2))
                                                        {
                                                            Unlock_Released(getTagHDDT);
                                                            Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!",
                                                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                            return;
                                                        }
                                                        if(dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                                            update_recieve_mail(dt_tag.DefaultView[0]["ma_ct"].ToString(), dt_tag.DefaultView[0]["stt_rec"].ToString(), dt_tag.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                        ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, certificate);
                                                        UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(), dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                        break;
                                                    }
                                                    if (chekacc == true)
                                                    {
                                                        DropRowFromFrame(dsSource, dt_tag.DefaultView[0]["stt_rec"].ToString());
                                                        Msg.Show(3090, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                    }
                                                }
                                                else
                                                {
                                                    Unlock_Released(getTagHDDT);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                despatternDC = tbdc.DefaultView[0]["so_ct_hddt"].ToString().Trim() == string.Empty
                                                            ? tbdc.DefaultView[0]["so_ct"].ToString().Trim()
                                                            : tbdc.DefaultView[0]["so_ct_hddt"].ToString().Trim();
                                                Unlock_Released(getTagHDDT);
                                                Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despatternDC + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            despatternDC = dt_tag.DefaultView[0]["so_ct"].ToString().Trim();
                                            Unlock_Released(getTagHDDT);
                                            Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despatternDC + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        despatternDC = dt_tag.DefaultView[0]["so_ct"].ToString().Trim();
                                        Unlock_Released(getTagHDDT);
                                        Msg.Show(3291, "Qui trình điều chỉnh của phiếu xuất số [" + despatternDC + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        return;
                                    }
                                }
                                break;
                            #endregion

                            default:
                                break;
                        }
                        break;
                    #endregion
                    #region case4
                    case 4:
                        // A replacing HDS voucher must name the voucher it replaces in so_ct_dc.
                        // Otherwise chekacc is set to false, the batch is unlocked and the call
                        // ends with message 3299.
                        if (VoucherCode == "HDS")
                        {
                            if (string.IsNullOrEmpty(dt_tag.DefaultView[0]["so_ct_dc"].ToString().Trim()))
                            {
                                Unlock_Released(getTagHDDT);
                                chekacc = false;
                                Msg.Show(3299, "Qui trình thay thế của phiếu xuất số [" + dt_tag.DefaultView[0]["so_ct"].ToString().Trim() + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                return;
                            }
                        }

                        // Replacement works on exactly one voucher. As in adjustment, zero returns
                        // without unlocking, and more than one unlocks first.
                        if (iRows == 0)
                        {
                            Msg.Show(4112, "Chọn phiếu xuất trước khi thay thế!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        else if (iRows > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(4113, "Thay thế đơn điện tử mỗi lần chỉ được chọn 1 bản ghi!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        // The date check runs before the confirmation and applies in both token
                        // modes.
                        string ngayHT3 = dt_tag.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                        string so_seri3 = dt_tag.DefaultView[0]["so_seri"].ToString().Trim();
                        string mau_hddt3 = dt_tag.DefaultView[0]["mau_hddt"].ToString().Trim();
                        if (!isDateHDDT(so_seri3, ngayHT3, mau_hddt3)) //Check ngày hóa đơn
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(3154, "Không phát hành được, ngày của phiếu xuất nhỏ hơn ngày phiếu xuất đã được phát hành trước đó!",
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }

                        bool isSuccess2 = true;

                        #region "Check thay the HDPT"

                        // With M_EDIT_DC_TT at 0, the replaced voucher, read from stt_rec_tt0, is
                        // checked before the user is asked.
                        if (M_EDIT_DC_TT == 0)
                        {
                            // Maps the voucher type to the table where the replaced document's
                            // status is stored. A type not in the map leaves table empty, and the
                            // status check below is skipped.
                            IDictionary<string, string> myDictionary = new Dictionary<string, string>();
                            myDictionary.Add("HD4", "PH24");
                            myDictionary.Add("HDR", "PH60");
                            myDictionary.Add("HD3", "PH23");
                            myDictionary.Add("HD8", "PH28");
                            myDictionary.Add("HDA", "PH81");
                            myDictionary.Add("HD1", "PH21");
                            myDictionary.Add("PXF", "PH86");
                            myDictionary.Add("PXD", "PH84");
                            myDictionary.Add("PXE", "PH85");
                            myDictionary.Add("PXV", "PH95");

                            // Where with foreach picks the mapped table for VoucherCode. At most
                            // one match exists, because dictionary keys are unique.
                            var values = myDictionary.Where(x => x.Key == VoucherCode);
                            string table = "";
                            foreach (var value in values)
                            {
                                table = value.Value;
                            }
                            DataTable tbThayTra = new DataTable();
                            if (table != "")
                            {
                                // The table name comes only from the fixed map. The query looks
                                // for the replaced voucher with a non-zero tinh_trang_hddt.
                                cmd = new SqlCommand("SELECT 1 FROM " + table + " WHERE tinh_trang_hddt !=0 AND stt_rec = @stt_rec");
                                cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = dt_tag.DefaultView[0]["stt_rec_tt0"].ToString().Trim();
                                tbThayTra = Sql.ExcuteReader(cmd).Tables[0];
                            }

                            // When such a status exists, dmpxtt (for ISSUE) or dmhdtt must hold a
                            // row whose stt_rec0 is the replaced voucher. Without that row, the
                            // replacement is refused with message 3299.
                            if (tbThayTra.Rows.Count > 0)
                            {
                                cmd = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec0 = @stt_rec1");
                                cmd.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value = dt_tag.DefaultView[0]["stt_rec_tt0"].ToString().Trim();
                                tbThayTra = Sql.ExcuteReader(cmd).Tables[0];
                                if (tbThayTra.Rows.Count == 0)
                                {
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(3299, "Qui trình thay thế của phiếu xuất số [" + dt_tag.DefaultView[0]["so_ct"].ToString().Trim() + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    return;
                                }
                            }
                        }
                        #endregion
                        // Confirming sends the one voucher through ProcessEInvoiceStatus.
                        // Cancelling unlocks the batch and ends the call.
                        if (Msg.Show(3012,
                            "Hệ thống sẽ xác thực các phiếu xuất đang được chọn [" + despattern +
                            "], bạn có chắc chắn thực hiện không?",
                            MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                        {
                            switch (M_SD_TOKEN)
                            {
                                case "0":
                                    if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                        update_recieve_mail(dt_tag.DefaultView[0]["ma_ct"].ToString(), dt_tag.DefaultView[0]["stt_rec"].ToString(), dt_tag.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                    ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, null);
                                    UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(), dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                    break;
                                case "1":
                                    X509Certificate2 certificate = null;
                                    if (EInfo.Partner != 6 && EInfo.IsPreview != 1)
                                    {
                                        certificate = EvleRia.EInvoice.GetCertificate();
                                        if (certificate == null)
                                        {
                                            Unlock_Released(getTagHDDT);
                                            return;
                                        }
                                    }
                                    if (dt_tag.Columns.Contains("isrecieve_mail_hddt"))
                                        update_recieve_mail(dt_tag.DefaultView[0]["ma_ct"].ToString(), dt_tag.DefaultView[0]["stt_rec"].ToString(), dt_tag.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                    ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, certificate);
                                    UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(), dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                    break;
                                default: break;
                            }

                            // On success, the voucher is dropped from dsSource and message 3070 is
                            // shown.
                            if (chekacc == true)
                            {
                                DropRowFromFrame(dsSource, dt_tag.DefaultView[0]["stt_rec"].ToString());
                                Msg.Show(3070, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                        }
                        else
                        {
                            Unlock_Released(getTagHDDT);
                            return;
                        }
                        break;
                    #endregion
                    #region case9
                    case 9:
                        // Cancellation works on exactly one voucher. Zero returns without
                        // unlocking, and more than one unlocks first.
                        if (iRows == 0)
                        {
                            Msg.Show(4111, "Chọn phiếu xuất trước khi hủy!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        else if (iRows > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(4191, "Hủy phiếu xuất điện tử mỗi lần chỉ được chọn 1 bản ghi!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        // CheckPhanBo is asked again for the single voucher, and a result of 1
                        // refuses the cancellation.
                        if (CheckPhanBo(dt_tag.DefaultView[0]["stt_rec"].ToString().Trim()) == 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(3153, "Không thể hủy, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }
                        else
                        {
                            MessageBoxResult kq5 = MessageBoxResult.No;
                            // The same warning, that a voucher cancelled here cannot be replaced
                            // later, is shown as message 1028 for INVOICES and as 2028 otherwise.
                            // No, the default, unlocks the batch and ends the call.
                            if (Type_HD == "INVOICES")
                                kq5 = Msg.Show(1028, "Chứng từ hủy tại chức năng này sẽ không được lập chứng từ thay thế. Có chắn chắn hủy phiếu xuất?"
                                            , MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                            else
                                kq5 = Msg.Show(2028, "Chứng từ hủy tại chức năng này sẽ không được lập chứng từ thay thế. Có chắn chắn hủy phiếu xuất?"
                                    , MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                            if (kq5 == MessageBoxResult.No)
                            {
                                Unlock_Released(getTagHDDT);
                                return;
                            }
                            X509Certificate2 selectedCert = null;
                            // Only partner 4 with token mode 1 asks for a certificate here, after
                            // an OK-only notice. Every other combination passes a null
                            // certificate. If no certificate is returned, the batch is unlocked
                            // and the switch is left.
                            if (M_SD_TOKEN == "1" && EInfo.Partner == 4)
                            {
                                Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?"
                                     , MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                selectedCert = EvleRia.EInvoice.GetCertificate();
                                if (selectedCert == null)
                                {
                                    Unlock_Released(getTagHDDT);
                                    break;
                                }
                            }
                            // Partner 4 with more than one row uses the batch HDDT2. Otherwise
                            // ProcessEInvoiceStatus handles the first tagged voucher, and
                            // UpdateInvReleased with 0 follows for it.
                            if (EInfo.Partner == 4 && iRows > 1)
                                HDDT2(dt_tag, st, selectedCert);
                            else ProcessEInvoiceStatus(dt_tag.DefaultView[0]["stt_rec"].ToString(), st, selectedCert);
                            UpdateInvReleased(dt_tag.DefaultView[0]["ma_ct"].ToString().Trim(), dt_tag.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                            if (chekacc == true)
                            {
                                if (EInfo.Partner == 4 && iRows > 1)
                                {
                                    foreach (DataRow dr in dt_tag.Rows)
                                    {
                                        DropRowFromFrame(dsSource, dr["stt_rec"].ToString());
                                    }
                                }
                                else
                                    DropRowFromFrame(dsSource, dt_tag.DefaultView[0]["stt_rec"].ToString());
                                Msg.Show(3070, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                        }
                        break;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try unlocks the grid's selection and is passed to
                // ErrorLog.CatchMessage. Nothing is rethrown, so the caller sees a normal return.
                Unlock_Released(getTagHDDT);
                ErrorLog.CatchMessage(ex);
            }
            #endregion
        }
    }
}
