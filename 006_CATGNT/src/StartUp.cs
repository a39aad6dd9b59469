/*
 * Runs a browse window over the dmtgnt table, keyed by ma_nt and ngay_ct, and routes its function
 * keys and toolbar buttons to view, add, edit, copy, delete and print actions. The public static
 * fields are state shared with newForm. currActionTask acts as a busy flag, currSqlTableKey holds
 * the selected row's key, titleWindow holds the window title, and LastEditTable holds the saved
 * row. View, add, edit and copy set that state, then showWindow checks permission and opens
 * newForm. The form reads the state in its Loaded handler and calls back into GetRow. Delete is
 * done here without a form, and every action resets currActionTask to None when it finishes.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using CATGNT;
using DalnoLio;
using ZalsaNex;
using ZalveMex;
using GarviDor;
using GarriLio;
using GarriLio.SM.FrameBrowse;
using System;

namespace CATGNT
{
    public class StartUp : StartupBase
    {
        public static string SqlTableName = "dmtgnt";
        public static string sqlTableView = "v_dmtgnt";
        /// <summary>
        /// Key field names separated by ';'. strKeyValue and GetRow split this and rely on
        /// position, with ma_nt at index 0 and ngay_ct at index 1, and GetRow also hard-codes those
        /// two parameter names.
        /// </summary>
        public static string SqlTableKey = "ma_nt;ngay_ct";
        public static string TableName = "tỷ giá";
        public static string TableName2 = "foreign exchange rate";
        public static DataRow CommandInfo;
        public static FrameBrowse oBrowse;
        /// <summary>
        /// None means idle. Each action except print returns early unless it is None, so only one
        /// form or delete runs at a time. newForm's Closed handler, the end of Xoa, or a refused
        /// permission in showWindow sets it back to None.
        /// </summary>
        public static ActionTask currActionTask = ActionTask.None;
        /// <summary>
        /// Built by strKeyValue as the ma_nt cell text, a ';', and then the ngay_ct cell text.
        /// </summary>
        public static string currSqlTableKey = string.Empty;
        public static string titleWindow = string.Empty;
        public static bool IsLoadFromLookUp = false;
        public static int M_User_Id = 1;
        public static string M_User_Name;
        /// <summary>
        /// newForm.saveCustomer sets this after a save, and the form's cancel, Escape and View
        /// paths clear it. showWindow moves the browse to its first row.
        /// </summary>
        public static DataTable LastEditTable = null;

        public override void Run()
        {
            Namespace = "CATGNT";
            try
            {
                // A user_id that does not parse as an int throws here, so the exception is logged
                // and the browse is never shown.
                M_User_Id = int.Parse(SysObj.UserInfo.Rows[0]["user_id"].ToString());
                M_User_Name = SysObj.UserInfo.Rows[0]["user_name"].ToString();
                oBrowse = new FrameBrowse(SqlTableName);
                CommandInfo = SysFunc.GetCommandInfo(Menu_Id);

                // Key and toolbar handlers share one method per action: F3 or Sua edits, F4 or Moi
                // adds, Ctrl+F4 or Copy copies, F7 or In prints, and F8 or Xoa deletes. F2 (view)
                // has no toolbar button.
                oBrowse.F2 += oBrowse_F2;
                oBrowse.F3 += oBrowse_F3;
                oBrowse.F4 += oBrowse_F4;
                oBrowse.Ctrl_F4 += oBrowse_Ctrl_F4;
                oBrowse.F7 += oBrowse_F7;
                oBrowse.F8 += oBrowse_F8;

                oBrowse.frmBrw.ToolBar.Cm_Moi += ToolBar_Cm_Moi;
                oBrowse.frmBrw.ToolBar.Cm_Sua += ToolBar_Cm_Sua;
                oBrowse.frmBrw.ToolBar.Cm_Xoa += ToolBar_Cm_Xoa;
                oBrowse.frmBrw.ToolBar.Cm_Copy += ToolBar_Cm_Copy;
                oBrowse.frmBrw.ToolBar.Cm_In += ToolBar_Cm_In;

                oBrowse.frmBrw.LanguageID = "CATGNT_2";
                // Uses the "bar" column when M_LAN is "V" and "bar2" otherwise, passed through
                // SysFunc.Cat_Dau.
                oBrowse.frmBrw.Title = M_LAN.Equals("V") ? SysFunc.Cat_Dau(CommandInfo["bar"].ToString()) : SysFunc.Cat_Dau(CommandInfo["bar2"].ToString());
                // Blocks until the browse closes, and every handler below runs during this call.
                oBrowse.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        private void oBrowse_Ctrl_F4(object sender, EventArgs e)
        {
            Copy();
        }

        private void ToolBar_Cm_Copy()
        {
            Copy();
        }

        private void ToolBar_Cm_Moi()
        {
            Them();
        }

        private void ToolBar_Cm_Sua()
        {
            Sua();
        }

        private void ToolBar_Cm_Xoa()
        {
            Xoa();
        }

        private void ToolBar_Cm_In()
        {
            In();
        }

        private void oBrowse_F2(object sender, EventArgs e)
        {
            if (currActionTask != ActionTask.None || oBrowse.ActiveRecord == null) return;
            currActionTask = ActionTask.View;
            currSqlTableKey = strKeyValue();
            titleWindow = M_LAN.Equals("V") ? "Xem thông tin " + TableName : "View " + TableName2 + " information";
            showWindow();
        }

        private void oBrowse_F3(object sender, EventArgs e)
        {
            Sua();
        }

        private void oBrowse_F4(object sender, EventArgs e)
        {
            Them();
        }

        private void oBrowse_F7(object sender, EventArgs e)
        {
            In();
        }

        private void oBrowse_F8(object sender, EventArgs e)
        {
            Xoa();
        }

        /// <summary>
        /// Adding needs no selected row, so ActiveRecord is not checked and currSqlTableKey is left
        /// unchanged. GetRow ignores it for Insert.
        /// </summary>
        private void Them()
        {
            if (currActionTask != ActionTask.None) return;
            currActionTask = ActionTask.Insert;
            titleWindow = M_LAN.Equals("V") ? "Thêm " + TableName : "Add new " + TableName2;
            showWindow();
        }

        private void Sua()
        {
            if (currActionTask != ActionTask.None || oBrowse.ActiveRecord == null) return;
            currActionTask = ActionTask.Update;
            currSqlTableKey = strKeyValue();
            titleWindow = M_LAN.Equals("V") ? "Sửa thông tin " + TableName : "Edit " + TableName2 + " information";
            showWindow();
        }

        /// <summary>
        /// Sets currActionTask to Delete before deleteRowByKey, because GetRow builds a keyed query
        /// only when the task is not Insert. The default button in the confirmation is No.
        /// </summary>
        private void Xoa()
        {
            if (currActionTask != ActionTask.None || oBrowse.ActiveRecord == null) return;
            currSqlTableKey = strKeyValue();
            currActionTask = ActionTask.Delete;
            if (SysFunc.CheckPermission(currActionTask, Menu_Id))
            {
                if (ExMessageBox.Show(1185, "Có chắc chắn xóa không?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                {
                    deleteRowByKey(SqlTableName);

                    oBrowse.frmBrw.ReloadData();
                    // If the deletion left the browse empty, it is reloaded at the row that sorts
                    // last by ma_nt and then ngay_ct in the table.
                    if (oBrowse.frmBrw.dt.Rows.Count == 0)
                    {
                        DataTable lastRow = GetLastRow(SqlTableName);
                        if (lastRow.Rows.Count > 0)
                        {
                            oBrowse.frmBrw.ReloadData(lastRow.Rows[0]);
                        }
                    }
                }
            }
            else ExMessageBox.Show(1190, "Không có quyền xóa!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            // No form opens for a delete, so the task is reset here on every path, whether the
            // delete was confirmed, declined or refused.
            currActionTask = ActionTask.None;
        }

        /// <summary>
        /// Same as Sua except for the task and an "add" title. newForm loads the selected row and
        /// saveCustomer then inserts it as a new record.
        /// </summary>
        private void Copy()
        {
            if (currActionTask != ActionTask.None || oBrowse.ActiveRecord == null) return;
            currActionTask = ActionTask.Copy;
            currSqlTableKey = strKeyValue();
            titleWindow = M_LAN.Equals("V") ? "Thêm " + TableName : "Add new " + TableName2;
            showWindow();
        }

        /// <summary>
        /// Reads the browse's field list from the view, sorted by ma_nt and ngay_ct. It passes the
        /// grid's current data and this dataset to SysFunc.DSCopyWithFilter for table 0, then
        /// previews them with the report file named in CommandInfo "rep_file".
        /// </summary>
        private void In()
        {
            SqlCommand select = new SqlCommand("select " + SysFunc.GetFieldFromStrBrowse(oBrowse.Listinfo["full_field"].ToString()) + " from " + sqlTableView);
            DataSet myDs = Sql.ExcuteReader(select);
            myDs.Tables[0].DefaultView.Sort = "ma_nt, ngay_ct";
            EvbeVel.ReportManager myReport = new EvbeVel.ReportManager(CommandInfo["rep_file"].ToString());
            SysFunc.DSCopyWithFilter(oBrowse.frmBrw.GetAllData(), ref myDs, 0);
            myReport.Preview(myDs);
        }

        /// <summary>
        /// Reads the active record's cells in SqlTableKey order and joins them with ';', with none
        /// after the last. For the two fields, step 0 appends the ma_nt text and ";", and step 1
        /// appends the ngay_ct text alone.
        /// </summary>
        private string strKeyValue()
        {
            string[] strKeyField = SqlTableKey.Split(';');
            string strKeyValue = string.Empty;
            string strValue = string.Empty;
            for (int i = 0; i < strKeyField.Count(); i++)
            {
                strValue = strKeyField[i];
                if (i == strKeyField.Count() - 1) strKeyValue += oBrowse.ActiveRecord.Cells[strValue].Value.ToString();
                else strKeyValue += oBrowse.ActiveRecord.Cells[strValue].Value.ToString() + ";";
            }
            return strKeyValue;
        }

        public void deleteRowByKey(string tableName)
        {
            // Reads the stored row first so ListFunc gets a DataRow carrying the key values. If
            // GetRow returns null or no rows, nothing is deleted.
            DataTable oldRow = GetRow(tableName);
            if (oldRow != null && oldRow.Rows.Count > 0)
            {
                ListFunc.deleteRowInDatabaseByKey(tableName, SqlTableKey, oldRow.Rows[0]);
            }
        }

        private void showWindow()
        {
            // The permission is checked for the current task. On success the form is editable for
            // every task except View.
            if (SysFunc.CheckPermission(currActionTask, Menu_Id))
            {
                newForm frm = new newForm();
                switch (currActionTask)
                {
                    case ActionTask.View:
                        frm.EnableEditMode(false);
                        break;
                    case ActionTask.Update:
                        frm.EnableEditMode(true);
                        break;
                    case ActionTask.Copy:
                        frm.EnableEditMode(true);
                        break;
                    case ActionTask.Insert:
                        frm.EnableEditMode(true);
                        break;
                }
                frm.ShowDialog();
                // newForm starts IsCancel as true for every task except View, and only its OK path
                // sets it to false. The grid moves to the saved row only after a successful save.
                if (!frm.IsCancel && LastEditTable != null && LastEditTable.Rows.Count > 0 && oBrowse != null)
                    oBrowse.frmBrw.ReloadData(LastEditTable.Rows[0]);
            }
            else
            {
                ExMessageBox.Show(1200, "Không có quyền [" + titleWindow.ToLower() + "]!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                // Without permission no form opens, so no Closed handler runs and the task must be
                // reset here.
                currActionTask = ActionTask.None;
            }
        }

        /// <summary>
        /// Loads one row by the current key. For Insert it adds "1=0" so the query returns just the
        /// empty schema, which the form fills with a new row. Returns null if a SqlException is
        /// logged; the form then fails on Rows, and deleteRowByKey deletes nothing.
        /// </summary>
        public static DataTable GetRow(string sqlTableName)
        {
            DataTable dataTable = null;
            SqlCommand sqlCommand = new SqlCommand();
            try
            {
                string sqlStr = "select * from " + sqlTableName + " where ";
                if (currActionTask == ActionTask.Insert)
                {
                    sqlStr = sqlStr + "1=0";
                }
                else
                {
                    DataTable fieldList = ListFunc.GetSqlTableFieldList(sqlTableName);
                    // Index 0 is the ma_nt value and index 1 is the ngay_ct text as shown in the
                    // grid.
                    object[] keyValue = currSqlTableKey.Split(';');
                    string[] strKeyField = SqlTableKey.Split(';');
                    // For the two key fields this builds "select * from <table> where ma_nt=@ma_nt
                    // and ngay_ct=@ngay_ct".
                    for (int j = 0; j < strKeyField.Count(); j++)
                    {
                        if (j > 0) sqlStr += " and";
                        DataRow[] array = fieldList.Select("name='" + strKeyField[j] + "'");
                        sqlStr = sqlStr + " " + strKeyField[j] + "=@" + strKeyField[j];
                    }

                    sqlCommand.Parameters.Add("@ma_nt", SqlDbType.Char, 16).Value = keyValue[0];
                    // The date text is parsed with Convert.ToDateTime using the current culture
                    // and sent as an 8-character yyyyMMdd string.
                    sqlCommand.Parameters.Add("@ngay_ct", SqlDbType.VarChar, 8).Value = string.Format("{0:yyyyMMdd}", Convert.ToDateTime(keyValue[1]));
                }
     
                sqlCommand.CommandText = sqlStr;
                dataTable = Sql.ExcuteReader(sqlCommand).Tables[0];
            }
            catch (SqlException ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            return dataTable;
        }

        /// <summary>
        /// Returns the single row that sorts last by ma_nt and then ngay_ct, an empty table if
        /// there are none, or null if a SqlException is logged.
        /// </summary>
        public static DataTable GetLastRow(string sqlTableName)
        {
            DataTable dataTable = null;
            try
            {
                string sqlStr = "select top 1 * from " + sqlTableName + " order by ma_nt DESC, ngay_ct DESC ";
                using (SqlCommand sqlCommand = new SqlCommand())
                {
                    sqlCommand.CommandText = sqlStr;
                    dataTable = Sql.ExcuteReader(sqlCommand).Tables[0];
                }
            }
            catch (SqlException ex)
            {
                ErrorLog.CatchMessage(ex);
            }

            return dataTable;
        }
    }
}
