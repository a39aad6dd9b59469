/*
 * Collects error codes per grid column for a BasicGridView and formats them as one line per
 * column. Codes are grouped by exact column name in insertion order, and duplicates are kept until
 * output. Merge appends another list's groups into this one.
 */
using Infragistics.Windows.DataPresenter;
using System.Collections.Generic;
using System.Linq;

namespace DalnoLio
{
    internal sealed class CodeErrorList
    {
        public BasicGridView DataGrid { get; private set; }

        private List<ErrorCode> ErrCodelist = new List<ErrorCode>();
        public CodeErrorList(BasicGridView grd)
        {
            DataGrid = grd;
        }

        public bool HasError { get { return ErrCodelist.Count > 0; } }
        /// <summary>
        /// Labels come from the first field layout, so every stored column name must exist there.
        /// Example: a column with codes E1, E2, E1 gives "Label: E1,E2".
        /// </summary>
        internal string[] GetErrorCode()
        {
            string[] ret = ErrCodelist.Select(x =>
            {
                var col = DataGrid.FieldLayouts[0].Fields[x.ColumnName];
                return string.Format("{0}: {1}", col.Label, string.Join(",", x.Codes.Distinct().ToArray()));
            }).ToArray();

            return ret;
        }

        /// <summary>
        /// The group is created on the first use of a column name, and later codes are appended to
        /// it.
        /// </summary>
        public void AddErrorCode(string columnname, string value)
        {
            var t = ErrCodelist.FirstOrDefault(x => x.ColumnName == columnname);
            if (t == null)
            {
                t = new ErrorCode(columnname);
                ErrCodelist.Add(t);
            }
            t.Add(value);
        }

        public void AddErrorCode(string columnname, string[] values)
        {
            var t = ErrCodelist.FirstOrDefault(x => x.ColumnName == columnname);
            if (t == null)
            {
                t = new ErrorCode(columnname);
                ErrCodelist.Add(t);
            }
            t.Add(values);
        }

        /// <summary>
        /// A null list is ignored. Codes of a column present in both lists are appended to the
        /// existing group.
        /// </summary>
        internal void Merge(CodeErrorList other)
        {
            if (other == null) return;

            foreach (var x in other.ErrCodelist)
                AddErrorCode(x.ColumnName, x.Codes.ToArray());
        }

        private class ErrorCode
        {
            public string ColumnName { get; set; }
            public List<string> Codes = new List<string>();
            
            public ErrorCode(string colname)
            {
                ColumnName = colname;
            }

            public void Add(string code)
            {
                Codes.Add(code);
            }

            public void Add(string[] codes)
            {
                Codes.AddRange(codes);
            }
        }
    }
}
