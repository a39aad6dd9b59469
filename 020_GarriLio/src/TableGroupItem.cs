using System;
using System.Data;
using System.Linq;
using DalnoLio;

namespace GarriLio
{
    /// <summary>
    /// Group key for LINQ grouping. Equality, hashing and ordering all use the tab-joined key text,
    /// so rows with the same field values fall into one group.
    /// </summary>
    internal class TableGroupItem : IComparable
    {
        /// <summary>
        /// Gets or sets the group row.
        /// </summary>
        public DataRow Data {get;set;}

        /// <summary>
        /// The group key.
        /// </summary>
        private string Value = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="TableGroupItem"/> class.
        /// </summary>
        public TableGroupItem(DataRow data, string[] fields)
        {
            // NewRow takes the source table's schema but the row is not added to the table. The
            // table must have "ftag" and "fsort" columns or the assignments below throw.
            Data = data.Table.NewRow();

            foreach (var item in fields)
                Data[item] = data[item];

            Data["ftag"] = 1;
            Data["fsort"] = "";

            // For example, fields {"a","b"} with values 1 and "X" give the key "1\tX".
            Value = string.Join("\t", fields.Select(x => string.Format("{0}", data[x])).ToArray());
        }

        /// <summary>
        /// Sum the specified items.
        /// </summary>
        /// <param name="items">The items.</param>
        public DataRow Sum(IGrouping<TableGroupItem, DataRow> items, string[] fields)
        {
            // Resetting to 0 first makes repeated calls recompute rather than accumulate. The
            // (decimal) cast below requires these columns to hold decimals.
            foreach (var item in fields)
                Data[item] = 0;

            foreach (var item in items)
            {
                foreach (var itm in fields)
                    Data[itm] = (decimal)Data[itm] + item[itm].ToDec();
            }

            return Data;
        }

        /// <summary>
        /// Compares to.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>A value indicating the result of the comparison.</returns>
        public int CompareTo(object obj)
        {
            // Comparison uses the other object's ToString, so any object whose text matches the
            // key sorts and compares equal to this item. Null counts as the empty key.
            if (obj == null) return Value.CompareTo("");

            return Value.CompareTo(obj.ToString());
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object. </returns>
        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>True</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null) return Value.Equals("");

            return Value.Equals(obj.ToString());
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
