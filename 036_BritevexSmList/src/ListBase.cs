/*
 * Wraps a FrameBrowse grid over one database table and maps its F2–F8 key presses to virtual hooks
 * for view, edit, new, copy, change, print and delete. Each handler except F7 returns early unless
 * Mode is None, sets Mode while its hook runs, then sets it back to None. Handlers that act on a
 * row first call GetCurrentRecord, which copies the active record's ColumnKey cell into Key; hooks
 * then use Key, or CurrentRow, which queries the table by that key. TableName and ColumnKey must
 * be set before InitializationFrameBrowse, and Show runs OptionSetting before opening the browser
 * modally.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

using LorlaNor.SM.FrameBrowse;
using LorlaNor;
using System.Windows;
using Britevex.Windows.Controls;
using SmReport;


namespace Britevex.SmList
{
    public class ListBase
    {
        #region Variable
        protected FrameBrowse _browser = null;
        private string _tableName;
        private string _viewName;
        private string _columnKey;
        private string _key;

        /// <summary>
        /// Taken from the running WPF Application when each instance is created; stays null when
        /// Application.Current is not an ApplicationBase.
        /// </summary>
        protected SysLib.SysObject _sysObj = Application.Current is ApplicationBase ? (Application.Current as ApplicationBase).SysObject : null;
        /// <summary>
        /// None means idle; the handlers check it so that a key press during a running action is
        /// ignored.
        /// </summary>
        protected ZalveMex.ActionTask Mode = ZalveMex.ActionTask.None;

        #endregion


        #region Constructor
        public ListBase()
        {
            

        }
        #endregion

        #region Method

        protected virtual void InitializationFrameBrowse()
        {
            // The browser is built from TableName, so TableName must be assigned before this call.
            _browser = new FrameBrowse(_sysObj, TableName);

            
            _browser.F2 += new FrameBrowse.GridKeyUp_F2(Browser_F2);
            _browser.F3 += new FrameBrowse.GridKeyUp_F3(Browser_F3);
            _browser.F4 += new FrameBrowse.GridKeyUp_F4(Browser_F4);
            _browser.F5 += new FrameBrowse.GridKeyUp_F5(Browser_F5);
            _browser.F6 += new FrameBrowse.GridKeyUp_F6(Browser_F6);
            _browser.F7 += new FrameBrowse.GridKeyUp_F7(Browser_F7);
            _browser.F8 += new FrameBrowse.GridKeyUp_F8(Browser_F8);
        }

        private void Browser_F2(object sender, EventArgs e)
        {
            // Ignored while another action runs, and also when no row is active.
            if (Mode != ZalveMex.ActionTask.None) return;

            if (!GetCurrentRecord()) return;
            Mode = ZalveMex.ActionTask.View;
            
            OnView();

            // Reset only after OnView returns; if the hook throws, Mode stays View and later
            // guarded key presses are ignored.
            Mode = ZalveMex.ActionTask.None;

        }

        private void Browser_F3(object sender, EventArgs e)
        {
            if (Mode != ZalveMex.ActionTask.None) return;

            if (!GetCurrentRecord()) return;
            Mode = ZalveMex.ActionTask.Edit;

            OnEdit();
            Mode = ZalveMex.ActionTask.None;
        }

        private void Browser_F4(object sender, EventArgs e)
        {
            if (Mode != ZalveMex.ActionTask.None) return;

            Mode = ZalveMex.ActionTask.New;

            OnNew();

            Mode = ZalveMex.ActionTask.None;
        }

        private void Browser_F5(object sender, EventArgs e)
        {
            if (Mode != ZalveMex.ActionTask.None) return;
            

            // With no active row this falls back to OnNew, and Mode still reads Copy during that
            // call.
            Mode = ZalveMex.ActionTask.Copy;


            if (GetCurrentRecord())
                OnCopy();
            else
                OnNew();

            Mode = ZalveMex.ActionTask.None;
        }

        private void Browser_F6(object sender, EventArgs e)
        {
            if (Mode != ZalveMex.ActionTask.None) return;
            if (!GetCurrentRecord()) return;
            
            Mode = ZalveMex.ActionTask.Change;

            OnChange();
            Mode = ZalveMex.ActionTask.None;

        }

        private void Browser_F7(object sender, EventArgs e)
        {
            // Unlike the other handlers, F7 does not check Mode and needs no active row.
            Mode = ZalveMex.ActionTask.Print;
            
           
            OnPrint();
            Mode = ZalveMex.ActionTask.None;
        }

        private void Browser_F8(object sender, EventArgs e)
        {

            if (Mode != ZalveMex.ActionTask.None) return;

            if (!GetCurrentRecord()) return;

            Mode = ZalveMex.ActionTask.Delete;
           
            OnDelete();

            Mode = ZalveMex.ActionTask.None;
        }

        /// <summary>
        /// Returns false when the grid has no active record; otherwise it stores the ColumnKey cell
        /// as text, e.g. ColumnKey "code" with cell value 42 gives Key "42".
        /// </summary>
        bool GetCurrentRecord()
        {
            Infragistics.Windows.DataPresenter.DataRecord activeDR = _browser.ActiveRecord;
            if (activeDR != null)
            {

                Key = activeDR.Cells[ColumnKey].Value.ToString();
                return true;
            }
            return false;
        }

        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        public string ViewName
        {
            get { return _viewName; }
            set { _viewName = value; }
        }

        public string ColumnKey
        {
            get { return _columnKey; }
            set { _columnKey = value; }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public CommandInfo CommandInfo
        {
            get { return Application.Current is ApplicationBase ? (Application.Current as ApplicationBase).CommandInfo : null; }
        }

        public DataTable CurrentRow
        {
            get
            {
                if (GetCurrentRecord())
                {
                    SqlCommand cmdSql = new SqlCommand("select * from " + TableName + " where " + ColumnKey + " = @key");
                    cmdSql.Parameters.AddWithValue("@key", Key);
                    DataSet ds = _sysObj.ExcuteReader(cmdSql);
                    if (ds.Tables.Count > 0)
                        return ds.Tables[0];
                }
                return null;
            }
        }
        public virtual void OnView()
        {
            Debug.WriteLine("OnView");
        }

        public virtual void OnEdit()
        {
            Debug.WriteLine("OnEdit");
        }

        public virtual void OnNew()
        {
            Debug.WriteLine("OnNew");
        }
        public virtual void OnCopy()
        {
            Debug.WriteLine("OnCopy");
        }

        public virtual void OnChange()
        {
            Debug.WriteLine("OnChange");
        }

        public virtual void OnPrint()
        {
            // The column list is taken from the browser's "full_field" list info and the rows from
            // ViewName, so ViewName must be set; the whole result goes to the report preview.
            SqlCommand cmdSql = new SqlCommand("select "+ SysFunc.GetFieldFromStrBrowse(_browser.Listinfo["full_field"].ToString())
                + " from " + ViewName);
            Print(_sysObj.ExcuteReader(cmdSql));
        }

        public virtual void OnDelete()
        {
            Debug.WriteLine("OnDelete");
            // The default delete goes through DeleteRowByKey, which uses the Key set by the F8
            // handler.
            DeleteRowByKey();
        }

        protected void DeleteRowByKey()
        {
            // Does nothing when no record is active; the grid reloads only when the library call
            // returns 1.
            if (_browser.ActiveRecord == null) return;
            int index = ((Infragistics.Windows.DataPresenter.Record)_browser.ActiveRecord).Index;
            if (SmDataLib.ListFunc.deleteRowInDatabaseByKey(TableName,ColumnKey , Key , _sysObj ) == 1)
            {
                _browser.frmBrw.ReloadData();
            }
        }

        /// <summary>
        /// Writes tbl's first row to the table row whose ColumnKey equals Key, so tbl needs at
        /// least one row; the grid reloads when the call returns 1.
        /// </summary>
        protected void Save(DataTable tbl)
        {
            if (_browser.ActiveRecord == null) return;
            int index = ((Infragistics.Windows.DataPresenter.Record)_browser.ActiveRecord).Index;
            if (SmDataLib.ListFunc.updateRowInDatabaseByKey(TableName, ColumnKey, Key, tbl.Rows[0], _sysObj) == 1)
                _browser.frmBrw.ReloadData();
            
        }


        protected void Print(DataSet ds)
        {
            // The report file comes from CommandInfo, which is null when the application is not an
            // ApplicationBase.
            ReportManager rpm = new ReportManager(_sysObj, CommandInfo.ReportFile);
            rpm.Preview(ds);
        }

        public virtual void Show()
        {
            // Any exception from OptionSetting or the dialog is written to debug output and the
            // browser window is closed, so the exception does not reach the caller.
            try
            {
                OptionSetting();
                _browser.ShowDialog();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                Close();
            }
        }

        /// <summary>
        /// Hook for subclasses to configure things before the dialog opens; empty by default.
        /// </summary>
        protected virtual void OptionSetting()
        {

        }

        protected virtual void Close()
        {
            // The null checks let Close run when the browser was never created or has no window.
            if(_browser != null)
                if(_browser.frmBrw != null)
                    _browser.frmBrw.Close();
        }
        #endregion
   
    }
}
