using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Editors;
using Sm.Windows.Controls;
using Sm.Windows.Controls.Sys;

namespace TordaZo
{
    public partial class FrmTCTLoc2
    {
        public FrmTCTLoc2()
        {
            // Each hidden row also shrinks the window by 25, one row height; hiding both removes
            // 50 from the 300 set in XAML.
            InitializeComponent();

            //Chứng từ kiểm nghiệm ko cần khai báo gộp vật tư vì dữ liệu phải lên đủ nếu ko đếm ko đủ
            if (Ma_cts_gop2.Any(x => x.Equals(Imex.Ma_ct))) txtGop_ht.Text = "2"; //gộp vật tư

            // gán ngầm dinh, ko cho xem bao gio ca
            txtMa_ms.Text = Setting.M_MA_MS;

            //gộp thuế vào tiền hàng, ban đầu chưa chọn mẫu gì hết
            if (Option["M_HDDV_GOP_VAT"].ToString().Trim() != "1")
            {
                txtGop_thue.IsEnabled = false;
                var iR1 = Grid.GetRow(txtGop_thue);
                var parent1 = txtGop_thue.Parent as Grid;
                parent1.RowDefinitions[iR1].Height = new GridLength(0);

                //chỉnh lại chiều cao group bottom
                Height = Height - 25;
            }

            //gộp vật tư, chi phí trong PKT là ko cho thay đổi
            if (Imex.Ma_cts_PKT.Any(x => x.Equals(Imex.Ma_ct)))
            {
                txtGop_ht.IsEnabled = false;
                var iR2 = Grid.GetRow(txtGop_ht);
                var parent2 = txtGop_ht.Parent as Grid;
                parent2.RowDefinitions[iR2].Height = new GridLength(0);

                //chỉnh lại chiều cao group bottom
                Height = Height - 25;
            }
        }
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the lookup once so RowResult is filled for the preset template before its name
            // is shown.
            txtMa_ms.SearchInit();
            // hiển thị tên mẫu ở lần thứ nhất
            txtMa_ms_PreviewLostFocus(null, null);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMst_ncc.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background, null);
        }
        private void txtMa_ms_PreviewLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (txtMa_ms.RowResult == null) tblTen_tc.Text = "";
            else
            {
                if (IsVie) tblTen_tc.Text = txtMa_ms.RowResult["ten_mau"].ToString();
                else tblTen_tc.Text = txtMa_ms.RowResult["ten_mau2"].ToString();
            }
            // Templates 1 and 3 force merge-tax to 0 and lock it; any other code, including empty,
            // unlocks it but keeps its current value.
            switch (txtMa_ms.Text.Trim())
            {
                //Ko cho gộp Thuế với Loại 1,3 
                case "1":
                case "3":
                    txtGop_thue.Text="0";
                    txtGop_thue.IsReadOnly = true;
                    txtGop_thue.IsTabStop = false;
                    break;
                default: //Loại 2
                    txtGop_thue.IsReadOnly = false;
                    txtGop_thue.IsTabStop = true;
                    break;
            }
        }       
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // The start date, end date, order and template are checked before the merge choices;
            // the first failure stops and focuses that field.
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

            // A range where start equals end is accepted; only a start later than the end is
            // rejected.
            if (txtNgay_ct1.dValue > txtNgay_ct2.dValue)
            {
                ExMessageBox.Show(835, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
                txtNgay_ct2.SelectAll();
                return;
            }     
         
            if (txtMa_ms.CheckLostFocus() == false)
            {
                ExMessageBox.Show(845, "Nhóm hđ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtMa_ms.Focus();
                return;
            }

            // Gop_ht and Gop_thue are checked only while enabled: a disabled, hidden field never
            // gets LostFocus defaulting, and the user cannot fill it.
            if (txtGop_ht.IsEnabled && txtGop_ht.Text.Trim() == "")
            {
                ExMessageBox.Show(9911, "Chưa chọn gộp dữ liệu hạch toán!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtGop_ht.Focus();
                return;
            }

            if (txtGop_thue.IsEnabled && txtGop_thue.Text.Trim() == "")
            {
                ExMessageBox.Show(9912, "Chưa chọn gộp thuế vào tiền hàng!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtGop_thue.Focus();
                return;
            }

            DialogResult = true;
        }
        /// <summary>
        /// An emptied masked box goes back to the first allowed value in its mask, e.g. "1,2" gives
        /// "1" and "0,1" gives "0".
        /// </summary>
        private void txtMasked_LostFocus(object sender, RoutedEventArgs e)
        {
            var mask = (sender as MaskedTextBox);
            if (mask.Text.Trim() == "") mask.Text = mask.InputMask.Trim().Split(',')[0];
        }
             
        private readonly string[] ArrCannotGop = "1;3".Split(';');
        private static readonly string[] Ma_cts_gop2 = "BN1;PC1;PN2".Split(';');
        /// <summary>
        /// TextChanged can fire during InitializeComponent before txtGop_thue exists, hence the
        /// null check.
        /// </summary>
        private void txtMa_ms_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (txtGop_thue == null) return;
            // Only the tab stop follows the typed text; read-only and the value change only on
            // lost focus.
            txtGop_thue.IsTabStop = !ArrCannotGop.Any(x => x == txtMa_ms.Text.Trim());
        }
    }
}
