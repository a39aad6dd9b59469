/*
 * A browse window that shows two DataViews in two grids, DataGrid and frmBrw.GrdBrowseCt, joined
 * by the sFieldKey passed to InitFormBrowse. The constructor reads each view's Sort string and
 * turns it into sort descriptions on the first field layout of the matching grid. It also hooks
 * the grids' Sorting and Sorted events so that clicking a header adds to the existing sort instead
 * of replacing it. The key handler turns shortcuts into the class's events, plus export and a
 * reset that clears sorting and then re-selects a record through the dispatcher.
 */
using Infragistics.Windows.DataPresenter;
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.ComponentModel;
using System.Linq;
using GarriLio.SM.SMFormBrowseHDDT2;

namespace GarriLio.SM.FormBrowseHDDT2
{
    public partial class FormBrowseHDDT2
    {
        /// <summary>
        /// SysObj is not used here; this overload only forwards the other arguments to the main
        /// constructor.
        /// </summary>
        public FormBrowseHDDT2(SysLib.SysObject SysObj,DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
            : this(dv, dvCt, strBrowse, strBrowseCt,sFieldKey)
        {
        }

        public FormBrowseHDDT2(DataView dv, DataView dvCt, string strBrowse, string strBrowseCt, string sFieldKey)
        {

            // The view, field lists and key are stored on the instance before InitFormBrowse runs.
            VisibleMaNt0 = false;
            ObrowseView = dv;
            ObrowseViewCt = dvCt;
            this.sRelationKey = sFieldKey;
            BrowseFields = strBrowse;
            BrowseFieldsCt = strBrowseCt;

            // InitFormBrowse takes frmBrw by ref, so frmBrw is only usable after this call.
            // Everything below, including FieldLayouts[0], needs the grids it sets up.
            InitFormBrowse(ref frmBrw, dv, dvCt, strBrowse, strBrowseCt, sFieldKey);
            var fieldlayout = DataGrid.FieldLayouts[0];

            if (!string.IsNullOrEmpty(ObrowseView.Sort))
            {
                // Example: Sort "A DESC, B" splits into "A DESC", which sorts descending on A, and
                // "B", which has no direction word and sorts ascending on B.
                var arrSort = ObrowseView.Sort.Split(',');
                foreach (var _field in arrSort)
                {
                    var _infoSort = _field.Trim().Split(' ');
                    if (_infoSort.Length > 1)
                    {
                        // A sort column that the layout does not show is added as a collapsed
                        // Field. The sort description can then refer to it without it appearing in
                        // the grid.
                        if (fieldlayout.Fields.Where(p => p.Name == _infoSort[0].Trim()).Count() == 0)
                        {
                            var _newField = new Field(_infoSort[0]);
                            _newField.Visibility = Visibility.Collapsed;
                            fieldlayout.Fields.Add(_newField);
                        }
                        // The direction word is compared ignoring case. Only "desc" or
                        // "descending" gives descending; any other word, such as "asc", gives
                        // ascending.
                        if (_infoSort[1].Trim().ToLower().Equals("desc") || _infoSort[1].Trim().ToLower().Equals("descending"))
                            fieldlayout.SortedFields.Add(
                                        new FieldSortDescription(_infoSort[0].Trim(),
                                           ListSortDirection.Descending, false));
                        else
                            fieldlayout.SortedFields.Add(
                                        new FieldSortDescription(_infoSort[0].Trim(),
                                            ListSortDirection.Ascending, false));
                    }
                    else
                    {
                        if (fieldlayout.Fields.Where(p => p.Name == _field.Trim()).Count() == 0)
                        {
                            var _newField = new Field(_field.Trim());
                            _newField.Visibility = Visibility.Collapsed;
                            fieldlayout.Fields.Add(_newField);
                        }
                        fieldlayout.SortedFields.Add(
                                    new FieldSortDescription(_field.Trim(),
                                       ListSortDirection.Ascending, false));
                    }
                }
                // Both handlers below capture this one variable. Sorting saves the sort list as it
                // was before the click, and Sorted rebuilds the list from that copy.
                FieldSortDescription[] tempSort = null;
                DataGrid.Sorting += (s, e) =>
                {
                    tempSort = new FieldSortDescription[fieldlayout.SortedFields.Count];
                    fieldlayout.SortedFields.CopyTo(tempSort, 0);
                };
                // The old descriptions are kept in order, minus any for the clicked field, and the
                // new one is appended last. Example: [A asc, B desc] plus a click on B gives [A
                // asc, B new]. If e.SortDescription is null, B simply drops out of the sort.
                DataGrid.Sorted += (s, e) =>
                {
                    if (tempSort != null)
                    {
                        fieldlayout.SortedFields.Clear();
                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName!=e.Field.Name)
                                fieldlayout.SortedFields.Add(tempSort[i]);
                        }
                        if (e.SortDescription!=null)
                            fieldlayout.SortedFields.Add(e.SortDescription);
                    }
                };
            }

