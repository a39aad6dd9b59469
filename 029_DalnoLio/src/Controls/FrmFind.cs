using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>Find box of a grid (Ctrl+F): activates the next cell whose text contains the one typed.</summary>
    public class FrmFind : Window
    {
        public TextBox _txtFind = new TextBox();
        public TextBox txtFind { get { return _txtFind; } }
        readonly DataPresenterBase grid;

        public FrmFind(DataPresenterBase grid)
        {
            this.grid = grid;
            Title = StartupBase.IsVie ? "Tìm kiếm" : "Find";
            SizeToContent = SizeToContent.WidthAndHeight;
            Button btn = new Button { Content = StartupBase.IsVie ? "Tìm" : "Find", IsDefault = true };
            btn.Click += (s, e) => FindNext();
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            _txtFind.Width = 240;
            panel.Children.Add(_txtFind);
            panel.Children.Add(btn);
            Content = panel;
        }

        /// <summary>Searches from the cell after the active one, wrapping to the top; false when no cell matches.</summary>
        public bool FindNext()
        {
            string text = _txtFind.Text.Trim().ToUpper();
            if (text == "" || grid.Records.Count == 0) return false;
            Cell active = grid.ActiveCell;
            int startRec = active == null ? 0 : active.Record.Index;
            int startFld = active == null ? -1 : active.Field.Index;
            int count = grid.Records.Count;
            for (int n = 0; n <= count; n++)
            {
                DataRecord rec = grid.Records[(startRec + n) % count] as DataRecord;
                if (rec == null) continue;
                for (int f = n == 0 ? startFld + 1 : 0; f < rec.Cells.Count; f++)
                {
                    object v = rec.Cells[f].Value;
                    if (v != null && v.ToString().ToUpper().Contains(text))
                    {
                        grid.ActiveCell = rec.Cells[f];
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
