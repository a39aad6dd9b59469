using System;
using Microsoft.Win32;
using Infragistics.Windows.DataPresenter;

namespace GarriLio.SM.FormBrowse2
{
    /// <summary>What a CustomizeExportExcel handler of FormBrowse2 gets: both grids, their relation key and the chosen save dialog.</summary>
    public class CusExcelEventArgs : EventArgs
    {
        public XamDataGrid Grid { get; private set; }
        public XamDataGrid GridCt { get; private set; }
        public string RelationKey { get; private set; }
        public SaveFileDialog Dialog { get; private set; }

        public CusExcelEventArgs(XamDataGrid grid, XamDataGrid gridCt, string relationKey, SaveFileDialog dialog)
        {
            Grid = grid;
            GridCt = gridCt;
            RelationKey = relationKey;
            Dialog = dialog;
        }
    }
}
