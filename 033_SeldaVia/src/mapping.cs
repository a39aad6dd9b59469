/*
 * Fills voucher tables from an imported invoice DataSet using text mapping files. Map looks up the
 * three file names for the voucher code in dmct, then MapPh fills a single header row and MapCt
 * fills one detail row per source row. Each file switches source table with a [Name] line and
 * copies columns with target=source lines, and GetValue converts every copied value by target
 * column name or type.
 */
namespace SeldaVia;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using static DalnoLio.Sys;
using Sl = DalnoLio.Sql;

public sealed class Mapping
{
	private static string Mapping_Path;
	private static string DateFormat;
	private static CultureInfo culture;
	private string Stt_rec { get; set; }
	private string Ma_ct { get; set; }

	/// <summary>
	/// These fields are static and shared by every instance; Stt is set to 1 only here and keeps
	/// rising with each GetStt_rec0 call.
	/// </summary>
	static Mapping()
	{
		Mapping_Path = @"Template\Imex\Inv\Mapping";
		DateFormat = "yyyy-MM-dd";
		culture = CultureInfo.CreateSpecificCulture("es-US");
		ds_km = new []{ "0", "1", "2", "3", "4" };
		Stt = 1;
		morecolumns = new();
		morecolumns.Add("tien_truoc_ck", "TienTruocCK");
	}
	
	DataSet dsInv = null;
	DataSet dsData = null;

	public Mapping(string stt_rec, string ma_ct, DataSet dsinv, DataSet dsdata)
	{
		this.Stt_rec = stt_rec;
		this.Ma_ct = ma_ct;
		this.dsInv = dsinv;
		this.dsData = dsdata;
		// Each new instance sets the shared culture's decimal separator to a dot, which ToDec
		// relies on.
		culture.NumberFormat.NumberDecimalSeparator = ".";
	}
	
	internal void Map()
	{
		// Needs at least a header and a detail table; a third table is mapped only when present.
		if (dsData.Tables.Count < 2) return;
		
		var cmd = new SqlCommand("SELECT m_phdbf, m_ctdbf, m_ctgtdbf FROM dmct WHERE ma_ct = @Ma_ct");
		cmd.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = Ma_ct;
		var ds = Sl.ExcuteReader(cmd);
		if (ds.Tables[0].Rows.Count == 0) return;

		DataRow dr = ds.Tables[0].Rows[0];
		var m_phdbf = dr["m_phdbf"].ToString().Trim();
		var m_ctdbf = dr["m_ctdbf"].ToString().Trim();
		var m_ctgtdbf = dr["m_ctgtdbf"].ToString().Trim();
		
		MapPh(m_phdbf, dsData.Tables[0]);
		MapCt(m_ctdbf, dsData.Tables[1]);
		if (dsData.Tables.Count > 2) MapCt(m_ctgtdbf, dsData.Tables[2]);
	}

	private void MapPh(string name, DataTable tbl)
	{
		string filename = GetMappingFilename(name);
		if (!File.Exists(filename)) return;
		
		// Without stt_rec or ma_ct in the target, no header row is added at all.
		if (!tbl.Columns.Contains("stt_rec") || !tbl.Columns.Contains("ma_ct")) return;
		DataRow dr = tbl.NewRow();
		dr["stt_rec"] = Stt_rec;
		dr["ma_ct"] = Ma_ct;
		tbl.Rows.Add(dr);

		DataTable dtbl = null;
		string tablename = "TTChung";
		dtbl = dsInv.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals(tablename, StringComparison.OrdinalIgnoreCase));
		// Merges all TTChung rows into the first: each empty column takes its value from the
		// earliest later row that has one.
		if (dtbl != null && dtbl.Rows.Count > 1)
		{
			DataRow r1 = dtbl.Rows[0];
			for (int i = 1; i < dtbl.Rows.Count; i++)
			{
				var laterRow = dtbl.Rows[i];
				foreach (DataColumn dc in dtbl.Columns)
				{
					if (r1[dc] == DBNull.Value) r1[dc] = laterRow[dc];
				}
			}
		}
		
		var lines = File.ReadAllLines(filename);
		foreach (var line in lines)
		{
			if (string.IsNullOrEmpty(line)) continue;
			// A line without '=' is a section header such as [Table]; lines before any header read
			// from TTChung.
			var keyvalue = line.Split('=').Select(x => x.Trim()).ToArray();
			if (keyvalue.Length < 2)
			{
				if (!keyvalue[0].StartsWith("[")) continue;
				tablename = keyvalue[0].Trim('[').Trim(']');
				dtbl = dsInv.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals(tablename, StringComparison.OrdinalIgnoreCase));
				continue;
			}
			if (dtbl == null) continue;
			
