using System;
using System.Windows;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>The product's data grid: a XamDataGrid with the drill-down and record helpers its screens call.</summary>
    public class BasicGridView : XamDataGrid
    {
        /// <summary>Text of the "(All)" entry of a field's filter drop-down.</summary>
        public static string SpecialFilterOperand_All_DisplayContent = "(All)";

        public delegate void ExEvent(object sender, DependencyPropertyChangedEventArgs e);

        /// <summary>Raised after DataSource has been replaced.</summary>
        public event ExEvent DataSourceChanged;
        /// <summary>Raised when the filter row's choices have changed the record filters.</summary>
        public event EventHandler RecordFilterChanged;

        static BasicGridView()
        {
            DataSourceProperty.OverrideMetadata(typeof(BasicGridView), new FrameworkPropertyMetadata(null, (d, e) =>
            {
                BasicGridView grid = (BasicGridView)d;
                if (grid.DataSourceChanged != null) grid.DataSourceChanged(grid, e);
            }));
        }

        public bool AllowDrillDown { get; set; }

        public void CallRecordFilterChanged()
        {
            if (RecordFilterChanged != null) RecordFilterChanged(this, EventArgs.Empty);
        }

        /// <summary>Focuses the grid and activates its first record when none is active.</summary>
        public void SetActiveRecord()
        {
            if (Records.Count == 0) return;
            Focus();
            if (ActiveRecord == null) ActiveRecord = Records[0];
        }
    }
}
