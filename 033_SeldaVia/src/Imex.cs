/*
 * Drives invoice import for a voucher code: the user picks source files, either directly in a file
 * dialog or by filtering, listing and synchronizing invoices, and the file names go to the
 * importer that matches the code. Filter choices from the dialogs are written into the shared
 * Hddv.Loc settings before the importer runs, so the dialog step must come first. Each import
 * entry point catches exceptions, shows the message and returns null.
 */
namespace SeldaVia;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using Infragistics.Windows.Editors;

public class Imex
{
	internal static readonly string[] Ma_cts_PKT = "PK1;PN9".Split(';');

	public static int M_AP_CK = 1;
	public static int M_AR_CK = 1;

	public static bool HasFee = false;

	/// <summary>
	/// Holds the code from the latest ImportInv or ImportHddv call; being static, it is shared by
	/// every caller.
	/// </summary>
	internal static string Ma_ct = "";

	/// <summary>
	/// Read once from the system options when the class is first used.
	/// </summary>
	public static string M_THU_HO_NCT = DalnoLio.StartupBase.SysObj.GetOption("M_THU_HO_NCT").ToString().Trim();

	/// <summary>
	/// Returns the matching importer's DataSet, or null for an unlisted code or an exception; the
	/// two Dmthue fields are cleared first on each call.
	/// </summary>
	public static DataSet ImportInv(string stt_rec, string ma_ct, DataSet ds)
	{
		Ma_ct = ma_ct;
		Dmthue.Dmthue30 = null;
		Dmthue.Dmthue90 = null;
		try
		{
			// On cancel an empty array reaches the importer; an unlisted code gives null here, and
			// no case below matches it.
			var files = GetDsXml(ma_ct);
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
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message);
		}
		return null;
	}

	/// <summary>
	/// Returns the chosen file names, an empty array on cancel, or null for an unlisted code.
	/// </summary>
	public static string[] GetDsXml(string ma_ct)
	{
		switch (ma_ct)
		{
			case "PNA":
			case "PNB":
			case "PNC":
			case "PNG":
			case "PN3":
			case "PNF":
				Hddv.Loc.Filter_Type = 1;
				FrmTCTLoc tctLoc = new();
				return tctLoc.ShowDialog().GetValueOrDefault() ? tctLoc.Filenames : new string[0];
			case "PN1":
			case "HD5":
			case "BN1":
			case "PC1":
			case "PN2":
			case "PK1":
			case "PN9":
				Hddv.Loc.Filter_Type = 1;
				FrmTCTLoc2 tctLoc2 = new();
				if (!tctLoc2.ShowDialog().GetValueOrDefault()) return new string[0];
				// Only the second dialog carries these three settings, and they are copied only
				// after it is confirmed.
				Hddv.Loc.Gop_ht = tctLoc2.txtGop_ht.Text.Trim();
				Hddv.Loc.Gop_thue = tctLoc2.txtGop_thue.Text.Trim();
				Hddv.Loc.Ma_ms = tctLoc2.txtMa_ms.Text.Trim();
				return tctLoc2.Filenames;
		}
		return null;
	}

	/// <summary>
	/// Same dispatch as ImportInv, but the files come from selected invoices that Hddv.SynchroFile
	/// turns into a table; a null or empty table ends with null. The Dmthue fields are not cleared
	/// here.
	/// </summary>
	public static DataSet ImportHddv(string stt_rec, string ma_ct, DataSet ds)
	{
		Ma_ct = ma_ct;

		try
		{
			var hddvtbl = GetDsHddv(ma_ct);
			if (hddvtbl == null) return null;
			var syncrofiletbl = Hddv.SynchroFile(hddvtbl);
			if (syncrofiletbl == null || syncrofiletbl.Rows.Count == 0) return null;
			// Files go to the importer in ascending stt order, with trimmed names.
			var files = syncrofiletbl.Rows.Cast<DataRow>().OrderBy(o => o["stt"]).Select(x => x["file_name"].ToString().Trim()).ToArray();
			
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
				case "PN2":
				case "PK1":
				case "PN9":
					return ImexTM.Import(stt_rec, ma_ct, ds, files);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message);
		}
		return null;
	}

	public static DataTable GetDsHddv(string ma_ct)
	{
		return GetDsHddv(ma_ct, "", null, null, "");
	}

	/// <summary>
	/// The first six codes use the first filter form, the other seven the second; any other code
	/// gives null.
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
			case "HD5":
			case "BN1":
			case "PC1":
			case "PN2":
			case "PK1":
			case "PN9":
				return GetDsHddv_loc2(mst_ncc, ngay1, ngay2, so_hd);
		}
		return null;
	}

	/// <summary>
	/// Runs a prefilled filter form, then a list of matching invoices; returns the selected rows,
	/// or null if either dialog is cancelled or the query gives null.
	/// </summary>
	public static DataTable GetDsHddv_loc(string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
	{
		Hddv.Loc.Filter_Type = 2;
		FrmTCTLoc loc = new();
		loc.txtMst_ncc.Text = mst_ncc;
		loc.txtNgay_ct1.Value = ngay1;
		loc.txtNgay_ct2.Value = ngay2;
		loc.txtSo_ct.Text = so_hd;
		if (!loc.ShowDialog().GetValueOrDefault()) return null;
		ngay1 = ngay2 = null;
		mst_ncc = loc.txtMst_ncc.Text;
		// An empty date editor can yield null or DBNull; both leave the date null instead of
		// failing the cast.
		if (loc.txtNgay_ct1.Value != null && loc.txtNgay_ct1.Value != DBNull.Value) ngay1 = (DateTime?) loc.txtNgay_ct1.Value;
		if (loc.txtNgay_ct2.Value != null && loc.txtNgay_ct2.Value != DBNull.Value) ngay2 = (DateTime?) loc.txtNgay_ct2.Value;
		so_hd = loc.txtSo_ct.Text;

		Hddv.Loc.Mst_inv = mst_ncc;
		Hddv.Loc.Ngay_ct1 = ngay1;
		Hddv.Loc.Ngay_ct2 = ngay2;
		Hddv.Loc.So_hd = so_hd;
		
		var ds = Hddv.GetDsHddv(mst_ncc, ngay1, ngay2, so_hd);
		if (ds == null) return null;
		
		FrmTCT_Ds dsFrm = new();
		dsFrm.GrdCt.DataSource = ds.Tables[0].DefaultView;
		return dsFrm.ShowDialog().GetValueOrDefault() ? dsFrm.tblSel : null;
	}

	/// <summary>
	/// Same flow as GetDsHddv_loc with the second form, which also saves its three extra settings
	/// into Hddv.Loc.
	/// </summary>
	public static DataTable GetDsHddv_loc2(string mst_ncc, DateTime? ngay1, DateTime? ngay2, string so_hd)
	{
		Hddv.Loc.Filter_Type = 2;
		FrmTCTLoc2 loc = new();
		loc.txtMst_ncc.Text = mst_ncc;
		loc.txtNgay_ct1.Value = ngay1;
		loc.txtNgay_ct2.Value = ngay2;
		loc.txtSo_ct.Text = so_hd;
		if (!loc.ShowDialog().GetValueOrDefault()) return null;
		ngay1 = ngay2 = null;
		mst_ncc = loc.txtMst_ncc.Text;
		if (loc.txtNgay_ct1.Value != null && loc.txtNgay_ct1.Value != DBNull.Value) ngay1 = (DateTime?) loc.txtNgay_ct1.Value;
		if (loc.txtNgay_ct2.Value != null && loc.txtNgay_ct2.Value != DBNull.Value) ngay2 = (DateTime?) loc.txtNgay_ct2.Value;
		so_hd = loc.txtSo_ct.Text;

		Hddv.Loc.Mst_inv = mst_ncc;
		Hddv.Loc.Ngay_ct1 = ngay1;
		Hddv.Loc.Ngay_ct2 = ngay2;
		Hddv.Loc.So_hd = so_hd;
		Hddv.Loc.Gop_ht = loc.txtGop_ht.Text.Trim();
		Hddv.Loc.Gop_thue = loc.txtGop_thue.Text.Trim();
		Hddv.Loc.Ma_ms = loc.txtMa_ms.Text.Trim();
		
		var ds = Hddv.GetDsHddv(mst_ncc, ngay1, ngay2, so_hd);
		if (ds == null) return null;
		
		FrmTCT_Ds dsFrm = new();
		dsFrm.GrdCt.DataSource = ds.Tables[0].DefaultView;
		return dsFrm.ShowDialog().GetValueOrDefault() ? dsFrm.tblSel : null;
	}
}
