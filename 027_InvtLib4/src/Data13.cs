/*
 * Saves the ton13 and ton13_dvt_hai values of a view's rows and later writes them back onto rows
 * of a view that have the same ma_kho_i and ma_vt pair. Backup builds the copy and Restore applies
 * it, so Restore only changes rows after a Backup that found data.
 */
using System.Data;
using System.Linq;
using System;
namespace InvtLib4
{
    public sealed class Data13
    {
        private DataTable Data = null;
        public Data13()
        {
            this.Data = new DataTable();
            this.Data.Columns.Add("ma_kho_i");
            this.Data.Columns.Add("ma_vt");
            this.Data.Columns.Add("ton13", typeof(decimal));
            this.Data.Columns.Add("ton13_dvt_hai", typeof(decimal));
            // FindRows in Restore searches by this sort, so the key values passed there must
            // follow the same order: ma_kho_i, then ma_vt.
            this.Data.DefaultView.Sort = "ma_kho_i,ma_vt";
        }

        public static Data13 Backup(DataView dataview)
        {
            var snapshot = new Data13();
            // If the source table lacks any of the four columns, an empty snapshot is returned and
            // Restore on it returns at once.
            if (!snapshot.Data.Columns.Cast<DataColumn>().All(a => dataview.Table.Columns.Contains(a.ColumnName))) return snapshot;
            try
            {
                foreach (DataRowView dr in dataview)
                    snapshot.Data.Rows.Add(dr["ma_kho_i"], dr["ma_vt"], dr["ton13"], dr["ton13_dvt_hai"]);
            }
            catch (Exception) { }
            return snapshot;
        }
        public void Restore(DataView dataview)
        {
            try
            {
                if (Data.Rows.Count == 0) return;
                foreach (DataRowView r in dataview)
                {
                    var matches = Data.DefaultView.FindRows(new object[] { r["ma_kho_i"], r["ma_vt"] });
                    // Rows without a saved pair keep their values, and with duplicate keys only
                    // the first match is used.
                    if (!matches.Any()) continue;
                    r["ton13"] = matches[0]["ton13"];
                    r["ton13_dvt_hai"] = matches[0]["ton13_dvt_hai"];
                }
            }
            catch (Exception) { }
        }

    }
 
}
