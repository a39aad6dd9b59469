/*
 * Runs a filter dialog whose visible rows depend on Hddv.Loc.Filter_Type. When it is 2, the file
 * row is hidden and the tax code, date range and number rows are used. For any other value, those
 * three rows are hidden and the file picker is used. A row is hidden by setting its grid row
 * height to 0 and shrinking the window by 25 units per row. OK sets DialogResult only after the
 * checks pass, and Filenames keeps the picked paths in step with txtFiles.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Helpers;
using DalnoLio;
using System.IO;

namespace SeldaVia
{
    /// <summary>
    /// Interaction logic for FrmTCTLoc.xaml
    /// </summary>
    public partial class FrmTCTLoc : Form
    {
        /// <summary>
        /// Stays null until a file pick happens; read it through Filenames, which turns null into
        /// an empty array.
        /// </summary>
        string[] _filenames = null;

        public FrmTCTLoc()
        {
            InitializeComponent();
            // Disabling a control alone would still leave its row's space, so the row height is
            // also zeroed.
            if (Hddv.Loc.Filter_Type == 2)
            {
                btnFiles.IsEnabled = false;
                int rowIndex = Grid.GetRow(tblFiles);
                Grid grd = tblFiles.Parent as Grid;
                // With the row height at 0, the window would keep an empty band, so its Height
                // drops by the row's 25 units.
                grd.RowDefinitions[rowIndex].Height = new GridLength(0);
                this.Height -= 25;
            }
            else
            {
                txtMst_ncc.IsEnabled = false;
                int rowIndex = Grid.GetRow(txtMst_ncc);
                // Every hidden row is looked up in the Grid that holds tblFiles, so all these
                // controls must share that parent.
                Grid grd = tblFiles.Parent as Grid;
                grd.RowDefinitions[rowIndex].Height = new GridLength(0);

                txtNgay_ct1.IsEnabled = false;
                txtNgay_ct2.IsEnabled = false;
                rowIndex = Grid.GetRow(txtNgay_ct1);
                grd = tblFiles.Parent as Grid;
                grd.RowDefinitions[rowIndex].Height = new GridLength(0);

                txtSo_ct.IsEnabled = false;
                rowIndex = Grid.GetRow(txtSo_ct);
                grd = tblFiles.Parent as Grid;
                grd.RowDefinitions[rowIndex].Height = new GridLength(0);

                // 75 is three hidden rows at 25 units each: tax code, dates and number.
                this.Height -= 75;
            }
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Background priority so it runs after loading and layout have
            // finished and is not taken back by the window.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Hddv.Loc.Filter_Type == 2)
                    txtMst_ncc.Focus();
                else
                    btnFiles.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // The checks run in order and stop at the first failure, focusing the field at fault
            // so the dialog stays open.
            if (!txtNgay_ct1.IsValueValid)
            {
                Ult.Msg.Show(825, "Ngày bắt đầu không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct1.Focus();
            }
            else if (!txtNgay_ct2.IsValueValid)
            {
                Ult.Msg.Show(830, "Ngày kết thúc không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
            }
            else if (txtNgay_ct1.dValue > txtNgay_ct2.dValue)
            {
                Ult.Msg.Show(835, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
                txtNgay_ct2.SelectAll();
            }
            else if (Hddv.Loc.Filter_Type == 1 && txtFiles.Text.Trim() == "")
            {
                Ult.Msg.Show(899, "Chưa chọn file XML!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                btnFiles.Focus();
            }
            else
            {
                this.DialogResult = true;
            }
        }

        internal string[] Filenames
        {
            // Callers never get null: an unset or null list reads as an empty array.
            get { return _filenames == null ? new string[0] : _filenames; }
            set
            {
                _filenames = value;
                // The text shows only file names, for example {"C:\a\x.xml", "D:\y.xml"} becomes
                // "x.xml,y.xml"; a null or empty list clears it.
                if (_filenames == null || _filenames.Length == 0)
                    txtFiles.Text = "";
                else
                    txtFiles.Text = string.Join(",", _filenames.Select(x => Path.GetFileName(x)));
            }
        }

        private void btnFiles_Click(object sender, RoutedEventArgs e)
        {
            // The whole selection is replaced, not appended; a null result from Ult.GetFiles
            // clears the field through the setter.
            Filenames = Ult.GetFiles();
        }
    }
}
