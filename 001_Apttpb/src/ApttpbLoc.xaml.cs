using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Infragistics.Windows.Editors;
using DalnoLio;
using SysLib;
using EvbeVel;
using System.Diagnostics;
using System.Windows.Threading;

namespace Apttpb
{
    /// <summary>
    /// Interaction logic for ApttpbLoc.xaml
    /// </summary>
    public partial class ApttpbLoc : FormFilter, IPhanbo
    {
        public ApttpbLoc()
        {
            InitializeComponent();
        }

        private void ApttpbLoc_Loaded(object sender, RoutedEventArgs e)
        {
            txtMa_dvcs.SearchInit();
            txtMa_kh.SearchInit();
            txtTk.SearchInit();

            // The display names follow the M_LAN option. "V" selects the first-language column and
            // any other value selects the "2" column. The names are blank when a search found no
            // row.
            this.txtTen_dvcs.Text = txtMa_dvcs.RowResult == null ? "" : StartupBase.SysObj.GetOption("M_LAN").ToString() == "V" ? txtMa_dvcs.RowResult["ten_dvcs"].ToString() : txtMa_dvcs.RowResult["ten_dvcs2"].ToString();
            this.txtTen_kh.Text = txtMa_kh.RowResult == null ? "" : StartupBase.SysObj.GetOption("M_LAN").ToString() == "V" ? txtMa_kh.RowResult["ten_kh"].ToString() : txtMa_kh.RowResult["ten_kh2"].ToString();
            this.txtTen_tk.Text = txtTk.RowResult == null ? "" : StartupBase.SysObj.GetOption("M_LAN").ToString() == "V" ? txtTk.RowResult["ten_tk"].ToString() : txtTk.RowResult["ten_tk2"].ToString();

            // The unit count query runs at background priority, after the form has rendered. With
            // at most one unit row the unit box becomes read-only.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                DataSet ds = Sql.ExcuteReader(new SqlCommand("select count(1) from dmdvcs"));
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    this.txtMa_dvcs.IsReadOnly = Sys.Data.ToDec(ds.Tables[0].Rows[0][0]) <= 1;
            }), System.Windows.Threading.DispatcherPriority.Background);


            // The currency starts at the base currency and gets focus with its text selected.
            txtMa_nt.Text = StartupBase.M_MA_NT0;
            txtMa_nt.IsFocus = true;
            txtMa_nt.SelectAllOnFocus = true;
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // A start date that is null, DBNull or not valid in the editor counts as empty. The
            // dialog then rejects it and stays open.
            if (String.IsNullOrEmpty((((object) this.txtNgay_ct1.Value is DBNull)
                || ((object) this.txtNgay_ct1.Value == null)
                || (!this.txtNgay_ct1.IsValueValid)
                    ? (object) "" : this.txtNgay_ct1.Value).ToString()))
            {
                ExMessageBox.Show(-1225, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct1.Focus();
            }
            else if (string.IsNullOrEmpty((((object) this.txtNgay_ct2.Value is DBNull)
                         || ((object) this.txtNgay_ct2.Value == null)
                         || (!this.txtNgay_ct2.IsValueValid)
                             ? (object) "" : this.txtNgay_ct2.Value).ToString()))
            {
                ExMessageBox.Show(-1230, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
            }
            else if ((DateTime) this.txtNgay_ct1.Value > (DateTime)this.txtNgay_ct2.Value)
            {
                ExMessageBox.Show(-1240, "Ngày lọc chứng từ không hợp lệ!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                txtNgay_ct2.Focus();
            }
            else
                this.DialogResult = true;
        }

        /// <summary>
        /// Each lookup handler clears the name when no row is matched. A missing name column only
        /// writes a debug line and leaves the old text.
        /// </summary>
        private void txtTk_LostFocus(object sender, RoutedEventArgs e)
        {
            AutoCompleteTextBox txt = sender as AutoCompleteTextBox;
            if (txt.RowResult == null) { this.txtTen_tk.Text = ""; return; }
            else
            {
                try
                {
                    this.txtTen_tk.Text = (StartupBase.M_LAN.Equals("V")) ? txt.RowResult["ten_tk"].ToString() : txt.RowResult["ten_tk2"].ToString();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            }
        }

        private void p_txtTk_tt_LostFocus(object sender, RoutedEventArgs e)
        {
            AutoCompleteTextBox txt = sender as AutoCompleteTextBox;
            if (txt.RowResult == null) { this.txtTen_tk_tt.Text = ""; return; }
            else
            {
                try
                {
                    this.txtTen_tk_tt.Text = (StartupBase.M_LAN.Equals("V")) ? txt.RowResult["ten_tk"].ToString() : txt.RowResult["ten_tk2"].ToString();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            }
        }

        private void txtMa_kh_LostFocus(object sender, RoutedEventArgs e)
        {
            AutoCompleteTextBox txt = sender as AutoCompleteTextBox;
            // Supplier codes are upper-cased before the lookup result is read.
            txt.Text = txt.Text.ToUpper();
            if (txt.RowResult == null) { this.txtTen_kh.Text = ""; return; }
            else
            {
                try
                {
                    this.txtTen_kh.Text = (StartupBase.M_LAN.Equals("V")) ? txt.RowResult["ten_kh"].ToString() : txt.RowResult["ten_kh2"].ToString();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            }
        }

        private void txtMa_nt_LostFocus(object sender, RoutedEventArgs e)
        {
            AutoCompleteTextBox txt = sender as AutoCompleteTextBox;
            // Currency codes are also upper-cased on leaving the field.
            txt.Text = txt.Text.ToUpper();
            if (txt.RowResult == null) { this.txtTen_nt.Text = ""; return; }
            else
            {
                try
                {
                    this.txtTen_nt.Text = (StartupBase.M_LAN.Equals("V")) ? txt.RowResult["ten_nt"].ToString() : txt.RowResult["ten_nt2"].ToString();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            }
        }

        private void txtMa_dvcs_LostFocus(object sender, RoutedEventArgs e)
        {
            AutoCompleteTextBox txt = sender as AutoCompleteTextBox;
            if (txt.RowResult == null) { this.txtTen_dvcs.Text = ""; return; }
            else
            {
                try
                {
                    this.txtTen_dvcs.Text = (StartupBase.M_LAN.Equals("V")) ? txt.RowResult["ten_dvcs"].ToString() : txt.RowResult["ten_dvcs2"].ToString();
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex.Message); }
            }
        }

        /// <summary>
        /// Null maps to an empty string, so callers never receive null.
        /// </summary>
        public string Ma_kh
        {
            get { return (this.M_MA_KH == null) ? "" : this.M_MA_KH.ToString(); }
            set { this.M_MA_KH = value; }
        }

        public string Ma_Dvcs
        {
            get { return (this.M_MA_DVCS == null) ? "" : this.M_MA_DVCS.ToString(); }
            set { this.M_MA_DVCS = value; }
        }

        public string TitleView { get; set; }

        /// <summary>
        /// These explicit interface members pass straight through to the FormFilter base fields of
        /// the same names.
        /// </summary>
        object IPhanbo.M_TK
        {
            get { return base.M_TK; }
            set { base.M_TK = value; }
        }

        object IPhanbo.M_NGAY_CT1
        {
            get { return base.M_NGAY_CT1; }
            set { base.M_NGAY_CT1 = value; }
        }

        object IPhanbo.M_NGAY_CT2
        {
            get { return base.M_NGAY_CT2; }
            set { base.M_NGAY_CT2 = value; }
        }
    }
}
