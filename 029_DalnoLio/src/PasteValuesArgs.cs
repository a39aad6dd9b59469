/*
 * Event data for pasting several values into a single field. Each item carries its own line number
 * and value. Handled starts false, and a handler can set it.
 */
using Infragistics.Windows.DataPresenter;
using System;

namespace DalnoLio
{
    /// <summary>
    /// Grid cel overschrijven
    /// </summary>
    public sealed class PasteValuesArgs : EventArgs
    {
        public bool Handled { get; set; }
        public BasicGridView DataGrid { get; private set; }
        
        public Field Field { get; private set; }
        
        public DataPastedValue[] Items { get; private set; }
        
        public PasteValuesArgs(BasicGridView grd, Field field, DataPastedValue[] items)
        {
            Handled = false;
            DataGrid = grd;
            Field = field;
            Items = items;
        }


    }
}
