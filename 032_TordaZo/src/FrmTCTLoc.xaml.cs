/*
 * Provides a date-range filter dialog that moves focus to txtMst_ncc after loading. On OK it
 * closes with DialogResult true only when both dates are valid and the start date is not after the
 * end date.
 */
using System;
using System.Windows;
using Sm.Windows.Controls;

namespace TordaZo
{
    public partial class FrmTCTLoc
    {
        public FrmTCTLoc()
        {
            InitializeComponent();
        }
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMst_ncc.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background, null);
        }      
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // Each failed check shows its message, focuses the offending box and returns, so later
            // checks never run.
            if (txtNgay_ct1.IsValueValid == false)
            {
                ExMessageBox.Show(825, "Ngày bắt đầu không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct1.Focus();
                return;
            }

            //Bắt lỗi textBox Ngày Đến
            if (txtNgay_ct2.IsValueValid == false)
            {
                ExMessageBox.Show(830, "Ngày kết thúc không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
                return;
            }

            // Equal dates pass; only a start date strictly after the end date is rejected. The end
            // date is then focused with its text selected for retyping.
            if (txtNgay_ct1.dValue > txtNgay_ct2.dValue)
            {
                ExMessageBox.Show(835, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
                txtNgay_ct2.SelectAll();
                return;
            }

            DialogResult = true;
        }
    }
}
