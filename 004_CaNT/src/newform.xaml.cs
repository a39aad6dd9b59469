/*
 * A WPF dialog for adding, copying, editing or viewing one record keyed by a currency code
 * (ma_nt), together with its Vietnamese and English number-to-words reading settings. The
 * constructor calls LoadData, which fills newDataTable according to StartUp.currActionTask, binds
 * it to gridMain and then runs LoadForm to size the text boxes. The Loaded handler then sets
 * focus, may lock the key box when editing, and applies the enable state of the end-point fields.
 * OK runs CheckValid and then saveForeignCurrency, which either updates the row by key or inserts
 * it plus a matching dmtgnt row. State is shared through StartUp's static members: currActionTask,
 * LastEditRow and M_So.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Controls;
using System.Data.SqlClient;
using DalnoLio;
using ZalveMex;
using GarviDor;
using GarriLio;
using Convert = System.Convert;
using Infragistics.Windows.Editors;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using EditMode = DalnoLio.EditModeBindingObject;
using ZalsaNex;
using LorlaNor;

namespace CaNT
{
    public partial class newForm : FormList
    {
        private DataTable newDataTable = new DataTable();
        /// <summary>
        /// Snapshot of the loaded table, taken only in Edit mode; it is the original row for the
        /// update by key and the reference for detecting a changed key. It stays null in the other
        /// modes.
        /// </summary>
        private DataTable OldRow = null;
        private DataTable TableFields = null;
        /// <summary>
        /// Taken from the "IsInEditMode" resource; btnDoc_Click reads numbers only while its
        /// IsEditMode is true.
        /// </summary>
        private EditMode FormInEditMode;
        /// <summary>
        /// Filled in newForm_Loaded from the first row's Vietnamese reading columns, with fallback
        /// text used when a value is null.
        /// </summary>
        string sBeginV, sPointV, sEndV, sEndPointV;
        int sDoc_vie;
        /// <summary>
        /// Filled in newForm_Loaded from the first row's English reading columns, in the same way
        /// as the Vietnamese set.
        /// </summary>
        string sBeginE, sPointE, sEndE, sEndPointE;
        int sDoc_eng;
        public newForm()
        {
            InitializeComponent();
            FormInEditMode = (EditMode)FindResource("IsInEditMode");
            // Stays true unless the dialog is only viewing; only OK sets it back to false, so
            // closing by Cancel or Escape leaves it true in every other mode.
            IsCancel = StartUp.currActionTask != ActionTask.View;

            if (StartUp.currActionTask == ActionTask.View)
                ConfirmGV.ButtonType = ButtonType.SaveSkip;
            // Must run after InitializeComponent, because it binds gridMain and sets MaxLength on
            // the named text boxes.
            LoadData();
        }

        #region Functions
        void LoadForm()
        {
            // TableFields must already be loaded; LoadData sets it immediately before calling this
            // method.
            txtma_nt.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "ma_nt");
            txtten_nt.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "ten_nt");
            txtten_nt2.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "ten_nt2");
            txtbegin1.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "begin1");
            txtpoint1.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "point1");
            txtendpoint1.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "endpoint1");
            txtend1.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "end1");
            txtbegin2.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "begin2");
            txtpoint2.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "point2");
            txtendpoint2.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "endpoint2");
            txtend2.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "end2");
            txtonly1.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "only1");
            txtonly2.MaxLength = ZalsaNex.ListFunc.GetLengthColumn(TableFields, "only2");

            Title = GarriLio.SysFunc.Cat_Dau(StartUp.titleWindow);
        }

        private void newForm_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty table, for example after GetRow threw in LoadData, leaves the form without
            // reading settings, focus handling or key locking.
            if (newDataTable.Rows.Count == 0) return;

            //define Vietnamese reading format
            sBeginV = newDataTable.Rows[0]["begin1"] == null ? "" : newDataTable.Rows[0]["begin1"].ToString(); ;
            sPointV = newDataTable.Rows[0]["point1"] == null ? "phẩy" : newDataTable.Rows[0]["point1"].ToString();
            sEndV = newDataTable.Rows[0]["end1"] == null ? "đồng" : newDataTable.Rows[0]["end1"].ToString();
            sEndPointV = newDataTable.Rows[0]["endpoint1"] == null ? "" : newDataTable.Rows[0]["endpoint1"].ToString();
            // doc_vie is 1 for rows created in Add mode (see LoadData).
            sDoc_vie = Convert.ToInt16(newDataTable.Rows[0]["doc_vie"]);

            //define English reading format
            sBeginE = newDataTable.Rows[0]["begin2"] == null ? "" : newDataTable.Rows[0]["begin2"].ToString();
            sPointE = newDataTable.Rows[0]["point2"] == null ? "And Cent(s)" : newDataTable.Rows[0]["point2"].ToString();
            sEndE = newDataTable.Rows[0]["end2"] == null ? "Only" : newDataTable.Rows[0]["end2"].ToString();
            sEndPointE = newDataTable.Rows[0]["endpoint2"] == null ? "" : newDataTable.Rows[0]["endpoint2"].ToString();
            sDoc_eng = Convert.ToInt16(newDataTable.Rows[0]["doc_eng"]);

            // Shows the sample number saved by a previous successful OK, so the preview number
            // carries over between openings.
            txtSo.Value = StartUp.M_So;

            // Finds the box by name built from the key column; for a key of ma_nt this looks for
            // txtma_nt.
            TextBox txtKey = GarriLio.SysFunc.FindChild<TextBox>(this, "txt" + StartUp.SqlTableKey);
            TextBox txtMasterName = GarriLio.SysFunc.FindChild<TextBox>(this, "txt" + StartUp.SqlTableObjectName);

            if (txtKey != null && StartUp.currActionTask != ActionTask.View)
            {
                txtKey.SelectAll();
                txtKey.Focus();
            }
            else
            {
                Debug.Write("Find child not found");
            }

            if (StartUp.currActionTask == ActionTask.Edit)
            {
                try
                {
                    // The parameter is named after the key column, so the command text and the
                    // second parameter must use the same name.
                    SqlCommand cmd = new SqlCommand("exec dbo.CheckDeleteListId @ma_dm, @" + StartUp.SqlTableKey);
                    cmd.Parameters.Add("@ma_dm", SqlDbType.Char).Value = StartUp.sqlTableName;
                    cmd.Parameters.Add("@" + StartUp.SqlTableKey, SqlDbType.Char).Value = StartUp.currSqlTableKey;

                    // Any failure here, including a scalar that is not an int, is caught below and
                    // leaves the key box editable.
                    int iCount = (int)Sql.ExcuteScalar(cmd);
                    // A count of zero or less makes the key read-only; a positive count leaves it
                    // editable. Either way, focus then moves to the name box.
                    if (iCount <= 0)
                    {
                        if (txtKey != null) txtKey.IsReadOnly = true;
                    }
                    if (txtMasterName != null)
                    {
                        txtMasterName.SelectAll();
                        txtMasterName.Focus();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog.CatchMessage(ex);
                }
            }

            if (StartUp.currActionTask != ActionTask.View)
            {
                // The LostFocus handlers are called directly, with a null event argument that they
                // never read, so the end-point fields start in the enabled or disabled state
                // implied by the loaded doc_vie and doc_eng values.
                txtdoc_vie_LostFocus(txtdoc_vie, null);
                txtdoc_eng_LostFocus(txtdoc_eng, null);
            }
        }

        void LoadData()
        {
            // Every case replaces newDataTable through StartUp.GetRow; if that throws, the empty
            // table created by the field initializer stays bound.
            switch (StartUp.currActionTask)
            {
                case ActionTask.Add:
                    try
                    {
                        newDataTable = StartUp.GetRow(StartUp.sqlTableView);
                        DataRow newRow = newDataTable.NewRow();
                        // New rows start with 1 in doc_vie, doc_eng and loai_tg;
                        // txtloai_tg_LostFocus restores the same default when the box is left
                        // blank.
                        newRow["doc_vie"] = 1;
                        newRow["doc_eng"] = 1;
                        newRow["loai_tg"] = 1;
                        newDataTable.Rows.Add(newRow);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;
                case ActionTask.Edit:
                    try
                    {
                        // Cleared first, so a cancelled edit leaves no row recorded as edited.
                        StartUp.LastEditRow = null;
                        newDataTable = StartUp.GetRow(StartUp.sqlTableView);
                        // The copy is taken before binding, so it keeps the values the user is
                        // about to change through the bound controls.
                        if (newDataTable.Rows.Count > 0)
                            OldRow = newDataTable.Copy();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;
                case ActionTask.View:
                    try
                    {
                        newDataTable = StartUp.GetRow(StartUp.sqlTableView);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;
                // Copy loads the existing row unchanged; on save it goes through the insert branch
                // because the task is not Edit.
                case ActionTask.Copy:
                    try
                    {
                        newDataTable = StartUp.GetRow(StartUp.sqlTableView);
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    break;
            }
            gridMain.DataContext = newDataTable;

            // Loaded after binding but before LoadForm, which reads column lengths from it.
            TableFields = ZalsaNex.ListFunc.GetSqlTableFieldList(StartUp.sqlTableName);
            LoadForm();
        }

        void saveForeignCurrency()
        {
            // Reset before the View check, so viewing also ends with no edited row recorded.
            StartUp.LastEditRow = null;
            if (StartUp.currActionTask == ActionTask.View) return;
            // Commits the bound edits inside the DataTable before the row values are stamped and
            // written.
            newDataTable.AcceptChanges();

            // Int32.Parse throws if user_id is not a number; nothing in this method catches it.
            int iUserID = Int32.Parse(StartupBase.SysObj.UserInfo.Rows[0]["user_id"].ToString());
            string sUserName = StartupBase.SysObj.UserInfo.Rows[0]["user_name"].ToString();

            //save search

            if (newDataTable.Columns.Contains("search"))
                GarriLio.SysFunc.SetStrSearch(StartUp.sqlTableName, ref newDataTable);

            // Only Edit updates; Add and Copy both insert.
            if (StartUp.currActionTask == ActionTask.Edit)
            {
                newDataTable.Rows[0]["date"] = DateTime.Now;
                newDataTable.Rows[0]["time"] = DateTime.Now.ToString("HH:mm:ss");
                newDataTable.Rows[0]["user_id"] = iUserID;
                newDataTable.Rows[0]["user_name"] = sUserName;

                // The original row supplies the key to match, so a changed key is still written to
                // the record that was opened. Without a snapshot no update is sent, but
                // LastEditRow is still set.
                if (OldRow != null)
                    ZalsaNex.ListFunc.updateRowInDatabaseByKey(StartUp.sqlTableName, StartUp.SqlTableKey, OldRow.Rows[0], newDataTable.Rows[0]);
                StartUp.LastEditRow = newDataTable.Select()[0];
            }
            else
            {
                //thêm nhật ký người sủa cuối
                newDataTable.Rows[0]["date"] = DateTime.Now;
                newDataTable.Rows[0]["time"] = DateTime.Now.ToString("HH:mm:ss");
                newDataTable.Rows[0]["user_id"] = iUserID;
                newDataTable.Rows[0]["user_name"] = sUserName;

                newDataTable.Rows[0]["date0"] = DateTime.Now; ;
                newDataTable.Rows[0]["time0"] = DateTime.Now.ToString("HH:mm:ss");
                newDataTable.Rows[0]["user_id0"] = iUserID;
                newDataTable.Rows[0]["user_name0"] = sUserName;

                ZalsaNex.ListFunc.inserRowInDataBase(StartUp.sqlTableName, newDataTable.Rows[0]);
                StartUp.LastEditRow = newDataTable.Select()[0];

                //Add thêm vào table "dmtgnt"
                SqlCommand cmd2 = new SqlCommand("select * from dmtgnt where 1=0");
                DataTable dt2 = Sql.ExcuteReader(cmd2).Tables[0];
                DataRow row2 = dt2.NewRow();
                row2["date"] = DateTime.Now.Date;
                row2["time"] = DateTime.Now.ToString("HH:mm:ss");
                row2["user_id"] = iUserID;
                row2["user_name"] = sUserName;

                row2["date0"] = DateTime.Now.Date;
                row2["time0"] = DateTime.Now.ToString("HH:mm:ss");
                row2["user_id0"] = iUserID;
                row2["user_name0"] = sUserName;

                row2["ma_nt"] = newDataTable.Rows[0]["ma_nt"];
                row2["ngay_ct"] = DateTime.Now.Date;
                // The new code gets a first rate of 1, dated today, in dmtgnt.
                row2["ty_gia"] = 1;

                dt2.Rows.Add(row2);
                ZalsaNex.ListFunc.inserRowInDataBase("dmtgnt", dt2.Rows[0]);
            }

        }

        #endregion


        #region Events

        private void btnDoc_Click(object sender, RoutedEventArgs e)
        {
            if (!FormInEditMode.IsEditMode) return;
            ReadNumber();
        }

        bool CheckValid()
        {
            // Each check also requires result to still be true, so only the first failure shows a
            // message, selects the first tab and takes focus.
            bool result = true;
            
            if (txtma_nt.Text.Trim() == string.Empty && result)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1035, "Chưa vào mã [" + StartUp.TableName + "]!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtma_nt.Focus();
                result = false;
            }
            if (txtma_nt.Text.Trim() != "" && result)
            {
                // An empty return means the code has none of the forbidden characters; otherwise
                // the returned characters are shown in the message.
                string result1 = GarriLio.SysFunc.CheckInValidCode(txtma_nt.Text.Trim());
                if (result1 != "" && result)
                {
                    TabInfor.SelectedIndex = 0;
                    ExMessageBox.Show(1040, "Mã không được chứa các ký tự [" + result1 + "] !", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    txtma_nt.SelectAll();
                    txtma_nt.Focus();
                    result = false;
                }

                if (result)
                {
                    try
                    {
                        bool checkExit = true;
                        // In Edit the duplicate lookup runs only when the key differs from the
                        // snapshot, so saving an unchanged key does not match itself.
                        if (StartUp.currActionTask == ActionTask.Edit && result)
                        {
                            checkExit = false;
                            if (OldRow.Rows[0][StartUp.SqlTableKey].ToString().Trim() != newDataTable.Rows[0][StartUp.SqlTableKey].ToString().Trim())
                                checkExit = true;

                        }
                        if (result && checkExit)
                        {
                            // Any existing dmnt row matching the entered code blocks the save.
                            SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM dmnt WHERE ma_nt LIKE @ma_nt");
                            cmd.Parameters.Add("@ma_nt", SqlDbType.Char).Value = txtma_nt.Text.Trim();

                            int iCount = (int)Sql.ExcuteScalar(cmd);
                            if (iCount > 0)
                            {
                                TabInfor.SelectedIndex = 0;
                                ExMessageBox.Show(1050, "Mã đã có!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                txtma_nt.SelectAll();
                                txtma_nt.Focus();
                                result = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                }
            }
            if (txtten_nt.Text.Trim() == string.Empty && result)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1055, "Chưa vào tên [" + StartUp.TableName + "]!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtten_nt.Focus();
                result = false;
            }

            // The Vietnamese and English currency words after the number are both required.
            if (txtend1.Text.Trim() == string.Empty && result)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1252, "Chưa vào cách đọc tên tiền ở phía sau số tiếng Việt!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtend1.Focus();
                result = false;
            }

            if (txtend2.Text.Trim() == string.Empty && result)
            {
                TabInfor.SelectedIndex = 0;
                ExMessageBox.Show(1255, "Chưa vào cách đọc tên tiền ở phía sau số tiếng Anh!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtend2.Focus();
                result = false;
            }
            return result;
        }

        public void EnableEditMode(bool isEditMode)
        {
            FormInEditMode.IsEditMode = isEditMode;
        }

        private void txtSo_TextChanged(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            // The text is read again after every change to the number.
            ReadNumber();
        }

        void ReadNumber()
        {
            //read number in display window
            Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(() =>
            {
                // No reading is produced while the code box is empty; both outputs keep their
                // previous text.
                if (!String.IsNullOrEmpty(txtma_nt.Text.Trim()))
                {
                    // "V" asks for the Vietnamese reading and "E" for the English one, each built
                    // from the bound rows, the code and the number in txtSo.
                    txtTV.Text = LorlaNor.DocSo.Read("V",
                        (gridMain.DataContext as DataTable).Rows,
                        txtma_nt.Text,
                        Convert.ToDouble(txtSo.nValue),
                        true);
                    txtEng.Text = LorlaNor.DocSo.Read("E",
                        (gridMain.DataContext as DataTable).Rows,
                        txtma_nt.Text,
                        Convert.ToDouble(txtSo.nValue),
                        true);
                }
            }
            ));
        }

        #endregion

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // Viewing saves nothing; OK only clears IsCancel and closes.
            if (StartUp.currActionTask == ActionTask.View)
            {
                IsCancel = false;
                Close();
                return;
            }
            // Blank reading fields are stored as 0 before validation and save.
            if (txtdoc_vie.Text.Trim() == "") txtdoc_vie.Value = 0;
            if (txtdoc_eng.Text.Trim() == "") txtdoc_eng.Value = 0;

            if (CheckValid())
            {
                saveForeignCurrency();

                // Stored so the next opening of the dialog shows the same sample number.
                StartUp.M_So = (double)txtSo.nValue;
                // Reset only after a successful save; if validation fails the dialog stays open in
                // its current mode.
                StartUp.currActionTask = ActionTask.None;
                IsCancel = false;
                Close();
            }
        }

        private void txtdoc_vie_LostFocus(object sender, RoutedEventArgs e)
        {
            // A blank box counts as 0. A value of 0 clears endpoint1, disables it and removes it
            // from the tab order; for example, the default of 1 keeps it editable.
            if (txtdoc_vie.Text.Trim() == "") txtdoc_vie.Value = 0;
            if (Convert.ToInt16(txtdoc_vie.Value) == 0)
            {
                txtendpoint1.Text = "";
                txtendpoint1.IsEnabled = false;
                txtendpoint1.IsTabStop = false;
            }
            else
            {
                txtendpoint1.IsEnabled = true;
                txtendpoint1.IsTabStop = true;
            }
        }

        private void txtdoc_eng_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same rule as doc_vie, applied to doc_eng and endpoint2.
            if (txtdoc_eng.Text.Trim() == "") txtdoc_eng.Value = 0;
            if (Convert.ToInt16(txtdoc_eng.Value) == 0)
            {
                txtendpoint2.Text = "";
                txtendpoint2.IsEnabled = false;
                txtendpoint2.IsTabStop = false;
            }
            else
            {
                txtendpoint2.IsEnabled = true;
                txtendpoint2.IsTabStop = true;
            }
        }

        private void txtma_nt_GotFocus(object sender, RoutedEventArgs e)
        {
            // Removes padding from the code when the box is entered, so the user edits the trimmed
            // text.
            txtma_nt.Text = txtma_nt.Text.Trim();
        }

        private void FormList_Closed(object sender, EventArgs e)
        {
            // Runs on every close, including Cancel and Escape, so no task mode carries over to
            // the next dialog.
            StartUp.currActionTask = ActionTask.None;
        }

        private void txtdoc_vie_GotFocus(object sender, RoutedEventArgs e)
        {
            txtdoc_vie.SelectAll();
        }

        private void txtdoc_eng_GotFocus(object sender, RoutedEventArgs e)
        {
            txtdoc_eng.SelectAll();
        }

        private void ConfirmGV_OnCancel(object sender, RoutedEventArgs e)
        {
            // Clears the recorded row before closing, the same as the Escape key.
            StartUp.LastEditRow = null;
            Close();
        }

        private void FormList_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Only a bare Escape closes the form; a modifier held with Escape is ignored.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Escape)
            {
                StartUp.LastEditRow = null;
                Close();
            }
        }

        private void txtSo_GotFocus(object sender, RoutedEventArgs e)
        {
            txtSo.SelectAll();
        }

        private void txtloai_tg_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtloai_tg.Text.Trim()))
            {
                // A blank box gets 1, the same default LoadData gives new rows.
                txtloai_tg.Value = 1;
            }
        }
    }
}
