/*
 * Sends an import request to one of several importer classes, chosen by the code in ma_ct, and
 * passes along the row key, the target DataSet and a list of file names. ImportInv gets its files
 * from Ult.GetFiles. ImportHddv first runs GetDsHddv, where the user filters and picks rows in two
 * dialogs. The picked rows go to Hddv.SynchroFile, and the returned file names are ordered by stt.
 * Both import methods store ma_ct in the shared static Ma_ct before dispatch. They return null for
 * an unknown code, and also after showing any exception's message.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows;
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;

namespace TordaZo
{
    public class Imex
    {
        public static int M_AP_CK = 1;
        public static int M_AR_CK = 1;
        /// <summary>
        /// Split once, when the type loads, into the two codes PK1 and PN9.
        /// </summary>
        internal static readonly string[] Ma_cts_PKT = "PK1;PN9".Split(';');
        /// <summary>
        /// Shared by every caller; it holds the code of the latest import call and is set before
        /// any importer is invoked.
        /// </summary>
        internal static string Ma_ct = "";

        public static DataSet ImportInv(string stt_rec, string ma_ct, DataSet ds)
        {
            Ma_ct = ma_ct;
            // Cleared at the start of each call so that nothing stored in them by an earlier call
            // remains.
            Dmthue.Dmthue30 = null;
            Dmthue.Dmthue90 = null;
            try
            {
                var files = Ult.GetFiles();
                // This code-to-importer table is repeated in ImportHddv, so a new code must be
                // added in both switches to behave the same.
                switch (ma_ct)
                {
                    case "PNA":
                    case "PNB":
                    case "PNC":
                    case "PNG":
                    case "PN3":
                        return ImexVT.Import(stt_rec, ma_ct, ds, files);
                    case "PNF":
                        return ImexPNF.Import(stt_rec, ma_ct, ds, files);
                    case "PN1":
                        return ImexDV.Import(stt_rec, ma_ct, ds, files);
                    case "HD5":
                        return ImexHD5.Import(stt_rec, ma_ct, ds, files);
                    case "BN1":
                    case "PC1":
                    case "PK1":
                    case "PN2":
                    case "PN9":
                        return ImexTM.Import(stt_rec, ma_ct, ds, files);
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // A failure while getting files or importing is shown to the user, and the caller
                // gets null, the same result as for an unknown code.
                MessageBox.Show(ex.Message);
            }

            return null;
        }
        public static DataSet ImportHddv(string stt_rec, string ma_ct, DataSet ds)
        {
            Ma_ct = ma_ct;
            try
            {
                // Null when the code is unknown or when the user cancels either dialog.
                var listHddv = GetDsHddv(ma_ct);
                if (listHddv == null)
                    return null;
                var listFile = Hddv.SynchroFile(listHddv);
                if (listFile == null || listFile.Rows.Count == 0)
                    return null;
                // Files are ordered by the stt column and their names trimmed; for example, rows
                // (stt 2, "b ") and (stt 1, "a") give ["a", "b"].
                var files = listFile.Rows.Cast<DataRow>().OrderBy(o => o["stt"]).Select(x => x["file_name"].ToString().Trim()).ToArray();
                switch (ma_ct)
                {
                    case "PNA":
                    case "PNB":
                    case "PNC":
                    case "PNG":
                    case "PN3":
                        return ImexVT.Import(stt_rec, ma_ct, ds, files);
                    case "PNF":
                        return ImexPNF.Import(stt_rec, ma_ct, ds, files);
                    case "PN1":
                        return ImexDV.Import(stt_rec, ma_ct, ds, files);
                    case "HD5":
                        return ImexHD5.Import(stt_rec, ma_ct, ds, files);
                    case "BN1":
                    case "PC1":
                    case "PK1":
                    case "PN2":
                    case "PN9":
                        return ImexTM.Import(stt_rec, ma_ct, ds, files);
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Opens the filter dialog with every filter empty.
        /// </summary>
        public static DataTable GetDsHddv(string ma_ct)
        {
            return GetDsHddv(ma_ct, "", null, null, "");
        }

        /// <summary>
        /// Picks the filter dialog by code. PNF shares the first dialog with the PNA group, and the
        /// importer codes PN1 and HD5 join the BN1 group here.
        /// </summary>
        public static DataTable GetDsHddv(string ma_ct, string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
        {
            switch (ma_ct)
            {
                case "PNA":
                case "PNB":
                case "PNC":
                case "PNG":
                case "PN3":
                case "PNF":
                    return GetDsHddv_loc(mst_ncc, ngay1, ngay2, so_hd);
                case "PN1":
                case "BN1":
                case "PC1":
                case "PK1":
                case "HD5":
                case "PN2":
                case "PN9":
                    return GetDsHddv_loc2(mst_ncc, ngay1, ngay2, so_hd);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Prefills the filter dialog, reads the edited values back, stores them in Hddv.Loc and
        /// queries. It then shows the result list and returns the user's selection, or null if the
        /// user cancels or the query returns null.
        /// </summary>
        public static DataTable GetDsHddv_loc(string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
        {
            var frmLoc = new FrmTCTLoc();
            frmLoc.txtMst_ncc.Text = mst_ncc;
            frmLoc.txtNgay_ct1.Value = ngay1;
            frmLoc.txtNgay_ct2.Value = ngay2;
            frmLoc.txtSo_ct.Text = so_hd;

            if (frmLoc.ShowDialog() != true)
                return null;

            // Both dates are reset first, so an emptied date box gives null instead of keeping the
            // value passed in.
            ngay2 = ngay1 = null;
            mst_ncc = frmLoc.txtMst_ncc.Text;
            // Both null and DBNull count as empty before the cast to DateTime.
            if (frmLoc.txtNgay_ct1.Value != null && frmLoc.txtNgay_ct1.Value != DBNull.Value)
                ngay1 = (DateTime)frmLoc.txtNgay_ct1.Value;
            if (frmLoc.txtNgay_ct2.Value != null && frmLoc.txtNgay_ct2.Value != DBNull.Value)
                ngay2 = (DateTime)frmLoc.txtNgay_ct2.Value;
            so_hd = frmLoc.txtSo_ct.Text;
            // The chosen filters are kept in the shared Hddv.Loc before the query runs.
            Hddv.Loc.Mst_inv = mst_ncc;
            Hddv.Loc.Ngay_ct1 = ngay1;
            Hddv.Loc.Ngay_ct2 = ngay2;
            Hddv.Loc.So_hd = so_hd;

            var ds = Hddv.GetDsHddv(mst_ncc, ngay1, ngay2, so_hd);
            if (ds == null)
                return null;
            var frm = new FrmTCT_Ds();
            // Only the first table of the query result is shown for selection.
            frm.GrdCt.DataSource = ds.Tables[0].DefaultView;
            if (frm.ShowDialog() != true)
                return null;

            return frm.tblSel;
        }
        /// <summary>
        /// Works like GetDsHddv_loc, but uses the second filter dialog and also stores its three
        /// extra trimmed fields in Hddv.Loc.
        /// </summary>
        public static DataTable GetDsHddv_loc2(string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
        {
            var frmLoc = new FrmTCTLoc2();
            frmLoc.txtMst_ncc.Text = mst_ncc;
            frmLoc.txtNgay_ct1.Value = ngay1;
            frmLoc.txtNgay_ct2.Value = ngay2;
            frmLoc.txtSo_ct.Text = so_hd;

            if (frmLoc.ShowDialog() != true)
                return null;

            ngay2 = ngay1 = null;
            mst_ncc = frmLoc.txtMst_ncc.Text;
            if (frmLoc.txtNgay_ct1.Value != null && frmLoc.txtNgay_ct1.Value != DBNull.Value)
                ngay1 = (DateTime)frmLoc.txtNgay_ct1.Value;
            if (frmLoc.txtNgay_ct2.Value != null && frmLoc.txtNgay_ct2.Value != DBNull.Value)
                ngay2 = (DateTime)frmLoc.txtNgay_ct2.Value;
            so_hd = frmLoc.txtSo_ct.Text;
            Hddv.Loc.Mst_inv = mst_ncc;
            Hddv.Loc.Ngay_ct1 = ngay1;
            Hddv.Loc.Ngay_ct2 = ngay2;
            Hddv.Loc.So_hd = so_hd;
            Hddv.Loc.Gop_ht = frmLoc.txtGop_ht.Text.Trim();
            Hddv.Loc.Gop_thue = frmLoc.txtGop_thue.Text.Trim();
            Hddv.Loc.Ma_ms = frmLoc.txtMa_ms.Text.Trim();

            var ds = Hddv.GetDsHddv(mst_ncc, ngay1, ngay2, so_hd);
            if (ds == null)
                return null;
            var frm = new FrmTCT_Ds();
            frm.GrdCt.DataSource = ds.Tables[0].DefaultView;
            if (frm.ShowDialog() != true)
                return null;

            return frm.tblSel;
        }
    }

    internal sealed class Setting
    {
        /// <summary>
        /// Read and trimmed once, when the Setting type is first initialized.
        /// </summary>
        internal static readonly string M_MA_MS = Sys.Option["M_MA_MS"].ToString().Trim();
    }
}
