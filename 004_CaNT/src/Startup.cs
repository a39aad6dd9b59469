/*
 * Runs a browse screen over the currency table and maps its function keys and toolbar buttons to
 * handlers for view, edit, insert, copy, print and delete. The handlers share static state:
 * currActionTask holds the requested action, currSqlTableKey the selected key and titleWindow the
 * dialog title. showWindow checks permission for currActionTask, then opens newForm in read-only
 * or editable mode. GetRow builds its query from that same shared state. The browse handlers do
 * nothing unless currActionTask is None, and Xoa puts it back to None when it finishes.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Windows;

using DalnoLio;
using ZalveMex;
using ZalsaNex;
using LorlaNor;
using GarviDor;
using EvbeVel;
using GarriLio;
using GarriLio.SM.FrameBrowse;

namespace CaNT
{
    public class StartUp : DalnoLio.StartupBase
    {
        /// <summary>
        /// Base table for edits and deletes; the print query reads from the view below instead.
        /// </summary>
        public static string sqlTableName = "dmnt";
        public static string sqlTableView = "v_dmnt";
        /// <summary>
        /// Key column name; GetRow splits it on ';' so several key columns can be listed, each
        /// paired by position with a value in currSqlTableKey.
        /// </summary>
        public static string SqlTableKey = "ma_nt";
        public static string SqlTableObjectName = "ten_nt";
       
        public static string TableName = "ngoại tệ";
        public static double M_So = 123.45;

        /// <summary>
        /// None means no action is in progress; every browse-side handler except print requires
        /// this before it starts another.
        /// </summary>
        public static ZalveMex.ActionTask currActionTask = ZalveMex.ActionTask.None;
        /// <summary>
        /// Key value(s) of the record being acted on, ';'-separated in the same order as
        /// SqlTableKey; not cleared by Them, but GetRow ignores it for Insert.
        /// </summary>
        public static string currSqlTableKey = string.Empty;
        public static string titleWindow = string.Empty;
        /// <summary>
        /// Set only by Extend_oBrowse_Command, marking that the form was reached from a lookup
        /// rather than from the browse.
        /// </summary>
        public static bool IsLoadFromLookUp = false;
        public static DataRow CommandInfo;
        public static FrameBrowse oBrowse;
        /// <summary>
        /// After a non-view dialog closes without cancel, the grid reloads positioned on this row,
        /// but only if it is non-null.
        /// </summary>
        public static DataRow LastEditRow = null;

        public override void Run()
        {
            StartupBase.Namespace = "CaNT";
            try
            {
                // Command info for the current menu supplies the window title ("bar" or "bar2")
                // and the report file used by In.
                CommandInfo = GarriLio.SysFunc.GetCommandInfo(StartupBase.Menu_Id);
                oBrowse = new FrameBrowse(sqlTableName);
                // Language "V" takes the title from "bar"; any other language takes it from
                // "bar2".
                oBrowse.frmBrw.Title =  GarriLio.SysFunc.Cat_Dau(StartupBase.M_LAN.Equals("V") ? CommandInfo["bar"].ToString() : CommandInfo["bar2"].ToString());
                TableName = StartupBase.M_LAN.Equals("V") ? "ngoại tệ" : "currency";

                // Key map: F2 view, F3 edit, F4 insert, Ctrl+F4 copy, F7 print, F8 delete; the
                // toolbar buttons below reach the same methods.
                oBrowse.F2 += new FrameBrowse.GridKeyUp_F2(oBrowse_F2);
                oBrowse.F3 += new FrameBrowse.GridKeyUp_F3(oBrowse_F3);
                oBrowse.F4 += new FrameBrowse.GridKeyUp_F4(oBrowse_F4);
                oBrowse.Ctrl_F4 += new FrameBrowse.GridKeyUp_Ctrl_F4(oBrowse_Ctrl_F4);
                oBrowse.F7 += new FrameBrowse.GridKeyUp_F7(oBrowse_F7);
                oBrowse.F8 += new FrameBrowse.GridKeyUp_F8(oBrowse_F8);

                // Handle toolbar
                oBrowse.frmBrw.ToolBar.Cm_Moi += new ListToolBar.Execute(ToolBar_Cm_Moi);

                oBrowse.frmBrw.ToolBar.Cm_Sua += new ListToolBar.Execute(ToolBar_Cm_Sua);

                oBrowse.frmBrw.ToolBar.Cm_Xoa += new ListToolBar.Execute(ToolBar_Cm_Xoa);

                oBrowse.frmBrw.ToolBar.Cm_Copy += new ListToolBar.Execute(ToolBar_Cm_Copy);

                oBrowse.frmBrw.ToolBar.Cm_In += new ListToolBar.Execute(ToolBar_Cm_In);

                oBrowse.frmBrw.LanguageID = "CaNT_1";
                // Blocks until the browse closes, so exceptions raised by handlers during the
                // dialog also reach the catch below.
                oBrowse.ShowDialog();
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex); 
            }
        }
        void oBrowse_Ctrl_F4(object sender, EventArgs e)
        {

            Copy();
        }
        void ToolBar_Cm_Copy()
        {
            Copy();
        }
        /// <summary>
        /// Copies the selected record: it keeps that record's key so the form can load it as the
        /// source, but shows the insert title.
        /// </summary>
        private void Copy()
        {
            if (currActionTask != ZalveMex.ActionTask.None) return;
            if (oBrowse.ActiveRecord == null) return;
            currActionTask = ZalveMex.ActionTask.Copy;
            currSqlTableKey = oBrowse.ActiveRecord.Cells[SqlTableKey].Value.ToString();
            titleWindow = StartupBase.M_LAN.Equals("V") ? "Thêm đồng tiền" : "Add new information exchange";
            showWindow();
        }
        void ToolBar_Cm_In()
        {
           In();
        }

        void ToolBar_Cm_Xoa()
        {
            Xoa();
        }

        void ToolBar_Cm_Sua()
        {
            Sua();
        }

        void ToolBar_Cm_Moi()
        {
            Them();
        }

        void oBrowse_F2(object sender, EventArgs e)
		{
			if (currActionTask != ZalveMex.ActionTask.None) return;
			if (oBrowse.ActiveRecord == null) return;
            currActionTask = ZalveMex.ActionTask.View;
            currSqlTableKey = oBrowse.ActiveRecord.Cells[SqlTableKey].Value.ToString();
            titleWindow = StartupBase.M_LAN.Equals("V") ? "Xem thông tin đồng tiền" : "View information exchange";
            showWindow();
		}

		void oBrowse_F3(object sender, EventArgs e)
		{
			Sua();
		}

		/// <summary>
		/// Edit needs a selected record because its key becomes currSqlTableKey for GetRow.
		/// </summary>
		void Sua()
		{
			if (currActionTask != ZalveMex.ActionTask.None) return;
			if (oBrowse.ActiveRecord == null) return;
            currActionTask = ZalveMex.ActionTask.Edit;
            currSqlTableKey = oBrowse.ActiveRecord.Cells[SqlTableKey].Value.ToString();
            titleWindow = StartupBase.M_LAN.Equals("V") ? "Sửa thông tin đồng tiền" : "Edit information exchange";
            showWindow();
		}

        void oBrowse_F4(object sender, EventArgs e)
        {
            Them();
        }

        /// <summary>
        /// Insert needs no selected record; GetRow returns an empty table for this action whatever
        /// key is stored.
        /// </summary>
        void Them()
        {
            if (currActionTask != ZalveMex.ActionTask.None) return;
            currActionTask = ZalveMex.ActionTask.Insert;
            titleWindow = StartupBase.M_LAN.Equals("V") ? "Thêm đồng tiền" : "Add new information exchange";
            showWindow();
        }

        void oBrowse_F7(object sender, EventArgs e)
        {
            In();
        }

        /// <summary>
        /// Selects the browse's configured columns from the view, then passes the grid's current
        /// data to DSCopyWithFilter into table "Table" before previewing with the menu's report
        /// file; it does not check or set currActionTask.
        /// </summary>
        void In()
        {
            SqlCommand cmd = new SqlCommand("select " + GarriLio.SysFunc.GetFieldFromStrBrowse(oBrowse.Listinfo["full_field"].ToString()) + " from " + sqlTableView);
            DataSet ds = Sql.ExcuteReader(cmd);
            ReportManager rp = new ReportManager(CommandInfo["rep_file"].ToString());

            GarriLio.SysFunc.DSCopyWithFilter(oBrowse.frmBrw.GetAllData(), ref ds, "Table");

            rp.Preview(ds);
        }

        void oBrowse_F8(object sender, EventArgs e)
        {
            Xoa();
        }

        /// <summary>
        /// The key is stored before the action is set because deleteRowByKey reads it through
        /// GetRow.
        /// </summary>
        void Xoa()
        {
            if (currActionTask != ZalveMex.ActionTask.None) return;
            if (oBrowse.ActiveRecord == null) return;
            currSqlTableKey = oBrowse.ActiveRecord.Cells[SqlTableKey].Value.ToString();
            currActionTask = ZalveMex.ActionTask.Delete;
            if (GarriLio.SysFunc.CheckPermission(currActionTask, StartupBase.Menu_Id) == true)
            {
                try
                {
                    // The procedure receives the table name and the key; a positive result allows
                    // deletion, and zero or less shows the "already has transactions" message.
                    SqlCommand cmd = new SqlCommand("exec dbo.CheckDeleteListId @ma_dm, @" + SqlTableKey );
                    cmd.Parameters.Add("@ma_dm", System.Data.SqlDbType.Char).Value = sqlTableName;
                    cmd.Parameters.Add("@" + SqlTableKey, System.Data.SqlDbType.Char).Value = currSqlTableKey;
                    // The cast assumes the procedure returns an int scalar.
                    int val = (int)Sql.ExcuteScalar(cmd);
                    if (val > 0)
                    {
                        if (ExMessageBox.Show(1060, "Có chắc chắn xóa không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                        {
                            deleteRowByKey(sqlTableName);
                        }
                    }
                    else
                    {
                        ExMessageBox.Show(1065, "Đã có phát sinh không được xóa!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }


                }
                catch (SqlException ex)
                {
                    ErrorLog.CatchMessage(ex);
                }
            }
            else
            {
                ExMessageBox.Show(1070, "Không có quyền xóa [" + TableName + "]!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            // Reached on every path (denied, refused, deleted or SQL error), so the browse is
            // unlocked and refreshed afterwards.
            currActionTask = ZalveMex.ActionTask.None;
			oBrowse.frmBrw.ReloadData();
        }

		/// <summary>
		/// GetRow runs with currActionTask set to Delete, so it filters by the stored key, not the
		/// Insert "1=0" case. The first matching row then supplies the key for deleting from this
		/// table and from "dmtgnt".
		/// </summary>
		private void deleteRowByKey(string tableName)
		{
			DataTable templateRow = GetRow(tableName);
			if (templateRow != null && templateRow.Rows.Count > 0)
			{
				ListFunc.deleteRowInDatabaseByKey(tableName, SqlTableKey, templateRow.Rows[0]);

				//Delete in dmtgnt
				ListFunc.deleteRowInDatabaseByKey("dmtgnt", SqlTableKey, templateRow.Rows[0]);
			}
		}

        /// <summary>
        /// Entry point for opening the form from outside the browse. It sets the action directly
        /// without the None guard, and permission is checked here and again inside showWindow.
        /// </summary>
        public void Extend_oBrowse_Command(ActionTask Mode, string Current_Ma_nt)
        {
            currActionTask = Mode;
            if (GarriLio.SysFunc.CheckPermission(currActionTask, StartupBase.Menu_Id) == true)
            {
                IsLoadFromLookUp = true;                
                switch (Mode)
                {
                    // Insert takes no key from the caller; Copy, Edit and View store Current_Ma_nt
                    // as the key.
                    case ZalveMex.ActionTask.Insert:
                        try
                        {
                            titleWindow = StartupBase.M_LAN.Equals("V") ? "Thêm thông tin ngoại tệ" : "Add new information exchange";
                            showWindow();
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.CatchMessage(ex);
                        }
                        break;
                    case ZalveMex.ActionTask.Copy:
                        try
                        {
                            currSqlTableKey = Current_Ma_nt;
                            titleWindow = StartupBase.M_LAN.Equals("V") ? "Thêm thông tin ngoại tệ" : "Add new information exchange";
                            showWindow();
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.CatchMessage(ex);
                        }
                        break;
                    case ZalveMex.ActionTask.Edit:
                        try
                        {
                            currSqlTableKey = Current_Ma_nt;
                            titleWindow = StartupBase.M_LAN.Equals("V") ? "Sửa thông tin ngoại tệ" : "Edit information exchange";
                            showWindow();
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.CatchMessage(ex);
                        }
                        break;
                    case ZalveMex.ActionTask.View:
                        try
                        {
                            currSqlTableKey = Current_Ma_nt;
                            titleWindow = StartupBase.M_LAN.Equals("V") ? "Xem thông tin ngoại tệ" : "View information exchange";
                            showWindow();
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.CatchMessage(ex);
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {


                ExMessageBox.Show(1075, "Không có quyền [" + titleWindow.ToLower() + "]!", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // Resetting to None on denial lets the browse handlers start new actions.
                currActionTask = ZalveMex.ActionTask.None;

            }
        }

        /// <summary>
        /// View opens the form read-only; Edit, Copy and Insert open it editable; other actions
        /// leave the form's own default.
        /// </summary>
        void showWindow()
        {


            if (GarriLio.SysFunc.CheckPermission(currActionTask, StartupBase.Menu_Id) == true)
            {
                newForm frm4 = new newForm();

                switch (currActionTask)
                {
                    case ZalveMex.ActionTask.View:
                        frm4.EnableEditMode(false);
                        break;
                    case ZalveMex.ActionTask.Edit:
                        frm4.EnableEditMode(true);
                        break;
                    case ZalveMex.ActionTask.Copy:
                        frm4.EnableEditMode(true);
                        break;
                    case ZalveMex.ActionTask.Insert:
                        frm4.EnableEditMode(true);
                        break;
                    default:
                        break;
                }

                frm4.ShowDialog();

                // View never reloads the grid; the oBrowse check covers calls through
                // Extend_oBrowse_Command when Run has not built the browse.
                if(currActionTask != ZalveMex.ActionTask.View)
                {
                    if (frm4.IsCancel == false)
                        if (LastEditRow != null)
						if (oBrowse != null)
							oBrowse.frmBrw.ReloadData(LastEditRow);
                }
            }
            else
            {
                ExMessageBox.Show(1080, "Không có quyền [" + titleWindow.ToLower() + "]!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                currActionTask = ZalveMex.ActionTask.None;
            }
        }

        public static DataTable GetRow( string sqlTableName)
        {
            DataTable dt = null;
            SqlCommand cmdSelect = new SqlCommand();
            try
            {
                string sqlSelect = "select *,@ma_nt0 as ma_nt0, @Type as read_num_type from " + sqlTableName + " where ";

                if (currActionTask == ActionTask.Insert)
                {
                    // "1=0" matches no rows, but the result still carries the table's columns for
                    // a new record.
                    sqlSelect += "1=0";
                }
                else
                {
                    DataTable fieldList = ListFunc.GetSqlTableFieldList(sqlTableName);
                    // values[ii] must exist for each key field, so currSqlTableKey needs at least
                    // as many ';' parts as SqlTableKey.
                    string[] values = currSqlTableKey.Split(';');
                    string[] fieldNames = SqlTableKey.Split(';');
                    string fieldName = string.Empty;
                    for (int ii = 0; ii < fieldNames.Count(); ii++)
                    {
                        fieldName = fieldNames[ii];
                        if (ii > 0) sqlSelect += " and";
                        // Looks up the column's declared type so each parameter gets the matching
                        // SqlDbType; rows[0] requires the key column to appear in the field list.
                        DataRow[] rows = fieldList.Select("name='" + fieldName + "'");
                        sqlSelect += " " + fieldName + "=@" + fieldName;
                        cmdSelect.Parameters.Add("@" + fieldName, ListFunc.GetSqlDBType(rows[0]["datatype"].ToString())).Value = values[ii];
                    }
                }

                cmdSelect.CommandText = sqlSelect;
                cmdSelect.Parameters.Add("@ma_nt0", System.Data.SqlDbType.Char, 3).Value = StartupBase.SysObj.GetOption("M_MA_NT0");
                cmdSelect.Parameters.Add("@Type", System.Data.SqlDbType.Char, 1).Value = StartupBase.SysObj.GetOption("M_READ_NUM");
                dt = Sql.ExcuteReader(cmdSelect).Tables[0];

                // Rows added later to this table, such as the empty Insert result, get the option
                // value without setting the column.
                dt.Columns["read_num_type"].DefaultValue = StartupBase.SysObj.GetOption("M_READ_NUM");
            }
            catch (SqlException ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            return dt;
        }

    }
}
