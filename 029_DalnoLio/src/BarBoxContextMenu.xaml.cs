/*
 * Shows Delete and Copy items for a BarBox and, on click, walks from the menu's placement target
 * to the owning grid view and its Form, which runs the matching multi-record action.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalnoLio
{
    public partial class BarBoxContextMenu : ContextMenu
    {
        public BarBoxContextMenu()
        {
            InitializeComponent();
            // When StartupBase.IsVie is false, the headers from the markup are replaced with
            // English text.
            if (!StartupBase.IsVie)
            {
                mnuDel.Header = "Delete";
                mnuCopy.Header = "Copy";
            }
        }

        void mnu_Click(object sender, RoutedEventArgs e)
        {
            // Any null link in this chain ends the click without doing anything.
            FrameworkElement fe = PlacementTarget as FrameworkElement;
            if (fe == null)
                return;
            BarBox w = fe.TemplatedParent as BarBox;
            if (w == null)
                return;
            DataRecordItem dataRecord = w.DataItem;
            if (dataRecord == null)
                return;
            BasicGridView gridView = dataRecord.Record.DataPresenter as BasicGridView;
            if (gridView == null)
                return;
            var form = (Form)Window.GetWindow(gridView);
            if (form == null)
                return;
            MenuItem mnu = sender as MenuItem;
            // Each item name maps to an action code, and any other name does nothing.
            switch (mnu.Name)
            {
                case "mnuDel":
                    form.MultiRecordAction(gridView, "DEL");
                    break;
                case "mnuCopy":
                    form.MultiRecordAction(gridView, "COPY");
                    break;
            }
        }
    }
}
