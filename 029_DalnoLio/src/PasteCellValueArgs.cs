/*
 * Event data for pasting one value into one cell, holding the grid, field, target cell and value.
 * Handled starts false.
 */
using Infragistics.Windows.DataPresenter;
using System;

namespace DalnoLio
{
    /// <summary>
    /// Grid cel overschrijven
    /// </summary>
    public sealed class PasteCellValueArgs : EventArgs
    {
        /// <summary>
        /// This is the only property a handler can change; all the others are fixed by the
        /// constructor.
        /// </summary>
        public bool Handled { get; set; }
        public BasicGridView DataGrid { get; private set; }
        public Field Field { get; private set; }
        public Cell Cell { get; private set; }
        public object Value { get; private set; }
        public PasteCellValueArgs(BasicGridView grd, Field field, Cell cell, object value)
        {
            Handled = false;
            DataGrid = grd;
            Field = field;
            Cell = cell;
            Value = value;
        }
    }
}
