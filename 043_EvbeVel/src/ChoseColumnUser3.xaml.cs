/*
 * Shows the filter columns stored for one filter id in a grid, lets the user tick which are
 * available, saves the choice and gives the caller a refreshed table. Loading fills grdSelectTable
 * from LoadAdvFilter3. OK replaces the filter's showable rows in advFilter3 with the grid rows,
 * re-reads them and copies operators and values across from tb. Restore resets the flags and then
 * runs the OK path, and F3 opens ChoseColumnWin3 to change the column set. The caller must set tb
 * before these actions and reads tb and IsChange after closing.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter.Events;
using GarviDor;
using GarriLio;
using System.Windows.Controls;
using DalnoLio;

namespace EvbeVel
{
    /// <summary>
    /// Interaction logic for ChoseColumnUser3.xaml
    /// </summary>
    public partial class ChoseColumnUser3 : DalnoLio.Form
    {
        /// <summary>
        /// Set only in the Loaded handler, and only when filterID is non-empty;
        /// CreateAvailableCommand builds its command from this text.
        /// </summary>
        private string SQL_getAvailable = "";

        private CodeValueBindingObject Voucher_Lan0;

        /// <summary>
        /// Filter rows supplied by the caller, holding column_id, table_name, ma_pt, pheptoan,
        /// giatri1 and giatri2; OK replaces it with the rebuilt table.
        /// </summary>
        public DataTable tb;

        public DataTable xam2table;

        /// <summary>
        /// The grid's data source, edited in place through the grid and copied when OK writes it
        /// back.
        /// </summary>
        public DataTable grdSelectTable;

        public ChoseColumnWin3 choseColWin;
        public string tableList = "";
        public string filterID = "";
        /// <summary>
        /// Set true only by the OK handler and false by Cancel, so the caller can tell which one
        /// closed the form.
        /// </summary>
        public bool IsChange = false;

        public Infragistics.Windows.DataPresenter.XamDataGrid grdSelectField;
        public static readonly DependencyProperty tableNameProperty = DependencyProperty.Register("tableName", typeof(string), typeof(ChoseColumnUser3), new UIPropertyMetadata(""));
        public string tableName
        {
            get { return (string)GetValue(tableNameProperty); }
            set { SetValue(tableNameProperty, value); }
        }
        public static readonly DependencyProperty ParentWinProperty = DependencyProperty.Register("ParentWin", typeof(Window), typeof(ChoseColumnUser3), new UIPropertyMetadata(null));
        public Window ParentWin
        {
            get { return (Window)GetValue(ParentWinProperty); }
            set { SetValue(ParentWinProperty, value); }
        }
        public ChoseColumnUser3()
        {
            InitializeComponent();
        }
        public ChoseColumnUser3(String _filterID, String _tableList)
        {
            this.InitializeComponent();

            // In the designer the constructor returns before storing the ids, so no database work
            // is set up there.
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            this.filterID = _filterID;
            this.tableList = _tableList;
        }

        /// <summary>
        /// A new command is built on each call, and a null filterID is sent as an empty string.
        /// </summary>
        private System.Data.SqlClient.SqlCommand CreateAvailableCommand()
        {
            System.Data.SqlClient.SqlCommand sqa = new System.Data.SqlClient.SqlCommand(SQL_getAvailable);
            sqa.Parameters.Add("@Id", System.Data.SqlDbType.VarChar).Value = filterID ?? "";
            return sqa;
        }

        private void ControlDetailFilterWin_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            Voucher_Lan0 = (CodeValueBindingObject)FindResource("Voucher_Lan0");
            // True when the interface language is "V".
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            if (!string.IsNullOrEmpty(filterID))
            {

                choseColWin = new ChoseColumnWin3(filterID, tableList);
                grdSelectField = GrdSelectField;
                choseColWin.dt = xam2table;
                SQL_getAvailable = "EXEC LoadAdvFilter3 @Id";
                System.Data.SqlClient.SqlCommand sqa = CreateAvailableCommand();

                // Only the first result set of the procedure is used as the grid source.
                grdSelectTable = Sql.ExcuteReader(sqa).Tables[0];
                GrdSelectField.DataSource = grdSelectTable.DefaultView;
            }
        }

        private void Form_Unloaded(object sender, RoutedEventArgs e)
        {
            BindingOperations.ClearAllBindings(this);
        }
        private void btnNhan_Click(object sender, RoutedEventArgs e)
        {
            // Works on a copy, so stamping filter_id and captions does not change the rows shown
            // in the grid.
            DataTable chanTable = grdSelectTable.Copy();
            for (int i = 0; i < chanTable.Rows.Count; i++)
            {
                chanTable.Rows[i]["filter_id"] = filterID;

            }
            if (chanTable.Columns.Contains("caption_tmp"))
            {
                foreach (DataRow row in chanTable.Rows)
                {
                    // A non-blank caption_tmp overrides the caption, e.g. " " is ignored while
                    // "Total" replaces it.
                    if (!string.IsNullOrEmpty(row["caption_tmp"].ToString().Trim()))
                        row["caption"] = row["caption_tmp"];
                }
            }

            System.Data.SqlClient.SqlCommand comdelete = new System.Data.SqlClient.SqlCommand(); ;
            // Deleting first and bulk-inserting afterwards replaces the filter's showable rows;
            // rows with showable=0 are left as they are.
            string delete = "Delete from advFilter3 where filter_id = @filter_id and showable=1";
            comdelete.CommandText = delete;
            comdelete.Parameters.Add("@filter_id", System.Data.SqlDbType.VarChar).Value = filterID ?? "";
            Sql.ExcuteNonQuery(comdelete);
            // Builds a name-to-same-name column map, e.g. fields filter_id and caption give
            // "filter_id=filter_id;caption=caption".
            string[] changeColumns = Sql.Schema.GetFieldList("advFilter3").Select(x => string.Format("{0}={0}", x)).ToArray();
            string changeTable = string.Join(";", changeColumns);
            Sql.ExcuteBulkCopy("advFilter3", chanTable, changeTable);

            DataTable tableResult = Sql.ExcuteReader(CreateAvailableCommand()).Tables[0];
            tableResult.Columns.Add("giatri1");
            tableResult.Columns.Add("giatri2");
            for (int i = 0; i < tableResult.Rows.Count; i++)
            {
                DataRow row = tableResult.Rows[i];
                // The first tb row with the same column_id and the same table_name, ignoring case,
                // wins (for example "DmVt" matches "dmvt"). Rows without a match keep empty
                // giatri1 and giatri2.
                for (int j = 0; j < tb.Rows.Count; j++)
                {
                    DataRow rowInTb = tb.Rows[j];
                    if (rowInTb["column_id"].Equals(row["column_id"]) && rowInTb["table_name"].ToString().ToLower().Equals(row["table_name"].ToString().ToLower()))
                    {
                        row["giatri1"] = rowInTb["giatri1"];
                        row["giatri2"] = rowInTb["giatri2"];
                        break;
                    }
                }
            }
            tb = tableResult;
            // For any language other than "V", the display text comes from the caption2 and
            // ten_pt2 columns.
            if (!DalnoLio.StartupBase.M_LAN.Equals("V"))
            {
                foreach (DataRow row in tb.Rows)
                {
                    row["caption"] = row["caption2"];
                    row["pheptoan"] = row["ten_pt2"];

                }
            }

            IsChange = true;
            this.Close();
        }
        private void btnHuy_Click(object sender, RoutedEventArgs e)
        {
            IsChange = false;
            this.Close();
        }
        private void btnPhucHoi_Click(object sender, RoutedEventArgs e)
        {
            System.Data.SqlClient.SqlCommand com = new System.Data.SqlClient.SqlCommand();
            // Puts both flags back to each row's defaultshow value for this filter.
            com.CommandText = "update advFilter3 set available = defaultshow,showable = defaultshow where filter_id = @filter_id";
            com.Parameters.Add("@filter_id", System.Data.SqlDbType.VarChar).Value = filterID ?? "";
            Sql.ExcuteReader(com);
            System.Data.SqlClient.SqlCommand sqa = CreateAvailableCommand();
            DataTable tableResult = Sql.ExcuteReader(sqa).Tables[0];
            tableResult.Columns.Add("giatri1");
            tableResult.Columns.Add("giatri2");
            for (int i = 0; i < tableResult.Rows.Count; i++)
            {
                DataRow row = tableResult.Rows[i];
                for (int j = 0; j < tb.Rows.Count; j++)
                {
                    DataRow rowInTb = tb.Rows[j];
                    if (rowInTb["column_id"].Equals(row["column_id"]) && rowInTb["table_name"].ToString().ToLower().Equals(row["table_name"].ToString().ToLower()))
                    {
                        row["ma_pt"] = rowInTb["ma_pt"];
                        row["pheptoan"] = rowInTb["pheptoan"];
                        row["giatri1"] = rowInTb["giatri1"];
                        row["giatri2"] = rowInTb["giatri2"];
                        break;
                    }
                }
            }
            // tb now holds the reset rows with the carried-over values, and the OK call at the end
            // of this method rebuilds it again.
            tb = tableResult.Copy();
            System.Data.SqlClient.SqlCommand sq2 = new System.Data.SqlClient.SqlCommand("EXEC LoadAdvFilter3 @Id");
            sq2.Parameters.Add("@Id", System.Data.SqlDbType.VarChar).Value = filterID;
            grdSelectTable = Sql.ExcuteReader(sq2).Tables[0];
            if (!DalnoLio.StartupBase.M_LAN.Equals("V"))
            {
                foreach (DataRow row in tb.Rows)
                {
                    row["caption"] = row["caption2"];
                    row["pheptoan"] = row["ten_pt2"];

                }
            }
            GrdSelectField.DataSource = grdSelectTable.DefaultView;

            // Runs the OK path to save the reset grid, refresh tb and close the form; the handler
            // does not use its arguments.
            btnNhan_Click(null, null);
        }

        /// <summary>
        /// Calls UpdateAndGetColumnAdvFilter3 with IsDelete set, and returns the full column list
        /// that the chooser window edits.
        /// </summary>
        DataTable GetFullFilter3()
        {
            System.Data.SqlClient.SqlCommand sqa = new System.Data.SqlClient.SqlCommand();
            sqa.CommandText = "UpdateAndGetColumnAdvFilter3";
            sqa.Parameters.Add("@filter_id", System.Data.SqlDbType.VarChar).Value = filterID;
            sqa.Parameters.Add("@table_List", System.Data.SqlDbType.VarChar).Value = tableList;
            sqa.Parameters.Add("@IsDelete", System.Data.SqlDbType.Bit).Value = true;
            sqa.CommandType = System.Data.CommandType.StoredProcedure;

            DataSet ds = Sql.ExcuteReader(sqa);
            return ds.Tables[0];
        }
        private void GrdSelectField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.F3))
            {
                if (!string.IsNullOrEmpty(filterID))
                {

                    choseColWin = null;
                    choseColWin = new ChoseColumnWin3(filterID, tableList);
                    choseColWin.dt = GetFullFilter3();
                    choseColWin.ShowDialog();
                    // isOK is read only after ShowDialog returns, once the chooser has closed.
                    if (choseColWin.isOK)
                    {
                        DataTable colTable = tb.Copy();
                        DataTable dataTable = Sql.ExcuteReader(CreateAvailableCommand()).Tables[0];
                        // The copy is taken before the giatri columns are added, so the grid
                        // source never receives them.
                        grdSelectTable = dataTable.Copy();
                        dataTable.Columns.Add("giatri1");
                        dataTable.Columns.Add("giatri2");
                        foreach (DataRow row in dataTable.Rows)
                        {
                            foreach (DataRow rowcol in colTable.Rows)
                            {
                                // Rows are matched on trimmed column_id text only, without
                                // comparing table_name as the OK path does.
                                if (row["column_id"].ToString().Trim().Equals(rowcol["column_id"].ToString().Trim()))
                                {
                                    row["ma_pt"] = rowcol["ma_pt"];
                                    row["pheptoan"] = rowcol["pheptoan"];
                                    row["giatri1"] = rowcol["giatri1"];
                                    row["giatri2"] = rowcol["giatri2"];
                                    break;
                                }
                            }
                        }

                        GrdSelectField.DataSource = grdSelectTable.DefaultView;

                    }
                    else
                    {
                        // When the chooser is cancelled, edits made to its table are undone.
                        if (choseColWin.dt != null) choseColWin.dt.RejectChanges();
                    }
                    this.Focus();
                }
            }
            // Uses the current keyboard state rather than e.Key, so Ctrl+A ticks every row
            // whenever both keys are held during a key event.
            if (Keyboard.IsKeyDown(Key.A) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                for (int j = 0; j < grdSelectTable.Rows.Count; j++)
                    grdSelectTable.Rows[j]["available"] = true.ToString();

                if (GrdSelectField.ActiveRecord != null && GrdSelectField.ActiveRecord.Index > 0)
                {
                    // Moving off the active record and back makes the grid redraw the changed
                    // checkboxes. On the first record there is no previous record, so this is skipped.
                    GrdSelectField.ActiveRecord = GrdSelectField.Records[GrdSelectField.ActiveRecord.Index - 1];
                    GrdSelectField.ActiveRecord = GrdSelectField.Records[GrdSelectField.ActiveRecord.Index + 1];
                }
            }
            if (Keyboard.IsKeyDown(Key.U) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                // Unticks every row, mirroring Ctrl+A.
                for (int j = 0; j < grdSelectTable.Rows.Count; j++)
                    grdSelectTable.Rows[j]["available"] = false.ToString();
                if (GrdSelectField.ActiveRecord != null && GrdSelectField.ActiveRecord.Index > 0)
                {
                    // The same redraw step as for Ctrl+A.
                    GrdSelectField.ActiveRecord = GrdSelectField.Records[GrdSelectField.ActiveRecord.Index - 1];
                    GrdSelectField.ActiveRecord = GrdSelectField.Records[GrdSelectField.ActiveRecord.Index + 1];
                }

            }
        }


        /// <summary>
        /// Sends every key pressed anywhere in the form to the grid handler, so F3, Ctrl+A and
        /// Ctrl+U work without the grid having focus.
        /// </summary>
        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            GrdSelectField_KeyDown(GrdSelectField, e);
        }


    }
}
