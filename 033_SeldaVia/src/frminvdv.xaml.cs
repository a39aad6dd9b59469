/*
 * Backs a WPF dialog that shows one voucher's master row and its detail lines from a DataSet the
 * caller supplies, and lets the user confirm them. The caller must assign DataSource before the
 * window loads, because Form_Loaded binds grdMain to table 0 and GrdCt to table 1 and reads the
 * first master row. Lookups in txtMa_kh and txtTk_no write the chosen names back into the master
 * row or into every detail row. OK closes the dialog with DialogResult true only after checkValid
 * passes.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DalnoLio;

namespace SeldaVia
{
    /// <summary>
    ///     Interaction logic for frminvdv.xaml
    /// </summary>
    public partial class FrmInvDV
    {
        #region field

        /// <summary>
        /// These are resource objects from the window's XAML. Their Value is set from
        /// StartupBase.M_LAN here and from the master row's ma_nt on load, so markup bindings can
        /// react to them.
        /// </summary>
        private readonly CodeValueBindingObject Voucher_Lan0;
        private readonly CodeValueBindingObject Voucher_Ma_nt0;
        private DataSet ds;

        #endregion

        public FrmInvDV()
        {
            InitializeComponent();

            Voucher_Lan0 = (CodeValueBindingObject) FindResource("Voucher_Lan0");
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = (CodeValueBindingObject) FindResource("Voucher_Ma_nt0");
            if (!StartupBase.IsVie)
                Title = "Invoice";
            // For any Imex.Ma_ct other than "PN1" the tk_no controls are hidden and the first
            // layout row is fixed at 65 units.
            if (Imex.Ma_ct != "PN1")
            {
                lblTk_no.Visibility = Visibility.Collapsed;
                txtTk_no.Visibility = Visibility.Collapsed;
                lblTen_tk_no.Visibility = Visibility.Collapsed;
                gridLayout00.RowDefinitions[0].Height = new GridLength(65);
            }
        }

        public DataSet DataSource
        {
            get { return ds; }
            set { ds = value; }
        }
        
        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // ds is dereferenced here, so DataSource must be set before Load. An empty master
            // table leaves both grids unbound and skips the focus call.
            if(ds.Tables[0].Rows.Count==0) return;
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), new[] { ds.Tables[1], ds.Tables[2] });
            grdMain.DataContext = ds.Tables[0].DefaultView;
            GrdCt.DataSource = ds.Tables[1].DefaultView;
            // The sort is applied to the same live view that GrdCt now shows, so the detail lines
            // appear ordered by stt_rec0.
            ds.Tables[1].DefaultView.Sort = "stt_rec0";
            Voucher_Ma_nt0.Text = ds.Tables[0].DefaultView[0]["ma_nt"].ToString();
            // Value is true only when the master's ma_nt text matches StartupBase.M_MA_NT0
            // exactly.
            Voucher_Ma_nt0.Value = ds.Tables[0].DefaultView[0]["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);

            // Posting at Background priority defers the focus call until pending higher-priority
            // dispatcher work such as layout has run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMa_kh.SetFocus();
            }), DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }

        public bool checkValid()
        {
            if (string.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2, "Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }
            return true;
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Copies the looked-up ten_kh and ten_kh2, trimmed, into the master row. Nothing
            // changes when the lookup produced no row.
            var row = txtMa_kh.RowResult;
            if (row == null) return;

            ds.Tables[0].DefaultView[0]["ten_kh"] = row["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = row["ten_kh2"].ToString().Trim();
        }

        private void txtTk_no_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (txtTk_no.RowResult == null) return;

            if (StartupBase.IsVie)
                lblTen_tk_no.Text = txtTk_no.RowResult["ten_tk"].ToString().Trim();
            else lblTen_tk_no.Text = txtTk_no.RowResult["ten_tk2"].ToString().Trim();

            // The label shows ten_tk or ten_tk2 depending on StartupBase.IsVie, and then the
            // chosen account is pushed down to the detail lines.
            UpdateTkNo();
        }

        private void UpdateTkNo()
        {
            // This repeats the constructor's "PN1" gate, so only that code writes into the detail
            // rows.
            if (Imex.Ma_ct != "PN1") return;
            if (txtTk_no.RowResult == null) return;

            var row = txtTk_no.RowResult;
            DataRowView dr = null;
            // Every row in table 1's default view gets tk_vt from the lookup's tk plus both
            // account names. With no detail rows the loop does nothing.
            for (var i = 0; i < ds.Tables[1].DefaultView.Count; i++)
            {
                dr = ds.Tables[1].DefaultView[i];
                dr["tk_vt"] = row["tk"];
                dr["ten_tk"] = row["ten_tk"];
                dr["ten_tk2"] = row["ten_tk2"];
            }
        }
    }
}
