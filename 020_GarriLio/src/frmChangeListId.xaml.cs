/*
 * Runs a dialog that changes the code of one entry in a list to a new code. On OK the new code is
 * checked in this order: it must differ from the old one, must not be blank and must pass
 * SysFunc.CheckInValidCode. If the code already exists, the user must confirm and
 * dbo.CompareCodeWithUOM must return zero. If it is new, dbo.CheckLong must return no rows. Only
 * then does dbo.ChangeListId run. After that, if the caller has set oBrowse, the edit is logged
 * and the browse grid is reloaded with the renamed record.
 */
using DalnoLio;
using ZalsaNex;
using Smdmlog4;
using SysLib;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GarriLio
{
    /// <summary>
    /// thay đổi mã danh mục
    /// </summary>
    public partial class frmChangeListId : Form
    {
        public string ListId;
        /// <summary>
        /// Code being replaced; it is compared trimmed on OK and sent untrimmed to
        /// CompareCodeWithUOM and ChangeListId.
        /// </summary>
        public string OldValue;

        /// <summary>
        /// Title shown by Form_Loaded; it can be overridden by the first extra constructor
        /// argument.
        /// </summary>
        public string title_ = "Đổi mã danh mục";
        public string lbl_Name = "";

        /// <summary>
        /// Optional browse grid; when it is null, OK skips both logging and reload.
        /// </summary>
        public SM.FrameBrowse.FrameBrowse oBrowse = null;
        public DataRow oldRow = null;
        /// <summary>
        /// thay đổi mã danh mục
        /// </summary>
        public frmChangeListId(SysObject SysObj, string ListId, string OldValue, params string[] TitleAndName)
        {
            this.ListId = ListId;
            this.OldValue = OldValue;
            if (TitleAndName.Length > 0) this.title_ = TitleAndName[0].Trim();
            if (TitleAndName.Length > 1) this.lbl_Name = TitleAndName[1].Trim();
            InitializeComponent();
        }
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // Both sides are trimmed, so an old value of "A01 " and a typed value of " A01" count
            // as equal. This check comes before the blank check.
            if (this.OldValue.Trim() == this.txtNewValue.Text.Trim())
            {
                ExMessageBox.Show(-450, "Mã mới không được trùng với mã cũ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.txtNewValue.SelectAll();
                this.txtNewValue.Focus();
            }
            else if (this.txtNewValue.Text.Trim() == "")
            {
                ExMessageBox.Show(-455, "Chưa vào mã mới!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.txtNewValue.Focus();
            }
            else
            {
                // An empty result means the code is accepted. Otherwise the result holds the
                // offending characters, which are shown inside brackets in the message.
                string s = SysFunc.CheckInValidCode(this.txtNewValue.Text.Trim());

                if (s != "")
                {
                    ExMessageBox.Show(-456, "Mã không được chứa các ký tự [" + s + "]!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    this.txtNewValue.SelectAll();
                    this.txtNewValue.Focus();
                }
                else
                {
                    SqlCommand oCmd = new SqlCommand("exec dbo.CheckExistListId @ma_dm, @value");
                    oCmd.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
                    oCmd.Parameters.Add("@value", SqlDbType.Char).Value = this.txtNewValue.Text.Trim();
                    // The scalar is unboxed straight to int, so the procedure must return an
                    // integer. A count above zero sends control to the existing-code branch.
                    int intRowCount = (int)Sql.ExcuteScalar(oCmd);
                    if (intRowCount > 0)
                    {
                        // The default answer is No, so pressing Enter keeps the dialog open with
                        // the text selected.
                        if (ExMessageBox.Show(-460, "Mã mới trùng với mã đã có trong danh mục, có tiếp tục đổi không?",
                                                 MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        {
                            this.txtNewValue.SelectAll();
                            this.txtNewValue.Focus();
                        }
                        else
                        {
                            // This check runs only when the new code already exists. A count above
                            // zero blocks the change and the user stays in the dialog.
                            SqlCommand oCmd3 = new SqlCommand("exec dbo.CompareCodeWithUOM @ma_dm, @oldvalue, @newvalue");
                            oCmd3.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
                            oCmd3.Parameters.Add("@oldvalue", SqlDbType.Char).Value = this.OldValue;
                            oCmd3.Parameters.Add("@newvalue", SqlDbType.Char).Value = this.txtNewValue.Text.Trim();
                            int intRowCount3 = (int)Sql.ExcuteScalar(oCmd3);
                            if (intRowCount3 > 0)
                            {
                                ExMessageBox.Show(-8010, "Mã mới có đơn vị tính hoặc hệ số khác với mã cũ",
                                                 MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                this.txtNewValue.SelectAll();
                                this.txtNewValue.Focus();
                            }
                            else
                            {

                                SqlCommand oCmd2 = new SqlCommand("exec dbo.ChangeListId @ma_dm, @oldvalue, @newvalue");
                                oCmd2.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
                                oCmd2.Parameters.Add("@oldvalue", SqlDbType.Char).Value = this.OldValue;
                                oCmd2.Parameters.Add("@newvalue", SqlDbType.Char).Value = this.txtNewValue.Text.Trim();
                                Sql.ExcuteNonQuery(oCmd2);
                                // Both flags are set only after ChangeListId has run, so a thrown
                                // SQL error leaves them unchanged.
                                IsCancel = false;
                                this.DialogResult = true;
                                if (oBrowse != null)
                                {
                                    try
                                    {
                                        DataRow oldRow = null;
                                        DataRow newRow = null;
                                        // The active grid row is copied into two detached rows
                                        // made with NewRow, so the grid's own row is not edited.
                                        // Only the copy for the new state gets the new code, and
                                        // it gets the untrimmed text.
                                        DataRow oRow = (oBrowse.ActiveRecord.DataItem as DataRowView).Row;
                                        if (oRow != null)
                                        {
                                            oldRow = oRow.Table.NewRow();
                                            newRow = oRow.Table.NewRow();
                                            oldRow.ItemArray = oRow.ItemArray;
                                            newRow.ItemArray = oRow.ItemArray;
                                            LogInfo logInfo = LogInfo.GetItem(ListId);
                                            // A log entry is written only when LogInfo names a
                                            // code field and the grid table has that column. Any
                                            // exception during logging is discarded, so the reload
                                            // below still runs.
                                            if (!string.IsNullOrEmpty(logInfo.CodeField))
                                            {
                                                if (newRow.Table.Columns.Contains(logInfo.CodeField))
                                                {
                                                    newRow[logInfo.CodeField] = this.txtNewValue.Text;
                                                    Dmlog.WriteF6(logInfo, oldRow, newRow);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                    // The reload receives the record fetched by the new code,
                                    // which is null if GetRecordChangeListId finds nothing.
                                    oBrowse.frmBrw.ReloadData(GetRecordChangeListId());
                                }
                            }
                        }
                    }
                    else
                    {
                        // This branch handles a new code that does not exist yet. Note the
                        // parameter order here is new value before old value, and the old value is
                        // trimmed, unlike in the other calls.
                        SqlCommand oCmd1 = new SqlCommand("exec dbo.CheckLong @ma_dm, @newvalue, @oldvalue");
                        oCmd1.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
                        oCmd1.Parameters.Add("@newvalue", SqlDbType.Char).Value = this.txtNewValue.Text.Trim();
                        oCmd1.Parameters.Add("@oldvalue", SqlDbType.Char).Value = this.OldValue.Trim();
                        DataTable longTb = Sql.ExcuteReader(oCmd1).Tables[0];
                        // Any returned row blocks the change.
                        if (longTb.Rows.Count > 0)
                        {
                            ExMessageBox.Show(-465, "Mã không được lồng nhau!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            this.txtNewValue.SelectAll();
                            this.txtNewValue.Focus();
                        }
                        else
                        {
                            // This mirrors the commit and refresh steps of the existing-code
                            // branch, without the unit-of-measure check.
                            SqlCommand oCmd2 = new SqlCommand("exec dbo.ChangeListId @ma_dm, @oldvalue, @newvalue");
                            oCmd2.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
                            oCmd2.Parameters.Add("@oldvalue", SqlDbType.Char).Value = this.OldValue;
                            oCmd2.Parameters.Add("@newvalue", SqlDbType.Char).Value = this.txtNewValue.Text.Trim();
                            Sql.ExcuteNonQuery(oCmd2);
                            IsCancel = false;
                            this.DialogResult = true;
                            if (oBrowse != null)
                            {
                                try
                                {
                                    DataRow oldRow = null;
                                    DataRow newRow = null;
                                    DataRow oRow = (oBrowse.ActiveRecord.DataItem as DataRowView).Row;
                                    if (oRow != null)
                                    {
                                        oldRow = oRow.Table.NewRow();
                                        newRow = oRow.Table.NewRow();
                                        oldRow.ItemArray = oRow.ItemArray;
                                        newRow.ItemArray = oRow.ItemArray;
                                        LogInfo logInfo = LogInfo.GetItem(ListId);
                                        if (!String.IsNullOrEmpty(logInfo.CodeField))
                                        {
                                            if (newRow.Table.Columns.Contains(logInfo.CodeField))
                                            {
                                                newRow[logInfo.CodeField] = this.txtNewValue.Text;
                                                Dmlog.WriteF6(logInfo, oldRow, newRow);
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                                oBrowse.frmBrw.ReloadData(GetRecordChangeListId());
                            }

                        }
                    }
                }
            }
        }

        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {
            // Cancel only sets DialogResult to false; nothing is written to the database.
            this.DialogResult = false;
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // The title passes through SysFunc.Cat_Dau. Both label controls show the same trimmed
            // name.
            this.Title = SysFunc.Cat_Dau(title_);
            this.lblName.Text = this.lblName2.Text = lbl_Name.Trim();
            this.txtNewValue.Focus();
            // This reads the name of the list's key column from dmdm. Rows[0] assumes ListId has a
            // row there; otherwise an exception is thrown while loading.
            SqlCommand oCmd = new SqlCommand("select [value] as tablekey from dmdm where ma_dm=@ma_dm");
            oCmd.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
            DataTable dTable = Sql.ExcuteReader(oCmd).Tables[0];
            DataTable listInfo = ListFunc.GetSqlTableFieldList(this.ListId);
            // The text box's MaxLength is set to the defined length of that key column, so the
            // typed code cannot exceed the column width.
            this.txtNewValue.MaxLength = ListFunc.GetLengthColumn(listInfo, dTable.Rows[0]["tablekey"].ToString().Trim());


        }
        /// <summary>
        /// Fetches the renamed record so the browse grid can refresh. It returns the first row of
        /// the first result table, or null if there are no tables or no rows.
        /// </summary>
        private DataRow GetRecordChangeListId()
        {
            DataRow oRow = null;
            SqlCommand oCmd = new SqlCommand("exec GetRecordChangeListId @ma_dm, @newvalue");
            oCmd.Parameters.Add("@ma_dm", SqlDbType.Char).Value = this.ListId;
            oCmd.Parameters.Add("@newvalue", SqlDbType.Char).Value = this.txtNewValue.Text.Trim();
            DataSet dataSet = Sql.ExcuteReader(oCmd);
            if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0) oRow = dataSet.Tables[0].Select()[0];
            return oRow;
        }

    }
}
