using System.Data;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;

namespace GarriLio.SM.SMFormMstInfo
{
    /// <summary>Shows the tax-office information of a tax code (key/value rows) where the mouse was clicked.</summary>
    public class FrmMstInfo : Form
    {
        public FrmMstInfo(Point position, string mst, DataTable info)
        {
            Title = mst;
            Left = position.X;
            Top = position.Y;
            Width = 450;
            SizeToContent = SizeToContent.Height;
            var grid = new Grid { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (DataRow row in info.Rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var key = new TextBlock { Text = row[0].ToString(), Margin = new Thickness(0, 2, 8, 2) };
                var value = new TextBox { Text = row[1].ToString(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(key, grid.RowDefinitions.Count - 1);
                Grid.SetRow(value, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(value, 1);
                grid.Children.Add(key);
                grid.Children.Add(value);
            }
            Content = grid;
        }
    }
}
