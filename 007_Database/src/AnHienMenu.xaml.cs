/*
 * Sets which top-level menu entries are visible in a chosen database. A radio button picks one of
 * four fixed lists of module codes, and a single UPDATE on the command table shows the rows whose
 * code is listed and hides the rest.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Database
{
    /// <summary>
    /// Interaction logic for AnHienMenu.xaml
    /// </summary>
    public partial class AnHienMenu : Window
    {
        public AnHienMenu()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.cbbListData.Items.Clear();
            foreach (C_Data item in FrmMain.List_database)
            {
                this.cbbListData.Items.Add(item.Ten);
            }
        }

        private void btAnHienMenu_Click(object sender, RoutedEventArgs e)
        {
            string[] str = { "CA;CO1;CO2;CO3;COSXLSX;COSXLT;FA;FX;GL;IN;PO;QL;SM;SO;TN;TX;CUST01;CUST02",
                             "CA;CO1;CO2;CO3;FA;FX;GL;IN;PO;QL;SM;SO;TN;TX;CUST01;CUST02",
                             "CA;CO1;CO3;FA;FX;GL;IN;PO;QL;SM;SO;TN;TX;CUST01;CUST02",
                             "CA;CO1;CO3;FA;FX;GL;PO;QL;SM;SO;TN;TX;CUST01;CUST02"
            };

            int ii = 0;
            // If no radio button is checked, ii stays 0 and the first list is used.
            if (radioButton1.IsChecked == true)
                ii = 0;
            else if (radioButton2.IsChecked == true)
                ii = 1;
            else if (radioButton3.IsChecked == true)
                ii = 2;
            else if (radioButton4.IsChecked == true)
                ii = 3;

            string s = str[ii].Trim().Replace(" ", "");
            // Spaces are stripped and each semicolon becomes a quoted separator, so "CA;CO1" turns
            // into ('CA', 'CO1') for the IN clause.
            s = "('" + s.Replace(";", "', '") + "')";

            // Only rows with a null or empty menu_id0 are touched. hide_yn becomes 0 for a listed
            // ma_phan_he and 1 for every other value.
            string ss = " update command set hide_yn = case when ma_phan_he in " + s + " then 0 else 1 end where isnull(menu_id0, '') = '' ";
            C_Data.ThucThi(ss, true, cbbListData.Text.Trim());
        }
    }
}
