/*
 * Collects filter options before a load: a "ma_ms" group code, merge flags "gop_ht" and
 * "gop_thue", and either a date range, supplier tax code and number, or a set of chosen files. The
 * constructor hides rows that do not apply by setting their grid row height to 0 and shrinking the
 * window by 25 per hidden row. Which rows are hidden depends on the voucher code Imex.Ma_ct, the
 * option M_HDDV_GOP_VAT and Hddv.Loc.Filter_Type. Whenever the group code is "1" or "3",
 * "gop_thue" is forced to "0" and locked. ConfirmGridView_OnOk validates the fields in order
 * before setting DialogResult.
 */
using DalnoLio;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Sys = DalnoLio.Sys;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using DalnoLio.ControlLib;
using Infragistics.Windows.Editors;

namespace SeldaVia
{
    /// <summary>
    /// Interaction logic for FrmTCTLoc2.xaml
    /// </summary>
    public partial class FrmTCTLoc2 : Form
    {
        /// <summary>
        /// Voucher codes for which "gop_ht" starts as "2" instead of its XAML default.
        /// </summary>
        private static readonly string[] Ma_cts_gop2 = "BN1;PC1;PN2".Split(';');

        /// <summary>
        /// Group codes that do not allow merging tax; the same two values are handled in the switch
        /// of txtMa_ms_PreviewLostFocus.
        /// </summary>
        string[] ArrCannotGop = { "1", "3" };
        public FrmTCTLoc2()
        {
            InitializeComponent();

            if (Ma_cts_gop2.Any(x => x.Equals(Imex.Ma_ct))) txtGop_ht.Text = "2";
            this.txtMa_ms.Text = Setting.M_MA_MS;

            // Any option value other than "1" hides and disables the "gop_thue" row.
            if (Sys.Option["M_HDDV_GOP_VAT"].ToString().Trim() != "1")
            {
                txtGop_thue.IsEnabled = false;
                int row = Grid.GetRow(txtGop_thue);
                Grid grid = txtGop_thue.Parent as Grid;
                grid.RowDefinitions[row].Height = new GridLength(0);
                Height -= 25;
            }

            if (Imex.Ma_cts_PKT.Any(x => x.Equals(Imex.Ma_ct)))
            {
                txtGop_ht.IsEnabled = false;
                int row = Grid.GetRow(txtGop_ht);
                Grid grid = txtGop_ht.Parent as Grid;
                grid.RowDefinitions[row].Height = new GridLength(0);
                Height -= 25;
            }

            // Filter_Type 2 hides only the file row (25). Any other type hides the tax code, date
            // and number rows instead, which is three rows and so 75.
            if (Hddv.Loc.Filter_Type == 2)
            {
                btnFiles.IsEnabled = false;
                int row = Grid.GetRow(tblFiles);
                Grid grid = tblFiles.Parent as Grid;
                grid.RowDefinitions[row].Height = new GridLength(0);
                Height -= 25;
            }
            else
            {
                txtMst_ncc.IsEnabled = false;
                int row = Grid.GetRow(txtMst_ncc);
                Grid grid = tblFiles.Parent as Grid;
                grid.RowDefinitions[row].Height = new GridLength(0);

                txtNgay_ct1.IsEnabled = false;
                txtNgay_ct2.IsEnabled = false;
                row = Grid.GetRow(txtNgay_ct1);
                grid = tblFiles.Parent as Grid;
                grid.RowDefinitions[row].Height = new GridLength(0);

                txtSo_ct.IsEnabled = false;
                row = Grid.GetRow(txtSo_ct);
                grid = tblFiles.Parent as Grid;
                grid.RowDefinitions[row].Height = new GridLength(0);

                Height -= 75;
            }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            txtMa_ms.SearchInit();
            // Called directly with null arguments to fill the group name and set the "gop_thue"
            // lock for the preset code; the handler does not read sender or e.
            txtMa_ms_PreviewLostFocus(null, null);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Hddv.Loc.Filter_Type == 2) txtMst_ncc.Focus();
                else txtGop_ht.Focus();
            }), DispatcherPriority.Background);
        }

        #region Các sự kiện event

        /// <summary>
        /// Shows "ten_mau" or "ten_mau2" depending on StartupBase.IsVie, or clears the name when
        /// the code matched nothing.
        /// </summary>
        private void txtMa_ms_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.txtMa_ms.RowResult == null)
                this.tblTen_tc.Text = "";
            else
            {
                if (StartupBase.IsVie)
                    this.tblTen_tc.Text = this.txtMa_ms.RowResult["ten_mau"].ToString();
                else
                    this.tblTen_tc.Text = this.txtMa_ms.RowResult["ten_mau2"].ToString();
            }

            // Codes "1" and "3" set "gop_thue" to "0" and make it read-only and skipped by Tab;
            // any other code unlocks it but keeps its current text.
            switch (txtMa_ms.Text.Trim())
            {
                case "1":
                    this.txtGop_thue.Text = "0";
                    this.txtGop_thue.IsReadOnly = true;
                    this.txtGop_thue.IsTabStop = false;
                    break;
                case "3":
                    this.txtGop_thue.Text = "0";
                    this.txtGop_thue.IsReadOnly = true;
                    this.txtGop_thue.IsTabStop = false;
                    break;
                default:
                    this.txtGop_thue.IsReadOnly = false;
                    this.txtGop_thue.IsTabStop = true;
                    break;
            }
        }

        /// <summary>
        /// Each failed check shows its message, focuses the offending field and returns, so
        /// DialogResult is set only when every check passes.
        /// </summary>
        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (txtNgay_ct1.IsValueValid == false)
            {
                Ult.Msg.Show(825, "Ngày bắt đầu không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct1.Focus();
                return;
            }
            if (txtNgay_ct2.IsValueValid == false)
            {
                Ult.Msg.Show(830, "Ngày kết thúc không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
                return;
            }
            // Equal start and end dates pass; only a start after the end is rejected.
            if (txtNgay_ct1.dValue > txtNgay_ct2.dValue)
            {
                Ult.Msg.Show(835, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
                txtNgay_ct2.SelectAll();
                return;
            }
            if (txtMa_ms.CheckLostFocus() == false)
            {
                Ult.Msg.Show(845, "Nhóm hđ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtMa_ms.Focus();
                return;
            }
            if (txtGop_ht.Text.Trim() == "")
            {
                Ult.Msg.Show(9911, "Chưa chọn gộp dữ liệu hạch toán!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtGop_ht.Focus();
                return;
            }
            if (this.txtGop_thue.Text.Trim() == "")
            {
                Ult.Msg.Show(9912, "Chưa chọn gộp thuế vào tiền hàng!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtGop_thue.Focus();
                return;
            }
            // A file is required only for Filter_Type 1; other types pass with an empty file box.
            if (Hddv.Loc.Filter_Type == 1 && txtFiles.Text.Trim() == "")
            {
                Ult.Msg.Show(899, "Chưa chọn file XML!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                btnFiles.Focus();
                return;
            }
            this.DialogResult = true;
        }

        private void txtMasked_LostFocus(object sender, RoutedEventArgs e)
        {
            MaskedTextBox txt = sender as MaskedTextBox;
            // A blank box is refilled with the first comma-separated part of its InputMask,
            // trimmed; for example a mask "A,B" leaves the text "A".
            if (((XamMaskedEditor)txt).Text.Trim() == "") ((XamMaskedEditor)txt).Text = txt.InputMask.Trim().Split(new char[] { ',' })[0];
        }

        private void txtMa_ms_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before txtGop_thue has been
            // assigned.
            if (txtGop_thue == null) return;
            txtGop_thue.IsTabStop = !ArrCannotGop.Any(x => x == this.txtMa_ms.Text.Trim());
        }

        #endregion

        string[] _filenames = null;

        /// <summary>
        /// Never returns null; an unset or null list comes back as an empty array.
        /// </summary>
        internal string[] Filenames
        {
            get
            {
                if (_filenames == null) return new string[0];
                return _filenames;
            }
            set
            {
                _filenames = value;
                // The box shows only the file names, joined by commas: {"C:\a\x.xml", "D:\y.xml"}
                // displays "x.xml,y.xml", while Filenames keeps the full paths.
                if (_filenames == null || _filenames.Length == 0) txtFiles.Text = "";
                else txtFiles.Text = string.Join(",", _filenames.Select(x => Path.GetFileName(x)));
            }
        }

        private void btnFiles_Click(object sender, RoutedEventArgs e)
        {
            // Whatever Ult.GetFiles returns replaces the previous selection, and the setter
            // refreshes the file box.
            this.Filenames = Ult.GetFiles();
        }
    }
}
