/*
 * Modal form that shows or edits one exchange-rate row and is driven entirely by StartUp's static
 * state. On load it reads the task and the selected key, fetches the row from the view through
 * StartUp.GetRow, or an empty schema with one new row for Insert, and binds it to gridMain. OK
 * runs validateInput and then saveCustomer, which stamps audit fields and updates the record by
 * its old key or inserts it. saveCustomer then sets StartUp.LastEditTable so StartUp.showWindow
 * can reload the browse at that row. Cancel and Escape clear LastEditTable before closing, and
 * Closed resets the task to None.
 */
using CATGNT;
using Infragistics.Windows.Controls;
using Infragistics.Windows.Editors;
using DalnoLio;
using ZalsaNex;
using ZalveMex;
using GarviDor;
using GarriLio;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CATGNT
{
    public partial class newForm : FormList
    {
        /// <summary>
        /// Object fetched from the "IsInEditMode" resource. StartUp calls EnableEditMode after
        /// construction and before ShowDialog to switch the form between read-only and editable.
        /// </summary>
        private EditModeBindingObject FormInEditMode;
        /// <summary>
        /// Filled in Loaded from StartUp.currSqlTableKey: [0] is ma_nt and [1] is the ngay_ct text.
        /// </summary>
        private string[] OldKeyValue = new string[2];
        private string strOldMant = string.Empty;
        private string strOldNgayct = string.Empty;
        private DataTable tempDatatable = new DataTable();
        /// <summary>
        /// For Update, a snapshot of the row as loaded, because bindings change tempDatatable's
        /// row. updateRowInDatabaseByKey receives it as the old row. It stays null for every other
        /// task, and for Update when nothing was found.
        /// </summary>
        private DataTable OldRow = null;

        public newForm()
        {
            InitializeComponent();

            FormInEditMode = (EditModeBindingObject)this.FindResource("IsInEditMode");
            // For edits the form counts as cancelled unless OK succeeds. View starts as not
            // cancelled.
            IsCancel = StartUp.currActionTask != ActionTask.View ;
            if (StartUp.currActionTask == ActionTask.View) ConfirmGV.ButtonType = 1;
        }

        public void EnableEditMode(bool isEditMode)
        {
            FormInEditMode.IsEditMode = isEditMode;
        }

        private void newForm_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = SysFunc.Cat_Dau(StartUp.titleWindow);
            OldKeyValue = StartUp.currSqlTableKey.Split(';');

            switch (StartUp.currActionTask)
            {
                case ActionTask.Insert:
                    try
                    {
                        // The task is Insert, so GetRow returns only the schema. One row with
                        // ty_gia 0 is added so the bound controls have a row to edit.
                        tempDatatable = StartUp.GetRow(StartUp.sqlTableView);
                        DataRow row = tempDatatable.NewRow();
                        row["ty_gia"] = 0;
                        tempDatatable.Rows.Add(row);
                        // Focus is queued at Background priority so it runs after the dispatcher's
                        // higher-priority work for the load, such as layout.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                        {
                            txtma_nt.SetFocus();
                        }));
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;

                case ActionTask.Update:
                    try
                    {
                        tempDatatable = StartUp.GetRow(StartUp.sqlTableView);
                        if (tempDatatable.Rows.Count > 0) OldRow = tempDatatable.Copy();
                        // The old key lets validateInput skip the duplicate check when neither
                        // ma_nt nor ngay_ct was changed.
                        strOldMant = OldKeyValue[0];
                        strOldNgayct = OldKeyValue[1];
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                        {
                            txtma_nt.SetFocus();
                        }));
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;

                case ActionTask.View:
                    // For View, IsCancel is false from the start, so clearing this stops
                    // showWindow from reloading the browse after a View closes.
                    StartUp.LastEditTable = null;
                    tempDatatable = StartUp.GetRow(StartUp.sqlTableView);
                    ConfirmGV.ButtonType = 1;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                    {
                        ConfirmGV.pnlButton.btnOk.Focus();
                    }));

                    break;

                case ActionTask.Copy:
                    try
                    {
                        // The old key is stored but not used to skip the duplicate check for Copy.
                        // The copied row must get a new ma_nt or date to pass validateInput, and
                        // saveCustomer then inserts it.
                        tempDatatable = StartUp.GetRow(StartUp.sqlTableView);
                        strOldMant = OldKeyValue[0];
                        strOldNgayct = OldKeyValue[1];
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                        {
                            txtma_nt.SetFocus();
                        }));
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;
            }

            gridMain.DataContext = tempDatatable;
            // The rate's display format comes from Sys.Option.M_IP_TY_GIA.
            txtty_gia.Format = Sys.Option.M_IP_TY_GIA;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: empty ma_nt, a ma_nt lookup that
        /// fails, an unset date, an invalid date, then an empty rate. Each failure selects tab 0,
        /// shows a message and focuses the field. A duplicate-key query runs only after all of
        /// these pass.
        /// </summary>
        public bool validateInput()
        {
            bool bValidate = true;
            if (txtma_nt.Text.Trim() == string.Empty && bValidate)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1150, "Mã ngoại tệ không hợp lệ!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                txtma_nt.IsFocus = true;
                return false;
            }
            if (bValidate)
            {
                if (!txtma_nt.CheckLostFocus())
                {
                    TabInfor.SelectedIndex = 0;
                    ExMessageBox.Show(1155, "Mã ngoại tệ không hợp lệ!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    txtma_nt.IsFocus = true;
                    bValidate = false;
                }
            }
            if (bValidate && txtngay_ct.dValue == default(DateTime))
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1160, "Ngày tỷ giá không hợp lệ!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                txtngay_ct.Focus();
                bValidate = false;
            }
            if (bValidate && !txtngay_ct.IsValueValid)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1165, "Ngày tỷ giá không hợp lệ!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                txtngay_ct.Focus();
                txtngay_ct.SelectAll();
                bValidate = false;
            }
            if ((txtty_gia.Text.Trim() == string.Empty) && bValidate)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1170, "Tỷ giá không hợp lệ!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                txtty_gia.Focus();
                bValidate = false;
            }

            if (bValidate == true)
            {
                bool sf_Test = true;
                if (StartUp.currActionTask == ActionTask.Update)
                {
                    // For Update, an unchanged key means the only match is the record itself. For
                    // example, editing only ty_gia skips the query, while changing the date runs
                    // it.
                    if (strOldMant.Trim().Equals(txtma_nt.Text.Trim())
                        && Convert.ToDateTime(strOldNgayct.Trim()).Equals(Convert.ToDateTime(txtngay_ct.Text.Trim())))
                    {
                        sf_Test = false;
                    }
                }
                if (sf_Test)
                {
                    SqlCommand command = new SqlCommand();
                    command.CommandType = CommandType.Text;
                    // Queries the base table, comparing ngay_ct with the date part of the entered
                    // date. Any count above 0 rejects the key.
                    command.CommandText = "select count(1) from dmtgnt Where ma_nt = @ma_nt and ngay_ct = @ngay_ct";
                    command.Parameters.Add("@ma_nt", SqlDbType.VarChar).Value = txtma_nt.Text.Trim();
                    command.Parameters.Add("@ngay_ct", SqlDbType.DateTime).Value = txtngay_ct.dValue.Date;
                    int count = int.Parse(Sql.ExcuteScalar(command).ToString());
                    if (count > 0)
                    {
                        ExMessageBox.Show(1175, "Mã đã có!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                        bValidate = false;
                    }
                }
            }
            return bValidate;
        }

        /// <summary>
        /// Clears LastEditTable first and sets it again only after the database write returns. Any
        /// logged exception therefore leaves it null, and ConfirmGridView_OnOk keeps the form open.
        /// </summary>
        public void saveCustomer()
        {
            try
            {
                string time = string.Format("{0:hh:mm:ss}", DateTime.Now);
                StartUp.LastEditTable = null;
                if (StartUp.currActionTask == ActionTask.View) return;
                // The "search" column is filled only when the loaded row has one.
                if (tempDatatable.Columns.Contains("search")) SysFunc.SetStrSearch(StartUp.SqlTableName, ref tempDatatable);
                if (StartUp.currActionTask == ActionTask.Update)
                {
                    tempDatatable.Rows[0]["date"] = System.DateTime.Now.Date;
                    tempDatatable.Rows[0].SetField("time", time);
                    tempDatatable.Rows[0].SetField("user_id", StartUp.M_User_Id);
                    tempDatatable.Rows[0].SetField("user_name", StartUp.M_User_Name);

                    if (OldRow != null) ListFunc.updateRowInDatabaseByKey(StartUp.SqlTableName, StartUp.SqlTableKey, OldRow.Rows[0], tempDatatable.Rows[0]);

                    StartUp.LastEditTable = tempDatatable;
                }

                else
                {
                    tempDatatable.Rows[0]["date"] = System.DateTime.Now.Date;
                    tempDatatable.Rows[0].SetField("time", time);
                    tempDatatable.Rows[0].SetField("user_id", StartUp.M_User_Id);
                    tempDatatable.Rows[0].SetField("user_name", StartUp.M_User_Name);

                    tempDatatable.Rows[0]["date0"] = System.DateTime.Now.Date;
                    tempDatatable.Rows[0].SetField("time0", time);
                    tempDatatable.Rows[0].SetField("user_id0", StartUp.M_User_Id);
                    tempDatatable.Rows[0].SetField("user_name0", StartUp.M_User_Name);


                    ListFunc.inserRowInDataBase(StartUp.SqlTableName, tempDatatable.Rows[0]);

                    StartUp.LastEditTable = tempDatatable;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // View saves nothing and closes as not cancelled. LastEditTable was cleared in Loaded,
            // so the browse does not reload.
            if (StartUp.currActionTask == ActionTask.View)
            {
                IsCancel = false;
                this.Close();
                return;
            }
            if (!validateInput()) return;
            saveCustomer();
            // A failed validation or save returns before this point, leaving the form open with
            // the task still active so the user can retry or cancel.
            if (StartUp.LastEditTable == null) return;

            StartUp.currActionTask = ActionTask.None;
            IsCancel = false;
            this.Close();
        }

        /// <summary>
        /// This and ConfirmGV_OnCancel both clear the saved row and close without changing
        /// IsCancel, which is still true for edits.
        /// </summary>
        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {
            StartUp.LastEditTable = null;
            this.Close();
        }

        /// <summary>
        /// The lookup's result row fills the name from ten_nt when M_LAN is "V" and ten_nt2
        /// otherwise. Outside View, choosing the M_MA_NT0 currency fixes the rate at 1 and locks
        /// it, and any other code unlocks it.
        /// </summary>
        private void txtma_nt_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (txtma_nt.RowResult == null) return;
            txtten_nt.Text = StartupBase.M_LAN.Equals("V") ? txtma_nt.RowResult["ten_nt"].ToString() : txtma_nt.RowResult["ten_nt2"].ToString();
            if (StartUp.currActionTask == ActionTask.View) return;
            if (txtma_nt.Text.Equals(StartupBase.M_MA_NT0))
            {
                txtty_gia.Value = 1;
                txtty_gia.IsReadOnly = true;
            }
            else
            {
                txtty_gia.IsReadOnly = false;
            }
        }

        private void FormList_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Escape with no modifier keys acts like cancel.
            if (Keyboard.Modifiers == ModifierKeys.None)
                if (e.Key == Key.Escape)
                {
                    StartUp.LastEditTable = null;
                    this.Close();
                }
        }

        private void FormList_Closed(object sender, EventArgs e)
        {
            // Runs on every way of closing, so StartUp's actions can start again afterwards.
            StartUp.currActionTask = ActionTask.None;
        }

        private void ConfirmGV_OnCancel(object sender, RoutedEventArgs e)
        {
            StartUp.LastEditTable = null;
            this.Close();
        }
    }
}
