/*
 * Event data for pasting one line of values into the record at RecordIndex. Handlers can read a
 * pasted value by field name. They can also report error codes for a column, as one value or as
 * several. Both AddErrorCode overloads pass the codes on to a CodeErrorList that the constructor
 * builds from the same grid.
 */
using System;
using Infragistics.Windows.DataPresenter;
using System.Linq;

namespace DalnoLio
{
    public sealed class PasteLineArgs : EventArgs
    {
        public bool Handled { get; set; }
        public BasicGridView DataGrid { get; private set; }
        /// <summary>
        /// Values to paste
        /// </summary>
        public DataPastedValue[] Values { get; private set; }
        /// <summary>
        /// Record index
        /// </summary>
        public int RecordIndex { get; private set; }
        internal CodeErrorList ErrCodelist = null;
        public PasteLineArgs(BasicGridView grd, int recno, DataPastedValue[] values)
        {
            Handled = false;
            DataGrid = grd;
            RecordIndex = recno;
            Values = values;
            ErrCodelist = new CodeErrorList(grd);
        }


        public void AddErrorCode(string columnname, string value)
        {
            ErrCodelist.AddErrorCode(columnname, value);
        }

        public void AddErrorCode(string columnname, string[] values)
        {
            ErrCodelist.AddErrorCode(columnname, values);
        }

        /// <summary>
        /// Waarde van pasted value object teruggeven
        /// </summary>
        public object GetValue(string fieldname)
        {
            // The first value whose field name matches wins, so a repeated field's later values
            // are ignored. An unknown name returns null, the same as a pasted null.
            var pv = Values.FirstOrDefault(x => x.Field.Name == fieldname);
            if (pv == null) return null;
            else return pv.Value;
        }
    }
}
