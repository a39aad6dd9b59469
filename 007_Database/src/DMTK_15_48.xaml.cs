/*
 * Lists the databases in FrmMain.List_database for the user to pick from. The button runs one of
 * two embedded SQL scripts against the chosen database, dmtk15.sql when radioButton1 is checked
 * and dmtk48.sql otherwise. C_Data.ThucThi runs the script and shows a success message.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Database
{
    /// <summary>
    /// Interaction logic for DMTK_15_48.xaml
    /// </summary>
    public partial class DMTK_15_48 : Window
    {
        public DMTK_15_48()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cbbListData.Items.Clear();
            foreach (C_Data item in FrmMain.List_database)
            {
                cbbListData.Items.Add(item.Ten);
            }
        }

        private void btDmtk_Click(object sender, RoutedEventArgs e)
        {
            string query = "";
            if (radioButton1.IsChecked == true)
                query =  GetStringFile("dmtk15.sql");
            else
                query = GetStringFile("dmtk48.sql");
            C_Data.ThucThi(query,true, cbbListData.Text);
            
        }
        private string GetStringFile(string _QD)
        {
            var assem = this.GetType().Assembly;
            // The resource name is "Database.Resources." followed by the trimmed file name, for
            // example "Database.Resources.dmtk15.sql".
            var stream = assem.GetManifestResourceStream("Database.Resources." + _QD.Trim());
            var Str = new System.IO.StreamReader(stream);
            return Str.ReadToEnd();
        }
    }
}
