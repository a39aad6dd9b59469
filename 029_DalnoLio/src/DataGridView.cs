/*
 * Extends BasicGridView into a keyboard-driven entry grid whose behaviour depends on Tag holding
 * true. In that mode, typing starts edit mode. Tab and Enter are swallowed at key-down and acted
 * on at key-up, where they walk to the next editable visible cell or ask AddNewRecord for a new
 * row. An empty NotEmptyField cell asks whether to continue; answering No deletes the row's
 * DataRowView and later raises RecordDelete through the dispatcher. Hosted autocomplete editors
 * can refuse to let a cell lose focus. OnSelectedItemsChanged copies the active cell into RecordNo
 * and ColumnNo, whose CLR setters can also move the selection.
 */
using Infragistics;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Helpers;
using Microsoft.Win32;
using DalnoLio.ControlLib;
using GarviDor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalnoLio
{
    /// <summary>
    /// The field loops, GetLastIndexVisibleField and the Unloaded cleanup read only
    /// FieldLayouts[0]. Fields of any further layout therefore get no width cap, no visibility
    /// listener and no part in the Tab/Enter walk, which uses indexes taken from that first layout.
    /// </summary>
    public class DataGridView : BasicGridView
    {
        /// <summary>
        /// Hooks Loaded and Unloaded before applying presenter settings, so the handlers are
        /// attached even if a later setting throws; the exception is only logged.
        /// </summary>
        public DataGridView()
        {
            try
            {
                Loaded += DataGridView_Loaded;
                Unloaded += DataGridView_Unloaded;
                // Immediate scrolling moves the records while the scroll thumb is dragged, instead
                // of once when it is released.
                this.ScrollingMode = ScrollingMode.Immediate;
                this.GroupByAreaLocation = Infragistics.Windows.DataPresenter.GroupByAreaLocation.AboveDataArea;
                // PreLoad asks the presenter to build cell containers for fields up front. The
                // code below still null-checks every CellValuePresenter.FromCell result, for cells
                // that have no presenter.
                this.CellContainerGenerationMode = Infragistics.Windows.DataPresenter.CellContainerGenerationMode.PreLoad;
                this.GroupByAreaLocation = Infragistics.Windows.DataPresenter.GroupByAreaLocation.AboveDataArea;
            }
            catch (Exception ex)
            {
                // Construction errors are logged and swallowed, so the control is still created
                // with whatever settings succeeded.
                ErrorLog.CatchMessage(ex);
            }
        }

        #region Designer Event
        /// <summary>
        /// Removes the per-field visibility listeners and this grid's own Loaded/Unloaded handlers.
        /// This happens only for a voucher grid whose keyboard focus has left every XamTabControl
        /// and whose tab did not merely change. A WPF tab switch unloads the content and later
        /// reloads it, so keeping the handlers in that case lets DataGridView_Loaded run again on
        /// return.
        /// </summary>
        private void DataGridView_Unloaded(object sender, RoutedEventArgs e)
        {
            // With no focused element, or focus on a TabItemEx (matched by type name), the handler
            // returns and every handler stays attached.
            if (Keyboard.FocusedElement == null || Keyboard.FocusedElement.GetType().Name.Equals("TabItemEx")) return;
            if (IsVoucher && ControlFunction.GetParentControl(Keyboard.FocusedElement as DependencyObject, typeof(XamTabControl)) == null)
            {
                if (ControlFunction.IsTabChanged(this)) return;
                // Undoes the subscription made in DataGridView_Loaded, one handler per field of
                // the first layout.
                foreach (var field in FieldLayouts[0].Fields)
                    (field as DependencyObjectNotifier).PropertyChanged -= new PropertyChangedEventHandler(this.field_PropertyChanged);
                Loaded -= DataGridView_Loaded;
                Unloaded -= DataGridView_Unloaded;
            }
        }

        /// <summary>
        /// Does nothing in the designer. Voucher grids get fixed 23-unit rows, header clicks that
        /// do nothing, and fields that cannot be dragged into a new order. Each field of the first
        /// layout then gets a visibility listener and a CellMaxWidth of 480 or 0.
        /// </summary>
        private void DataGridView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (IsVoucher)
            {
                this.FieldSettings.Height = new FieldLength(23);
                this.FieldSettings.LabelClickAction = LabelClickAction.Nothing;
                this.FieldLayoutSettings.AllowFieldMoving = Infragistics.Windows.DataPresenter.AllowFieldMoving.No;
            }
            // Defaults Tag to true, the editable mode tested throughout the class, when nothing is
            // set. The binding check matters because a bound Tag can still read null, and
            // assigning a local value would replace that binding.
            if (Tag == null && BindingOperations.GetBinding(this, TagProperty) == null) Tag = true;
            foreach (Field field in FieldLayouts[0].Fields)
            {
                // A CellMaxWidth of 0 makes GetLastIndexVisibleField skip the field. Here a
                // visible field without an explicit Width also gets 0, unlike in
                // field_PropertyChanged, which looks only at Visibility.
                if (field.Visibility == Visibility.Visible && field.Width.HasValue) field.Settings.CellMaxWidth = 480;
                else field.Settings.CellMaxWidth = 0;
                (field as DependencyObjectNotifier).PropertyChanged += new PropertyChangedEventHandler(this.field_PropertyChanged);
            }
        }
        /// <summary>
        /// Keeps CellMaxWidth in step with Visibility after load: 480 when the field becomes
        /// visible and 0 when it is hidden or collapsed. Changes to any other property are ignored.
        /// </summary>
        private void field_PropertyChanged(object s, PropertyChangedEventArgs a)
        {
            if (a.PropertyName.Equals("Visibility"))
            {
                if ((s as Field).Visibility == Visibility.Visible) (s as Field).Settings.CellMaxWidth = 480;
                else (s as Field).Settings.CellMaxWidth = 0;
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Used by OnCellDeactivating, where false cancels the deactivation. A cell without an
        /// autocomplete, or with one that is read-only or disabled, may always leave. Otherwise
        /// TakeFirst decides. On success the pending edit is committed with
        /// EndEditModeAndAcceptChanges before true is returned, so the accepted value is stored
        /// before focus moves.
        /// </summary>
        bool IsCellCanLostFocus(Cell cell)
        {
            var autoText = cell.GetAutoCompleteControl();
            if (autoText == null || autoText.IsReadOnly || !autoText.IsEnabled) return true;
            var result = autoText.TakeFirst();
            if (!result) return false;
            ExecuteCommand(DataPresenterCommands.EndEditModeAndAcceptChanges);
            return true;
        }

        /// <summary>
        /// Xuất ra excel
        /// </summary>
        private void ExportExcel()
        { 
            // Bound to Ctrl+E in OnPreviewKeyDown. The export runs only after the user confirms a
            // non-empty file name; cancelling does nothing.
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            
            saveFileDialog.Title = "Save a file";

            // Two filter entries, Excel 2003 .xls and Excel 2007 .xlsx; the user's choice of
            // filter and file name is passed through as the export path.
            saveFileDialog.Filter = "Excel 2003|*.xls|Excel 2007|*.xlsx"; 
            // ShowDialog returns a nullable bool; GetValueOrDefault turns a null result into
            // false, so only an explicit confirmation proceeds.
            var result = saveFileDialog.ShowDialog().GetValueOrDefault();
            if (result)
            { 
                if (!string.IsNullOrEmpty(saveFileDialog.FileName))
                {
                    GridViewExporterControl exporter = new GridViewExporterControl();
                    exporter.Export(this, saveFileDialog.FileName, true);
                }
            } 
        }
        #endregion

        #region Delegate
        /// <summary>
        /// Handlers report whether a row was really appended. NewRecord and the Enter-on-last-row
        /// path move focus to the new row only on true. The grid sometimes invokes it with both
        /// arguments null, from focus entry and NewRecord, so handlers must tolerate that.
        /// </summary>
        public delegate bool AddNewRecordHandle(object sender, EditModeEndedEventArgs e);
        public delegate void RecordChangedHandle(object sender, SelectedItemsChangedEventArgs e);
        public delegate void ColumnChangedHandle(object sender, SelectedItemsChangedEventArgs e);
        public delegate void RecordsDeleteHandle(object sender, RecordsDeletedEventArgs e);
        /// <summary>
        /// Raised from OnEditModeEnded only after the cell's autocomplete, if any, has accepted
        /// losing focus, and before the base handler runs.
        /// </summary>
        public delegate void PreEditModeEnded(object sender, EditModeEndedEventArgs e);
        #endregion

        #region DataGridView Override
        /// <summary>
        /// Saves the cell's text as OldValueOfCell, with null stored as an empty string, for
        /// IsCurrentActiveCellValueChanged. Clears the change flags of hosted autocomplete and
        /// ComboBox2Dvt editors and saves their current text as OldValue. Activation of a null
        /// cell, or of a record whose index is -1, is cancelled.
        /// </summary>
        protected override void OnCellActivating(CellActivatingEventArgs e)
        {
            try
            {
                if (e.Cell != null && e.Cell.Record.Index != -1)
                {
                    var cell = CellValuePresenter.FromCell(e.Cell);
                    if (e.Cell.Value == null) OldValueOfCell = String.Empty;
                    else OldValueOfCell = e.Cell.Value.ToString();
                    // The editor type is matched by its exact type name, so a subclass of
                    // ControlHostEditor with a different name skips this branch.
                    if (cell != null && cell.Editor != null && cell.Editor.GetType().Name.Equals("ControlHostEditor"))
                    {
                        var autoC = (cell.Editor as ControlHostEditor).GetAutoCompleteControl() as AutoCompleteTextBox;
                        if (autoC != null)
                        {
                            autoC.IsDataChanged = false;
                            autoC.OldValue = autoC.Text;
                            if (autoC.RowResult != null)
                            {
                                // Compares the box text with the FieldValue column of the selected
                                // RowResult, ignoring surrounding spaces. For example, "A01 "
                                // against "A01" counts as equal and no search runs, while "A02"
                                // against "A01" re-runs SearchInit so the results match the typed
                                // text.
                                if (!autoC.Text.Trim().Equals(autoC.RowResult[autoC.FieldValue].ToString().Trim())) autoC.SearchInit();
                            }
                        }
                    }
                    // ComboBox2Dvt editors get the same reset as autocompletes: the change flag is
                    // cleared and the displayed text becomes the baseline.
                    if (cell != null && cell.Editor != null && cell.Editor.GetType().Name.Equals("ComboBox2Dvt"))
                    {
                        var combobox = (cell.Editor as ComboBox2Dvt);
                        combobox.IsDataChanged = false;
                        combobox.OldValue = combobox.DisplayText; 
                    }
                    /// Kiểm tra nếu là notemptyField thì cho scroll về vị trí 0
                    if (cell != null && cell.Field.GetType().Equals(typeof(NotEmptyField))) ScrollInfo.SetHorizontalOffset(0);
                }
                else e.Cancel = true; 
            }
            catch (Exception ex)
            {
                // Lookup failures are logged and swallowed; the base call below still runs,
                // receiving any Cancel set above.
                ErrorLog.CatchMessage(ex);
            }
            base.OnCellActivating(e);
        }

        /// <summary>
        /// Acts only on real records (index 0 or more) that have a presenter, an active record and
        /// Tag true. An empty NotEmptyField on a visible form triggers the continue prompt. Any
        /// other cell passes through the autocomplete check in IsCellCanLostFocus.
        /// </summary>
        protected override void OnCellDeactivating(CellDeactivatingEventArgs e)
        {
            try
            {
                // Every return inside this try also skips base.OnCellDeactivating, because that
                // call sits after the try block.
                if (e.Cell == null || ActiveRecord == null || e.Cell.Record.Index < 0) return;
                var autoC = e.Cell.GetAutoCompleteControl();
                var cell = CellValuePresenter.FromCell(e.Cell);

                if (cell == null || Tag == null || !(Tag is bool) || !((bool)Tag)) return;
                // NotEmptyField marks the column that must be filled. Leaving it blank on a shown
                // form asks whether to keep entering, but only when the cell's editor, or its
                // autocomplete, is not read-only.
                if (FormParent != null && FormParent.IsVisible && e.Cell.Field.GetType().Equals(typeof(NotEmptyField)) && string.IsNullOrEmpty(e.Cell.Value.ToString().Trim()))
                {
                    bool isReadOnly = false;
                    if (autoC != null) isReadOnly = autoC.IsReadOnly;
                    else isReadOnly = cell.Editor.IsReadOnly;
                    if (!isReadOnly)
                    {
                        // The answer defaults to No, which removes the row by deleting its
                        // DataRowView. RecordDelete is queued at SystemIdle priority with null
                        // arguments, so listeners run after the grid has finished its current
                        // work.
                        if (ExMessageBox.Show(-30, "Có nhập tiếp không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                        {
                            var lineWaitingDelete = e.Cell.Record as DataRecord;
                            // When the record index is negative, nothing is deleted and control
                            // falls through to the base call.
                            if (lineWaitingDelete.Index >= 0) { 
                                (lineWaitingDelete.DataItem as DataRowView).Delete();
                                if (RecordDelete != null)
                                {
                                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() =>
                                    { 
                                        RecordDelete(this, null);
                                    }));
                                }
                                return;
                            }
                        }
                        else
                        {
                            // Yes keeps the blank cell active by cancelling the deactivation and
                            // restarting edit mode. The autocomplete dropdown reopens unless the
                            // owning form reports IsOnCanceling, in which case it stays closed.
                            e.Cancel = true;
                            cell.Editor.StartEditMode();
                            if (autoC != null)
                            {
                                var form = (Form)autoC.ParentControl;
                                if (form != null && form.IsOnCanceling) autoC.IsShowGrid = false;
                                else autoC.IsShowGrid = true;
                            }
                        }
                    }
                }
                else
                {
                    // Runs the check when the autocomplete has no selected row, or when its text
                    // is unchanged and either empty text is allowed or the text is non-blank. For
                    // example, with AllowEmty false, IsDataChanged false, blank text and a
                    // RowResult present, the check is skipped. A box whose data changed while a
                    // RowResult exists is also skipped.
                    if (autoC != null && ((!autoC.IsDataChanged && (autoC.AllowEmty || !string.IsNullOrEmpty(autoC.Text.Trim()))) || autoC.RowResult == null))
                    {
                        var r = IsCellCanLostFocus(e.Cell);
                        if (!r) e.Cancel = true;
                        else autoC.IsShowGrid = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            base.OnCellDeactivating(e);
        }
        /// <summary>
        /// Runs only when focus arrives from outside the grid's related elements. An empty grid in
        /// Tag-true mode first asks AddNewRecord for a row. If there is still no usable active cell
        /// and no active record, the first cell of the first record is activated.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);
            if (!ControlFunction.IsRelated(this, e.OldFocus as DependencyObject))
            {
                // Records.Count is read before AddNewRecord runs; the check below reads it again,
                // so a row added by the handler can receive focus at once.
                if (Records.Count == 0)
                {
                    if (Tag != null && (Tag is bool) && ((bool)Tag))
                    {
                        if (AddNewRecord != null) AddNewRecord(null, null);
                    }
                }
                // The released-mouse condition keeps this default from overriding the cell the
                // user is clicking on.
                var cell = ActiveCell;
                /// Nếu vẫn rơi vào trường hợp chưa có cell focus nào
                if ((cell == null || cell.Record.Index == -1) && ActiveRecord == null && Records.Count > 0 && Mouse.LeftButton == MouseButtonState.Released)
                    ActiveCell = (Records[0] as DataRecord).Cells[0];
            }
        }

        /// <summary>
        /// Adds a row by code. Only when Tag is true and AddNewRecord returns true does this return
        /// the last record, on the assumption that the handler appended at the end. It returns null
        /// in every other case, including when the handler succeeds but Records is empty.
        /// </summary>
        public DataRecord NewRecord()
        {
            if (Tag != null && (Tag is bool) && ((bool)Tag))
            {
                if (AddNewRecord != null)
                    if (AddNewRecord(null, null))
                    {
                        if (this.Records.Count > 0) return Records[Records.Count - 1] as DataRecord;
                    }
            }
            return null;
        }

        /// <summary>
        /// Turns off the presenter's own delete confirmation; the grid's continue prompts are the
        /// only confirmation it shows.
        /// </summary>
        protected override void OnRecordsDeleting(RecordsDeletingEventArgs e)
        {
            e.DisplayPromptMessage = false;
            base.OnRecordsDeleting(e);
        }

        /// <summary>
        /// Walks up through parents while each one is a Grid or a Grid subclass. It returns the
        /// first Grid whose logical Parent is a TabItemEx. The walk steps with
        /// VisualTreeHelper.GetParent but tests the logical Parent, and it stops at the first
        /// non-Grid. For example, grid → Grid → Grid → TabItemEx finds the tab, while grid →
        /// StackPanel returns null at once.
        /// </summary>
        public static TabItemEx GetTabItemEx(DataGridView drv)
        {
            DependencyObject grd = drv.Parent;
            while (grd != null)
            {
                if (!(grd.GetType().IsSubclassOf(typeof(Grid)) || grd.GetType().Equals(typeof(Grid)))) break;
                DependencyObject tabEx = (grd as Grid).Parent;
                if (tabEx != null && (tabEx.GetType().IsSubclassOf(typeof(TabItemEx)) || tabEx.GetType().Equals(typeof(TabItemEx)))) return tabEx as TabItemEx;
                grd = VisualTreeHelper.GetParent(grd);
            }
            return null;
        }

        /// <summary>
        /// Copies the active cell's record and field index into RecordNo and ColumnNo after the
        /// base handler. RecordChanged and ColumnChanged are raised only when the stored value
        /// actually changes, and both receive the original selection arguments. The setters then
        /// see that the active record or cell already matches and move nothing.
        /// </summary>
        protected override void OnSelectedItemsChanged(SelectedItemsChangedEventArgs e)
        {
            base.OnSelectedItemsChanged(e);
            var cell = ActiveCell;
            if (cell == null) return;
            if (RecordNo != cell.Record.Index)
            {
                RecordNo = cell.Record.Index;
                if (RecordChanged != null) RecordChanged(this, e);
            }
            if (ColumnNo != cell.Field.Index)
            {
                ColumnNo = cell.Field.Index;
                if (ColumnChanged != null) ColumnChanged(this, e);
            }
        }
        /// <summary>
        /// Scans backwards from the last field of the first layout and returns the highest index
        /// that is visible with a resolved CellMaxWidth other than 0, or -1 if none. For example,
        /// with five fields where indexes 3 and 4 are hidden and index 2 is visible with width 480,
        /// it returns 2. The Tab/Enter walk uses this as its upper bound.
        /// </summary>
        private int GetLastIndexVisibleField()
        {
            var lastIndex = -1;
            var i = FieldLayouts[0].Fields.Count - 1;
            while (lastIndex == -1 && i >= 0)
            {
                if (FieldLayouts[0].Fields[i].Visibility == Visibility.Visible && FieldLayouts[0].Fields[i].CellMaxWidthResolved != 0) lastIndex = i;
                i--;
            }
            return lastIndex;
        }

        /// <summary>
        /// Deleted records skip everything, including base. If a hosted autocomplete reports
        /// through CheckLostFocus that it cannot lose focus, the event is marked handled and both
        /// PreviewEditModeEnded and the base call are skipped. Otherwise subscribers see the event
        /// before the base handler.
        /// </summary>
        protected override void OnEditModeEnded(EditModeEndedEventArgs e)
        {
            //  Kiem tra truong hop record da bi xoa de tiep bien then ket thuc editmode
            try
            {
                if (e.Cell.Record.IsDeleted) return;
                var cell = CellValuePresenter.FromCell(e.Cell);
                var atc = (cell.Editor as ControlHostEditor).GetAutoCompleteControl() as AutoCompleteTextBox;
                if (atc != null && !atc.CheckLostFocus())
                {
                    e.Handled = true;
                    return;
                }
                if (PreviewEditModeEnded != null)
                    PreviewEditModeEnded(this, e);
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
            base.OnEditModeEnded(e);
        }

        /// <summary>
        /// Links key-down to key-up: OnPreviewKeyUp acts only when the matching key-down reached
        /// this grid with no modifier held.
        /// </summary>
        private bool IsKeyDown = false;
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Set for every key-down and cleared again below when any modifier is held, so a Ctrl
            // or Shift chord never reaches the key-up navigation.
            IsKeyDown = true;
            #region Xử lý tab order
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Tab:
                    case System.Windows.Input.Key.Enter:
                        // Saves the field where Tab or Enter went down. Key-up asks the continue
                        // question only when it happens in the same field, so an Enter that moves
                        // into an empty NotEmptyField does not prompt straight away.
                        if (ActiveCell != null) CurrentFieldFocus = ActiveCell.Field.Name;
                        if (e.Key == System.Windows.Input.Key.Tab)
                        {
                            // Plain Tab is consumed here, so neither the presenter's own Tab
                            // handling nor the base call runs. The move happens in OnPreviewKeyUp.
                            // Enter continues to the base handler.
                            e.Handled = true;
                            return;
                        }
                        break;
                    default: break;
                }
            }
            else IsKeyDown = false;
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.E:
                        ExportExcel();
                        break;
                    // Opens FrmFind at Background priority, after the key event has finished. The
                    // search box is filled with the active cell's text, which is selected.
                    case Key.F:
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        { 
                            FrmFind frm = new FrmFind(this);
                            if (ActiveCell != null)
                            {
                                frm.txtFind.Text = ActiveCell.Value.ToString();
                                frm.txtFind.SelectAll();
                            }
                            frm.ShowDialog(); 
                        }), System.Windows.Threading.DispatcherPriority.Background, null); 
                        break;
                    // Lists, comma-separated in a message box, the names of hidden fields that
                    // still carry an explicit non-zero width. Fields without an explicit width are
                    // ignored, and nothing is shown when the list is empty.
                    case Key.H:
                        List<string> List_Name = new List<string>();
                        foreach (Field o in FieldLayouts[0].Fields)
                        {
                            if (!o.Width.HasValue) continue;
                            if (o.Visibility != Visibility.Visible  && o.Width.Value.Value != 0)
                                List_Name.Add(o.Name);
                        }
                        if (List_Name.Count>0)
                        {
                            System.Windows.MessageBox.Show(string.Join(",", List_Name.ToArray()));
                        }
                        break;
                }
            }
            #endregion
            // Runs after the shortcuts above and for every key except plain Tab, which returned
            // earlier.
            base.OnPreviewKeyDown(e);
            // In Tag-true mode, letters, top-row digits, keypad digits or keypad minus start edit
            // mode, so typing goes straight into the cell. OemMinus and Oem2 are tested through
            // Keyboard.IsKeyDown, so they count whenever they are held. The test ignores
            // modifiers, so Ctrl+E or Ctrl+F also qualify.
            if (Tag != null && (Tag is bool) && ((bool)Tag))
            {
                if (((e.Key >= Key.A && e.Key <= Key.Z) || (e.Key >= Key.D0 && e.Key <= Key.D9) ||
                     (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || (e.Key == Key.Subtract ||
                     System.Windows.Input.Keyboard.IsKeyDown(Key.OemMinus))) || Keyboard.IsKeyDown(Key.Oem2))
                {
                    ExecuteCommand(DataPresenterCommands.StartEditMode);
                }
            }
        }

        /// <summary>
        /// Performs the navigation for keys released after an accepted key-down. Each early return
        /// in this method also skips base.OnPreviewKeyUp at the end.
        /// </summary>
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            // Clearing the flag means one key-down produces at most one key-up pass.
            if (!IsKeyDown) return;
            IsKeyDown = false;
            var cell = ActiveCell;
            if (cell == null) return;

            switch (e.Key)
            {
                case Key.Tab:
                case Key.Enter:
                    // Tab or Enter with a modifier is left to the base handler.
                    if (Keyboard.Modifiers != ModifierKeys.None) break;
                    e.Handled = true;
                    var cellContentt = CellValuePresenter.FromCell(cell);
                    var autoCText = cell.GetAutoCompleteControl();
                    if (cellContentt == null) return; 
                    // Outside Tag-true mode, checkRO stays true. The empty-field prompt and the
                    // autocomplete check are then skipped, and the walk simply moves to the next
                    // visible cell.
                    var at = Tag != null && (Tag is bool) && ((bool)Tag);
                    var checkRO = true;
                    if (at)
                    {
                        if (autoCText != null) checkRO = autoCText.IsReadOnly;
                        else checkRO = cellContentt.Editor.IsReadOnly;
                    }
                    if (!checkRO)
                    {
                        // An empty NotEmptyField on a shown form stops the move. When key-down
                        // happened in this same field, the continue prompt appears; otherwise the
                        // key-up just returns.
                        if (FormParent != null && FormParent.IsVisible && cell.Field.GetType().Equals(typeof(NotEmptyField)) && string.IsNullOrEmpty(cell.Value.ToString().Trim()))
                        {
                            if (CurrentFieldFocus == ActiveCell.Field.Name)/// Check nếu đang tab hoặc enter tại field mặc định thì mới cho hỏi có nhập tiếp
                            {
                                // No (the default) deletes the active row's DataRowView and queues
                                // RecordDelete at Background priority. Yes restarts edit mode in
                                // the same cell and reopens any autocomplete dropdown.
                                if (ExMessageBox.Show(-45, "Có nhập tiếp không?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                                {
                                    var drd = ActiveRecord as Infragistics.Windows.DataPresenter.DataRecord;
                                    if (drd != null)
                                        if(!(drd.Index<0))
                                        {
                                            e.Handled = true;
                                            var dt = drd.DataItem as DataRowView;

                                            dt.Delete();
                                            if (RecordDelete != null)
                                            {
                                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                                                {
                                                    RecordDelete(this, null);
                                                }));
                                            }
                                        }
                                    return;
                                }
                                ExecuteCommand(DataPresenterCommands.StartEditMode);
                                if (autoCText != null) autoCText.IsShowGrid = true;
                            }
                            return;
                        }
                        // An autocomplete that refuses to lose focus keeps the cell and shows its
                        // dropdown so the user can pick a valid entry.
                        if (autoCText != null && !autoCText.CheckLostFocus())
                        {
                            e.Handled = true;
                            autoCText.IsShowGrid = true;
                            return;
                        }
                    }
                    try
                    {
                        // Walks the fields to the right up to the last visible index. Outside Tag
                        // mode the first visible field with a presenter is taken. In Tag mode a
                        // field must also pass the checks below. For example, from field 1 with
                        // last visible index 4, where field 2 is hidden and field 3 is read-only,
                        // focus lands on field 4.
                        var index = GetLastIndexVisibleField();
                        for (int i = cell.Field.Index + 1; i <= index; i++)
                        {
                            var field = cell.Record.Cells[i];
                            var cellContent = CellValuePresenter.FromCell(field);
                            // Cells without a presenter, and hidden fields, are skipped without
                            // stopping the walk.
                            if (cellContent == null || field.Field.Visibility != Visibility.Visible) continue;
                            /// Nếu có hỏi > mặc định
                            if (!at) /// Focus vào cell tiếp theo
                            {
                                if (!field.Record.IsDeleted)  ActiveCell = field;
                                return;
                            }
                            /// Điều kiện để được active trong TH nhập cái khác autoComplete
                            var checkReadOnly = true;
                            // Settings.AllowEdit is nullable: unset passes and only an explicit
                            // false blocks. A field that passes then defers to its autocomplete's
                            // CanFocus, otherwise to the form's OnCanFocus together with
                            // read-only, otherwise to read-only alone.
                            if (field.Field.AllowEditResolved && ((cellContent as DataItemPresenter).Field.Settings.AllowEdit != false))
                            {
                                autoCText = (cellContent.Editor as ControlHostEditor).GetAutoCompleteControl() as AutoCompleteTextBox;
                                if (autoCText != null) checkReadOnly = !autoCText.CanFocus();
                                else
                                if (FormParent != null)
                                {
                                    var can = FormParent.OnCanFocus(field);
                                    checkReadOnly = (!can) || cellContent.Editor.IsReadOnly;
                                }
                                else checkReadOnly = cellContent.Editor.IsReadOnly;
                            }
                            if (!checkReadOnly)
                            {
                                // Edit mode is requested before the active cell moves, and the
                                // move is skipped if the record was deleted in the meantime.
                                ExecuteCommand(DataPresenterCommands.StartEditMode);
                                if (!field.Record.IsDeleted) ActiveCell = field;
                                return;
                            }
                        }
                        // Reached when no cell to the right qualified. On the last record in Tag
                        // mode, AddNewRecord receives synthesized args with reason
                        // EnterKeyNewRecord. On success, focus goes to the first cell of the
                        // record right after this one; on failure, CellStopMoved fires. Without
                        // Tag mode or a handler, the last visible cell is activated and
                        // CellStopMoved fires.
                        if (cell.Record.Index == (Records.Count - 1))
                        {
                            if (at && AddNewRecord != null)
                            {
                                var e1 = new EditModeEndedEventArgs(cell, null, true, EditModeEndingReason.EnterKeyNewRecord);
                                var result = AddNewRecord(this, e1);
                                if (result)
                                {
                                    ExecuteCommand(DataPresenterCommands.StartEditMode);
                                    var drView = Records[cell.Record.Index + 1] as DataRecord;
                                    ActiveCell = drView.Cells[0];
                                }
                                else
                                {
                                    if (CellStopMoved != null) CellStopMoved(this, new EventArgs());
                                }
                            }
                            else
                            {
                                /// Focus vào cell cuối cùng
                                ActiveCell = cell.Record.Cells[index];
                                if (CellStopMoved != null) CellStopMoved(this, new EventArgs());
                            }
                        }
                        else
                        {
                            // On any earlier record the walk wraps to the first cell of the next
                            // record, whether or not that cell is editable.
                            ExecuteCommand(DataPresenterCommands.StartEditMode);
                            var drView = Records[cell.Record.Index + 1] as DataRecord;
                            ActiveCell = drView.Cells[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.CatchMessage(ex);
                    }
                    // Marks Tab or Enter handled so the presenter does not also process it.
                    e.Handled = true;
                    break;
                // In Tag-true mode, Up moves only while the cell is in edit mode and its
                // autocomplete, if any, accepts losing focus. The target is the nearest earlier
                // record whose cell in this column is editable. When Tag is false the check is
                // skipped, and when Tag is null nothing moves.
                case System.Windows.Input.Key.Up:
                    var canMoveUp = true;
                    var cell1 = CellValuePresenter.FromCell(cell);
                    if (Tag != null && (Tag is bool) && ((bool)Tag))
                    {
                        if (cell1 != null)
                        { 
                            if (!cell1.IsInEditMode) canMoveUp = false;
                            else
                            {
                                /// Nếu đang trong autoCompleteTextBox cho bật grid hiển thị
                                var atc1 = cell.GetAutoCompleteControl();
                                if (atc1 != null)
                                {
                                    if (atc1.IsShowGrid)
                                    {
                                        // With the autocomplete dropdown open, Up activates the
                                        // dropdown's first row if none is active and stops. The
                                        // grid does not move and base is skipped.
                                        if (atc1.schGrid.ActiveRecord == null && atc1.schGrid.Records.Count > 0) atc1.schGrid.Records[0].IsActive = true;
                                        return;
                                    }
                                    if (!atc1.CheckLostFocus()) canMoveUp = false;
                                }
                            }
                        }
                    }
                    if (ActiveRecord != null && Tag != null)
                        if (canMoveUp && cell.Record.Index > 0)
                        {
                            try
                            {
                                int columnIndex = cell.Field.Index;//Kiem tra truong hop dong cuoi cung chon cell ko the edit dc
                                for (int i = cell.Record.Index - 1; i >= 0; i--)
                                {
                                    var drField = (cell.DataPresenter.Records[i] as DataRecord).Cells[columnIndex];
                                    if (drField.Field.AllowEditResolved)
                                    {
                                        cell.DataPresenter.ExecuteCommand(DataPresenterCommands.StartEditMode);
                                        // Keyboard focus is pulled back to the grid itself before
                                        // the target cell is activated.
                                        Focus();
                                        if (!drField.Record.IsDeleted)  ActiveCell = drField;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.CatchMessage(ex);
                            }
                        } e.Handled = true;
                    break;
                // Mirrors Up, scanning later records in the same column. On the last record the
                // loop does not run, so the key is only marked handled.
                case Key.Down:
                    var canMoveDown = true;
                    var cell2 = CellValuePresenter.FromCell(cell);
                    if (cell2 != null && Tag != null && (Tag is bool) && ((bool)Tag))
                    { 
                            // cell2 is null-checked in the condition above, as in the Up branch.
                            if (!cell2.IsInEditMode) canMoveDown = false;
                            else
                            {
                                /// Nếu đang trong autoCompleteTextBox cho bật grid hiển thị
                                var atc2 = cell.GetAutoCompleteControl();
                                if (atc2 != null)
                                {
                                    if (atc2.IsShowGrid)
                                    {
                                        if (atc2.schGrid.ActiveRecord == null && atc2.schGrid.Records.Count > 0) atc2.schGrid.Records[0].IsActive = true;
                                        return;
                                    }
                                    if (!atc2.CheckLostFocus()) canMoveDown = false;
                                }
                            } 
                    }
                    if (ActiveRecord != null && Tag != null)
                        if (canMoveDown)
                        {
                            try
                            {
                                int columnIndex = cell.Field.Index;//Kiem tra truong hop cot cuoi cung ko the edit dc
                                for (int i = cell.Record.Index + 1; i < cell.DataPresenter.Records.Count; i++)
                                {
                                    var drField = (cell.DataPresenter.Records[i] as DataRecord).Cells[columnIndex];
                                    if (drField.Field.AllowEditResolved)
                                    {
                                        cell.DataPresenter.ExecuteCommand(DataPresenterCommands.StartEditMode);
                                        Focus();
                                        if (!drField.Record.IsDeleted)  ActiveCell = drField;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLog.CatchMessage(ex);
                            }
                        } e.Handled = true;
                    break;
                // In Tag-true mode, inside a hosted autocomplete that is not in a NotEmptyField,
                // the key is marked handled. This happens when the dropdown is open, or when
                // CheckLostFocus fails and the box is not read-only; the && binds tighter than the
                // ||.
                case Key.Left:
                case Key.Right:
                    var cell3 = CellValuePresenter.FromCell(cell);
                    if (Tag != null && (Tag is bool) && ((bool)Tag))
                    {
                        if (cell3 != null && cell3.Editor.GetType().Name.Equals("ControlHostEditor") && !cell.Field.GetType().Equals(typeof(NotEmptyField)))
                        {
                            var atc = (cell3.Editor as ControlHostEditor).GetAutoCompleteControl() as AutoCompleteTextBox;
                            if (atc != null)
                                if (atc.IsShowGrid || (!atc.CheckLostFocus()) && !atc.IsReadOnly)
                                    e.Handled = true;
                        }
                    }
                    break;
                // F2 gets no extra handling and reaches the base handler unchanged.
                case Key.F2:
                    break;
                // OemPlus without Shift, in Tag-true mode, opens the calculator of a
                // NumericTextBox editor, which is matched by type name.
                case Key.OemPlus:
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
                    {
                        var cell4 = CellValuePresenter.FromCell(cell);
                        if (Tag != null && (Tag is bool) && ((bool)Tag))
                        {
                            if (cell4 != null && cell4.Editor.GetType().Name.Equals("NumericTextBox"))
                            {
                                var numericText = cell4.Editor as NumericTextBox;
                                numericText.ShowCal();
                            }
                        }
                    }
                    break;
                default:
                    // Looks only at the first character of the key's name. D0–D9 and NumPad keys
                    // qualify, and so do named keys such as Escape, Home or Space. Any of them
                    // starts edit mode on an editable field, whatever the Tag value.
                    if (char.IsLetterOrDigit(e.Key.ToString(), 0))
                    {
                        if (cell != null) if (cell.Field.AllowEditResolved) cell.DataPresenter.ExecuteCommand(DataPresenterCommands.StartEditMode);
                    }
                    break;
            }
            // Runs only for keys that reach the end of the switch without returning.
            base.OnPreviewKeyUp(e);
        }
        #endregion

        #region Property
        /// <summary>
        /// Baseline text saved when a cell activates; a null value is stored as an empty string.
        /// </summary>
        public string OldValueOfCell { get; set; }
        /// <summary>
        /// Compares the active cell's current text with the baseline. For example, activated with
        /// "5" and still "5" gives false; activated empty and now null gives false; activated with
        /// "x" and now null gives true. With no active cell it gives false.
        /// </summary>
        public bool IsCurrentActiveCellValueChanged
        {
            get
            {
                if (ActiveCell == null) return false;
                if (ActiveCell.Value == null) return !string.IsNullOrEmpty(OldValueOfCell);
                return (ActiveCell.Value.ToString() != OldValueOfCell);
            }
        }
        /// <summary>
        /// Field name saved at Tab/Enter key-down and compared with the active field at key-up
        /// before the continue prompt.
        /// </summary>
        private string CurrentFieldFocus = "";
        /// <summary>
        /// Dùng để kiểm tra có cho phép datalogrid nhảy xuống dòng tiếp theo hay không
        /// </summary>
        public bool AllowNext = true;
        bool IsCalledEditMode = false;
        /// <summary>
        /// Defaults to false. Within this class it is read only by the Loaded and Unloaded
        /// handlers.
        /// </summary>
        public static readonly DependencyProperty IsVoucherProperty =
            DependencyProperty.Register("IsVoucher", typeof(bool), typeof(DataGridView), new UIPropertyMetadata(false));

        public bool IsVoucher
        {
            get { return (bool)GetValue(IsVoucherProperty); }
            set { SetValue(IsVoucherProperty, value); }
        }
        /// <summary>
        /// Casts the window that contains the grid to Form, giving null when there is none. The
        /// continue prompts also require IsVisible, so they never appear on a hidden form.
        /// </summary>
        public Form FormParent
        {
            get
            {
                return (Form)Window.GetWindow(this);
            }
        }
        private bool NextField = false;
        #endregion

        #region Event
        /// <summary>
        /// With several subscribers, the grid sees only the last handler's return value, as with
        /// any multicast delegate.
        /// </summary>
        public event AddNewRecordHandle AddNewRecord;
        public event RecordChangedHandle RecordChanged;
        public event ColumnChangedHandle ColumnChanged;
        /// <summary>
        /// Raised with null arguments through the dispatcher after the grid deletes a row's
        /// DataRowView at a continue prompt.
        /// </summary>
        public event RecordsDeleteHandle RecordDelete;
        public event PreEditModeEnded PreviewEditModeEnded;

        /// <summary>
        /// Raised when Tab or Enter on the last record cannot move further, either because
        /// AddNewRecord returned false or because no handler was available.
        /// </summary>
        public event EventHandler CellStopMoved;

        /// <summary>
        /// Defaults to -1, so the first real index copied from the active cell counts as a change.
        /// </summary>
        public static readonly DependencyProperty RecordNoProperty =

         DependencyProperty.Register("RecordNo", typeof(Int32), typeof(DataGridView), new PropertyMetadata(-1));

        /// <summary>
        /// Setting the current value does nothing. Any other value is stored, and when it lies
        /// within Records and differs from the active record's index, that record is activated. For
        /// example, with 3 records, 2 activates Records[2] and 5 is stored without moving. Bindings
        /// and SetValue bypass this wrapper and move nothing.
        /// </summary>
        public int RecordNo
        {
            get { return (Int32)GetValue(RecordNoProperty); }
            set
            {
                if (value == RecordNo) return;
                SetValue(RecordNoProperty, value);
                if (value >= 0 && value < Records.Count)
                {
                    if (ActiveRecord != null && ActiveRecord.Index == RecordNo) return;
                    ActiveRecord = Records[value];
                }
            }
        }
        public static readonly DependencyProperty ColumnNoProperty =
        DependencyProperty.Register("ColumnNo", typeof(int), typeof(DataGridView), new PropertyMetadata(-1));

        /// <summary>
        /// Negative values are dropped without being stored. Otherwise the index is stored, and the
        /// cell at that index in the active record becomes active unless the active cell already
        /// sits in that column. For example, moving from column 1 to 3 selects Cells[3] of the same
        /// record. Bindings bypass this wrapper as well.
        /// </summary>
        public int ColumnNo
        {
            get { return (int)GetValue(ColumnNoProperty); }
            set
            {
                if (value < 0 || value == ColumnNo) return;
                SetValue(ColumnNoProperty, value);
                if (Records.Count > 0)
                {
                    if (ActiveCell != null && ActiveCell.Field.Index == ColumnNo) return;
                    if (ActiveRecord != null) ActiveCell = (ActiveRecord as DataRecord).Cells[value];
                }
            }
        }
        #endregion
    }
}
