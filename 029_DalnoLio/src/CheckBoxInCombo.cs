/*
 * Check box used as an item of a XamComboEditor filter drop-down inside a BasicGridView. It keeps
 * the grid's filter conditions for the active column in step with which items are ticked. On load
 * it sets its item's Tag from the combo's pipe-separated Text. Checking or unchecking it then adds
 * or removes OR-ed conditions on the filter record's cell, rewrites the combo Text and the
 * customized "ConditionGroup_Description" string, updates the select-all item's Tag, and asks the
 * grid to reapply its filter. A static flag shared by every instance makes handlers that fire
 * while another one is working return at once.
 */
using Infragistics.Windows;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalnoLio
{
    public class CheckBoxInCombo : CheckBox
    {
        public XamComboEditor ParentCombo
        {
            get { return (XamComboEditor)GetValue(ParentComboProperty); }
            set { SetValue(ParentComboProperty, value); }
        }
        public static readonly DependencyProperty ParentComboProperty
            = DependencyProperty.Register("ParentCombo", typeof(XamComboEditor), typeof(CheckBoxInCombo));

        /// <summary>
        /// Static, so it is shared by all instances: while any handler below is running, the
        /// Loaded, Checked and Unchecked handlers of every CheckBoxInCombo return early. Each
        /// handler sets it before touching Tags or filter state and clears it at the end.
        /// </summary>
        static private bool IsInternalCheck { get; set; }

        public CheckBoxInCombo()
        {
            Loaded += CheckBoxInCombo_Loaded;
        }
        
        /// <summary>
        /// Sets the DataContext item's Tag to whether its text is among the combo's current picks.
        /// Example: with combo Text "A|B", item "A" gets true and "C" gets false. The select-all
        /// item always ends with Tag false here, and without a ParentCombo every item does.
        /// </summary>
        private void CheckBoxInCombo_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;
            if (IsInternalCheck) return;

            IsInternalCheck = true;
            
            var itm = DataContext as ComboBoxDataItem;

            itm.Tag = false;
            string val = itm.ToString();

            if (ParentCombo != null && !val.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent))
            {
                // With picks in Text, the item is matched against the split entries. With empty
                // Text, only a blank item can be ticked, and only when the combo's Value is an
                // EmptyFilterComparisonCondition.
                if (!string.IsNullOrEmpty(ParentCombo.Text))
                {
                    string[] tickedTexts = ParentCombo.Text.Split(new char[] { '|' });
                    itm.Tag = tickedTexts.Any(x => ((val == "\u00A0" || string.IsNullOrWhiteSpace(val)) && (x == "\u00A0" || string.IsNullOrWhiteSpace(x)))
                        || x.Equals(val));
                }
                else
                    itm.Tag = ((val == "\u00A0" || string.IsNullOrWhiteSpace(val)) && ParentCombo.Value is EmptyFilterComparisonCondition);
            }

            IsInternalCheck = false;
        }

        /// <summary>
        /// The base handler runs first, so the check state is already applied. The method returns
        /// early when re-entered, when there is no combo or item, or when the first record in view
        /// is not a FilterRecord.
        /// </summary>
        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);

            if (IsInternalCheck) return;
            if (ParentCombo == null || DataContext == null) return;

            // The owning grid is found by walking up from the combo, not from this check box.
            BasicGridView parent = (BasicGridView)Utilities.GetAncestorFromType(ParentCombo, typeof(BasicGridView), false);
            if (parent == null) return;

            FilterRecord filterRecord = parent.GetRecordsInView(true)[0] as FilterRecord;
            if (filterRecord == null) return;

            // The flag is set only after all the early returns, so none of those returns leaves it
            // set.
            IsInternalCheck = true;

            var text = this.DataContext.ToString();
            // Select-all item: the active column's conditions are rebuilt from scratch, one per
            // other item, using the filter cell presenter's operator.
            if (text.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent))
            {
                //Case: check "(Tất cả)", rebuilt in conditioncollection of combo
                RecordFilter rf = null;
                FilterCellValuePresenter fc = null;

                Cell activeCell = parent.ActiveCell;
                // The filter cell is the one whose field has the same name as the grid's active
                // cell.
                Cell filterCell = filterRecord.Cells.FirstOrDefault(x => x.Field.Name == activeCell.Field.Name);
                rf = (filterCell as FilterCell).RecordFilter;
                rf.Conditions.LogicalOperator = LogicalOperator.Or;
                fc = CellValuePresenter.FromCell(filterCell) as FilterCellValuePresenter;

                string str = "";
                rf.Conditions.Clear();
                foreach (ComboBoxDataItem item in ParentCombo.ItemsSource)
                {
                    // The select-all item itself is skipped. Every other item is marked ticked and
                    // gets an empty-value condition for blank text, or otherwise a comparison
                    // against its text.
                    if (item.DisplayText.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent)) continue;
                    item.Tag = true;

                    string s = item.DisplayText;
                    str += s + "|";
                    if (string.IsNullOrWhiteSpace(s))
                        rf.Conditions.Add(new EmptyFilterComparisonCondition());
                    else
                        rf.Conditions.Add(new ComparisonCondition(fc.Operator.Value, s));
                }
                // The Customizer receives the raw list with its trailing pipe, while the combo
                // Text gets the trimmed, de-duplicated form.
                Customizer.SetCustomizedString("ConditionGroup_Description", str);
                ParentCombo.Text = GetUniqueFilterItem(str);

                if (parent != null) parent.CallRecordFilterChanged();
            }
            else
            {
                // Single item: a condition for it is added to the active column's filter cell
                // unless one already stands for the same text. The combo text is then rebuilt from
                // all conditions.
                Cell activeCell = parent.ActiveCell;
                for (int i = 0; i < filterRecord.Cells.Count; i++)
                {
                    if (filterRecord.Cells[i].Field.Name != activeCell.Field.Name) continue;

                    var rf = filterRecord.Cells[i].RecordFilter;
                    rf.Conditions.LogicalOperator = LogicalOperator.Or;

                    var fc = CellValuePresenter.FromCell(filterRecord.Cells[i]) as FilterCellValuePresenter;
                    if (fc != null && fc.Operator.HasValue)
                    {
                        // The compared text comes from the check box's displayed content, not from
                        // DataContext.
                        string s = (Content as ContentPresenter).Content.ToString();
                        bool isfound = false;
                        foreach (var p in rf.Conditions)
                        {
                            if (p is EmptyFilterComparisonCondition)
                            {
                                isfound = string.IsNullOrWhiteSpace(s);
                            }
                            else
                            {
                                var pp = p as ComparisonCondition;
                                if (pp.Value.ToString().Equals(s))
                                    isfound = true;
                            }
                        }
                        if (!isfound)
                        {
                            if (string.IsNullOrWhiteSpace(s))
                                rf.Conditions.Add(new EmptyFilterComparisonCondition());
                            else
                                rf.Conditions.Add(new ComparisonCondition(fc.Operator.Value, s));
                        }

                        string str = "";
                        foreach (var p in rf.Conditions)
                        {
                            if (p is EmptyFilterComparisonCondition)
                            {
                                str += "\u00A0|";
                            }
                            else
                            {
                                var pp = p as ComparisonCondition;
                                str += (pp.Value.ToString()) + "|";
                            }
                        }
                        Customizer.SetCustomizedString("ConditionGroup_Description", str);
                        ParentCombo.Text = GetUniqueFilterItem(str);
                    }
                }

                // The select-all item's Tag becomes true only when every other item's Tag converts
                // to true, so it shows ticked once all single items are.
                var itmall = ParentCombo.ItemsSource.Cast<ComboBoxDataItem>().FirstOrDefault(x => x.DisplayText.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent));
                if (itmall != null)
                    itmall.Tag = ParentCombo.ItemsSource.Cast<ComboBoxDataItem>().Where(x => !x.DisplayText.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent)).All(b => Sys.Data.ToBool(b.Tag));

                parent.CallRecordFilterChanged();
            }

            IsInternalCheck = false;
        }

        /// <summary>
        /// Mirror of OnChecked with the same guards. Unchecking the select-all item removes every
        /// condition and unticks all items; unchecking a single item removes its matching
        /// condition.
        /// </summary>
        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);

            if (IsInternalCheck) return;
            if (ParentCombo == null || DataContext == null) return;

            BasicGridView parent = (BasicGridView)Utilities.GetAncestorFromType(ParentCombo, typeof(BasicGridView), false);
            if (parent == null) return;

            FilterRecord filterRecord = parent.GetRecordsInView(true)[0] as FilterRecord;
            if (filterRecord == null) return;

            var text = this.DataContext.ToString();

            IsInternalCheck = true;

            if (text.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent))
            {
                Cell filterCell = null;
                RecordFilter rf = null;

                Cell activeCell = parent.ActiveCell;
                filterCell = filterRecord.Cells.FirstOrDefault(x => x.Field.Name == activeCell.Field.Name);
                rf = (filterCell as FilterCell).RecordFilter;
                rf.Conditions.LogicalOperator = LogicalOperator.Or;

                string str = "";
                // With no conditions left, GetUniqueFilterItem("") yields an empty combo Text.
                rf.Conditions.Clear();

                foreach (ComboBoxDataItem item in ParentCombo.ItemsSource)
                    item.Tag = false;

                Customizer.SetCustomizedString("ConditionGroup_Description", str);
                ParentCombo.Text = GetUniqueFilterItem(str);

                if (parent != null) parent.CallRecordFilterChanged();
            }
            else
            {
                Cell activeCell = parent.ActiveCell;

                for (int i = 0; i < filterRecord.Cells.Count; i++)
                {
                    if (filterRecord.Cells[i].Field.Name != activeCell.Field.Name) continue;

                    var rf = filterRecord.Cells[i].RecordFilter;
                    rf.Conditions.LogicalOperator = LogicalOperator.Or;

                    var fc = CellValuePresenter.FromCell(filterRecord.Cells[i]) as FilterCellValuePresenter;
                    if (fc != null && fc.Operator.HasValue)
                    {
                        string s = (this.Content as ContentPresenter).Content.ToString();

                        // Only the first matching condition is removed. The loop stops right after
                        // Remove, so it never goes on enumerating a collection it has just
                        // changed.
                        foreach (var p in rf.Conditions)
                        {
                            if (p is EmptyFilterComparisonCondition)
                            {
                                if (string.IsNullOrWhiteSpace(s))
                                {
                                    rf.Conditions.Remove(p);
                                    break;
                                }
                            }
                            else
                            {
                                var pp = p as ComparisonCondition;
                                if (!pp.Value.ToString().Equals(s)) continue;

                                rf.Conditions.Remove(p);
                                break;
                            }
                        }

                        string str = "";
                        foreach (var p in rf.Conditions)
                        {
                            if (p is EmptyFilterComparisonCondition)
                            {
                                str += "\u00A0|";
                            }
                            else
                            {
                                var pp = p as ComparisonCondition;
                                str += (pp.Value.ToString()) + "|";
                            }
                        }
                        Customizer.SetCustomizedString("ConditionGroup_Description", str);
                        ParentCombo.Text = GetUniqueFilterItem(str);
                    }
                }

                // Recomputed as in OnChecked, so select-all loses its tick as soon as any single
                // item's Tag is not true.
                var itmall = ParentCombo.ItemsSource.Cast<ComboBoxDataItem>().FirstOrDefault(x => x.DisplayText.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent));
                if (itmall != null)
                    itmall.Tag = ParentCombo.ItemsSource.Cast<ComboBoxDataItem>().Where(x => !x.DisplayText.Equals(BasicGridView.SpecialFilterOperand_All_DisplayContent)).All(b => Sys.Data.ToBool(b.Tag));

                parent.CallRecordFilterChanged();
            }

            IsInternalCheck = false;
        }

        /// <summary>
        /// Trims pipes from both ends, drops repeated entries while keeping first-occurrence order,
        /// and rejoins. Example: "A|B|A|" becomes "A|B", and an empty input gives an empty string.
        /// </summary>
        private string GetUniqueFilterItem(string filter)
        {
            filter = filter.Trim(new char[] { '|' });

            string[] ret = filter.Split(new char[] { '|' }).Distinct().ToArray();
            return string.Join("|", ret);
        }
    }
}
