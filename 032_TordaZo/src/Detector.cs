/*
 * Checks and fills in an imported invoice held in a shared DataSet, where table 0 is the header
 * and only its first row is read, and table 1 holds the detail lines. The checks (duplicate hash,
 * tax code status, invoice age) show a message through Ult.Msg and return false to stop the
 * import, unless the user answers Yes where a question is asked. Detection looks up the customer
 * in dmkh by tax code. It also bulk-copies the detail lines into a session temp table on a newly
 * opened connection, runs a stored procedure, and copies the returned columns back onto detail
 * rows matched by stt_rec0. The DataSet given to the constructor is changed in place.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

using Sm.Windows.Controls;

namespace TordaZo
{
	/// <summary>
	/// Xử lý CT Invoice
	/// </summary>
	internal sealed class Detector
    {
        /// <summary>
        /// Shared with the caller: the detection methods write results straight into its header and
        /// detail rows, and nothing here makes a copy.
        /// </summary>
        private DataSet dsData = null;

        public Detector(DataSet ds)
        {
            dsData = ds;
        }

        /// <summary>
        /// Kiểm tra xem trùng hash
        /// </summary>
        /// <param name="ds_hash_inv"></param>
        /// <returns></returns>
        internal bool CheckHash(string[] ds_hash_inv)
        {
            // All hashes are sent as one ';'-joined string, so ["a","b"] goes in as "a;b". A
            // returned row means the invoice was already imported; the result is true when no row
            // comes back or when the user confirms re-importing.
            var cmd = new SqlCommand("EXEC [CheckInvHash] @Hash; ");
            cmd.Parameters.Add("@Hash", SqlDbType.VarChar).Value = string.Join(";", ds_hash_inv);
            var ds = Sql.ExcuteReader(cmd, true);
            if (ds != null && ds.Tables.Count != 0 && ds.Tables[0].Rows.Count != 0)
            {
                var row = ds.Tables[0].Rows[0];
                // The dd-MM-yyyy format applies when the column holds a DateTime; a DBNull gives
                // an empty string.
                string ngay_ct = $"{row["ngay_ct"]:dd-MM-yyyy}";
                string so_ct = row["so_ct"].ToString().Trim();
                MessageBoxResult result = Ult.Msg.Show(MessageID.InvExist, $"Chứng từ ngày [{ngay_ct}], số [{so_ct}] đã import hoá đơn này, có import lại không?", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                return result == MessageBoxResult.Yes;
            }
            return true;
        }

        /// <summary>
        /// Check MST và quá hạn
        /// </summary>
        /// <returns></returns>
        internal bool CheckInvoice()
        {
            var tbl_master = dsData.Tables[0];
            var tbl_detail = dsData.Tables[1];

            // A header table with no rows passes without any check.
            if (tbl_master.Rows.Count == 0) return true;
            var row = tbl_master.Rows[0];

            string mst = row["mst_inv"].ToString().Trim();
            // The tax code check runs first, so a rejected tax code returns before the age check
            // and its message are reached.
            if (!CheckMst(mst)) return false;

            string ma_ct = row["ma_ct"].ToString().Trim();
            // The direct cast requires ngay_ct0 to hold a DateTime; a DBNull value throws
            // InvalidCastException to the caller.
            var ngay_ct0 = (DateTime)row["ngay_ct0"];
            if (!CheckVoucherOutofDate(ma_ct, ngay_ct0)) return false;
            return true;
        }

        /// <summary>
        /// Kiểm tra MST
        /// </summary>
        /// <param name="mst"></param>
        /// <returns></returns>
        private bool CheckMst(string mst)
        {
            // The result is read as key/value rows, with the value in column 1. When no
            // information comes back, the tax code is accepted.
            var tbl = Sys.Func.GetMstInfo(mst);
            if (tbl == null || tbl.Rows.Count == 0) return true;

            //Kiểm tra trạng thái hoá đơn
            var rowResult = tbl.Rows.Cast<DataRow>().FirstOrDefault(x => "status".Equals(x["key"].ToString(), StringComparison.OrdinalIgnoreCase));
            // With no "status" row the tax code is rejected outright, and no question is asked.
            if (rowResult == null)
            {
                Ult.Msg.Show(MessageID.InvalidMst, $"Mã số thuế [{mst}] không hợp lệ!");
                return false;
            }
            var status = rowResult[1].ToString().Trim();
            // Any status other than "00" leads to a Yes/No question, with No as the default. The
            // "tinh_trang" value is shown when present, otherwise a generic "không hợp lệ".
            if (status != "00")
            {
                rowResult = tbl.Rows.Cast<DataRow>().FirstOrDefault(x => "tinh_trang".Equals(x["key"].ToString(), StringComparison.OrdinalIgnoreCase));
                var message = "không hợp lệ";
                if (rowResult != null)
                    message = rowResult[1].ToString().Trim();

                MessageBoxResult result = Ult.Msg.Show(MessageID.InvalidMst2, $"Mã số thuế [{mst}] là '[{message}]'!", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                return result == MessageBoxResult.Yes;
            }

            return true;
        }

        internal static string[] ds_tchat_ck = "3,4".Split(',');

        /// <summary>
        /// Voucher codes for which CheckSuatien compares quantity × price against amount; for other
        /// codes it always returns 0.
        /// </summary>
        private static string[] Ma_ct_suatien = "PNA;PNB;PNG;PNF;HD5".Split(';');

        /// <summary>
        /// Kiểm tra xem có sửa lại giá, tiền trên hoá đơn
        /// </summary>
        /// <param name="tbl"></param>
        /// <returns>0: OK, 1: Có sửa tiền</returns>
        internal static int CheckSuatien(DataTable tbl)
        {
            if (!Ma_ct_suatien.Any(x => x == Imex.Ma_ct)) return 0;
            // A null or empty table returns 0, meaning nothing was edited.
            if (tbl == null || tbl.Rows.Count == 0) return 0;

            // The default columns are so_luong, gia0 and tien0. PNF compares against gia2/tien2,
            // and HD5 uses gia with tien2.
            string field_sl = "so_luong";
            string field_gia = "gia0";
            string field_tien = "tien0";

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
                // Any single line where quantity × price differs exactly from the amount gives 1,
                // with no rounding tolerance. For example, 3 × 10.5 = 31.5 passes against 31.5,
                // but 3 × 3.333 = 9.999 is flagged against 10.
                var check = tbl.Rows.Cast<DataRow>().Any(x=>
                {
                    decimal so_luong = Sys.Data.ToDec(x[field_sl]);
                    decimal gia = Sys.Data.ToDec(x[field_gia]);
                    decimal tien = Sys.Data.ToDec(x[field_tien]);
                    return so_luong * gia != tien;
                });
                return check ? 1 : 0;
            }
            catch (Exception)
            {
            }
            // An exception in the comparison, such as a column missing from the table, also ends
            // here with 0.
            return 0;
        }

        /// <summary>
        /// KIểm tra quá hạn
        /// </summary>
        /// <param name="ma_ct"></param>
        /// <param name="ngay_ct0"></param>
        /// <returns></returns>
        public bool CheckVoucherOutofDate(string ma_ct, DateTime ngay_ct0)
        {
            // Contains is a substring test on the option text, so a code passes when it appears
            // anywhere inside M_LIST_INPUT_VC. Codes not listed are never treated as out of date.
            if (!Sys.Var["M_LIST_INPUT_VC"].ToString().Contains(ma_ct)) return true;

            string check_ofd_month = Sys.Option["M_MONTH_OFD"].ToString();
            // An empty M_MONTH_OFD switches the age check off.
            if (check_ofd_month == "") return true;
            int nmon = Sys.Data.TryToInt(check_ofd_month);
            // The limit is the first day of the current month, moved back nmon months. For
            // example, in the fifth month with nmon 3, the limit is the first day of the second
            // month, and an invoice dated earlier than that is out of date.
            DateTime startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-nmon);
            DateTime endDate = ngay_ct0;
            if (startDate > endDate)
            {
                // M_AC_MONTH_OFD "2" blocks the import and "1" asks the user; any other value lets
                // an out-of-date invoice through.
                switch (Sys.Option["M_AC_MONTH_OFD"].ToString())
                {
                    case "2":
                        Ult.Msg.Show(MessageID.InvOutOfDate, "Hóa đơn đã quá hạn [" + check_ofd_month + "] tháng, không import được!");
                        return false;
                    case "1":
                        MessageBoxResult result = Ult.Msg.Show(MessageID.InvOutOfDate, "Hóa đơn đã quá hạn [" + check_ofd_month + "] tháng, có import không?", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        return result == MessageBoxResult.Yes;
                }
            }
            return true;
        }

        /// <summary>
        /// Phát hiện nội dung mặt hàng hoá đơn ngoài vào
        /// </summary>
        internal void DetectVT()
        {
            // The customer is filled before the items. DetectDV runs only the customer step.
            Detect_Ma_kh();
            Detect_Ma_vt();
        }

        /// <summary>
        /// Phát hiện nội dung dịch vụ hoá đơn ngoài vào
        /// </summary>
        internal void DetectDV()
        {
            Detect_Ma_kh();
        }

        /// <summary>
        /// Detect ma_kh theo mst
        /// </summary>
        private void Detect_Ma_kh()
        {
            var tblhd = dsData.Tables[0];
            // The lookup needs a header row and an mst_inv column. The header must also have
            // ma_kh, ten_kh and ten_kh2 columns for the assignments below.
            if (tblhd.Rows.Count == 0 || !tblhd.Columns.Contains("mst_inv")) return;

            var rowhd = tblhd.Rows[0];
            string mst = rowhd["mst_inv"].ToString().Trim();
            var cmd = new SqlCommand("SELECT ma_kh, ten_kh, ten_kh2 FROM dmkh WHERE ma_so_thue = @Mst");
            cmd.Parameters.Add("@Mst", SqlDbType.VarChar).Value = mst;
            var ds = Sql.ExcuteReader(cmd, true);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // When several dmkh rows share the tax code, the first row returned is used, and
                // the query has no ORDER BY to fix which one that is. With no match, the header
                // keeps its current values.
                var row = ds.Tables[0].Rows[0];
                rowhd["ma_kh"] = row["ma_kh"];
                rowhd["ten_kh"] = row["ten_kh"];
                rowhd["ten_kh2"] = row["ten_kh2"];
            }
        }

        #region DetectVT

        /// <summary>
        /// Phát hiện mặt hàng theo giá trên hoá đơn, chuyển đổi từ giá HD sang giá TV
        /// </summary>
        private void Detect_Ma_vt()
        {
            // PN3 vouchers skip item detection entirely.
            if (Imex.Ma_ct == "PN3") return;

            var tbl = dsData.Tables[1];
            DataSet ds = GetDetectMa_vt(tbl);
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return;
            try
            {
                //Lấy mặt hàng đã phát hiện theo hoá đơn
                var tblVt = ds.Tables[0];
                // FindRows searches by the view's sort key, so the sort on stt_rec0 must be set
                // before the lookups below.
                tblVt.DefaultView.Sort = "stt_rec0";
                // Only columns present in both the result and the detail table are copied, so
                // extra result columns are ignored.
                string[] fields = tblVt.Columns.Cast<DataColumn>().Where(a => tbl.Columns.Contains(a.ColumnName)).Select(b => b.ColumnName).ToArray();

                //Ghép vào chuẩn bị import
                foreach (DataRow row in tbl.Rows)
                {
                    // Only the first result row for each stt_rec0 is used. Detail lines with no
                    // result row stay as they are.
                    DataRowView[] rows = tblVt.DefaultView.FindRows(row["stt_rec0"]);
                    if (rows.Length == 0)
                        continue;

                    foreach (string field in fields)
                        row[field] = rows[0][field];
                    // The warehouse comes from the result's ma_kho_def. If a column is missing,
                    // the exception ends the loop silently, and rows already updated keep their
                    // new values.
                    if (tbl.Columns.Contains("ma_kho_i"))
                        row["ma_kho_i"] = rows[0]["ma_kho_def"];
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Phát hiện mặt hàng theo hoá đơn
        /// </summary>
        /// <param name="tbl"></param>
        /// <returns></returns>
        public DataSet GetDetectMa_vt(DataTable tbl)
        {
            try
            {
                SqlConnection myConnection = GetConnection();
                // Only ct71inv columns that also exist in the detail table are sent, and ma_vt is
                // left out. As a result, the temp table has no item code column.
                string[] invFieldList = Sql.Schema.GetFieldList("ct71inv").Where(x =>
                {
                    if ("ma_vt".Equals(x, StringComparison.OrdinalIgnoreCase)) return false;
                    return tbl.Columns.Contains(x);
                }).ToArray();

                //Tạo bảng tạm ở dưới SQL để chứa DT
                string strSQLCreateTable = "SELECT " + string.Join(",", invFieldList) +
                    " INTO #ItemInvTmp FROM ct71inv WHERE 1 = 0";

                using (SqlCommand cmdComm = new SqlCommand(strSQLCreateTable, myConnection))
                {
                    // CommandTimeout is measured in seconds.
                    cmdComm.CommandTimeout = 900000;
                    cmdComm.ExecuteNonQuery();
                }

                using (SqlBulkCopy bulk = new SqlBulkCopy(myConnection))
                {
                    bulk.BatchSize = 100;
                    bulk.BulkCopyTimeout = 9000000;
                    bulk.DestinationTableName = "#ItemInvTmp";

                    // Columns are mapped by name. Each mapped column is known to exist in both tbl
                    // and the temp table because of the filter above.
                    foreach (string fieldName in invFieldList)
                        bulk.ColumnMappings.Add(fieldName, fieldName);

                    bulk.WriteToServer(tbl);
                }

                // The procedure runs on the same session, which is why the temp table created
                // above is visible to it.
                SqlCommand comm = new SqlCommand("EXEC [dbo].[GetDetectInvCode]", myConnection);
                SqlDataAdapter adapter = new SqlDataAdapter(comm);

                DataSet dsResult = new DataSet();
                adapter.Fill(dsResult);

                myConnection.Close();
                return dsResult;
            }
            catch (Exception)
            {
                // Any failure returns null, which Detect_Ma_vt treats as nothing detected.
                return null;
            }
        }
        #endregion

        #region DetectDien_giai

        /// <summary>
        /// Follows the same steps as Detect_Ma_vt, but works against ct31inv and
        /// GetDetectInvDescription and does not copy a warehouse.
        /// </summary>
        private void Detect_Dien_giai()
        {
            var tbl = dsData.Tables[1];
            DataSet ds = GetDetectDien_giai(tbl);
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return;

            try
            {
                //Lấy diễn giải đã phát hiện theo hoá đơn
                var tblVt = ds.Tables[0];
                tblVt.DefaultView.Sort = "stt_rec0";
                string[] fields = tblVt.Columns.Cast<DataColumn>().Where(a => tbl.Columns.Contains(a.ColumnName)).Select(b => b.ColumnName).ToArray();

                //Ghép vào chuẩn bị import
                foreach (DataRow row in tbl.Rows)
                {
                    DataRowView[] rows = tblVt.DefaultView.FindRows(row["stt_rec0"]);
                    if (rows.Length == 0)
                        continue;

                    foreach (string field in fields)
                        row[field] = rows[0][field];
                }
            }
            catch (Exception)
            {

            }
        }

        public DataSet GetDetectDien_giai(DataTable tbl)
        {
            try
            {
                SqlConnection myConnection = GetConnection();
                // Unlike the item lookup, no column is excluded, so every ct31inv column present
                // in tbl is sent.
                string[] invFieldList = Sql.Schema.GetFieldList("ct31inv").Where(x => tbl.Columns.Contains(x)).ToArray();

                //Tạo bảng tạm ở dưới SQL để chứa DT
                string strSQLCreateTable = "SELECT " + string.Join(",", invFieldList) +
                    " INTO #ItemInvTmp FROM ct31inv WHERE 1 = 0";

                using (SqlCommand cmdComm = new SqlCommand(strSQLCreateTable, myConnection))
                {
                    cmdComm.CommandTimeout = 900000;
                    cmdComm.ExecuteNonQuery();
                }

                #region Đẩy data vào vào
                using (SqlBulkCopy bulk = new SqlBulkCopy(myConnection))
                {
                    bulk.BatchSize = 100;
                    bulk.BulkCopyTimeout = 9000000;
                    bulk.DestinationTableName = "#ItemInvTmp";

                    foreach (string fieldName in invFieldList)
                        bulk.ColumnMappings.Add(fieldName, fieldName);

                    bulk.WriteToServer(tbl);
                }
                #endregion

                SqlCommand comm = new SqlCommand("EXEC [dbo].[GetDetectInvDescription]", myConnection);
                SqlDataAdapter adapter = new SqlDataAdapter(comm);

                DataSet dsResult = new DataSet();
                adapter.Fill(dsResult);

                myConnection.Close();
                return dsResult;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Opens a new connection on each call, and the caller is responsible for closing it.
        /// </summary>
        private SqlConnection GetConnection()
        {
            SqlConnection myConnection = new SqlConnection(StartupBase.SysObj.M_ConnectString);
            myConnection.Open();
            return myConnection;
        }
    }
}
