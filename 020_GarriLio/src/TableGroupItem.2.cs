using System;
using System.Linq;

namespace GarriLio
{
    /// <summary>
    /// Group key for table rows: identity, ordering and hashing all use only the tab-joined text of
    /// the grouping fields, so rows with equal field text fall in one group.
    /// </summary>
    class TableGroupItem : IComparable
    {
        private string Value = "";
        public System.Data.DataRow Data { get; set; }
        public TableGroupItem(System.Data.DataRow data, string[] fields)
        {
            // A new detached row from the same table, so the subtotal has the source schema; the
            // table must have "ftag" and "fsort" columns.
            Data = data.Table.NewRow();
            foreach (string field in fields)
                Data[field] = data[field];
            Data["ftag"] = 1;
            Data["fsort"] = "";

            Value = string.Join("\t", fields.Select(x => string.Format("{0}", data[x])).ToArray());
        }

        /// <summary>
        /// Overwrites the key fields with decimal totals over the group; a null or non-numeric cell
        /// goes through ToDec. The same row is returned, not a copy.
        /// </summary>
        public System.Data.DataRow Sum(IGrouping<TableGroupItem, System.Data.DataRow> items, string[] fields)
        {
            // Reset to decimal zero so the cast below holds; an int 0 boxed in would fail the
            // unboxing.
            foreach (string field in fields)
                Data[field] = 0;

            foreach (var item in items)
            {
                foreach (string field in fields)
                    Data[field] = (decimal)Data[field] + DalnoLio.Sys.Data.ToDec(item[field]);
            }
            return Data;
        }

        public int CompareTo(object obj)
        {
            // A null counts as an empty key, equal only to a key whose text is empty.
            if (obj == null) return Value.CompareTo("");
            return Value.CompareTo(obj.ToString());
        }
        public override string ToString()
        {
            return Value;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return Value.Equals("");
            return Value.Equals(obj.ToString());
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
