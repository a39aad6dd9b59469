/*
 * Grid cell combo editor that offers units of measure for the current record, taken from that
 * record's columns. Its items come from a one-column table, and its Value is bound to the Value of
 * the enclosing CellValuePresenter. Each time the drop-down opens or the editor gets keyboard
 * focus, UpdateDvt rebuilds the items from the record and re-applies or replaces the cell's value.
 * Closing the drop-down re-reads Value from the cell.
 */
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace DalnoLio
{
    public class ComboBox2Dvt : XamComboEditor
    {
        /// <summary>
        /// This table is filled in place and never replaced, so the view set as ItemsSource in the
        /// constructor stays the one the editor shows.
        /// </summary>
        private DataTable tblDvt = new DataTable("tbl2Dvt");
        private string _colma_vt = "ma_vt";
        private Window _parentctrl = null;
        public ComboBox2Dvt()
        {
            tblDvt.Columns.Add("dvt", typeof(string));
            base.ItemsSource = tblDvt.DefaultView;
            base.ValuePath = "dvt";
            base.DisplayMemberPath = "dvt";
            var b = new BindingEx("Value");
            b.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(CellValuePresenter) };
            this.SetBinding(ValueProperty, b);
            this.DropDownOpened += ComboBox2Dvt_DropDownOpened;
            this.DropDownClosed += ComboBox2Dvt_DropDownClosed;
        }

        /// <summary>
        /// Re-reads Value from the bound cell, so the editor shows what the cell holds after a
        /// pick.
        /// </summary>
        private void ComboBox2Dvt_DropDownClosed(object sender, RoutedEventArgs e)
        {
            BindingExpression bex = base.GetBindingExpression(XamComboEditor.ValueProperty);
            if (bex != null) bex.UpdateTarget();
        }

        private void ComboBox2Dvt_DropDownOpened(object sender, RoutedEventArgs e)
        {
            DataRecord rc = this.DataContext as DataRecord;
            this.UpdateDvt(rc);
        }
        /// <summary>
        /// Only the value "1" adds the second unit column; the default "0" leaves it out.
        /// </summary>
        public static readonly DependencyProperty HaiDvtProperty =
            DependencyProperty.Register("HaiDvt", typeof(string), typeof(ComboBox2Dvt), new UIPropertyMetadata("0"));

        public bool IsDataChanged { get; set; }
        public string OldValue { get; set; }
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            DataRecord rc = this.DataContext as DataRecord;
            this.UpdateDvt(rc);
            base.OnGotKeyboardFocus(e);
        }
        /// <summary>
        /// Preview focus runs before OnGotKeyboardFocus, so IsDataChanged compares OldValue with
        /// the text shown before UpdateDvt rebuilds the list.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {   
            this.IsDataChanged = OldValue != this.DisplayText;            
            base.OnPreviewGotKeyboardFocus(e);
        }
        public string HaiDvt
        {
            get { return (string)GetValue(HaiDvtProperty); }
            set { SetValue(HaiDvtProperty, value); }
        }

        public string ColumnMa_vt
        {
            get { return _colma_vt; }
            set { _colma_vt = value; }
        }

        /// <summary>
        /// Builds the new list in a clone. The record's dmvt_dvt comes first. It is followed by the
        /// record's own dvt when the editor is read-only or disabled, or by a non-empty
        /// dmvt_dvt_hai when HaiDvt is "1". The list therefore holds one or two units.
        /// </summary>
        public void UpdateDvt(DataRecord rec)
        {
            if (rec == null || rec.DataItem == null) return;

            try
            {
                DataRowView view1 = rec.DataItem as DataRowView;
                DataTable dataTable = tblDvt.Clone();
                dataTable.Rows.Add(view1["dmvt_dvt"].ToString());

                if (this.IsReadOnly || !this.IsEnabled)
                {
                    dataTable.Rows.Add(view1["dvt"].ToString());
                }
                else
                {
                    if (this.HaiDvt == "1")
                    {
                        string haidvt = view1["dmvt_dvt_hai"].ToString();
                        if (haidvt != "") dataTable.Rows.Add(haidvt);
                    }
                }
                dataTable.AcceptChanges();

                // The row count of tblDvt is matched to the new list by adding or deleting at the
                // end, then every cell is overwritten. Example: 3 old rows and 2 new ones delete
                // the last row; 1 old row and 2 new ones add a row.
                for (int i = tblDvt.DefaultView.Count; i < dataTable.Rows.Count; i++)
                    tblDvt.DefaultView.AddNew();

                while (tblDvt.DefaultView.Count > dataTable.Rows.Count)
                {
                    DataRowView view3 = tblDvt.DefaultView[tblDvt.DefaultView.Count - 1];
                    view3.Delete();
                }

                for (int rowidx = 0; rowidx < tblDvt.DefaultView.Count; rowidx++)
                {
                    for (int colidx = 0; colidx < tblDvt.Columns.Count; colidx++)
                    {
                        DataRowView row = tblDvt.DefaultView[rowidx];
                        row.BeginEdit();
                        row[colidx] = dataTable.Rows[rowidx][colidx];
                        row.EndEdit();
                    }
                }

                var bindingExpression = this.GetBindingExpression(XamComboEditor.ValueProperty);

                this.LimitToList = true;
                Exception error;
                // With LimitToList on, the record's current dvt is kept only if it is in the new
                // list. Otherwise the first unit is selected and written into the record's dvt
                // cell.
                if(this.ValidateValue(view1["dvt"].ToString(), out error))
                    this.Value = view1["dvt"].ToString();
                else
                {
                    this.SelectedIndex = 0;
                    CellValuePresenter cell = bindingExpression.DataItem as CellValuePresenter;
                    cell.Record.Cells["dvt"].Value = tblDvt.DefaultView[0][0];
                }

                // Pushes the editor's Value back to the cell presenter.
                if (bindingExpression != null) bindingExpression.UpdateSource();
            }
            catch (Exception)
            {
            }
        }

        public System.Windows.Window ParentControl
        {
            get
            {
                // The window is looked up on demand and cached once a non-null result is found.
                if (_parentctrl == null) _parentctrl = Window.GetWindow(this);
                return _parentctrl;
            }
        }
    }
    
}
