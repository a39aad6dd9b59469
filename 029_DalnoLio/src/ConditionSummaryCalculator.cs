/*
 * Grid summary that totals decimal cells only on rows that pass an optional ConditionExpression.
 * The grid drives it through BeginCalculation, which resets the running sum, Aggregate once per
 * record, and EndCalculation, which returns the total; the sum lives in the instance between these
 * calls. SumAll produces the same totals outside the grid's summary pass and returns them as a
 * one-row table.
 */
using System;
using System.Linq;
using Infragistics.Windows.DataPresenter;
using System.Data;

namespace DalnoLio
{
    public class ConditionSummaryCalculator : SummaryCalculator
    {
        private decimal sum = 0;

        private ConditionExpression Condition = null;
        public ConditionSummaryCalculator(ConditionExpression condition)
        {
            Condition = condition;
        }

        public decimal Value
        {
            get { return sum; }
        }
        public override string Name
        {
            get { return "SumIfSummaryCalculator"; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        public override bool CanProcessDataType(Type dataType)
        {
            return dataType == typeof(decimal);
        }

        public override void BeginCalculation(SummaryResult summaryResult)
        {
            sum = 0;
        }

        public override object EndCalculation(SummaryResult summaryResult)
        {
            return sum;
        }

        public override void Aggregate(object dataValue, SummaryResult summaryResult, Record record)
        {
            if (dataValue == null || dataValue == DBNull.Value) return;
            if (!CanSum(record)) return;
            sum += (decimal)dataValue;
        }

        public override string Description
        {
            get
            {
                return "Value display only";
            }
        }

        private bool CanSum(Record rec)
        {
            // Records that are not DataRecords are always counted, as are all rows when no
            // condition was given.
            if (!(rec is DataRecord)) return true;
            DataRowView r = ((DataRecord)rec).DataItem as DataRowView;
            return CanSum(r);
        }
        private bool CanSum(DataRowView r)
        {
            if (Condition == null) return true;

            return Condition.IsTrue(r);          
        }

        /// <summary>
        /// Builds a one-row clone of the grid's DataView table holding, for each summary in the
        /// first field layout whose calculator is this type, the conditional total over the
        /// filtered-in data records; other columns stay DBNull. Returns null when the DataSource is
        /// not a DataView.
        /// </summary>
        public static DataTable SumAll(Infragistics.Windows.DataPresenter.XamDataGrid grd)
        {
            DataView v = grd.DataSource as DataView;
            if (v == null) return null;
            DataTable tbl = v.Table;

            SummaryDefinitionCollection coll = grd.FieldLayouts[0].SummaryDefinitions;
            DataTable tblResult = tbl.Clone();
            DataRow rw = tblResult.NewRow();
            tblResult.Rows.Add(rw);

            SummaryDefinition[] arr = coll.Where(x => x.Calculator is ConditionSummaryCalculator).ToArray();
            foreach (SummaryDefinition def in arr)
                rw[def.SourceFieldName] = 0;

            foreach (Record rec in grd.RecordManager.GetFilteredInDataRecords())
            {
                if (!(rec is DataRecord)) continue;
                // Filter-row records are skipped, as are records without a data item.
                if (rec is FilterRecord) continue;
                if (((DataRecord)rec).DataItem == null) continue;

                DataRowView r = ((DataRecord)rec).DataItem as DataRowView;

                foreach (SummaryDefinition def in arr)
                {
                    object cellValue = r[def.SourceFieldName];
                    if (cellValue == null || cellValue == DBNull.Value) continue;

                    ConditionSummaryCalculator calculator = def.Calculator as ConditionSummaryCalculator;
                    if (!calculator.CanSum(r)) continue;

                    rw[def.SourceFieldName] = (decimal)rw[def.SourceFieldName] + (decimal)cellValue;
                }
            }
            return tblResult;
        }
    }
}
