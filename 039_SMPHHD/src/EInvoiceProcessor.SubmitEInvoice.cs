/*
 * Holds static helpers of the e-invoice processor. One merges two DataTables by stacking their
 * rows under the union of their columns. One asks stored procedures whether a voucher's allocation
 * blocks editing, depending on the current VoucherCode. One removes a record's rows from the first
 * two tables of a DataSet. The last runs ProcessEInvoice and, on failure, records the failed state
 * through Update_hddt. All of them read static class state such as VoucherCode, InvData.TablePH,
 * M_USER_ID and reUpdateNgayHT rather than receiving it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using EvleRia;
using FastEInvoiceService;
using DalnoLio;
using GarviDor;
namespace SMPHHD
{
    public partial class EInvoiceProcessor : StartupBase
    {
        #region Table Methods

        /// <summary>
        /// Builds a new table whose rows are da1's rows followed by da2's. Each cell is filled only
        /// where the source column name exists in the result.
        /// </summary>
        public static DataTable MergeDataTable(DataTable da1, DataTable da2)
        {
            DataTable da = new DataTable();
            DataTable tb = new DataTable();
            tb.Clear();
            tb.Columns.Add("name");
            tb.Columns.Add("type");

            for (int i = 0; i < da1.Columns.Count; i++)
            {
                string name = da1.Columns[i].ColumnName;
                string type = da1.Columns[i].DataType.ToString();
                DataRow drs = tb.NewRow();
                drs["name"] = name;
                drs["type"] = type;
                tb.Rows.Add(drs);
            }

            for (int i = 0; i < da2.Columns.Count; i++)
            {
                string name = da2.Columns[i].ColumnName;
                string type = da2.Columns[i].DataType.ToString();
                DataRow drs = tb.NewRow();
                drs["name"] = name;
                drs["type"] = type;
                tb.Rows.Add(drs);
            }
            DataView view = new DataView(tb);
            // Distinct is taken over name and type together, so a name seen with two types gives
            // two rows. Adding the second of these throws and is swallowed by the catch below, so
            // only one column with that name is kept.
            DataTable distinctValues = view.ToTable(true, "name", "type");
            for (int i = 0; i < distinctValues.Rows.Count; i++)
            {
                try { da.Columns.Add(distinctValues.Rows[i]["name"].ToString(), Type.GetType(distinctValues.Rows[i]["type"].ToString())); }
                catch (Exception) { }
            }
            // Every row is created empty up front so both copy loops can index directly. For
            // example, with 3 rows in da1 and 2 in da2, five rows are made and da2's rows land at
            // indices 3 and 4.
            for (int i = 0; i < da1.Rows.Count + da2.Rows.Count; i++)
            {
                DataRow dr = da.NewRow();
                da.Rows.Add(dr);
            }
            try
            {
                // da1's rows need no type check because the column types come from da1's own pairs
                // where they won, but any thrown assignment ends this whole loop.
                for (int i = 0; i < da1.Rows.Count; i++)
                {
                    foreach (DataColumn col in da1.Columns)
                    {
                        foreach (DataColumn de in da.Columns)
                            if (col.ColumnName.Equals(de.ColumnName))
                                da.Rows[i][col.ColumnName] = da1.Rows[i][col.ColumnName];
                    }
                }
            }
            catch (Exception) { }
            try
            {
                for (int i = 0; i < da2.Rows.Count; i++)
                {
                    foreach (DataColumn col in da2.Columns)
                    {
                        foreach (DataColumn de in da.Columns)
                            if (col.ColumnName.Equals(de.ColumnName))
                            {
                                // When types match, the value is copied as is. A string target
                                // gets the value's text, and a decimal target gets a direct
                                // assignment attempt. Any other mismatch leaves the cell DBNull.
                                if (col.DataType.ToString() == de.DataType.ToString())
                                    da.Rows[i + da1.Rows.Count][col.ColumnName] = da2.Rows[i][col.ColumnName];
                                else
                                {
                                    if (de.DataType.ToString() == "System.String")
                                        da.Rows[i + da1.Rows.Count][col.ColumnName] = da2.Rows[i][col.ColumnName].ToString();
                                    else if (de.DataType.ToString() == "System.Decimal")
                                    {
                                        // The inner catch lets a value that cannot become a
                                        // decimal leave just that cell empty instead of stopping
                                        // the loop.
                                        try { da.Rows[i + da1.Rows.Count][col.ColumnName] = da2.Rows[i][col.ColumnName]; }
                                        catch (Exception) { }
                                    }
                                }
                            }

                    }
                }
            }
            catch (Exception) { }
            return da;
        }
        #endregion
        #region Check PhanBo
        /// <summary>
        /// Kiem ta PHan bo
        /// </summary>
        /// <param name="stt_rec">Key value of table</param>
        /// <returns>>0: khong PB, </returns>
        public static int CheckPhanBo(string stt_rec)
        {
            // Stays 0 when the voucher code appears in neither list, so such vouchers always
            // report no allocation.
            int _rt = 0;
            string _mact = VoucherCode;
            string _vt = "PN1;PN9;HD9;PN2;PN6;HD1;HD2;PC1;BN1;PT1;BC1;PNG;PNA;PNB;PNC;HDM;HDA;HDB;HDX;PXF;PNF;HD5";
            string _tt = "HD3;HD4;PN9;HD9;PC1;BN1;PT1;BC1;PXF";
            #region Kiễm tra phân bổ
            // string.Contains is a substring test on the semicolon-joined list, not an exact match
            // against one code.
            if (_vt.Contains(_mact))
            {
                SqlCommand sqlQuery = new SqlCommand("exec [dbo].[CheckEditVoucher] @stt_rec");
                sqlQuery.Parameters.Add("@stt_rec", SqlDbType.Char, 11).Value = stt_rec;
                // The cast requires the procedure's first column to come back as an int. A null or
                // other type throws here.
                _rt = (Int32)Sql.ExcuteScalar(sqlQuery);
            }
            // The second procedure runs only when the first was skipped or returned 0. Codes in
            // both lists, such as PN9 or PC1, can reach both checks.
            if (_tt.Contains(_mact) && _rt == 0)
            {
                SqlCommand sqlQuery = new SqlCommand("exec [dbo].[CheckEditVouchertt] @stt_rec");
                sqlQuery.Parameters.Add("@stt_rec", SqlDbType.Char, 11).Value = stt_rec;
                _rt = (Int32)Sql.ExcuteScalar(sqlQuery);
            }
            #endregion
            return _rt;
        }
        #endregion
        #region Global           
        /// <summary>
        /// Remove PH rows from frame
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="stt_rec"></param>
        private static void DropRowFromFrame(DataSet ds, string stt_rec)
        {
            try
            {
                int i;
                // Only tables 0 and 1 are touched, and any missing table or select error is logged
                // rather than thrown.
                if (ds.Tables[0].DefaultView.Count > 0)
                {
                    // Select returns an array snapshot, so removing its rows one by one does not
                    // disturb the loop.
                    DataRow[] dr = ds.Tables[0].Select("stt_rec='" + stt_rec + "'");
                    for (i = 0; i < dr.Length; i++)
                        ds.Tables[0].Rows.Remove(dr[i]);
                }
                if (ds.Tables[1].DefaultView.Count > 0)
                {
                    DataRow[] dr = ds.Tables[1].Select("stt_rec='" + stt_rec + "'");
                    for (i = 0; i < dr.Length; i++)
                        ds.Tables[1].Rows.Remove(dr[i]);
                }
            }
            catch (Exception ex) { ErrorLog.CatchMessage(ex); }
        }
        #endregion
        #region Hoa don dien tu
        /// <summary>
        /// ProcessEInvoice reports its outcome through the out flag. The fallback update runs only
        /// on failure, for partner 4, with reUpdateNgayHT set to 1.
        /// </summary>
        private static void SubmitEInvoice(string stt_rec, int st, X509Certificate2 chung_thuc = null)
        {
            bool isSuccess;
            ProcessEInvoice(stt_rec, st, chung_thuc, out isSuccess);
            if (!isSuccess && EvleRia.EInfo.Partner == 4 && reUpdateNgayHT == 1)
            {
                SqlCommand cm = new SqlCommand();
                cm.CommandText = "Update_hddt";
                cm.CommandType = CommandType.StoredProcedure;
                cm.Parameters.Add("@Ma_ct", SqlDbType.VarChar).Value = VoucherCode;
                // The form, serial, number and invoice date are sent blank with isNotSuccess set,
                // so the stored procedure records a failed issue instead of invoice numbers.
                cm.Parameters.Add("@mau_hddt", SqlDbType.VarChar).Value = "";
                cm.Parameters.Add("@so_seri_hddt", SqlDbType.VarChar).Value = "";
                cm.Parameters.Add("@so_ct_hddt", SqlDbType.VarChar).Value = "";
                cm.Parameters.Add("@update_ngay_ht", SqlDbType.Int).Value = reUpdateNgayHT;
                // The issue date is sent as eight-digit year-month-day text.
                cm.Parameters.Add("@ngay_ph_hddt", SqlDbType.VarChar).Value = M_DATE_PH_HDDT.ToString("yyyyMMdd");
                // The record key comes from the first header row of InvData, not from the stt_rec
                // argument.
                cm.Parameters.Add("@Stt_rec", SqlDbType.VarChar).Value = InvData.TablePH.Rows[0]["stt_rec"].ToString().Trim();
                cm.Parameters.Add("@Sl_in", SqlDbType.Int).Value = 1;
                cm.Parameters.Add("@user_id", SqlDbType.Int).Value = M_USER_ID;
                cm.Parameters.Add("@tinh_trang_hddt", SqlDbType.Int).Value = 1;
                cm.Parameters.Add("@ma_ncc", SqlDbType.Int).Value = EvleRia.EInfo.Partner;
                cm.Parameters.Add("@ngay_hddt", SqlDbType.VarChar).Value = "";
                cm.Parameters.Add("@isNotSuccess", SqlDbType.Bit).Value = 1;
                // @drd_hddt is added only when the header table has that column. It reads the
                // default view's first row, sending 1 for text "1" and 0 otherwise.
                if (InvData.TablePH.Columns.Contains("drd_hddt"))
                    cm.Parameters.Add("@drd_hddt", SqlDbType.Bit).Value = InvData.TablePH.DefaultView[0]["drd_hddt"].ToString().Trim() == "1" ? 1 : 0;

                Sql.ExcuteNonQuery(cm);
            }
        }
        #endregion
    }
}
