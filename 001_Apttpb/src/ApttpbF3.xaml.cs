using System;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;
using SysLib;

namespace Apttpb
{
    /// <summary>
    /// Interaction logic for ApttpbF3.xaml
    /// </summary>
    public partial class ApttpbF3 : Form
    {
        public ApttpbF3()
        {
            InitializeComponent();
            this.txtTien_tt.Focus();
        }

        DataF3 data;
        /// <summary>
        /// Data
        /// </summary>
        internal DataF3 Data
        {
            // The getter writes the current editor values back into the same DataF3 instance
            // before returning it. Reading Data before a value has been assigned throws.
            get { data.Tien_con_pt = txtTien_con_pt.nValue; data.Tien_dt = txtTien_tt.nValue; return data; }
            set
            {
                data = value;
                if (value == null) return;

                this.txtTien_con_pt.Value = value.Tien_con_pt0;
                this.txtTien_tt.Value = value.Tien_dt;

                // When no amount has been set yet, the payment defaults to the smaller of the
                // available amount and the amount still payable. For example, Tien 500 and
                // Tien_con_pt0 800 give 500.
                if (value.Tien_dt == 0)
                {
                    if (value.Tien < value.Tien_con_pt0)
                        this.txtTien_tt.Value = value.Tien;
                    else
                        this.txtTien_tt.Value = value.Tien_con_pt0;
                }

                // The base currency uses the M_IP_TIEN format, and any other currency uses the
                // M_IP_TIEN_NT format.
                if (value.Ma_nt == StartupBase.M_MA_NT0)
                {
                    this.txtTien_con_pt.Format = StartUp.M_IP_TIEN;
                    this.txtTien_tt.Format = StartUp.M_IP_TIEN;
                }
                else
                {
                    this.txtTien_con_pt.Format = StartUp.M_IP_TIEN_NT;
                    this.txtTien_tt.Format = StartUp.M_IP_TIEN_NT;
                }
            }
        }

        void txtNum_GotFocus(object sender, RoutedEventArgs e)
        {
            NumericTextBox txt = sender as NumericTextBox;
            if (txt.IsInEditMode) txt.SelectAll();
        }

        void txtLostFocus(object sender, RoutedEventArgs e)
        {
            NumericTextBox txt = sender as NumericTextBox;
            // An empty numeric box is reset to 0 on leaving it, so nValue reads stay numeric.
            if (txt.Value == null || txt.Value is DBNull)
                txt.Value = 0d;
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!Valid())
            {
                string s_format = StartUp.M_IP_TIEN;
                if (data.Ma_nt != StartupBase.M_MA_NT0) s_format = StartUp.M_IP_TIEN_NT;

                // The message shows the remaining available amount, Tien, in the currency's
                // format.
                ExMessageBox.Show(-1220, "Tổng tiền còn lại là : [" + data.Tien.ToString(s_format) + "]", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            this.DialogResult = true;
        }

        bool Valid()
        {
            // An amount equal to Tien is accepted, and anything above it is refused.
            if ((decimal)this.txtTien_tt.nValue <= this.data.Tien) return true;

            return false;
        }
    }
}
