using System;
using System.Data;

namespace GLMauBCLib4
{
    /// <summary>
    /// Hands a template row (dmmaubc) to the handlers that replace or follow Manager's insert,
    /// modify, delete and show-detail steps; Ma_bccopy is the template an insert copies its lines from.
    /// </summary>
    public class MauEventArgs : EventArgs
    {
        public DataRowView Drv { get; private set; }
        public string Ma_bccopy { get; private set; }

        public MauEventArgs(DataRowView drv, string ma_bccopy)
        {
            Drv = drv;
            Ma_bccopy = ma_bccopy;
        }
    }
}
