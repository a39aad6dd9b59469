/*
 * Shows any DataTable as a grid. The caller assigns Tb before the window loads, and on load one
 * column is built for each table column, bound by name to the rows of the table's default view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Data;
namespace Database
{
    /// <summary>
    /// Interaction logic for FrmQuery.xaml
    /// </summary>
    public partial class FrmQuery : Window
    {
        public FrmQuery()
        {
            InitializeComponent();
        }

        #region Thỉnh số liệu

        private DataTable _tb = new DataTable();

        public DataTable Tb
        {
            get { return _tb; }
            set { _tb = value; }
        }
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GridView myGridView = new GridView();
            GridViewColumn gvc;
            for (int i = 0; i < Tb.Columns.Count; i++)
            {
                gvc = new GridViewColumn(); //initializes new column
                // Underscores are doubled so the header shows them literally instead of reading
                // one as an access-key marker: a column named a_b gets the header "a__b" and
                // displays as "a_b".
                gvc.Header = Tb.Columns[i].ColumnName.Replace("_", "__");
                gvc.DisplayMemberBinding = new System.Windows.Data.Binding(Tb.Columns[i].ColumnName);
                myGridView.Columns.Add(gvc); //add the column to the gridview
            }
            listviewname.View = myGridView;
            listviewname.ItemsSource = _tb.DefaultView;
        }
    }
}
