/*
 * Small dialog for entering a new value, prefilled with the old value and focused. Picking gia_ton
 * in cbField swaps the plain text box for a masked editor reset to 1. OK sets DialogResult to
 * true; Cancel sets it to false and closes the dialog.
 */
using Infragistics.Windows.Editors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalnoLio;

namespace GarriLio
{
    /// <summary>
    /// Interaction logic for frmSetValue.xaml
    /// </summary>
    public partial class FrmSetValue : Form
    {
        public string title_ = "Cập nhật giá trị";

        public FrmSetValue(string caption, string OldValue)
        {
            this.InitializeComponent();
            
            this.txtNewValue.Text = OldValue;
            this.txtNewValue.Focus();
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void cbField_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // SelectedItem is checked first, so Value is read only while something is selected.
            if (this.cbField.SelectedItem != null && this.cbField.Value.ToString() == "gia_ton")
            {                
                this.txtNewValue.Visibility = Visibility.Collapsed;
                this.txtNewValueMasked.Visibility = Visibility.Visible;
                // Each switch to gia_ton resets the masked editor to 1, whatever was typed before.
                this.txtNewValueMasked.Text = "1";
            }            
            else
            {
                this.txtNewValue.Visibility = Visibility.Visible;
                this.txtNewValueMasked.Visibility = Visibility.Collapsed;
            }
        }

        private void txtNewValueMasked_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking Backspace as handled stops it from deleting characters in the masked editor;
            // every other key passes through.
            if (e.Key == Key.Back)
                e.Handled = true;
            else
                e.Handled = false;
        }
    }
}
