/*
 * Shows the current value from the first row of StartupBase.SysObj.DmdvcsInfo when loaded, shows
 * the picked combo row's description when focus leaves the box, and closes with true only for a
 * picked value that agrees with any value already stored in App2.UserInfoTable. Column names come
 * from StringTable on every use.
 */
using System;

using System.Windows;
using System.Data;
using System.Windows.Controls;
using System.Linq;


using System.Windows.Threading;

using DalnoLio;
using ZalveMex;
using SmcbnvLib;
using GarviDor;


namespace App
{
        public partial class DvcsSettingsDialog : DalnoLio.Form
        {
                public DvcsSettingsDialog()
                {
                        InitializeComponent();
                }
 

         private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();  
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (GetComboValue(this.DvcsTextBox) == null) 
            {
                ExMessageBox.Show(152, StringTable.GetString(6966), StringTable.GetString(7043), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // OK is blocked only when UserInfoTable has that column and its first row holds a
            // non-empty trimmed value that differs from the trimmed DvcsTextBox text. A missing
            // column or an empty value lets any pick through. Row 0 is read, so the table must
            // hold a row.
            if (App2.UserInfoTable.Columns.Contains(StringTable.GetString(2371)) && !string.IsNullOrEmpty(App2.UserInfoTable.Rows[0][StringTable.GetString(2371)].ToString().Trim()) && App2.UserInfoTable.Rows[0][StringTable.GetString(2371)].ToString().Trim() != this.DvcsTextBox.Value.Trim())
            {
                ExMessageBox.Show(4421, StringTable.GetString(7098), StringTable.GetString(7165), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }       


            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }


        private void Form_Loaded(object sender, RoutedEventArgs e)
        {           
            this.DmdvcsBox.Value = StartupBase.SysObj.DmdvcsInfo.Rows[0][StringTable.GetString(2371)].ToString().Trim();
            // When StartupBase.M_LAN equals string 6850, the column named by string 2386 is shown,
            // otherwise 2403; cbMa_dvcs_PreviewLostFocus makes the same choice.
            this.LanStatusText.Text = StartupBase.SysObj.DmdvcsInfo.Rows[0][StartupBase.M_LAN == StringTable.GetString(6850) ? StringTable.GetString(2386) : StringTable.GetString(2403)].ToString();


      // Queued at Background priority so SelectAll runs after the higher-priority dispatcher work
      // queued during loading.
      System.Windows.Threading.DispatcherOperation operation = this.Dispatcher.BeginInvoke(new Action(() => { 

          this.DvcsTextBox.SelectAll(); 
        }), DispatcherPriority.Background);
        }

        
        private void cbMa_dvcs_PreviewLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Cleared first so a stale description disappears when nothing is picked.
            this.ErrorText.Text = "";

            if (GetComboValue(this.DvcsTextBox) == null)
            {
                return ;
            }

            this.ErrorText.Text = (StartupBase.M_LAN == StringTable.GetString(6850) ? GetComboValue(this.DvcsTextBox)[StringTable.GetString(2386)].ToString() : GetComboValue(this.DvcsTextBox)[StringTable.GetString(2403)].ToString());
        }
    }
}