            // The same parsing is applied to the second grid's layout, but no hidden fields are
            // added here, so each sort name is used as given.
            if (!string.IsNullOrEmpty(ObrowseViewCt.Sort))
            {
                var arrSort = ObrowseViewCt.Sort.Split(',');
                foreach (var item in arrSort)
                {
                    var _assign = item.Trim().Split(' ');
                    if (_assign.Length > 1)
                    {
                        if (_assign[1].Trim().ToLower().Equals("desc") || _assign[1].Trim().ToLower().Equals("descending"))
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(
                                        new FieldSortDescription(_assign[0].Trim(),
                                           ListSortDirection.Descending, false));
                        else
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(
                                        new FieldSortDescription(_assign[0].Trim(),
                                            ListSortDirection.Ascending, false));
                    }
                    else
                        frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(
                                        new FieldSortDescription(item.Trim(),
                                           ListSortDirection.Ascending, false));
                }
                // This is a separate snapshot for the second grid, so sorting one grid never
                // restores the other grid's sort list.
                FieldSortDescription[] tempSort = null;
                frmBrw.GrdBrowseCt.Sorting += (s, e) =>
                {
                    tempSort = new FieldSortDescription[frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Count];
                    frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.CopyTo(tempSort, 0);
                };
                frmBrw.GrdBrowseCt.Sorted += (s, e) =>
                {
                    if (tempSort != null)
                    {
                        frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Clear();
                        for (int i = 0; i < tempSort.Length; i++)
                        {
                            if (tempSort[i].FieldName != e.Field.Name)
                                frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(tempSort[i]);
                        }
                        if (e.SortDescription != null)
                            frmBrw.GrdBrowseCt.FieldLayouts[0].SortedFields.Add(e.SortDescription);
                    }
                };
            }
            // Both handlers are attached only after the sort setup above is done.
            frmBrw.Loaded += new RoutedEventHandler(frmBrw_Loaded);
            frmBrw.GrdBrowse.RecordActivated += GrdBrowse_RecordActivated;

        }
        /// <summary>
        /// A shortcut raises its event only when that event has subscribers, and only then is the
        /// key marked handled. With no subscriber, the key passes on to the window's controls. The
        /// checks run in sequence, not as else-if branches, so with both Shift and Ctrl held, R
        /// raises SHIFT_R and then CTRL_R.
        /// </summary>
        private void frmBrw_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.A && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_A != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_A(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_R != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_R(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.F5)
            {
                if (F5 != null)
                {
                    EventArgs a = new EventArgs();
                    F5(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.C && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_C != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_C(this, a);
                    e.Handled = true;
                }
            }
            if (e.Key == Key.V && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                if (SHIFT_V != null)
                {
                    EventArgs a = new EventArgs();
                    SHIFT_V(this, a);
                    e.Handled = true;
                }
            }
            // Ctrl+S always exports and does not set e.Handled.
            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                ExportToExcel();
            // The grid's sort is cleared only when CTRL_R has subscribers.
            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                EventArgs a = new EventArgs();
                if (CTRL_R != null)
                {
                    CTRL_R(this, a);
                    DataGrid.FieldLayouts[0].SortedFields.Clear();
                    if (frmBrw.GrdBrowse.Records.Count > 0)
                    {
                        // SetActiveRecord is queued at Background priority rather than called
                        // directly, so it runs after the dispatcher has handled pending
                        // higher-priority work.
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SetActiveRecord));
                    }
                    // This is queued after SetActiveRecord at the same priority, so the report
                    // properties update runs after the record is re-selected.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { EvbeVel.Report.Properties.Update(); }), DispatcherPriority.Background);

                }
            }

        }
    }
}
