/*
 * Keeps a grid's record filters alive when its field layouts are rebuilt. On any collection change
 * other than Add, it saves the filters that have conditions from the last remembered layout. On
 * the next Add, it copies those saved filters onto the first layout of the owning XamDataGrid. A
 * reset or removal must therefore come before the Add for anything to be restored.
 */
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace DalnoLio
{
    class FilterMemvar
    {
        // Algemene filters
        private readonly List<RecordFilter> RecordFilters = new List<RecordFilter>();

        // De huidige layout
        private FieldLayout currentLayout = null;

        /// <summary>
        /// Datagrid opmaakevent
        /// </summary>
        /// <param name="fieldlayouts"></param>
        /// <param name="e"></param>
        public void OnCollectionChanged(FieldLayoutCollection fieldlayouts, NotifyCollectionChangedEventArgs e)
        {
            if (fieldlayouts == null) return;

            var dataPresenter = fieldlayouts.DataPresenter as XamDataGrid;
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // With nothing saved yet, it only remembers the new first layout so that a later
                // change has a source to save from.
                if (!RecordFilters.Any())
                {
                    this.currentLayout = dataPresenter.FieldLayouts[0];
                    return;
                }

                // Filters aan het grid toevoegen
                foreach (RecordFilter rf in RecordFilters)
                {
                    if (rf.Field == null) continue;

                    RecordFilter newRecordFilter = new RecordFilter(rf.Field);
                    // A filter for a field of the same name already on the layout is reused and
                    // refilled, so the same field never gets a second filter.
                    if (dataPresenter.FieldLayouts[0].RecordFilters.Any(x => x.Field.Name == rf.Field.Name)) newRecordFilter = dataPresenter.FieldLayouts[0].RecordFilters[rf.Field.Name];
                    else dataPresenter.FieldLayouts[0].RecordFilters.Add(newRecordFilter);
                    // If the saved filter is the very object on the layout, clearing its
                    // conditions would wipe the data being copied, so it is left as is.
                    if (ReferenceEquals(newRecordFilter, rf)) continue;

                    // Conditions teruggeven aan grid
                    newRecordFilter.Conditions.Clear();
                    newRecordFilter.Conditions.LogicalOperator = rf.Conditions.LogicalOperator;
                    foreach (ICondition c in rf.Conditions)
                    {
                        // Comparison conditions are rebuilt from their operator and value so the
                        // grid gets new objects; any other condition is added as the same
                        // instance.
                        if (c is ComparisonCondition) newRecordFilter.Conditions.Add(new ComparisonCondition((c as ComparisonCondition).Operator, (c as ComparisonCondition).Value));
                        else newRecordFilter.Conditions.Add(c);
                    }

                }
                this.currentLayout = dataPresenter.FieldLayouts[0];
                
            }
            else
            {
                if (currentLayout == null) return;

                // Only filters with at least one condition are kept, and ToArray takes the
                // snapshot before RecordFilters is cleared.
                var outdatedFilters = currentLayout.RecordFilters.Where(x => x.Conditions.Any()).ToArray();
                this.RecordFilters.Clear();
                this.RecordFilters.AddRange(outdatedFilters);
            }
        }

    }
}
