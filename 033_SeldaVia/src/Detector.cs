/*
 * Runs pre-import checks and code lookups on an imported invoice held in a DataSet, where table 0
 * is the header (only its first row is read) and table 1 holds the detail lines. CheckHash and
 * CheckInvoice return whether the import may go on, and they ask the user on borderline cases.
 * DetectVT and DetectDV fill header customer fields from dmkh by tax code. DetectVT then fills
 * detail columns by bulk copying the lines into a session temp table and running a stored
 * procedure, with the results matched back on stt_rec0. The static CheckSuatien tests quantity
 * times price against amount for the voucher code in Imex.Ma_ct.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using DalnoLio;
using System;
using System.Windows;

namespace SeldaVia
{
    internal sealed class Detector
    {
        internal static string[] ds_tchat_ck = "3,4".Split(',');

        /// <summary>
        /// Voucher codes for which CheckSuatien runs its check; PNF and HD5 read different price
        /// and amount columns from the rest.
        /// </summary>
        private static string[] Ma_ct_suatien = "PNA;PNB;PNG;PNF;HD5".Split(';');


        /// <summary>
        /// Set only by the constructor and shared by every instance method; they expect at least
        /// two tables, header first and detail second.
        /// </summary>
        private DataSet dsData = null;

        public Detector(DataSet ds)
        {
            dsData = ds;
        }

        /// <summary>
        /// Joins all hashes with ';' into one parameter for CheckInvHash. An empty, missing or null
        /// result means no earlier voucher holds this invoice, so the import may go on. Otherwise
        /// the first row's date and number are shown in a Yes/No prompt that defaults to No, and
        /// only Yes returns true.
        /// </summary>
        internal bool CheckHash(string[] ds_hash_inv)
        {
            var cmd = new SqlCommand("EXEC [CheckInvHash] @Hash; ");
            cmd.Parameters.Add("@Hash", SqlDbType.VarChar).Value = string.Join(";", ds_hash_inv);

            var dsResult = Sql.ExcuteReader(cmd, true);
            
            if (dsResult == null || dsResult.Tables.Count == 0 || dsResult.Tables[0].Rows.Count == 0) 
                return true;
            
            var row = dsResult.Tables[0].Rows[0];
            // Formats the voucher date as day-month-year for the prompt.
            var ngay_ct = string.Format("{0:dd-MM-yyyy}", row["ngay_ct"]);
            var so_ct = row["so_ct"].ToString().Trim();

            var rs = Ult.Msg.Show(8080,
                "Chứng từ ngày [" + ngay_ct + "], số [" + so_ct + "] đã import hoá đơn này, có import lại không?",
                MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
            return rs == MessageBoxResult.Yes;
        }

        /// <summary>
        /// With no header row it passes. Otherwise the tax code check runs first and the date check
        /// runs only if that one passes; the first false stops the import. A DBNull in ngay_ct0
        /// makes the DateTime cast throw.
        /// </summary>
        internal bool CheckInvoice()
        {
            var tblmt = dsData.Tables[0];
            var tblct = dsData.Tables[1];

            if (tblmt.Rows.Count == 0)
                return true;

            var rowmt = tblmt.Rows[0];
            var mst = rowmt["mst_inv"].ToString().Trim();
            if (!CheckMst(mst))
                return false;

            var ma_ct = rowmt["ma_ct"].ToString().Trim();
            var ngay_ct0 = (DateTime)rowmt["ngay_ct0"];
            if (!CheckVoucherOutofDate(ma_ct, ngay_ct0))
                return false;

            return true;
        }

        /// <summary>
        /// GetMstInfo returns key/value rows. No rows at all lets the code pass. A missing "status"
        /// row shows an error and fails. Status "00" passes. Any other status shows the
        /// "tinh_trang" value, or a fixed fallback text when that key is absent, and leaves the
        /// choice to the user, with No as the default.
        /// </summary>
        private bool CheckMst(string mst)
        {
            var dt = Sys.Func.GetMstInfo(mst);

            if (dt == null || dt.Rows.Count == 0)
                return true;

            var rowInfo = dt.Rows.Cast<DataRow>().FirstOrDefault(x => "status".Equals(x["key"].ToString(), StringComparison.OrdinalIgnoreCase) );

            if (rowInfo == null)
            {
                Ult.Msg.Show(8001, "Mã số thuế [" + mst + "] không hợp lệ!");
                return false;
            }
            // Column 1 is read as the value paired with the "key" column.
            var status = rowInfo[1].ToString().Trim();
            if (status == "00")
                return true;

            rowInfo = dt.Rows.Cast<DataRow>().FirstOrDefault(x => "tinh_trang".Equals(x["key"].ToString(), StringComparison.OrdinalIgnoreCase));
            var tinh_trang = "không hợp lệ";
            if (rowInfo != null)
                tinh_trang = rowInfo[1].ToString().Trim();
            var rs = Ult.Msg.Show(8002, "Mã số thuế [" + mst + "] là '[" + tinh_trang + "]'!",
                MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
            return rs == MessageBoxResult.Yes; 
        }

        /// <summary>
        /// Runs only for voucher codes that occur in the M_LIST_INPUT_VC text and only when
        /// M_MONTH_OFD is not empty. The cutoff is day 1 of the current month moved back N months.
        /// For example, in month 5 with N = 2 the cutoff is day 1 of month 3, so an invoice from
        /// month 2 is late. Late invoices are blocked when M_AC_MONTH_OFD is "2" and prompted when
        /// it is "1"; any other setting lets them pass.
        /// </summary>
        public bool CheckVoucherOutofDate(string ma_ct, DateTime ngay_ct0)
        {
            if (!Sys.Var["M_LIST_INPUT_VC"].ToString().Contains(ma_ct))
                return true;

            var soThangVaoSmart = Sys.Option["M_MONTH_OFD"].ToString();
            if (soThangVaoSmart == "")
                return true;

            var nSoThangVaoSmart = Sys.Data.TryToInt(soThangVaoSmart);
            var ngayVaoSmart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-nSoThangVaoSmart);

            var ngay_ct = ngay_ct0;

            // The comparison is strict, so an invoice dated exactly on the cutoff day is not late.
            if (ngayVaoSmart > ngay_ct)
            {
                switch (Sys.Option["M_AC_MONTH_OFD"].ToString())
                {
                    case "2":
                        Ult.Msg.Show(8003, "Hóa đơn đã quá hạn [" + soThangVaoSmart + "] tháng, không import được!");
                        return false;
                    case "1":
                        var rs =
                            Ult.Msg.Show(8004,
                                "Hóa đơn đã quá hạn [" + soThangVaoSmart + "] tháng, có import không?",
                                MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        return rs == MessageBoxResult.Yes;
                }
            }

            return true;
        }

        /// <summary>
        /// The customer fill runs before the item fill; DetectDV does only the customer part.
        /// </summary>
        internal void DetectVT()
        {
            Detect_Ma_kh();
            Detect_Ma_vt();
        }

        internal void DetectDV()
        {
            Detect_Ma_kh();
        }


        /// <summary>
        /// Finds dmkh rows whose ma_so_thue equals the header's mst_inv and copies ma_kh, ten_kh
        /// and ten_kh2 from the first match into the header row. With no match the header keeps its
        /// current values, and the header must already have those three columns.
        /// </summary>
        private void Detect_Ma_kh()
        {
            var tblmt = dsData.Tables[0];
            if (tblmt.Rows.Count == 0 || !tblmt.Columns.Contains("mst_inv"))
                return;

            var rowmt = tblmt.Rows[0];
            var mst = rowmt["mst_inv"].ToString().Trim();

            var cmd = new SqlCommand("SELECT ma_kh, ten_kh, ten_kh2 FROM dmkh WHERE ma_so_thue = @Mst");
            cmd.Parameters.Add("@Mst", SqlDbType.VarChar).Value = mst;
            DataSet ds = Sql.ExcuteReader(cmd, true);

            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                var row = ds.Tables[0].Rows[0];
                rowmt["ma_kh"] = row["ma_kh"];
                rowmt["ten_kh"] = row["ten_kh"];
                rowmt["ten_kh2"] = row["ten_kh2"];
            }
        }

        /// <summary>
        /// Does nothing for voucher code PN3. Each detail row takes, from the first result row with
        /// the same stt_rec0, every column that both tables share, and then takes ma_kho_def as its
        /// warehouse. Rows with no result stay unchanged. An exception leaves the rows updated
        /// before it in place.
        /// </summary>
        private void Detect_Ma_vt()
        {
            if (Imex.Ma_ct == "PN3") return;
            var tblct = dsData.Tables[1];

            var ds = GetDetectMa_vt(tblct);

            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return;

            try
            {
                var tables = ds.Tables[0];
                // FindRows searches by the view's sort key, so the sort must be set to stt_rec0
                // before the loop.
                tables.DefaultView.Sort = "stt_rec0";
                // Only result columns that also exist in the detail table are copied, so extra
                // procedure columns are ignored.
                var columns = tables.Columns.Cast<DataColumn>().Where(col => tblct.Columns.Contains(col.ColumnName))
                    .Select(col => col.ColumnName).ToArray();
                foreach (var rowit in tblct.Rows.Cast<DataRow>())
                {
                    var rowsResult = tables.DefaultView.FindRows(rowit["stt_rec0"]);
                    if (rowsResult.Length == 0)
                        continue;
                    foreach (var col in columns)
                        rowit[col] = rowsResult[0][col];

                    if (tblct.Columns.Contains("ma_kho_i"))
                        rowit["ma_kho_i"] = rowsResult[0]["ma_kho_def"];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each step uses the same opened connection, because #ItemInvTmp is a session temp table
        /// that exists only on that connection for GetDetectInvCode to read. The temp table takes
        /// the ct71inv columns that tbl also has, except ma_vt. Any exception returns null.
        /// </summary>
        public DataSet GetDetectMa_vt(DataTable tbl)
        {
            try
            {
                SqlConnection conn = GetConnection();

                var fields =
                    Sql.Schema.GetFieldList("ct71inv").Where(x =>
                    {
                        // ma_vt is left out of the temp table even when tbl has it.
                        if ("ma_vt".Equals(x, StringComparison.OrdinalIgnoreCase)) return false;
                        return tbl.Columns.Contains(x);
                    })
                    .ToArray();
                // WHERE 1 = 0 copies only the column structure, so the temp table starts empty.
                var tmpSql = "SELECT " + string.Join(",", fields) + " INTO #ItemInvTmp FROM ct71inv WHERE 1 = 0";
                using (var cmd = new SqlCommand(tmpSql, conn))
                {
                    cmd.CommandTimeout = 15 * 60 * 1000;
                    cmd.ExecuteNonQuery();
                }

                using (SqlBulkCopy bulkData = new SqlBulkCopy(conn))
                {
                    bulkData.BatchSize = 100;
                    bulkData.BulkCopyTimeout = 150 * 60 * 1000;
                    bulkData.DestinationTableName = "#ItemInvTmp";
                    // Columns are mapped by name, so their order in tbl does not matter, and tbl
                    // columns outside the field list are not sent.
                    foreach (var field in fields)
                        bulkData.ColumnMappings.Add(field, field);
                    bulkData.WriteToServer(tbl);
                }

                var detectCommand = new SqlCommand("EXEC [dbo].[GetDetectInvCode]", conn);
                var da = new SqlDataAdapter(detectCommand);
                var ds = new DataSet();
                da.Fill(ds);
                // Closing the connection ends the session, which drops #ItemInvTmp.
                conn.Close();
                return ds;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Follows the same match-by-stt_rec0 copy as Detect_Ma_vt, using GetDetectDien_giai, and
        /// has no warehouse step.
        /// </summary>
        private void Detect_Dien_giai()
        {
            var tblct = dsData.Tables[1];

            var ds = GetDetectDien_giai(tblct);

            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return;

            try
            {
                var tables = ds.Tables[0];
                tables.DefaultView.Sort = "stt_rec0";
                var columns = tables.Columns.Cast<DataColumn>().Where(col => tblct.Columns.Contains(col.ColumnName))
                    .Select(col => col.ColumnName).ToArray();
                foreach (var rowit in tblct.Rows.Cast<DataRow>())
                {
                    var rowsResult = tables.DefaultView.FindRows(rowit["stt_rec0"]);
                    if (rowsResult.Length == 0)
                        continue;
                    foreach (var col in columns)
                        rowit[col] = rowsResult[0][col];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Follows the same temp table, bulk copy and procedure steps as GetDetectMa_vt, but takes
        /// every ct31inv column present in tbl with none left out, and then calls
        /// GetDetectInvDescription.
        /// </summary>
        public DataSet GetDetectDien_giai(DataTable tbl)
        {
            try
            {
                SqlConnection conn = GetConnection();

                var fields =
                    Sql.Schema.GetFieldList("ct31inv").Where(x => tbl.Columns.Contains(x)).ToArray();
                var tmpSql = "SELECT " + string.Join(",", fields) + " INTO #ItemInvTmp FROM ct31inv WHERE 1 = 0";
                using (var cmd = new SqlCommand(tmpSql, conn))
                {
                    cmd.CommandTimeout = 15 * 60 * 1000;
                    cmd.ExecuteNonQuery();
                }

                using (SqlBulkCopy bulkData = new SqlBulkCopy(conn))
                {
                    bulkData.BatchSize = 100;
                    bulkData.BulkCopyTimeout = 150 * 60 * 1000;
                    bulkData.DestinationTableName = "#ItemInvTmp";
                    foreach (var field in fields)
                        bulkData.ColumnMappings.Add(field, field);
                    bulkData.WriteToServer(tbl);
                }

                var detectCommand = new SqlCommand("EXEC [dbo].[GetDetectInvDescription]", conn);
                var da = new SqlDataAdapter(detectCommand);
                var ds = new DataSet();
                da.Fill(ds);
                conn.Close();
                return ds;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns an already opened connection that the caller must close.
        /// </summary>
        private SqlConnection GetConnection()
        {
            var conn = new SqlConnection(StartupBase.SysObj.M_ConnectString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Returns 1 when any row has so_luong times price different from amount, and 0 in every
        /// other case: another voucher code, a null or empty table, or an exception such as a
        /// missing column. For example, 3 × 10.5 against 31.5 gives 0, while against 32 it gives 1.
        /// The decimals are compared exactly, with no rounding.
        /// </summary>
        internal static int CheckSuatien(DataTable tbl)
        {
            if (!Ma_ct_suatien.Any(x=>x == Imex.Ma_ct))
                return 0;

            if (tbl == null || tbl.Rows.Count == 0) return 0;

            var field_sl = "so_luong";
            var field_gia = "gia0";
            var field_tien = "tien0";
            // PNF reads gia2 and tien2, HD5 reads gia and tien2, and the other listed codes use
            // gia0 and tien0.
            if (Imex.Ma_ct == "PNF")
            {
                field_gia = "gia2";
                field_tien = "tien2";
            }
            if (Imex.Ma_ct == "HD5")
            {
                field_gia = "gia";
                field_tien = "tien2";
            }

            try
            {
                if (tbl.Rows.Cast<DataRow>().Any(x =>
                {
                    var sl = Sys.Data.ToDec(x[field_sl]);
                    var gia = Sys.Data.ToDec(x[field_gia]);
                    var tien = Sys.Data.ToDec(x[field_tien]);
                    return sl * gia != tien;
                }))
                    return 1;
            }
            catch (Exception)
            {
            }

            return 0;
        }
    }
}