			var col = keyvalue[0];
			var col2 = keyvalue[1];
			// Header values always come from row 0 of the current source table.
			if (tbl.Columns.Contains(col) && dtbl.Columns.Contains(col2)) dr[col] = GetValue(col, tbl.Columns[col].DataType, dtbl.Rows[0][col2]);
		}

		// E.g. '000123' becomes '123'; an empty currency takes the default and 'VNĐ' becomes
		// 'VND'.
		dr["so_ct0"] = dr["so_ct0"].ToString().Trim().TrimStart('0');
		if (dr["ma_nt"].ToString().Trim() == "") dr["ma_nt"] = DalnoLio.StartupBase.M_MA_NT0;
		if (dr["ma_nt"].ToString().Trim() == "VNĐ") dr["ma_nt"] = "VND";
	}

	private void MapCt(string name, DataTable tbl)
	{
		string filename = GetMappingFilename(name);
		if (!File.Exists(filename)) return;
		
		if (!tbl.Columns.Contains("stt_rec") || !tbl.Columns.Contains("ma_ct")) return;
		var lines = File.ReadAllLines(filename);
		DataTable dtbl = null;
		foreach (var line in lines)
		{
			if (string.IsNullOrEmpty(line)) continue;
			var keyvalue = line.Split('=').Select(x => x.Trim()).ToArray();
			if (keyvalue.Length < 2)
			{
				if (!keyvalue[0].StartsWith("[")) continue;
				string tablename = keyvalue[0].Trim('[').Trim(']');
				dtbl = dsInv.Tables.Cast<DataTable>().FirstOrDefault(x => x.TableName.Equals(tablename, StringComparison.OrdinalIgnoreCase));
				if (dtbl == null) continue;
				// Adds rows until the target has as many as the source, so target row i lines up
				// with source row i.
				for (int i = tbl.Rows.Count; i < dtbl.Rows.Count; i++)
				{
					var dr = tbl.NewRow();
					dr["stt_rec"] = Stt_rec;
					dr["ma_ct"] = Ma_ct;
					tbl.Rows.Add(dr);
				}
				continue;
			}
			if (dtbl == null) continue;
			
			string col = keyvalue[0];
			string col2 = keyvalue[1];
			if (tbl.Columns.Contains(col) && dtbl.Columns.Contains(col2))
			{
				for (int i = 0; i < dtbl.Rows.Count; i++) tbl.Rows[i][col] = GetValue(col, tbl.Columns[col].DataType, dtbl.Rows[i][col2]);
			}
			
			// The morecolumns pairs are applied again after every mapped line, not once per
			// section.
			foreach (var pair in morecolumns)
			{
				col = pair.Key;
				col2 = pair.Value;
				if (tbl.Columns.Contains(col) && dtbl.Columns.Contains(col2))
				{
					for (int i = 0; i < dtbl.Rows.Count; i++) tbl.Rows[i][col] = GetValue(col, tbl.Columns[col].DataType, dtbl.Rows[i][col2]);
				}
			}
		}

		if (!tbl.Columns.Contains("stt_rec0")) return;
		// Renumbers every row from 1, overwriting any stt_rec0 the map set.
		for (int i = 0; i < tbl.Rows.Count; i++) tbl.Rows[i]["stt_rec0"] = string.Format(Var.M_FORMAT_STT_REC0, i + 1);
	}

	private static string GetMappingFilename(string name)
	{
		// A file under Cust takes priority; the returned path may still not exist, which callers
		// check.
		var filename = Path.Combine(Env.AppPath, Mapping_Path, "Cust\\" + name + ".MAP");
		if (!File.Exists(filename)) filename = Path.Combine(Env.AppPath, Mapping_Path, name + ".MAP");
		return filename;
	}

	static string[] ds_km;
	private static int Stt;
	private static Dictionary<string, string> morecolumns;
	
	/// <summary>
	/// Name rules win over type: columns starting with ma_thue or thue_suat, or named km_ck or
	/// stt_rec0, get their own conversion; otherwise DateTime, decimal and double columns are
	/// parsed from text and anything else passes through.
	/// </summary>
	public static object GetValue(string colname, Type datatype, object value)
	{
		if (colname.StartsWith("ma_thue", StringComparison.OrdinalIgnoreCase)) return GetMa_thue(value.ToString());
		if (colname.StartsWith("thue_suat", StringComparison.OrdinalIgnoreCase)) return GetThue_suat(value.ToString());
		if (colname.Equals("km_ck", StringComparison.OrdinalIgnoreCase)) return GetKm(value.ToString());
		if (colname.Equals("stt_rec0", StringComparison.OrdinalIgnoreCase)) return GetStt_rec0(value.ToString());
		if (datatype == typeof (DateTime)) return ToDate(value.ToString());
		if (datatype == typeof (decimal)) return ToDec(value.ToString());
		if (datatype == typeof (double)) return (double)ToDec(value.ToString());
		return value;
	}

	internal static DateTime ToDate(string str)
	{
		// Only the yyyy-MM-dd form parses; anything else returns DateTime.MinValue.
		var ok = DateTime.TryParseExact(str, DateFormat, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
		return date;
	}

	internal static decimal ToDec(string str)
	{
		if (string.IsNullOrEmpty(str)) return 0;
		// Commas become dots, so '1,5' parses as 1.5; empty or unparseable text gives 0.
		str = str.Replace(",", ".");
		decimal.TryParse(str, NumberStyles.Number, culture, out var dec);
		return dec;
	}

	internal static string GetMa_thue(string value)
	{
		if (string.IsNullOrEmpty(value)) return "";
		value = value.Trim().Replace(" ", "").ToUpper();
		// E.g. ' 10 % ' becomes '10' before the Dmthue lookup.
		return Dmthue.GetMa_thueMap(value.Trim('%'));
	}

	private static decimal GetThue_suat(string value)
	{
		if (string.IsNullOrEmpty(value)) return 0;
		// Only the text after the last colon counts: 'X: 8%' gives 8.
		var parts = value.Split(':');
		var rate = parts[parts.Length - 1].Trim().ToUpper();
		rate = rate.Trim().Trim('%');
		var result = ToDec(rate);
		return result;
	}

	private static string GetKm(string value)
	{
		// Values '0' to '4' all become '0'; any other value passes through.
		if (ds_km.Any(x => x == value)) return "0";
		return value;
	}

	private static string GetStt_rec0(string stt)
	{
		return string.Format(Var.M_FORMAT_STT_REC0, Stt++);
	}
}
