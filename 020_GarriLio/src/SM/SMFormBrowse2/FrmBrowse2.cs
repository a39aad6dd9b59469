using System.Windows;
using System.Windows.Controls;
using DalnoLio;

namespace GarriLio.SM.SMFormBrowse2
{
    /// <summary>
    /// The master/detail browse window of FormBrowse2: the print toolbar over the master grid and,
    /// below a splitter, the detail grid.
    /// </summary>
    public class FrmBrowse2 : Form
    {
        public BasicGridView GrdBrowse = new BasicGridView();
        public BasicGridView GrdBrowseCt = new BasicGridView();
        public BasicGridView oBrowse;
        public BasicGridView oBrowseCt;
        public PrintToolBar ToolBar = new PrintToolBar();

        public FrmBrowse2()
        {
            oBrowse = GrdBrowse;
            oBrowseCt = GrdBrowseCt;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var splitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetRow(splitter, 1);
            Grid.SetRow(GrdBrowseCt, 2);
            grid.Children.Add(GrdBrowse);
            grid.Children.Add(splitter);
            grid.Children.Add(GrdBrowseCt);
            var panel = new DockPanel();
            DockPanel.SetDock(ToolBar, Dock.Top);
            panel.Children.Add(ToolBar);
            panel.Children.Add(grid);
            Content = panel;
        }
    }
}
