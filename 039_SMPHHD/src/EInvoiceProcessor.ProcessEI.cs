/*
 * Runs one electronic-invoice action, chosen by st, on the header rows tagged in dsSource: issue
 * (2), adjust (3), replace (4) or cancel (9), optionally as a preview. Settings are read first.
 * The tagged rows are then checked against count limits, voucher-status checks, customer data,
 * numbering gaps, invoice dates and per-action rules, and changed vouchers are reloaded into
 * DsTrans when configured. Most failures unlock the tagged vouchers through Unlock_Released, show
 * a message, set _is_error and return. Passing runs submit vouchers one by one with SubmitEInvoice
 * or as a batch with PublishInvoices, reset the release flag and drop finished rows from dsSource.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EvleRia;
using GarriLio;
using GarviDor;
using DalnoLio;

namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase
    {
        /// <summary>
        /// The switch at the end has cases only for st 2, 3, 4 and 9, following the region labels:
        /// issue, adjust, replace and cancel. Any other st passes the checks and then does nothing.
        /// dsSource must hold tagged headers in Tables[0], with a bool column tag, and their detail
        /// lines in Tables[1]. The method only ever sets _is_error to true and never clears it, so
        /// the value on entry survives a run that succeeds. When _is_package is set, _options
        /// carries dialog answers and the signing certificate from one call to the next.
        /// </summary>
        public static void ProcessEI(int st, DataSet dsSource, string _type_hd, bool IsPreview,bool _is_package, ref Dictionary<string, object> _options, ref bool _is_error)
        {
            // The local settings and the two limits are read from configuration on every call.
            // Each must parse as an int. A value that does not throws FormatException, and because
            // this part runs before the try block further down, that exception reaches the caller
            // rather than the catch at the end.
            int M_KT_DAPH = int.Parse(StartupBase.SysObj.GetOption("M_KT_DAPH").ToString().Trim());
            int M_KT_POST_SOCAI = int.Parse(StartupBase.SysObj.GetOption("M_KT_POST_SOCAI").ToString().Trim());
            int M_KT_SDHDDT = int.Parse(StartupBase.SysObj.GetOption("M_KT_SDHDDT").ToString().Trim());
            int M_KT_EDIT_DEL = int.Parse(StartupBase.SysObj.GetOption("M_KT_EDIT_DEL").ToString().Trim());
            int M_KT_DC_TT = int.Parse(StartupBase.SysObj.GetOption("M_KT_DC_TT").ToString().Trim());
            int M_RELOAD_VOUCHER = int.Parse(StartupBase.SysObj.GetOption("M_RELOAD_VOUCHER").ToString().Trim());
            // The invoice-count limit comes from GetSysVar, while every other setting here comes
            // from GetOption. M_LIMIT_HDDT and M_LIMIT_HDDT_CT are fields of the class rather than
            // locals, so their values stay after this call returns.
            M_LIMIT_HDDT = int.Parse(StartupBase.SysObj.GetSysVar("M_LIMIT_HDDT").ToString().Trim());
            M_LIMIT_HDDT_CT = int.Parse(StartupBase.SysObj.GetOption("M_LIMIT_HDDT_CT").ToString().Trim());
            // _getst keeps st in a field. The warning about buyers who do not receive invoices
            // tests _getst rather than st. Run is called before the tagged rows are gathered.
            _getst = st;
            Run();
            getTagHDDT = new DataTable();
            daDmPostHDDT = GetDmPostHDDT();
            // Clone copies only the schema, and the next line copies in every header row whose tag
            // is true. Every Unlock_Released call below receives this getTagHDDT table, not the
            // rows of DsTrans, so the unlock set stays the user's selection even when DsTrans is
            // rebuilt from the database. A DBNull in tag makes Field<bool> throw, and this code is
            // outside the try block.
            getTagHDDT = dsSource.Tables[0].Clone();
            dsSource.Tables[0].AsEnumerable().Where(x => x.Field<bool>("tag")).CopyToDataTable(getTagHDDT, LoadOption.PreserveChanges);
            // The issue-count limit applies only to single runs; a package skips it. Example: with
            // M_LIMIT_HDDT 50 and 51 tagged rows, the message is shown, _is_error is set and the
            // method returns. UpdateInvReleased has flagged nothing at this point, and no unlock
            // is made.
            if (!_is_package && getTagHDDT.Rows.Count > M_LIMIT_HDDT)
            {
                Msg.Show(1269, "Số lượng hóa đơn vượt quá số lượng phát hành cho phép!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                _is_error = true;
                return;
            }
            // For Partner 4 only, each tagged invoice is checked against the detail-line limit
            // M_LIMIT_HDDT_CT. The so_ct of every offending invoice is gathered as a ';'-prefixed
            // item, so all of them appear in one message instead of stopping at the first.
            if (EvleRia.EInfo.Partner == 4)
            {
                string stt_recs_body = string.Empty;
                DataTable dt_body = new DataTable();
                dt_body = dsSource.Tables[1].Clone();
                foreach (DataRow dr in getTagHDDT.Rows)
                {
                    // A fresh copy of the whole detail table is taken for each header row and
                    // filtered to that row's stt_rec, so DefaultView.Count is that invoice's line
                    // count. Example: with a limit of 100, an invoice with 120 lines adds ';'
                    // followed by its so_ct.
                    dt_body = dsSource.Tables[1].Copy();
                    dt_body.DefaultView.RowFilter = string.Format("stt_rec = '{0}'", dr["stt_rec"].ToString().Trim());
                    if (dt_body.DefaultView.Count > M_LIMIT_HDDT_CT)
                    {
                        stt_recs_body += string.Format(";{0}", dr["so_ct"].ToString().Trim());
                    }
                }
                if(!string.IsNullOrEmpty(stt_recs_body))
                {
                    // Drops the leading ';'. Example: ';12;15' becomes '12;15'. That list is shown
                    // in the message, and the run ends with _is_error set.
                    stt_recs_body = stt_recs_body.Substring(1, stt_recs_body.Length - 1);
                    Msg.Show(1569, string.Format("Số dòng chi tiết của các hóa đơn [{0}] vượt quá số lượng cho phép!", stt_recs_body), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    _is_error = true;
                    return;
                }
            }
            // The status checks and the optional reload run only when at least one row is tagged.
            // With none, DsTrans simply points at dsSource, and the per-action checks below deal
            // with the empty selection.
            if (getTagHDDT.Rows.Count > 0)
            {
                bool checkIsRelease = false;
                // With M_KT_EDIT_DEL set, the four-argument checkVoucher_Released is called for
                // every tagged row, and the loop does not stop at the first hit. Any hit unlocks
                // the tagged rows, shows Mes_checkVoucher_Released for st and ends the run with
                // _is_error.
                if (M_KT_EDIT_DEL == 1)
                {
                    foreach (DataRow dr in getTagHDDT.Rows)
                        if (checkVoucher_Released(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), dr["so_ct"].ToString().Trim(), st)) checkIsRelease = true;
                }
                if (checkIsRelease)
                {
                    Unlock_Released(getTagHDDT);
                    Mes_checkVoucher_Released(st);
                    _is_error = true;
                    return;
                }

                if (M_KT_EDIT_DEL == 1)
                {
                    // Still under M_KT_EDIT_DEL, each tagged voucher is flagged with
                    // UpdateInvReleased(..., 1). The submit paths further down call it again with
                    // 0. The failure paths from here on pass getTagHDDT to Unlock_Released.
                    foreach (DataRow dr in getTagHDDT.Rows) UpdateInvReleased(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), 1);
                }

                // MesCV_Released is cleared before the per-row checks. The five flags below are
                // set inside the loop and read only after it, so every tagged row is examined
                // before any message appears.
                MesCV_Released = string.Empty;
                bool checkVoc_Rel = false;
                bool checkPost = false;
                bool checkPostCT = false;
                bool checkIsEdit = false;
                bool checkIsDc_Tt = false;

                // The loop runs only if at least one of the five check options is 1. For each row,
                // the first check in the else-if chain that returns true sets its flag, and the
                // rest of the chain is skipped for that row. Flags persist across rows and are
                // reported afterwards in a fixed order: released, SDHDDT, posted, edited, DC_TT.
                // Only the first flag raised in that order produces a message.
                if (M_KT_DAPH == 1 || M_KT_POST_SOCAI == 1 || M_KT_SDHDDT == 1 || M_KT_EDIT_DEL == 1 || M_KT_DC_TT == 1)
                {
                    foreach (DataRow dr in getTagHDDT.Rows)
                    {
                        // The three-argument release check runs only when no InvoiceKey is set,
                        // M_KT_DAPH is 1 and the action is not cancel (9). Once checkVoc_Rel is
                        // true, the next test skips every other check for all remaining rows.
                        if (InvData.InvoiceKey == string.Empty && M_KT_DAPH == 1 && st != 9)
                            if (checkVoucher_Released(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), dr["so_ct"].ToString().Trim())) checkVoc_Rel = true;
                        if (!checkVoc_Rel)
                        {
                            // The guards !checkPost and !checkPostCT stop a later row from raising
                            // the next kind of flag once an earlier kind has been found. Example:
                            // if row 1 trips checkCT_SDHDDT, row 2 can no longer set checkPostCT.
                            // Row 2 can still set checkIsEdit when checkVoucherEdit returns true
                            // for it.
                            if (M_KT_SDHDDT == 1 && checkCT_SDHDDT(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), dr["so_ct"].ToString().Trim(), st)) checkPost = true;
                            else if (M_KT_POST_SOCAI == 1 && !checkPost && checkPostCT00(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), dr["so_ct"].ToString().Trim(), st)) checkPostCT = true;
                            else if (M_KT_EDIT_DEL == 1 && !checkPostCT && checkVoucherEdit(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), dr["so_ct"].ToString().Trim(), st)) checkIsEdit = true;
                            else if (st == 2)
                            {
                                // The DC_TT check belongs to issue (st 2) only. It is skipped once
                                // any row has raised checkIsEdit.
                                if (M_KT_DC_TT == 1)
                                    if (!checkIsEdit && checkDC_TT(dr["ma_ct"].ToString().Trim(), dr["stt_rec"].ToString().Trim(), dr["so_ct"].ToString().Trim())) checkIsDc_Tt = true;
                            }
                        }
                    }
                    // Each flag unlocks the tagged rows, shows its own message and ends the run
                    // with _is_error. The order of these tests decides which message is shown when
                    // several flags are set.
                    if (checkVoc_Rel)
                    {
                        Unlock_Released(getTagHDDT);
                        MesCheckVoucher_Released();
                        _is_error = true;
                        return;
                    }
                    if (checkPost)
                    {
                        Unlock_Released(getTagHDDT);
                        Mes_checkCT_SDHDDT(st);
                        _is_error = true;
                        return;
                    }
                    if (checkPostCT)
                    {
                        Unlock_Released(getTagHDDT);
                        Mes_checkPostCT00(st);
                        _is_error = true;
                        return;
                    }
                    if (checkIsEdit)
                    {
                        Unlock_Released(getTagHDDT);
                        showListVoucherEdit(st);
                        _is_error = true;
                        return;
                    }
                    if (checkIsDc_Tt)
                    {
                        Unlock_Released(getTagHDDT);
                        Mes_checkDC_TT();
                        _is_error = true;
                        return;
                    }
                }


                #region get function data SM

                // Chooses where DsTrans comes from. M_RELOAD_VOUCHER 0, or 1 with an InvoiceKey,
                // uses the in-memory dsSource as it is. A value of 1 with no InvoiceKey rebuilds
                // the header and detail tables, reading changed vouchers from the database. Any
                // other value assigns nothing here, so DsTrans keeps the value it held before this
                // call.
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
                    // Tables[2] supplies one definition row per voucher type: ma_ct, the SQL text,
                    // PhFilter, CtFilter, GtFilter and isRep. dt_Main and dt_Body stay null until
                    // the first table is collected. After that they gather the rows of every type
                    // through MergeDataTable.
                    DataTable dt = new DataTable();
                    dt = dsSource.Tables[2].Copy();
                    DataTable dt_Body = null;
                    DataTable dt_Main = null;

                    DataView dv_main = new DataView(dsSource.Tables[0]);
                    foreach (DataRow row in dt.Rows)
                    {
                        string rowFilter = "tag = 1 AND ma_ct = '" + row["ma_ct"].ToString().Trim() + "'";
                        // dv_main is reused for every definition row. Resetting RowFilter narrows
                        // it to the tagged headers of that row's ma_ct.
                        dv_main.RowFilter = "tag = 1 AND ma_ct = '" + row["ma_ct"].ToString().Trim() + "'";
                        int count = dv_main.Count;
                        string strIn = string.Empty;
                        for (int i = 0; i < count; i++)
                        {
                            // checkVoucher_Changes is given ma_ct, stt_rec and the date and time
                            // columns. Vouchers for which it returns true go into the IN list and
                            // are read again from the database. All other vouchers keep their
                            // in-memory header and detail rows, which are merged straight into
                            // dt_Main and dt_Body.
                            if (checkVoucher_Changes(dv_main[i]["ma_ct"].ToString(), dv_main[i]["stt_rec"].ToString(), dv_main[i]["date"].ToString(), dv_main[i]["time"].ToString()))
                            {
                                strIn += "'" + dv_main[i]["stt_rec"].ToString().Trim() + "'";
                                // A comma follows each collected id unless it is the view's last
                                // row, so a trailing comma is left when the last row is not
                                // collected. Example: rows A, B and C with only A and B collected
                                // give "'A','B',". The trim below turns that into "'A','B'".
                                if (i < count - 1) strIn += ",";
                            }
                            else
                            {
                                // A voucher that is not reloaded contributes its own header row
                                // and all of its detail lines, each picked by stt_rec from
                                // dsSource.
                                DataView dvMain = new DataView(dsSource.Tables[0]);
                                dvMain.RowFilter = "stt_rec = '" + dv_main[i]["stt_rec"].ToString().Trim() + "'";
                                DataTable dt_Main_row = dvMain.ToTable();
                                DataView dvBody = new DataView(dsSource.Tables[1]);
                                dvBody.RowFilter = "stt_rec = '" + dv_main[i]["stt_rec"].ToString().Trim() + "'";
                                DataTable dt_Body_row = dvBody.ToTable();
                                if (dt_Main == null) dt_Main = dt_Main_row;
                                else dt_Main = MergeDataTable(dt_Main, dt_Main_row);
                                if (dt_Body == null) dt_Body = dt_Body_row;
                                else dt_Body = MergeDataTable(dt_Body, dt_Body_row);
                            }
                        }

                        // The type's PhFilter gains an IN clause over the collected ids. If no
                        // voucher of this type was collected, continue skips the database call for
                        // the type.
                        string PhFilter = row["PhFilter"].ToString().Trim();
                        if (strIn.Length > 0 && strIn.LastIndexOf(",") == strIn.Length - 1) strIn = strIn.Substring(0, strIn.Length - 1);
                        if (strIn != string.Empty && strIn != "") PhFilter += " AND stt_rec IN (" + strIn + ")";
                        else continue;

                        // The command text comes from the definition row itself; only the values
                        // are passed as parameters. isRep must parse as an int. ExcuteReader is
                        // expected to return the header table first and the detail table second.
                        SqlCommand cmd = new SqlCommand(row["text"].ToString().Trim());
                        cmd.Parameters.Add("@ma_ct", SqlDbType.Char).Value = row["ma_ct"].ToString().Trim();
                        cmd.Parameters.Add("@PhFilter", SqlDbType.NVarChar, 4000).Value = PhFilter;
                        cmd.Parameters.Add("@isRep", SqlDbType.Int).Value = int.Parse(row["isRep"].ToString().Trim());
                        cmd.Parameters.Add("@CtFilter", SqlDbType.NVarChar, 4000).Value = row["CtFilter"].ToString().Trim();
                        cmd.Parameters.Add("@GtFilter", SqlDbType.NVarChar, 4000).Value = row["GtFilter"].ToString().Trim();
                        DataSet ds_tr = Sql.ExcuteReader(cmd);
                        DataTable dt_Main_tmp = ds_tr.Tables[0];
                        DataTable dt_Body_tmp = ds_tr.Tables[1];
                        // Both tables are detached from ds_tr because a DataTable can belong to
                        // only one DataSet, and the collected tables are added to a new one later.
                        ds_tr.Tables.Remove(dt_Main_tmp);
                        ds_tr.Tables.Remove(dt_Body_tmp);

                        if (dt_Main == null) dt_Main = dt_Main_tmp;
                        else dt_Main = MergeDataTable(dt_Main, dt_Main_tmp);
                        if (dt_Body == null) dt_Body = dt_Body_tmp;
                        else dt_Body = MergeDataTable(dt_Body, dt_Body_tmp);
                    }

                    // FindRows searches by the view's Sort key, so the view over the user's
                    // headers is sorted by stt_rec. tag is set to 1 on every collected header,
                    // whether it was reloaded or taken from memory, because tbMain below keeps
                    // only tagged rows. When the column exists, isrecieve_mail_hddt is overwritten
                    // with the value from the first matching row in dsSource.
                    DataView dvsource = new DataView(dsSource.Tables[0]);
                    dvsource.Sort = "stt_rec";
                    foreach (DataRow dr in dt_Main.Rows)
                    {
                        dr["tag"] = 1;
                        string stt_rec = dr["stt_rec"].ToString().Trim();
                        DataRowView[] foundRows = dvsource.FindRows(stt_rec);
                        if (foundRows.Any())
                            if (dt_Main.Columns.Contains("isrecieve_mail_hddt")) dr["isrecieve_mail_hddt"] = foundRows[0]["isrecieve_mail_hddt"];
                    }
                    // Both tables are reordered by ngay_ct, then so_ct, and materialised with
                    // ToTable, which returns a new table in view order. The consecutive-number
                    // check in the issue case compares so_ct values in this order. The names
                    // tbMain and tbDetail are set on the new tables.
                    dt_Main.DefaultView.Sort = "ngay_ct, so_ct";
                    dt_Main = dt_Main.DefaultView.ToTable();
                    dt_Main.TableName = "tbMain";
                    dt_Body.DefaultView.Sort = "ngay_ct, so_ct";
                    dt_Body = dt_Body.DefaultView.ToTable();
                    dt_Body.TableName = "tbDetail";

                    DsTrans = new DataSet();
                    DsTrans.Tables.Add(dt_Main);
                    DsTrans.Tables.Add(dt_Body);

                    // A TableNTInfo table in dsSource is carried over as a copy, since the
                    // original already belongs to dsSource.
                    if (dsSource.Tables.Contains("TableNTInfo"))
                    {
                        DataTable dt_ThongTinNhaThuoc = new DataTable();
                        dt_ThongTinNhaThuoc = dsSource.Tables["TableNTInfo"].Copy();
                        DsTrans.Tables.Add(dt_ThongTinNhaThuoc);
                    }
                }
                #endregion
            }
            else DsTrans = dsSource;

            // dsSource0 keeps a reference to the caller's set. A null or empty document type falls
            // back to INVOICES, the value the cancel case compares against when choosing its
            // warning text.
            dsSource0 = dsSource;
            Type_HD = _type_hd;
            if (string.IsNullOrEmpty(Type_HD)) Type_HD = "INVOICES";                

            // For ISSUE documents, the user's e_mail from the first UserInfo row replaces e_mail
            // on every header row, tagged or not. It is written only when the user value is
            // non-empty and the header table has that column.
            if (Type_HD.Equals("ISSUE"))
            {
                string e_mail = "";
                if (SysObj.UserInfo.Columns.Contains("e_mail"))
                    e_mail = SysObj.UserInfo.Rows[0]["e_mail"].ToString().Trim();
                if (!string.IsNullOrEmpty(e_mail))
                {
                    if (DsTrans.Tables[0].Columns.Contains("e_mail"))
                    {
                        for (int i = 0; i < DsTrans.Tables[0].Rows.Count; i++)
                        {
                            DsTrans.Tables[0].Rows[i]["e_mail"] = e_mail;
                        }
                    }
                }
                // AcceptChanges marks the header rows Unchanged, so the edits above no longer
                // count as pending changes of the table. It runs even when nothing was written.
                DsTrans.Tables[0].AcceptChanges();
            }

            // Where e_mail_hddt exists, JoinMail combines it with e_mail for each header row, and
            // the result is stored back in e_mail. The table must then also have an e_mail column,
            // or the indexer throws.
            if (DsTrans.Tables[0].Columns.Contains("e_mail_hddt"))
            {
                for (int i = 0; i < DsTrans.Tables[0].Rows.Count; i++)
                {
                    string e_mail = DsTrans.Tables[0].Rows[i]["e_mail"].ToString().Trim();
                    string e_mail_hddt = DsTrans.Tables[0].Rows[i]["e_mail_hddt"].ToString().Trim();
                    e_mail = JoinMail(e_mail, e_mail_hddt);
                    DsTrans.Tables[0].Rows[i]["e_mail"] = e_mail;
                }
                DsTrans.Tables[0].AcceptChanges();
            }

            // Customer data is checked only for sales invoices. ISSUE documents skip it. The first
            // failing row unlocks the tagged vouchers and ends the run.
            if (!Type_HD.Equals("ISSUE"))
            {
                for (int i = 0; i < DsTrans.Tables[0].Rows.Count; i++)
                {
                    // loai_kh is compared as a string. Only '1' and '0' are checked, and any other
                    // value passes. DBNull turns into an empty string, so a null field counts as
                    // missing. Values are not trimmed, so a name made of spaces passes.
                    string loai_kh = DsTrans.Tables[0].Rows[i]["loai_kh"].ToString();
                    bool isRecieve = true;
                    // Without the isrecieve_mail_hddt column, the row counts as receiving. The
                    // cast needs a real boolean: DBNull throws, and at this point no catch in this
                    // method handles it.
                    if (DsTrans.Tables[0].Columns.Contains("isrecieve_mail_hddt")) isRecieve = (bool)DsTrans.Tables[0].Rows[i]["isrecieve_mail_hddt"];
                    switch (loai_kh)
                    {
                        case "1":
                            // For loai_kh '1', a receiving row needs only ten_kh. A non-receiving
                            // row needs ten_kh, dia_chi and ma_so_thue, checked in that order, so
                            // the first empty one decides which message is shown.
                            if (isRecieve)
                            {
                                if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ten_kh"].ToString()))
                                {
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(1466, "Tên khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    _is_error = true;
                                    return;
                                }
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ten_kh"].ToString()))
                                {
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(1466, "Tên khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    _is_error = true;
                                    return;
                                }
                                if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["dia_chi"].ToString()))
                                {
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(1467, "Địa chỉ khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    _is_error = true;
                                    return;
                                }
                                if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ma_so_thue"].ToString()))
                                {
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(1468, "Mã số thuế khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    _is_error = true;
                                    return;
                                }
                            }
                            break;
                        case "0":
                            // For loai_kh '0', only ten_kh is required, whatever the receive flag.
                            if (string.IsNullOrEmpty(DsTrans.Tables[0].Rows[i]["ten_kh"].ToString()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(1466, "Tên khách hàng không được để trống!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                _is_error = true;
                                return;
                            }
                            break;
                        default: break;
                    }
                }
            }

            // VoucherCode becomes the ma_ct of the first tagged header in DsTrans. The adjust and
            // replace cases switch on it. With no tagged row it keeps its earlier value. The
            // string cast throws on DBNull.
            DataRow dr0 = DsTrans.Tables[0].Rows.Cast<DataRow>().FirstOrDefault(x => x.Field<bool>("tag"));
            if (dr0 != null) VoucherCode = (string)dr0["ma_ct"];

            // Every later preview test in this method reads the shared EvleRia.EInfo.IsPreview set
            // here, not the IsPreview parameter.
            if (IsPreview) EvleRia.EInfo.IsPreview = 1;
            else EvleRia.EInfo.IsPreview = 0;

            // Preview goes ahead only for Partner 1, 4 or 7. For any other partner, the run
            // unlocks the tagged rows and ends with _is_error and no message.
            if (EvleRia.EInfo.IsPreview == 1 && EvleRia.EInfo.Partner != 4 && EvleRia.EInfo.Partner != 7 && EvleRia.EInfo.Partner != 1)
            {
                Unlock_Released(getTagHDDT);
                _is_error = true;
                return;
            }

            // From here on, any exception is caught at the end of the method.
            try
            {
                #region check
                // tbMain holds copies of DsTrans's tagged headers as they are at this moment. The
                // date rewrites below change only DsTrans.Tables[0], so tbMain keeps the ngay_ct
                // values it had when copied.
                DataTable tbMain = DsTrans.Tables[0].Clone();
                DsTrans.Tables[0].AsEnumerable().Where(x => x.Field<bool>("tag")).CopyToDataTable(tbMain, LoadOption.PreserveChanges);
                // Select() with no filter returns every row, so tag_rows_count equals
                // tbMain.Rows.Count.
                DataRow[] tag_rows = tbMain.Select();
                int tag_rows_count = tag_rows.Count();
                //Check cho xem bản in
                if (EvleRia.EInfo.IsPreview == 1)
                {
                    // Preview needs at least one tagged row. Issue (2) and replace (4) are checked
                    // the same way just below; adjust and cancel test the count again in their own
                    // cases.
                    if (tag_rows_count == 0)
                    {
                        Msg.Show(30501, "Chọn hóa đơn trước khi xem mẫu in!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        _is_error = true;
                        return;
                    }
                }
                else
                {
                    //Check cho phát hành
                    if ((st == 2) && tag_rows_count == 0)
                    {
                        Msg.Show(3050, "Chọn hóa đơn trước khi phát hành!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        _is_error = true;
                        return;
                    }
                    //Check cho thay thế
                    if ((st == 4) && tag_rows_count == 0)
                    {
                        Msg.Show(4112, "Chọn hóa đơn trước khi thay thế!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        _is_error = true;
                        return;
                    }
                }

                // Before a cancel, every tagged row is checked with CheckPhanBo, and a result of 1
                // for any of them blocks the whole cancel. The cancel case repeats the test for
                // its first row.
                foreach (DataRow dr in tag_rows)
                {
                    if (st == 9) // Hủy
                    {
                        //Không thể hủy, đã có chứng từ thanh toán cho hoá đơn này!
                        if (CheckPhanBo(dr["stt_rec"].ToString()) == 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(1129, "Không thể hủy, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            _is_error = true;
                            return;
                        }
                    }
                }
                #endregion

                #region Cảnh báo nhảy số
                int startNgaySo = 0;
                // The gap warning runs only when rows are tagged, the action is not cancel and no
                // InvoiceKey is set. startNgaySo starts as the first tagged so_ct, which must
                // parse as an int, and it also seeds the consecutive check in the issue case. When
                // this block is skipped it stays 0.
                if (tbMain.Rows.Count > 0 && st != 9 && InvData.InvoiceKey == string.Empty)
                {
                    startNgaySo = int.Parse(tbMain.Rows[0]["so_ct"].ToString());
                    // The last number recorded for the current pattern and serial fields is read
                    // from dmscthddt. Null fields are sent as empty strings. Only the first
                    // returned row is used, and its so_ct_hddt must parse as an int.
                    SqlCommand cmd = new SqlCommand("SELECT so_ct_hddt from dmscthddt WHERE mau_hddt = @mau_hddt and so_seri_hddt = @so_seri_hddt");
                    cmd.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = pattern ?? string.Empty;
                    cmd.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = serial ?? string.Empty;
                    DataSet ds = Sql.ExcuteReader(cmd);
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        int numericExpected = int.Parse(ds.Tables[0].Rows[0]["so_ct_hddt"].ToString());

                        // The first tagged number must directly follow the recorded last number.
                        // Example: with a last number of 120, a first so_ct of 121 passes
                        // silently. A first so_ct of 125 raises a Yes/No question that defaults to
                        // No. No unlocks and ends the run with _is_error; Yes sets isWarringLT.
                        if (startNgaySo != numericExpected + 1)
                        {
                            var value = Msg.Show(31, "Số chứng từ không liên tục, mẫu số [" + pattern + "], ký hiệu [" + serial + "] có số cuối cùng là [" + numericExpected.ToString() + "]. Có chắc chắn phát hành hóa đơn?", MessageBoxButton.YesNo,
                                MessageBoxImage.Question, MessageBoxResult.No);
                            if (value == MessageBoxResult.No)
                            {
                                Unlock_Released(getTagHDDT);
                                _is_error = true;
                                return;
                            }
                            // isWarringLT suppresses the separate "not consecutive" question in
                            // the issue case, so gaps are asked about at most once per run. This
                            // method only ever sets it to true.
                            isWarringLT = true;
                        }
                    }
                }

                #endregion

                #region Cảnh báo không nhận hóa đơn từ chối nhận hóa đơn
                string csoct = string.Empty;
                // The warning about buyers who do not receive invoices is skipped for cancel and
                // when tbMain lacks isrecieve_mail_hddt. getInv_UnRecMail returns the invoice
                // numbers to list, and an empty result means no question. Answering No unlocks and
                // ends the run with _is_error.
                if (_getst != 9 && tbMain.Columns.Contains("isrecieve_mail_hddt"))
                    csoct = getInv_UnRecMail(tbMain).Trim();
                if (csoct != string.Empty)
                {
                    var value = Msg.Show(7547, "Hóa đơn [" + csoct + "] có khai báo người mua không nhận hóa đơn, thông tin hđ sẽ không có địa chỉ, mst. Có chắc chắn phát hành hóa đơn?", MessageBoxButton.YesNo,
                           MessageBoxImage.Question, MessageBoxResult.No);
                    if (value == MessageBoxResult.No)
                    {
                        Unlock_Released(getTagHDDT);
                        _is_error = true;
                        return;
                    }
                }
                #endregion

                #region Cảnh báo ngày hóa đơn khác ngày máy
                // curDate is the local date with the time zeroed, and M_DATE_PH_HDDT is set to it
                // on every run, preview included. The comparisons below use exact DateTime
                // equality, so a stored ngay_ct with a time part differs from curDate even on the
                // same day.
                DateTime curDate = DateTime.Now.Date;
                M_DATE_PH_HDDT = DateTime.Now.Date;
                bool isDateDifferent = false;
                string Msg33192 = string.Empty;
                // Outside preview, each tagged ngay_ct is compared with today. M_NGAY_KY_HD '1'
                // asks whether to move the dates and issues either way. Any other value asks the
                // user to move them, and stops the run if the answer is No.
                if (EvleRia.EInfo.IsPreview == 0)
                    if (M_NGAY_KY_HD.Equals("1"))
                    {
                        // lisSoCt gets the so_ct of each tagged row whose date differs from today.
                        // lisNgayCt gets each differing date once, formatted dd-MM-yyyy. Example:
                        // two invoices dated the same earlier day add two numbers and one date.
                        // The (DateTime) cast throws on DBNull.
                        List<string> lisSoCt = new List<string>();
                        List<string> lisNgayCt = new List<string>();
                        foreach (DataRow row in tbMain.Rows)
                        {
                            if (curDate != (DateTime)row["ngay_ct"])
                            {
                                lisSoCt.Add(row["so_ct"].ToString().Trim());
                                string date = ((DateTime)row["ngay_ct"]).ToString("dd-MM-yyyy");
                                if (!lisNgayCt.Any(x => x == date)) lisNgayCt.Add(date);
                                isDateDifferent = true;
                            }
                        }

                        // Cancel is never asked about dates.
                        if (st != 9 && isDateDifferent)
                        {
                            string sLisSoCt = string.Join(", ", lisSoCt.ToArray());
                            string sNgayCt = string.Join(", ", lisNgayCt.ToArray());
                            // In a package, the first answer is stored in _options and reused. If
                            // Msg33192 is present and true, or absent and the user answers No (the
                            // default), the dates are kept. If it is present and false, or absent
                            // and the user answers Yes, the dates are moved. Example: a package
                            // whose first call gets No stores Msg33192 = true, so later calls keep
                            // their dates without asking.
                            if ((_options.ContainsKey("Msg33192") && (bool)_options["Msg33192"]) || (!_options.ContainsKey("Msg33192") && Msg.Show(33192, "Số hóa đơn [" + sLisSoCt + "] có ngày hóa đơn [" + sNgayCt + "] khác ngày máy trạm (máy đang làm việc) [" + curDate.ToString("dd-MM-yyyy") + "], chương trình sẽ vẫn phát hành hóa đơn này. Bạn có muốn chương trình tự cập nhật ngày hóa đơn bằng ngày máy trạm (máy đang làm việc) hay không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)) 
                            {
                                if (_is_package) _options["Msg33192"] = true;
                            }
                            else
                            {
                                // The notice of the new date is shown unless Msg3320 is in
                                // _options. In a package both keys are stored next, so later calls
                                // move their dates without any dialog.
                                if (!_options.ContainsKey("Msg3320")) Msg.Show(3320, "Ngày hóa đơn được phát hành sẽ là ngày [" + ((DateTime)curDate).ToString("dd-MM-yyyy") + "]", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                if(_is_package)
                                {
                                    _options["Msg33192"] = false;
                                    _options["Msg3320"] = true;
                                }
                                // reUpdateNgayHT records that dates were moved. Every header row
                                // of DsTrans, tagged or not, gets ngay_ct = curDate, and
                                // AcceptChanges then marks the rows Unchanged.
                                reUpdateNgayHT = 1;
                                foreach (DataRow row in DsTrans.Tables[0].Rows)
                                {
                                    if (DsTrans.Tables[0].Columns.Contains("ngay_ct")) row["ngay_ct"] = curDate;
                                }
                                DsTrans.Tables[0].AcceptChanges();
                            }
                        }
                    }
                    else
                    {
                        List<string> lisSoCt = new List<string>();
                        List<string> lisNgayCt = new List<string>();
                        foreach (DataRow row in tbMain.Rows)
                        {
                            if (curDate != (DateTime)row["ngay_ct"])
                            {
                                lisSoCt.Add(row["so_ct"].ToString().Trim());
                                string date = ((DateTime)row["ngay_ct"]).ToString("dd-MM-yyyy");
                                if (!lisNgayCt.Any(x => x == date)) lisNgayCt.Add(date);
                                isDateDifferent = true;
                            }
                        }

                        if (st != 9 && isDateDifferent)
                        {
                            string sLisSoCt = string.Join(", ", lisSoCt.ToArray());
                            string sNgayCt = string.Join(", ", lisNgayCt.ToArray());
                            // This variant defaults to Yes and does not read or write _options, so
                            // each call of a package asks again. No unlocks and ends the run with
                            // _is_error. Yes shows the notice and always moves the dates.
                            if (Msg.Show(3201, "Số hóa đơn [" + sLisSoCt + "] có ngày hóa đơn  [" + sNgayCt + "] khác ngày máy trạm (máy đang làm việc) [" + curDate.ToString("dd-MM-yyyy") + "], chương trình sẽ không phát hành hóa đơn này. Bạn có muốn chương trình tự cập nhật ngày hóa đơn bằng ngày máy trạm (máy đang làm việc) rồi phát hành hay không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.No)
                            {
                                Unlock_Released(getTagHDDT);
                                _is_error = true;
                                return;
                            }
                            Msg.Show(3320, "Ngày hóa đơn được phát hành sẽ là ngày [" + ((DateTime)curDate).ToString("dd-MM-yyyy") + "]", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            reUpdateNgayHT = 1;
                            foreach (DataRow row in DsTrans.Tables[0].Rows)
                            {
                                if (DsTrans.Tables[0].Columns.Contains("ngay_ct")) row["ngay_ct"] = curDate;
                            }
                            DsTrans.Tables[0].AcceptChanges();
                        }
                    }

                // A preview with M_NGAY_KY_HD '0' sets every header date to today without asking.
                // Any other value leaves preview dates as they are.
                if (EvleRia.EInfo.IsPreview == 1)
                    if (M_NGAY_KY_HD.Equals("0"))
                        {
                            if (DsTrans.Tables[0].Columns.Contains("ngay_ct"))
                            {
                                foreach (DataRow row in DsTrans.Tables[0].Rows)
                                {
                                    row["ngay_ct"] = curDate;
                                }
                            }
                            DsTrans.Tables[0].AcceptChanges();
                        }
                #endregion

                // Each case submits the tagged vouchers in its own way. After submitting, it calls
                // UpdateInvReleased or UpdateInvReleased2 with 0, and when chekacc is true it
                // removes the finished rows from dsSource through DropRowFromFrame.
                switch (st)
                {
                    #region Phát hành hóa đơn
                    case 2://Phát hành
                        if (tbMain.Rows.Count > 0)
                        {
                            // The consecutive-number check for issue starts at the second row.
                            // Each so_ct must be one more than the previous number, and
                            // startNgaySo moves to the current number after every comparison.
                            // Example: with a seed of 5, rows 5, 6, 8 pass at 6 and raise the
                            // question at 8. Once isWarringLT is true, later gaps are accepted
                            // without asking. No unlocks and ends with _is_error.
                            for (int i = 1; i < tbMain.Rows.Count; i++)
                            {
                                int nowSo_ct = int.Parse(tbMain.Rows[i]["so_ct"].ToString());
                                if (nowSo_ct != startNgaySo + 1)
                                {
                                    if (!isWarringLT)
                                    {
                                        var value = Msg.Show(30, "Các hóa đơn đã chọn không liên tục, có chắc chắn phát hành hóa đơn?", MessageBoxButton.YesNo,
                                       MessageBoxImage.Question, MessageBoxResult.No);
                                        if (value == MessageBoxResult.No)
                                        {
                                            Unlock_Released(getTagHDDT);
                                            _is_error = true;
                                            return;
                                        }
                                        else
                                            isWarringLT = true;
                                    }
                                }
                                startNgaySo = nowSo_ct;
                            }
                        }

                        // isChecked records that the preview adjustment path below has already
                        // confirmed and submitted a voucher. While it stays false, the general
                        // confirm-and-submit block runs.
                        bool isChecked = false;
                        // A preview of adjustment-type vouchers (HD3, PNF, HD4, HD5, HD8, HDR) is
                        // routed through the adjustment rules. Each such row of tbMain is checked
                        // and submitted in turn.
                        if (EvleRia.EInfo.IsPreview == 1)
                        {
                            for (int i = 0; i < tbMain.Rows.Count; i++)
                            {
                                string ma_ct = tbMain.Rows[i]["ma_ct"].ToString().Trim();
                                if (ma_ct.Equals("HD3") || ma_ct.Equals("PNF") || ma_ct.Equals("HD4") || ma_ct.Equals("HD5") || ma_ct.Equals("HD8") || ma_ct.Equals("HDR"))
                                {
                                    // The detail lines of this voucher are filtered by stt_rec and
                                    // materialised. stt_rec_hdb of the first line is stored in the
                                    // stt_rec_hdb field and passed to checkIsAdjust.
                                    DataTable _tbctFilter = DsTrans.Tables[1].Copy();
                                    _tbctFilter.DefaultView.RowFilter = "stt_rec='" + tbMain.Rows[i]["stt_rec"] + "'";
                                    _tbctFilter = _tbctFilter.DefaultView.ToTable();
                                    string so_hd_dc = "";
                                    if (_tbctFilter.Rows.Count > 0)
                                    {
                                        stt_rec_hdb = _tbctFilter.DefaultView[0]["stt_rec_hdb"].ToString();
                                        bool isStop = false;
                                        if (ma_ct.Equals("HD4") || ma_ct.Equals("HD5") || ma_ct.Equals("HD3") || ma_ct.Equals("PNF") || ma_ct.Equals("HD8") || ma_ct.Equals("HDR")) isStop = true;
                                        // The enclosing test already limits ma_ct to the six codes
                                        // that set isStop, so here isStop is true. A PNF passes
                                        // only if each of its detail lines with an empty
                                        // stt_rec_hdb has loai_vt '81'. Example: a PNF whose only
                                        // unlinked line has loai_vt '81' passes; an unlinked line
                                        // with another loai_vt fails, unlocking the rows and
                                        // reporting the voucher's so_ct.
                                        if (((ma_ct != "PNF") || (ma_ct == "PNF" && !_tbctFilter.DefaultView.Cast<DataRowView>().Any(x => string.IsNullOrEmpty(x["stt_rec_hdb"].ToString().Trim()) && x["loai_vt"].ToString().Trim() != "81"))) && isStop)
                                        {
                                            // checkIsAdjust gets stt_rec_hdb and a ma_ct of HD1
                                            // for HD4, HD5 and HDR, or HDA for HD3, PNF and HD8.
                                            // cmd is a field of the class, not a local.
                                            cmd = new SqlCommand("checkIsAdjust");
                                            cmd.CommandType = CommandType.StoredProcedure;
                                            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                                            if (ma_ct == "HD4" || ma_ct == "HD5" || ma_ct == "HDR") cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = "HD1";

                                            if (ma_ct == "HD3" || ma_ct == "PNF" || ma_ct == "HD8") cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = "HDA";

                                            DataTable tbctt = Sql.ExcuteReader(cmd).Tables[0];
                                            // An empty result skips this row with no message, and
                                            // isChecked stays as it was. tinh_trang_hddt '2' or
                                            // '3' on the first returned row lets the adjustment go
                                            // ahead; any other value reports an invalid
                                            // adjustment.
                                            if (tbctt.Rows.Count > 0)
                                            {
                                                if (tbctt.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("2") || tbctt.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("3"))
                                                {
                                                    // sttDieuChinh and ma_ctDieuChinh are fields set
                                                    // from the returned row before the confirmation and
                                                    // the submit.
                                                    sttDieuChinh = tbctt.DefaultView[0]["stt_rec"].ToString();
                                                    ma_ctDieuChinh = tbctt.DefaultView[0]["ma_ct"].ToString();
                                                    // Each adjustment row asks for its own confirmation.
                                                    // Cancel unlocks the rows and returns without
                                                    // setting _is_error. OK sets isChecked, so the
                                                    // general block below does not run.
                                                    if (Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                                                    {
                                                        isChecked = true;
                                                        // With M_SD_TOKEN '1' a certificate is passed,
                                                        // requested only outside preview; with '0' the
                                                        // voucher is submitted without one; any other value
                                                        // submits nothing. In both cases the receive flag is
                                                        // saved first, then the voucher is submitted and
                                                        // UpdateInvReleased is called with 0.
                                                        switch (M_SD_TOKEN)
                                                        {
                                                            case "1":
                                                                X509Certificate2 x509Certificate2 = null;
                                                                if (EvleRia.EInfo.IsPreview != 1)
                                                                {
                                                                    x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                                                    if (x509Certificate2 == null)
                                                                    {
                                                                        Unlock_Released(getTagHDDT);
                                                                        return;
                                                                    }
                                                                }
                                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.Rows[i]["ma_ct"].ToString(), tbMain.Rows[i]["stt_rec"].ToString(), tbMain.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                                SubmitEInvoice(tbMain.Rows[i]["stt_rec"].ToString(), st, x509Certificate2);
                                                                UpdateInvReleased(tbMain.Rows[i]["ma_ct"].ToString().Trim(), tbMain.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                                break;
                                                            case "0":
                                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.Rows[i]["ma_ct"].ToString(), tbMain.Rows[i]["stt_rec"].ToString(), tbMain.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                                SubmitEInvoice(tbMain.Rows[i]["stt_rec"].ToString(), st);
                                                                UpdateInvReleased(tbMain.Rows[i]["ma_ct"].ToString().Trim(), tbMain.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                                break;
                                                        }
                                                        // When chekacc is true, the submitted row is removed
                                                        // from dsSource and a completion message is shown,
                                                        // once per row.
                                                        if (chekacc)
                                                        {
                                                            DropRowFromFrame(dsSource, tbMain.Rows[i]["stt_rec"].ToString());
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
                                                    // The reported number is the returned row's
                                                    // so_ct_hddt, or its so_ct when so_ct_hddt is empty.
                                                    so_hd_dc = tbctt.DefaultView[0]["so_ct_hddt"].ToString().Trim() == string.Empty ? tbctt.DefaultView[0]["so_ct"].ToString().Trim() : tbctt.DefaultView[0]["so_ct_hddt"].ToString().Trim();
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                    return;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            so_hd_dc = tbMain.Rows[i]["so_ct"].ToString().Trim();
                                            Unlock_Released(getTagHDDT);
                                            Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                    }
                                }
                            }
                        }

                        // If any adjustment row in a preview set isChecked, this block is skipped
                        // for the whole selection. In a package the confirmation is not shown.
                        // Outside one, Cancel unlocks the rows and returns without _is_error.
                        if (!isChecked)
                        {
                            if (_is_package || Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                // Partner 4 outside preview publishes all tagged rows in one
                                // PublishInvoices call. Every other combination submits row by row
                                // with SubmitEInvoice.
                                if (EvleRia.EInfo.Partner == 4 && EvleRia.EInfo.IsPreview != 1)
                                {
                                    string ngay_ct = string.Empty;
                                    X509Certificate2 x509Certificate2 = null;
                                    bool isSign; string ngay_ctStr;
                                    switch (M_SD_TOKEN)
                                    {
                                        // Token '0' publishes without a certificate. With
                                        // M_KT_NGAY_HDDT 1, every row's date is checked by
                                        // isDateHDDT before anything is published, so one failing
                                        // row stops the whole batch with _is_error.
                                        case "0":
                                            ngay_ct = string.Empty;
                                            if (M_KT_NGAY_HDDT == 1)
                                                for (int i = 0; i < tbMain.Rows.Count; i++)
                                                {

                                                    string so_seri = tbMain.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = tbMain.Rows[i]["mau_hddt"].ToString().Trim();

                                                    // ngay_ct here is the first ten characters of the
                                                    // value's string form, which depends on the current
                                                    // culture. Substring throws if that text is shorter
                                                    // than ten characters.
                                                    ngay_ct = tbMain.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngay_ct, mau_hddt))
                                                    {
                                                        Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        Unlock_Released(getTagHDDT);
                                                        _is_error = true;
                                                        return;
                                                    }
                                                }
                                            if (tbMain.Columns.Contains("isrecieve_mail_hddt"))
                                                update_recieve_mail2(tbMain);
                                            // PublishInvoices can set _is_error through its ref
                                            // parameter. UpdateInvReleased2 runs afterwards either
                                            // way. Rows are dropped from dsSource only outside a
                                            // package.
                                            PublishInvoices(tbMain, st, null, _is_package, ref _is_error);
                                            UpdateInvReleased2(tbMain, 0);
                                            if (!_is_package && chekacc)
                                            {
                                                for (int i = 0; i < tbMain.Rows.Count; i++)
                                                    DropRowFromFrame(dsSource, tbMain.Rows[i]["stt_rec"].ToString());
                                            }
                                            break;
                                        case "1":
                                            // Outside a package, the certificate is always
                                            // requested. In a package it is requested only while
                                            // _options lacks chung_thuc, and is then stored there.
                                            // Example: a package of three calls asks on the first
                                            // call and reads chung_thuc on the other two. A null
                                            // certificate unlocks the rows and ends the run with
                                            // _is_error.
                                            if (!_is_package)
                                                isSign = true;
                                            else
                                                isSign = !_options.ContainsKey("chung_thuc");
                                            if (isSign)
                                            {
                                                if (EvleRia.EInfo.IsPreview != 1)
                                                {
                                                    x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                                    if (x509Certificate2 == null)
                                                    {
                                                        Unlock_Released(getTagHDDT);
                                                        _is_error = true;
                                                        return;
                                                    }
                                                    _options["chung_thuc"] = x509Certificate2;
                                                }
                                            }
                                            else
                                                x509Certificate2 = (X509Certificate2)_options["chung_thuc"];
                                            bool tbao = true;
                                            ngay_ctStr = string.Empty;
                                            // The same all-rows date check as for token '0' runs
                                            // before the batch is published with the certificate.
                                            if (M_KT_NGAY_HDDT == 1)
                                                for (int i = 0; i < tbMain.Rows.Count; i++)
                                                {
                                                    string so_seri = tbMain.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = tbMain.Rows[i]["mau_hddt"].ToString().Trim();

                                                    ngay_ct = tbMain.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngay_ct, mau_hddt))
                                                    {
                                                        Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        Unlock_Released(getTagHDDT);
                                                        _is_error = true;
                                                        return;
                                                    }
                                                }

                                            if (tbMain.Columns.Contains("isrecieve_mail_hddt"))
                                                update_recieve_mail2(tbMain);
                                            PublishInvoices(tbMain, st, x509Certificate2, _is_package, ref _is_error);
                                            UpdateInvReleased2(tbMain, 0);
                                            if (!_is_package && chekacc)
                                            {
                                                for (int i = 0; i < tbMain.Rows.Count; i++)
                                                    DropRowFromFrame(dsSource, tbMain.Rows[i]["stt_rec"].ToString());
                                            }
                                            if (!tbao)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                _is_error = true;
                                                return;
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    // Per-row path. At the first row that fails isDateHDDT,
                                    // isValidDate is set to false and the loop breaks. Rows before
                                    // it have already been submitted, had their flag reset, and
                                    // may have been dropped. Example: for rows A, B and C where B
                                    // fails, only A is submitted; then the date message is shown,
                                    // the rows are unlocked, and the method returns without
                                    // _is_error.
                                    X509Certificate2 x509Certificate2 = null;
                                    bool isValidDate = true;
                                    string ngay_ct = string.Empty;
                                    switch (M_SD_TOKEN)
                                    {
                                        case "0":
                                            for (int i = 0; i < tbMain.Rows.Count; i++)
                                            {
                                                // VoucherCode is set to each row's ma_ct before that
                                                // row is submitted.
                                                VoucherCode = tbMain.Rows[i]["ma_ct"].ToString().Trim();
                                                if (M_KT_NGAY_HDDT == 1)
                                                {
                                                    string so_seri = tbMain.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = tbMain.Rows[i]["mau_hddt"].ToString().Trim();
                                                    ngay_ct = tbMain.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngay_ct, mau_hddt))
                                                    {
                                                        isValidDate = false;
                                                        break;
                                                    }
                                                }

                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.Rows[i]["ma_ct"].ToString(), tbMain.Rows[i]["stt_rec"].ToString(), tbMain.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                SubmitEInvoice(tbMain.Rows[i]["stt_rec"].ToString(), st);
                                                UpdateInvReleased(tbMain.Rows[i]["ma_ct"].ToString().Trim(), tbMain.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                if (chekacc) DropRowFromFrame(dsSource, tbMain.Rows[i]["stt_rec"].ToString());
                                            }
                                            if (!isValidDate)
                                            {
                                                Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                Unlock_Released(getTagHDDT);
                                                return;
                                            }
                                            break;
                                        case "1":
                                            // A certificate is requested outside preview for every
                                            // partner except 6, and in preview only for Partner 1;
                                            // otherwise SubmitEInvoice gets null. A null from
                                            // GetCertificate unlocks the rows and returns without
                                            // _is_error.
                                            if ((EvleRia.EInfo.IsPreview != 1 && EvleRia.EInfo.Partner != 6) || (EvleRia.EInfo.IsPreview == 1 && EvleRia.EInfo.Partner == 1))
                                            {
                                                x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                                if (x509Certificate2 == null)
                                                {
                                                    Unlock_Released(getTagHDDT);
                                                    return;
                                                }
                                            }
                                            for (int i = 0; i < tbMain.Rows.Count; i++)
                                            {
                                                VoucherCode = tbMain.Rows[i]["ma_ct"].ToString().Trim();
                                                if (M_KT_NGAY_HDDT == 1)
                                                {
                                                    string so_seri = tbMain.Rows[i]["so_seri"].ToString().Trim();
                                                    string mau_hddt = tbMain.Rows[i]["mau_hddt"].ToString().Trim();
                                                    ngay_ct = tbMain.Rows[i]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri, ngay_ct, mau_hddt))
                                                    {
                                                        isValidDate = false;
                                                        break;
                                                    }
                                                }

                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.Rows[i]["ma_ct"].ToString(), tbMain.Rows[i]["stt_rec"].ToString(), tbMain.Rows[i]["isrecieve_mail_hddt"].ToString());
                                                SubmitEInvoice(tbMain.Rows[i]["stt_rec"].ToString(), st, x509Certificate2);
                                                UpdateInvReleased(tbMain.Rows[i]["ma_ct"].ToString().Trim(), tbMain.Rows[i]["stt_rec"].ToString().Trim(), 0);
                                                if (chekacc) DropRowFromFrame(dsSource, tbMain.Rows[i]["stt_rec"].ToString());
                                            }
                                            if (!isValidDate)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                return;
                                            }
                                            break;
                                    }
                                }
                                // The completion message is shown once, after the whole selection,
                                // outside a package and only when chekacc is true.
                                if (!_is_package && chekacc)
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

                    case 3:
                        #region Điều chỉnh

                        // Adjustment needs a tagged row; with none, the run ends with _is_error
                        // and no unlock.
                        if (tag_rows_count == 0)
                        {
                            Msg.Show(3055, "Chọn hóa đơn trước khi điều chỉnh!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            _is_error = true;
                            return;
                        }
                        // Several rows are accepted only for Partner 4 outside preview with token
                        // '1'. Every other combination rejects a multi-row selection, so the else
                        // branch below and the token '0' path under Partner 4 always handle
                        // exactly one row, and both read only DefaultView[0].
                        if ((EvleRia.EInfo.Partner != 4 || EvleRia.EInfo.IsPreview == 1 || M_SD_TOKEN != "1") && tag_rows_count > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(3060, "Điều chỉnh hóa đơn điện tử mỗi lần chỉ được chọn 1 bản ghi!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            _is_error = true;
                            return;
                        }
                        string so_seri0 = string.Empty;
                        string mau_hddt0 = string.Empty;
                        string ngay_ct0 = string.Empty;

                        // For Partner 4 outside preview, DieuChinhInfo gets one row per tagged
                        // header, linking it to the voucher it adjusts. stt_rec_dc, ma_ct_dc,
                        // ngay_ct_dc and so_ct_dc describe the adjusted voucher; so_ct_hd,
                        // stt_rec_hd and ma_ct_hd describe the tagged one.
                        if (EvleRia.EInfo.Partner == 4 && EvleRia.EInfo.IsPreview != 1)
                        {
                            DieuChinhInfo = new DataTable();
                            DieuChinhInfo.Columns.Add(new DataColumn("stt_rec_dc"));
                            DieuChinhInfo.Columns.Add(new DataColumn("ma_ct_dc"));
                            DieuChinhInfo.Columns.Add(new DataColumn("ngay_ct_dc"));
                            DieuChinhInfo.Columns.Add(new DataColumn("so_ct_dc"));
                            DieuChinhInfo.Columns.Add(new DataColumn("so_ct_hd"));
                            DieuChinhInfo.Columns.Add(new DataColumn("stt_rec_hd"));
                            DieuChinhInfo.Columns.Add(new DataColumn("ma_ct_hd"));
                            DataTable tbctFilter = DsTrans.Tables[1].Copy();
                            // The rows built here are detached rows from NewRow. They are kept in
                            // dr for the lookups below and copied into DieuChinhInfo afterwards.
                            DataRow[] dr = tbMain.DefaultView.Cast<DataRowView>().Select(x =>
                            {
                                string ma_ct = x["ma_ct"].ToString().Trim();
                                var stt_rec = x["stt_rec"].ToString().Trim();
                                DataRow tmp = DieuChinhInfo.NewRow();
                                // HD7 headers carry the link in their own *_dc columns.
                                if (ma_ct == "HD7")
                                {
                                    tmp["stt_rec_dc"] = x["stt_rec_dc"].ToString();
                                    tmp["ma_ct_dc"] = x["ma_ct_dc"].ToString();
                                    tmp["ngay_ct_dc"] = x["ngay_ct_dc"].ToString();
                                    tmp["so_ct_dc"] = x["so_ct_dc"].ToString();
                                    tmp["so_ct_hd"] = x["so_ct"].ToString();
                                    tmp["stt_rec_hd"] = stt_rec;
                                    tmp["ma_ct_hd"] = ma_ct;
                                }
                                else
                                {
                                    // Every other type takes the link from its first detail line
                                    // in stt_rec0 order. A header with no detail line leaves
                                    // detail null, which throws and ends in the catch at the end.
                                    DataRowView detail =
                                        tbctFilter.DefaultView.Cast<DataRowView>().Where(y => y["stt_rec"].ToString().Trim() == stt_rec)
                                        .OrderBy(y => y["stt_rec0"]).FirstOrDefault();
                                    tmp["stt_rec_dc"] = detail["stt_rec_hdb"].ToString();
                                    // ma_ct_dc is the three characters after the first character
                                    // of stt_rec_hdb; example: 'AHD1001' gives 'HD1'. An empty
                                    // stt_rec_hdb gives an empty ma_ct_dc. Substring throws if the
                                    // trimmed value is non-empty but shorter than four characters.
                                    tmp["ma_ct_dc"] = detail["stt_rec_hdb"].ToString().Trim() == ""
                                        ? ""
                                        : detail["stt_rec_hdb"].ToString().Trim().Substring(1, 3);
                                    tmp["ngay_ct_dc"] = detail["ngay_hdb"].ToString();
                                    tmp["so_ct_dc"] = detail["so_hdb"].ToString();
                                    tmp["so_ct_hd"] = x["so_ct"].ToString();
                                    tmp["stt_rec_hd"] = stt_rec;
                                    tmp["ma_ct_hd"] = ma_ct;
                                }
                                return tmp;
                            }).ToArray();
                            if (dr.Length != 0) dr.CopyToDataTable(DieuChinhInfo, LoadOption.PreserveChanges);
                            // The same PNF rule as in preview, applied to all detail lines. A PNF
                            // line without a linked original must have loai_vt "81". If the rule
                            // fails, the vouchers are unlocked and the run ends as an error
                            // without a message.
                            if ((tbctFilter.DefaultView.Cast<DataRowView>().All(x =>
                                x["ma_ct"].ToString().Trim() != "PNF" || x["stt_rec_hdb"].ToString().Trim() != "" || x["loai_vt"].ToString().Trim() == "81")))
                            {
                                VoucherTable = new DataTable();
                                // The links are packed into one string: each row becomes
                                // 'stt_rec_dc,ma_ct_dc,so_ct_dc', and rows are joined by ';'.
                                // Example: two rows give 'R1,HD1,15;R2,HDA,16'. GetHdInforLT
                                // receives that string as its single parameter.
                                string sttRecMaCt = string.Join(";",
                                    dr.Cast<DataRow>().Select(x =>
                                        string.Join(",", new string[]
                                            {x["stt_rec_dc"].ToString(), x["ma_ct_dc"].ToString(), x["so_ct_dc"].ToString()}))
                                        .ToArray());
                                SqlCommand cmd00 = new SqlCommand("exec GetHdInforLT @RecAndMact");
                                cmd00.Parameters.Add("@RecAndMact", SqlDbType.VarChar).Value = sttRecMaCt;
                                DataSet ds00 = Sql.ExcuteReader(cmd00);
                                // The batch passes only if the second result table is empty, the
                                // first one has rows, and every row of the first has
                                // tinh_trang_hddt '2' or '3'. Those first-table rows then become
                                // VoucherTable.
                                if ((ds00.Tables[1].Rows.Count == 0 && ds00.Tables[0].DefaultView.Count > 0) && ds00.Tables[0].DefaultView.Cast<DataRowView>().All(x => x["tinh_trang_hddt"].ToString() == "2" || x["tinh_trang_hddt"].ToString() == "3"))
                                {
                                    VoucherTable = ds00.Tables[0];
                                    // With M_EDIT_DC_TT 0, the template table is dmpxtt for ISSUE
                                    // and dmhdtt otherwise. dbo.InList0 tests its stt_rec1 against
                                    // the comma-joined list of VoucherTable stt_rec values, and
                                    // any matching row rejects the whole batch.
                                    if (M_EDIT_DC_TT == 0)
                                    {
                                        SqlCommand cmdCheck = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE dbo.InList0(stt_rec1,@stt_rec1, ',') = 1");
                                        cmdCheck.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value =
                                            string.Join(",",
                                                VoucherTable.DefaultView.Cast<DataRowView>().Select(x => x["stt_rec"].ToString())
                                                    .ToArray());
                                        DataTable tbCheck = Sql.ExcuteReader(cmdCheck).Tables[0];
                                        if (tbCheck.Rows.Count > 0)
                                        {
                                            Unlock_Released(getTagHDDT);
                                            // The message names the tagged invoice whose
                                            // stt_rec_dc equals the first matched stt_rec1, or no
                                            // number if none matches.
                                            var dcRows = dr.Where(x => x["stt_rec_dc"].ToString().Trim() == tbCheck.Rows[0]["stt_rec1"].ToString().Trim()).ToArray();
                                            var so_hd_dc = dcRows.Length != 0 ? dcRows[0]["so_ct_hd"].ToString().Trim() : "";
                                            Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            _is_error = true;
                                            return;
                                        }
                                    }

                                    // In a package the confirmation is skipped. Outside one,
                                    // Cancel unlocks the rows and ends the run with _is_error.
                                    if (_is_package || Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                                    {
                                        X509Certificate2 x509Certificate2 = null;
                                        bool isSign;
                                        switch (M_SD_TOKEN)
                                        {
                                            // Token '0' handles the single tagged row: date check,
                                            // receive flag, submit and flag reset, in that order.
                                            case "0":
                                                so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                                                mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                if (!isDateHDDT(so_seri0, ngay_ct0, mau_hddt0))
                                                {
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                    _is_error = true;
                                                    return;
                                                }

                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st);
                                                UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                break;
                                            case "1":
                                                if (!_is_package)
                                                    isSign = true;
                                                else
                                                    isSign = !_options.ContainsKey("chung_thuc");
                                                if (isSign)
                                                {
                                                    if (EvleRia.EInfo.IsPreview != 1)
                                                    {
                                                        x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                                        if (x509Certificate2 == null)
                                                        {
                                                            Unlock_Released(getTagHDDT);
                                                            _is_error = true;
                                                            return;
                                                        }
                                                        _options["chung_thuc"] = x509Certificate2;
                                                    }
                                                }
                                                else
                                                    x509Certificate2 = (X509Certificate2)_options["chung_thuc"];

                                                // Token '1' gets its certificate as the issue case
                                                // does, caching it in _options['chung_thuc'] for a
                                                // package. This date check uses the isDateHDDT
                                                // overload that takes one string array per row:
                                                // so_seri, mau_hddt, the ten-character ngay_ct and
                                                // ma_ct. That order differs from the argument order
                                                // of the three-argument call.
                                                so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                                                mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                if (!isDateHDDT(tbMain.DefaultView.Cast<DataRowView>().Select(x => new string[] { x["so_seri"].ToString().Trim(), x["mau_hddt"].ToString().Trim(), x["ngay_ct"].ToString().Trim().Substring(0, 10), x["ma_ct"].ToString().Trim() }).Distinct().ToArray()))
                                                {
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                    _is_error = true;
                                                    return;
                                                }
                                                // All tagged rows are then published in one batch
                                                // with the certificate, and their flags are reset
                                                // together.
                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail2(tbMain);
                                                PublishInvoices(tbMain, st, x509Certificate2, _is_package, ref _is_error);
                                                UpdateInvReleased2(tbMain, 0);
                                                break;
                                        }
                                        // Outside a package with chekacc true, every tagged row is
                                        // dropped, followed by one completion message.
                                        if (!_is_package && chekacc)
                                        {
                                            for (int i = 0; i < tbMain.Rows.Count; i++)
                                                DropRowFromFrame(dsSource, tbMain.Rows[i]["stt_rec"].ToString());
                                            Msg.Show(3090, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        }
                                    }
                                    else
                                    {
                                        Unlock_Released(getTagHDDT);
                                        _is_error = true;
                                        return;
                                    }
                                }
                                else
                                {
                                    // so_hd_dc first takes the invoice that matches the first
                                    // second-table row by stt_rec_hd. If any first-table row has a
                                    // status other than '2' or '3', the invoice linked by
                                    // stt_rec_dc to the first such row replaces it. Example: with
                                    // both kinds of error present, the status-based number is the
                                    // one shown.
                                    string so_hd_dc = "";
                                    if (ds00.Tables[1].Rows.Count > 0)
                                    {
                                        var drs = dr.Where(x => x["stt_rec_hd"].ToString().Trim() == ds00.Tables[1].Rows[0]["stt_rec_hd"].ToString().Trim()).ToArray();
                                        if (drs.Length != 0) so_hd_dc = drs[0]["so_ct_hd"].ToString().Trim();
                                    }
                                    var err01 = ds00.Tables[0].Rows.Cast<DataRow>().Where(x => x["tinh_trang_hddt"].ToString().Trim() != "2" && x["tinh_trang_hddt"].ToString().Trim() != "3").ToArray();
                                    if (err01.Length != 0)
                                    {
                                        var drs = dr.Where(x => x["stt_rec_dc"].ToString().Trim() == err01[0]["stt_rec"].ToString().Trim()).ToArray();
                                        if (drs.Length != 0) so_hd_dc = drs[0]["so_ct_hd"].ToString().Trim();
                                    }
                                    Unlock_Released(getTagHDDT);
                                    Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                    _is_error = true;
                                    return;
                                }
                            }
                            else
                            {
                                Unlock_Released(getTagHDDT);
                                _is_error = true;
                            }
                        }
                        else
                            switch (VoucherCode)
                            {
                                // Here exactly one row is tagged, and VoucherCode, taken from the
                                // first tagged header, is that row's ma_ct. Types not listed below
                                // do nothing.
                                case "HD7":
                                case "PX7":
                                    // HD7 and PX7 name the adjusted voucher in the header's
                                    // stt_rec_dc and ma_ct_dc, and GetHdInfor returns its data.
                                    // The status is read from the first row of the first result
                                    // table; if that row is missing, the exception ends in the
                                    // catch.
                                    sttDieuChinh = tbMain.DefaultView[0]["stt_rec_dc"].ToString();
                                    ma_ctDieuChinh = tbMain.DefaultView[0]["ma_ct_dc"].ToString();
                                    VoucherTable = new DataTable();
                                    SqlCommand cmdInfo = new SqlCommand("exec GetHdInfor @ma_ct, @stt_rec");
                                    cmdInfo.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = ma_ctDieuChinh;
                                    cmdInfo.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = sttDieuChinh;
                                    DataSet dsdcctt = Sql.ExcuteReader(cmdInfo);
                                    if (dsdcctt.Tables.Count > 0 && (dsdcctt.Tables[0].DefaultView[0]["tinh_trang_hddt"].ToString().Equals("2") || dsdcctt.Tables[0].DefaultView[0]["tinh_trang_hddt"].ToString().Equals("3")))
                                    {
                                        VoucherTable = dsdcctt.Tables[0];
                                        // With M_EDIT_DC_TT 0, any template row whose stt_rec1
                                        // equals the adjusted voucher rejects the adjustment, and
                                        // the message names the tagged voucher's so_ct.
                                        if (M_EDIT_DC_TT == 0)
                                        {
                                            SqlCommand cmdCheck = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec1 = @stt_rec1");
                                            cmdCheck.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value = sttDieuChinh;
                                            DataTable tbCheck = Sql.ExcuteReader(cmdCheck).Tables[0];
                                            if (tbCheck.Rows.Count > 0)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + tbMain.DefaultView[0]["so_ct"].ToString().Trim() + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                return;
                                            }
                                        }

                                        // This confirmation has no package bypass. Cancel unlocks
                                        // the rows and returns without _is_error.
                                        if (Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                                        {
                                            switch (M_SD_TOKEN)
                                            {
                                                case "0":
                                                    so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                                                    mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                    ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri0, ngay_ct0, mau_hddt0))
                                                    {
                                                        Unlock_Released(getTagHDDT);
                                                        Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        return;
                                                    }

                                                    if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                    SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st);
                                                    UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                    break;
                                                // The certificate is skipped for Partner 6 and for
                                                // previews. A null result from GetCertificate
                                                // unlocks the rows and returns.
                                                case "1":
                                                    X509Certificate2 x509Certificate2 = null;
                                                    if (EvleRia.EInfo.Partner != 6 && EvleRia.EInfo.IsPreview != 1)
                                                    {
                                                        x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                                        if (x509Certificate2 == null)
                                                        {
                                                            Unlock_Released(getTagHDDT);
                                                            return;
                                                        }
                                                    }

                                                    so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                                                    mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                    ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                    if (!isDateHDDT(so_seri0, ngay_ct0, mau_hddt0))
                                                    {
                                                        Unlock_Released(getTagHDDT);
                                                        Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        return;
                                                    }
                                                    if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                    SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st, x509Certificate2);
                                                    UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                    break;
                                            }
                                            if (chekacc)
                                            {
                                                DropRowFromFrame(dsSource, tbMain.DefaultView[0]["stt_rec"].ToString());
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
                                        // In this branch VoucherTable is still the empty table
                                        // created above, so the message falls back to the tagged
                                        // voucher's so_ct.
                                        string so_hd_loi = VoucherTable != null && VoucherTable.Rows.Count > 0 && VoucherTable.DefaultView[0]["so_ct_hddt"].ToString().Trim() != string.Empty ? VoucherTable.DefaultView[0]["so_ct_hddt"].ToString().Trim() : tbMain.DefaultView[0]["so_ct"].ToString().Trim();
                                        Unlock_Released(getTagHDDT);
                                        Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_loi + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        return;
                                    }
                                    break;
                                case "HD3":
                                case "HD4":
                                case "HD5":
                                case "HD8":
                                case "HDR":
                                case "PNF":
                                    // For HD3, HD4, HD5, HD8, HDR and PNF, the adjusted voucher is
                                    // found through the detail lines of the single tagged header.
                                    DataTable tbctFilter = DsTrans.Tables[1].Copy();
                                    tbctFilter.DefaultView.RowFilter = "stt_rec='" + tbMain.DefaultView[0]["stt_rec"] + "'";
                                    tbctFilter = tbctFilter.DefaultView.ToTable();
                                    string so_hd_dc = "";
                                    if (tbctFilter.Rows.Count > 0)
                                    {
                                        // i_tbctFilter points at the first line with a non-empty
                                        // stt_rec_hdb, or stays 0 when no line has one. That line
                                        // supplies stt_rec_hdb, ngay_hdb and so_hdb.
                                        int i_tbctFilter = 0;
                                        for (int i = 0; i < tbctFilter.DefaultView.Count; i++)
                                        {
                                            if (!string.IsNullOrEmpty(tbctFilter.DefaultView[i]["stt_rec_hdb"].ToString().Trim()))
                                            {
                                                i_tbctFilter = i;
                                                break;
                                            }
                                        }
                                        stt_rec_hdb = tbctFilter.DefaultView[i_tbctFilter]["stt_rec_hdb"].ToString().Trim();
                                        // hdct is the three characters after the first character
                                        // of stt_rec_hdb, as in the Partner 4 branch. When it is
                                        // set, it replaces the default HD1 or HDA ma_ct passed to
                                        // checkIsAdjust.
                                        string hdct = "";
                                        if (!string.IsNullOrEmpty(tbctFilter.DefaultView[i_tbctFilter]["stt_rec_hdb"].ToString().Trim()))
                                            hdct = tbctFilter.DefaultView[i_tbctFilter]["stt_rec_hdb"].ToString().Trim().Substring(1, 3);
                                        // Besides the PNF rule, the chosen line must have
                                        // non-empty stt_rec_hdb, ngay_hdb and so_hdb. Otherwise
                                        // the adjustment is rejected, naming the tagged voucher's
                                        // so_ct.
                                        if ((VoucherCode != "PNF" || (VoucherCode == "PNF" && !tbctFilter.DefaultView.Cast<DataRowView>().Any(x => string.IsNullOrEmpty(x["stt_rec_hdb"].ToString().Trim()) && x["loai_vt"].ToString().Trim() != "81"))) && (stt_rec_hdb != string.Empty && tbctFilter.DefaultView[i_tbctFilter]["ngay_hdb"].ToString() != string.Empty && tbctFilter.DefaultView[i_tbctFilter]["so_hdb"].ToString() != string.Empty))
                                        {
                                            cmd = new SqlCommand("checkIsAdjust");
                                            cmd.CommandType = CommandType.StoredProcedure;
                                            cmd.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = stt_rec_hdb;
                                            if (VoucherCode == "HD4" || VoucherCode == "HD5" || VoucherCode == "HDR") cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = hdct == "" ? "HD1" : hdct;
                                            if (VoucherCode == "HD3" || VoucherCode == "PNF" || VoucherCode == "HD8") cmd.Parameters.Add("@ma_ct", SqlDbType.VarChar).Value = hdct == "" ? "HDA" : hdct;
                                            DataTable tbctt = Sql.ExcuteReader(cmd).Tables[0];
                                            // An empty checkIsAdjust result ends the case without
                                            // submitting and without a message.
                                            if (tbctt.Rows.Count > 0)
                                            {
                                                // In this case the template check on stt_rec1 =
                                                // stt_rec_hdb runs before the status test. A match
                                                // reports the adjusted voucher's so_ct_hddt, or its
                                                // so_ct when so_ct_hddt is empty.
                                                if (M_EDIT_DC_TT == 0)
                                                {
                                                    SqlCommand cmdCheck = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec1 = @stt_rec1");
                                                    cmdCheck.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value = stt_rec_hdb;
                                                    DataTable tbCheck = Sql.ExcuteReader(cmdCheck).Tables[0];
                                                    if (tbCheck.Rows.Count > 0)
                                                    {
                                                        so_hd_dc = tbctt.DefaultView[0]["so_ct_hddt"].ToString().Trim() == string.Empty ? tbctt.DefaultView[0]["so_ct"].ToString().Trim() : tbctt.DefaultView[0]["so_ct_hddt"].ToString().Trim();
                                                        Unlock_Released(getTagHDDT);
                                                        Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                        return;
                                                    }
                                                }

                                                // Status '2' or '3' is required, as in the other
                                                // adjustment paths. The adjusted voucher's stt_rec
                                                // and ma_ct go into sttDieuChinh and ma_ctDieuChinh
                                                // before the confirmation is shown.
                                                if (tbctt.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("2") || tbctt.DefaultView[0]["tinh_trang_hddt"].ToString().Equals("3"))
                                                {
                                                    sttDieuChinh = tbctt.DefaultView[0]["stt_rec"].ToString();
                                                    ma_ctDieuChinh = tbctt.DefaultView[0]["ma_ct"].ToString();
                                                    if (Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                                                    {
                                                        switch (M_SD_TOKEN)
                                                        {
                                                            case "0":
                                                                so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                                                                mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                                ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                                if (!isDateHDDT(so_seri0, ngay_ct0, mau_hddt0))
                                                                {
                                                                    Unlock_Released(getTagHDDT);
                                                                    Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                                    return;
                                                                }

                                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                                SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st);
                                                                UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                                break;
                                                            case "1":
                                                                X509Certificate2 x509Certificate2 = null;
                                                                if (EvleRia.EInfo.Partner != 6 && EvleRia.EInfo.IsPreview != 1)
                                                                {
                                                                    x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                                                    if (x509Certificate2 == null)
                                                                    {
                                                                        Unlock_Released(getTagHDDT);
                                                                        return;
                                                                    }
                                                                }

                                                                so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                                                                mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                                                                ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                                                                if (!isDateHDDT(so_seri0, ngay_ct0, mau_hddt0))
                                                                {
                                                                    Unlock_Released(getTagHDDT);
                                                                    Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                                    return;
                                                                }

                                                                if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                                                SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st, x509Certificate2);
                                                                UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                                                break;
                                                        }
                                                        if (chekacc)
                                                        {
                                                            DropRowFromFrame(dsSource, tbMain.DefaultView[0]["stt_rec"].ToString());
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
                                                    so_hd_dc = tbctt.DefaultView[0]["so_ct_hddt"].ToString().Trim() == string.Empty ? tbctt.DefaultView[0]["so_ct"].ToString().Trim() : tbctt.DefaultView[0]["so_ct_hddt"].ToString().Trim();
                                                    Unlock_Released(getTagHDDT);
                                                    Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                                    return;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            so_hd_dc = tbMain.DefaultView[0]["so_ct"].ToString().Trim();
                                            Unlock_Released(getTagHDDT);
                                            Msg.Show(3291, "Qui trình điều chỉnh của hóa đơn số [" + so_hd_dc + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            return;
                                        }
                                    }

                                    break;
                            }
                        #endregion
                        break;

                    // thay thế
                    case 4:
                        #region Thay thế

                        // Replacement first counts the tagged HDS vouchers with an empty so_ct_dc.
                        // More than one rejects the run, naming the first, and clears chekacc.
                        // This test runs before the empty-selection test.
                        DataRowView[] hdsRows = tbMain.DefaultView.Cast<DataRowView>().Where(x => x["ma_ct"].ToString().Trim() == "HDS" && string.IsNullOrEmpty(x["so_ct_dc"].ToString().Trim())).ToArray();
                        if (hdsRows.Length > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            chekacc = false;
                            Msg.Show(3299, "Qui trình thay thế của hóa đơn số [" + hdsRows[0]["so_ct"].ToString().Trim() + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            _is_error = true;
                            return;
                        }
                        if (tag_rows_count == 0)
                        {
                            Msg.Show(4112, "Chọn hóa đơn trước khi thay thế!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            _is_error = true;
                            return;
                        }
                        // As in adjustment, several rows are accepted only for Partner 4 outside
                        // preview with token '1'.
                        if ((EvleRia.EInfo.Partner != 4 || EvleRia.EInfo.IsPreview == 1 || M_SD_TOKEN != "1") && tag_rows_count > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(4113, "Thay thế đơn điện tử mỗi lần chỉ được chọn 1 bản ghi!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            _is_error = true;
                            return;
                        }

                        // Partner 4 outside preview checks every row's date with the array
                        // overload of isDateHDDT before anything else.
                        if (EvleRia.EInfo.Partner == 4 && EvleRia.EInfo.IsPreview != 1)
                        {
                            so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                            mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                            ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                            if (!isDateHDDT(tbMain.DefaultView.Cast<DataRowView>().Select(x => new string[] { x["so_seri"].ToString().Trim(), x["mau_hddt"].ToString().Trim(), x["ngay_ct"].ToString().Trim().Substring(0, 10), x["ma_ct"].ToString().Trim() }).Distinct().ToArray()))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                _is_error = true;
                                return;
                            }
                            if (M_EDIT_DC_TT == 0)
                            {

                                // dict_ma_ct maps each voucher type to the name of a header table;
                                // for example, a type of HD1 is looked up in PH21.
                                IDictionary<string, string> dict_ma_ct = new Dictionary<string, string>();
                                dict_ma_ct.Add("HD4", "PH24");
                                dict_ma_ct.Add("HD5", "PH25");
                                dict_ma_ct.Add("HDR", "PH60");
                                dict_ma_ct.Add("HD3", "PH23");
                                dict_ma_ct.Add("PNF", "PH76");
                                dict_ma_ct.Add("HD8", "PH28");
                                dict_ma_ct.Add("HDA", "PH81");
                                dict_ma_ct.Add("HD1", "PH21");
                                dict_ma_ct.Add("PXF", "PH86");
                                dict_ma_ct.Add("PXD", "PH84");
                                dict_ma_ct.Add("PXE", "PH85");
                                dict_ma_ct.Add("PXV", "PH95");
                                // Each tagged row is reduced to ma_ct, stt_rec_tt0 and so_ct. The
                                // status query below looks up the row whose stt_rec equals
                                // stt_rec_tt0.
                                string[][] tbmain = tbMain.DefaultView.Cast<DataRowView>().Select(x => new string[] {
                                x["ma_ct"].ToString().Trim(),
                                x["stt_rec_tt0"].ToString().Trim(),
                                x["so_ct"].ToString().Trim(),}).Distinct().ToArray();
                                foreach (string[] row in tbmain)
                                {
                                    var listInt= dict_ma_ct.Where(x => x.Key == row[0]);
                                    string tablePh = "";
                                    foreach (var item in listInt)
                                    {
                                        tablePh = item.Value;
                                    }

                                    // A type not in the map has no header table, and its
                                    // status check is skipped.
                                    SqlCommand cmdCheck;
                                    DataTable tbctt = new DataTable();
                                    if (tablePh != "")
                                    {
                                        cmdCheck = new SqlCommand("SELECT 1 FROM " + tablePh + " WHERE tinh_trang_hddt !=0 AND stt_rec = @stt_rec");
                                        cmdCheck.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = row[1];
                                        tbctt = Sql.ExcuteReader(cmdCheck).Tables[0];
                                    }
                                    // If that header row has a non-zero tinh_trang_hddt, a
                                    // template row with stt_rec0 equal to stt_rec_tt0 must exist
                                    // in dmpxtt (ISSUE) or dmhdtt. Without one, the replacement is
                                    // rejected, naming the tagged so_ct. A zero status or a
                                    // missing header row needs no template.
                                    if (tbctt.Rows.Count > 0)
                                    {
                                        cmdCheck = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec0 = @stt_rec1");
                                        cmdCheck.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value = row[1];
                                        DataTable tbTableTemplates = Sql.ExcuteReader(cmdCheck).Tables[0];
                                        if (tbTableTemplates.Rows.Count == 0)
                                        {
                                            Unlock_Released(getTagHDDT);
                                            Msg.Show(3299, "Qui trình thay thế của hóa đơn số [" + row[2] + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                            _is_error = true;
                                            return;
                                        }
                                    }
                                }

                            }
                            // In a package the confirmation is skipped. Cancel unlocks the rows
                            // and ends the run with _is_error.
                            if (_is_package || Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                X509Certificate2 x509Certificate2 = null;
                                
                                bool isSign;
                                switch (M_SD_TOKEN)
                                {
                                    // Token '0' submits only the first row; the count rule above
                                    // leaves exactly one row when the token is not '1'.
                                    case "0":
                                        if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                        SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st);
                                        UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                        break;
                                    // Token '1' requests the certificate without a preview test,
                                    // since this branch runs only outside preview. In a package
                                    // the certificate is cached in _options['chung_thuc']. All
                                    // rows are then published together.
                                    case "1":
                                        if (!_is_package)
                                            isSign = true;
                                        else
                                            isSign = !_options.ContainsKey("chung_thuc");
                                        if (isSign)
                                        {
                                            x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                            if (x509Certificate2 == null)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                _is_error = true;
                                                return;
                                            }
                                            _options["chung_thuc"] = x509Certificate2;
                                        }
                                        else
                                            x509Certificate2 = (X509Certificate2)_options["chung_thuc"];
                                        if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail2(tbMain);
                                        PublishInvoices(tbMain, st, x509Certificate2, _is_package, ref _is_error);
                                        UpdateInvReleased2(tbMain, 0);
                                        break;
                                }
                                // Outside a package with chekacc true, every tagged row is
                                // dropped. The rows are read through DefaultView, which has no
                                // sort or filter here and therefore follows Rows order.
                                if (!_is_package && chekacc)
                                {
                                    for (int i = 0; i < tbMain.Rows.Count; i++)
                                        DropRowFromFrame(dsSource, tbMain.DefaultView[i]["stt_rec"].ToString());
                                    Msg.Show(3070, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                }
                            }
                            else
                            {
                                Unlock_Released(getTagHDDT);
                                _is_error = true;
                                return;
                            }

                        }
                        else
                        {
                            // Other partners and previews handle one row: a date check with the
                            // three-argument isDateHDDT, then the same template rule keyed by
                            // VoucherCode and the row's stt_rec_tt0. Rejections here return
                            // without _is_error.
                            so_seri0 = tbMain.DefaultView[0]["so_seri"].ToString().Trim();
                            mau_hddt0 = tbMain.DefaultView[0]["mau_hddt"].ToString().Trim();
                            ngay_ct0 = tbMain.DefaultView[0]["ngay_ct"].ToString().Trim().Substring(0, 10);
                            if (!isDateHDDT(so_seri0, ngay_ct0, mau_hddt0))
                            {
                                Unlock_Released(getTagHDDT);
                                Msg.Show(3154, "Không phát hành được, ngày của hóa đơn nhỏ hơn ngày hóa đơn đã được phát hành trước đó!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                return;
                            }
                            if (M_EDIT_DC_TT == 0)
                            {
                                IDictionary<string, string> dict_ma_ct = new Dictionary<string, string>();
                                dict_ma_ct.Add("HD4", "PH24");
                                dict_ma_ct.Add("HD5", "PH25");
                                dict_ma_ct.Add("HDR", "PH60");
                                dict_ma_ct.Add("HD3", "PH23");
                                dict_ma_ct.Add("PNF", "PH76");
                                dict_ma_ct.Add("HD8", "PH28");
                                dict_ma_ct.Add("HDA", "PH81");
                                dict_ma_ct.Add("HD1", "PH21");
                                dict_ma_ct.Add("PXF", "PH86");
                                dict_ma_ct.Add("PXD", "PH84");
                                dict_ma_ct.Add("PXE", "PH85");
                                dict_ma_ct.Add("PXV", "PH95");
                                var listInt = dict_ma_ct.Where(x => x.Key == VoucherCode);
                                string tablePh = "";
                                foreach (var item in listInt)
                                {
                                    tablePh = item.Value;
                                }

                                // A type not in the map has no header table, and its status
                                // check is skipped.
                                SqlCommand cmdCheck;
                                DataTable tbctt = new DataTable();
                                if (tablePh != "")
                                {
                                    cmdCheck = new SqlCommand("SELECT 1 FROM " + tablePh + " WHERE tinh_trang_hddt !=0 AND stt_rec = @stt_rec");
                                    cmdCheck.Parameters.Add("@stt_rec", SqlDbType.VarChar).Value = tbMain.DefaultView[0]["stt_rec_tt0"].ToString().Trim();
                                    tbctt = Sql.ExcuteReader(cmdCheck).Tables[0];
                                }
                                if (tbctt.Rows.Count > 0)
                                {
                                    cmdCheck = new SqlCommand("SELECT * FROM " + (Type_HD == "ISSUE" ? "dmpxtt" : "dmhdtt") + " WHERE stt_rec0 = @stt_rec1");
                                    cmdCheck.Parameters.Add("@stt_rec1", SqlDbType.VarChar).Value = tbMain.DefaultView[0]["stt_rec_tt0"].ToString().Trim();
                                    DataTable tbTableTemplates = Sql.ExcuteReader(cmdCheck).Tables[0];
                                    if (tbTableTemplates.Rows.Count == 0)
                                    {
                                        Unlock_Released(getTagHDDT);
                                        Msg.Show(3299, "Qui trình thay thế của hóa đơn số [" + tbMain.DefaultView[0]["so_ct"].ToString().Trim() + "] không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                        return;
                                    }
                                }
                            }

                            // No package bypass here. Cancel unlocks the rows and returns without
                            // _is_error.
                            if (Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                X509Certificate2 x509Certificate2 = null;
                                switch (M_SD_TOKEN)
                                {
                                    case "0":
                                        if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                        SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st);
                                        UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                        break;
                                    case "1":
                                        // The certificate is requested only when the partner is
                                        // not 6 and IsPreview is 0.
                                        if (EvleRia.EInfo.Partner != 6 && EvleRia.EInfo.IsPreview == 0)
                                        {
                                            x509Certificate2 = EvleRia.EInvoice.GetCertificate();
                                            if (x509Certificate2 == null)
                                            {
                                                Unlock_Released(getTagHDDT);
                                                return;
                                            }
                                        }

                                        if (tbMain.Columns.Contains("isrecieve_mail_hddt")) update_recieve_mail(tbMain.DefaultView[0]["ma_ct"].ToString(), tbMain.DefaultView[0]["stt_rec"].ToString(), tbMain.DefaultView[0]["isrecieve_mail_hddt"].ToString());
                                        SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st, x509Certificate2);
                                        UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                                        break;
                                }
                                if (chekacc)
                                {
                                    DropRowFromFrame(dsSource, tbMain.DefaultView[0]["stt_rec"].ToString());
                                    Msg.Show(3070, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                }
                            }
                            else
                            {
                                Unlock_Released(getTagHDDT);
                                return;
                            }
                        }
                        #endregion
                        break;

                    // hủy
                    case 9:
                        #region Hủy
                        // Cancellation with no tagged row shows a message and returns without
                        // _is_error. Several rows are accepted only for Partner 4 with token '1'.
                        if (tag_rows_count == 0)
                        {
                            Msg.Show(4111, "Chọn hóa đơn trước khi hủy!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                        if (((EvleRia.EInfo.Partner == 4 && M_SD_TOKEN != "1") || EvleRia.EInfo.Partner != 4) && tag_rows_count > 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(4191, "Hủy hóa đơn điện tử mỗi lần chỉ được chọn 1 bản ghi!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }

                        // CheckPhanBo is tested again on the first row, and a result of 1 blocks
                        // the cancel.
                        if (CheckPhanBo(tbMain.DefaultView[0]["stt_rec"].ToString().Trim()) == 1)
                        {
                            Unlock_Released(getTagHDDT);
                            Msg.Show(3153, "Không thể hủy, đã có chứng từ thanh toán cho hoá đơn này!", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }

                        // The warning text depends on Type_HD: INVOICES gets one message, and any
                        // other type gets the second. Both default to No, and No unlocks the rows
                        // and returns.
                        MessageBoxResult Msg9028 = MessageBoxResult.No;
                        if (Type_HD == "INVOICES")
                            Msg9028 = Msg.Show(1028, "Chứng từ hủy tại chức năng này sẽ không được lập chứng từ thay thế. Có chắn chắn hủy hóa đơn?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        else
                            Msg9028 = Msg.Show(2028, "Chứng từ hủy tại chức năng này sẽ không được lập chứng từ thay thế. Có chắn chắn hủy phiếu xuất?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        if (Msg9028 == MessageBoxResult.No)
                        {
                            Unlock_Released(getTagHDDT);
                            return;
                        }

                        X509Certificate2 x509Certificate3 = null;
                        // Partner 4 with token '1' shows the confirmation text with only an OK
                        // button and requests a certificate outside preview. It then publishes
                        // several rows in one call, or submits a single row. Every other
                        // combination submits the first row without a certificate.
                        if (M_SD_TOKEN == "1" && EvleRia.EInfo.Partner == 4)
                        {
                            Msg.Show(3012, "Hệ thống sẽ xác thực các hóa đơn đang được chọn [" + despattern + "], bạn có chắc chắn thực hiện không?", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            if (EvleRia.EInfo.IsPreview == 0)
                            {
                                x509Certificate3 = EvleRia.EInvoice.GetCertificate();
                                if (x509Certificate3 == null)
                                {
                                    Unlock_Released(getTagHDDT);
                                    return;
                                }
                            }

                            if (tag_rows_count > 1) PublishInvoices(tbMain, st, x509Certificate3);
                            else SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st, x509Certificate3);
                        }
                        else
                            SubmitEInvoice(tbMain.DefaultView[0]["stt_rec"].ToString(), st);

                        // A batch resets the flag of every tagged voucher, and a single voucher
                        // resets its own flag.
                        if (tag_rows_count > 1) UpdateInvReleased2(tbMain, 0);
                        else UpdateInvReleased(tbMain.DefaultView[0]["ma_ct"].ToString().Trim(), tbMain.DefaultView[0]["stt_rec"].ToString().Trim(), 0);
                        // With chekacc true, a multi-row cancel under Partner 4 drops every tagged
                        // row; otherwise only the first row is dropped. One completion message
                        // follows.
                        if (chekacc)
                        {
                                if (EvleRia.EInfo.Partner == 4 && tag_rows_count > 1)
                                {
                                    foreach (DataRow row in tbMain.Rows)
                                    {
                                        DropRowFromFrame(dsSource, row["stt_rec"].ToString());
                                    }
                                }else DropRowFromFrame(dsSource, tbMain.DefaultView[0]["stt_rec"].ToString());
                                Msg.Show(3070, "Chương trình đã thực hiện xong!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        break;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try unlocks the rows tagged in dsSource, sets _is_error
                // and passes the exception to ErrorLog.CatchMessage. Nothing is rethrown.
                Unlock_Released(getTagHDDT);
                _is_error = true;
                ErrorLog.CatchMessage(ex);
            }
        }
    }
}
