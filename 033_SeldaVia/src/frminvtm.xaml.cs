/*
 * Backs a WPF dialog that shows a voucher's master row and detail lines from a DataSet the caller
 * sets, with layout and checks that depend on Imex.Ma_ct. The constructor hides four grid columns
 * for codes listed in Imex.Ma_cts_PKT, and hides the tk_no controls for any code except PN2, BN1
 * and PC1. Form_Loaded needs DataSource assigned first. It blanks the customer fields when
 * ImexTM.Mst_count is above 1, then binds table 0 to grdMain and table 1 to GrdCt. A tk_no lookup
 * copies the chosen account onto every detail line, and OK closes with DialogResult true once
 * checkValid passes.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using DalnoLio;

namespace SeldaVia
{
    /// <summary>
    ///     Interaction logic for frminvtm.xaml
    /// </summary>
    public partial class FrmInvTM
    {
        #region field

        private readonly CodeValueBindingObject Voucher_Lan0;
        private readonly CodeValueBindingObject Voucher_Ma_nt0;
        private DataSet ds;

        #endregion

        public FrmInvTM()
        {
            InitializeComponent();

            Voucher_Lan0 = (CodeValueBindingObject) FindResource("Voucher_Lan0");
            Voucher_Lan0.Value = StartupBase.M_LAN.Equals("V");
            Voucher_Ma_nt0 = (CodeValueBindingObject) FindResource("Voucher_Ma_nt0");
            if (!StartupBase.IsVie)
                Title = "Invoice";
            // For codes in Imex.Ma_cts_PKT, txtMa_kh may be left empty and the dvt, dvt_inv,
            // so_luong and gia_nt columns are hidden. Setting CellMaxWidth to 0 also keeps them
            // from taking width.
            if (Imex.Ma_cts_PKT.Any(x => x.Equals(Imex.Ma_ct)))
            {
                txtMa_kh.AllowEmty = true;
                var fields = GrdCt.FieldLayouts[0].Fields;
                fields["dvt"].Visibility = Visibility.Collapsed;
                fields["dvt"].Settings.CellMaxWidth = 0;
                fields["dvt_inv"].Visibility = Visibility.Collapsed;
                fields["dvt_inv"].Settings.CellMaxWidth = 0;
                fields["so_luong"].Visibility = Visibility.Collapsed;
                fields["so_luong"].Settings.CellMaxWidth = 0;
                fields["gia_nt"].Visibility = Visibility.Collapsed;
                fields["gia_nt"].Settings.CellMaxWidth = 0;
                
            }
            // Only PN2, BN1 and PC1 keep the tk_no controls. For any other code they are hidden
            // and the first layout row is fixed at 65 units.
            if (Imex.Ma_ct != "PN2" && Imex.Ma_ct != "BN1" && Imex.Ma_ct != "PC1")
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
            // An empty master table skips the clears, the binding and the focus call.
            if(ds.Tables[0].Rows.Count==0) return;
            Ult.ReorderSttrec0(ds.Tables[0].DefaultView[0]["stt_rec"].ToString(), new[] {ds.Tables[1], ds.Tables[2]});
            // When ImexTM.Mst_count is above 1, the four customer fields are blanked. For PN2,
            // txtMa_kh is also made read-only so the blank stays. The two conditions split on
            // Ma_ct, so at most one block runs: with Mst_count 2 and BN1, only the second block
            // runs and txtMa_kh stays editable.
            if (Imex.Ma_ct == "PN2" && ImexTM.Mst_count>1)
            {
                txtMa_kh.IsReadOnly = true;
                ds.Tables[0].DefaultView[0]["ma_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh_inv"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh2"] = "";
            }
            if (ImexTM.Mst_count > 1 && Imex.Ma_ct != "PN2")
            {
                ds.Tables[0].DefaultView[0]["ma_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh_inv"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh"] = "";
                ds.Tables[0].DefaultView[0]["ten_kh2"] = "";
            }

            // master is read after the clears, so it already reflects them. ma_nt itself is never
            // cleared.
            var master = ds.Tables[0].DefaultView[0];
            grdMain.DataContext = ds.Tables[0].DefaultView;
            GrdCt.DataSource = ds.Tables[1].DefaultView;
            ds.Tables[1].DefaultView.Sort = "stt_rec0";
            Voucher_Ma_nt0.Text = master["ma_nt"].ToString();
            Voucher_Ma_nt0.Value = master["ma_nt"].ToString().Equals(StartupBase.M_MA_NT0);

            // Background priority defers the focus call until pending layout work has run. For PN2
            // with several masters, the focus lands on a read-only box.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMa_kh.SetFocus();
            }), DispatcherPriority.Background);
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (!checkValid()) return;
            DialogResult = true;
        }

        public bool checkValid()
        {
            // PN2 and every code in Ma_cts_PKT pass without a supplier code. All other codes need
            // txtMa_kh to be non-empty.
            if (Imex.Ma_ct == "PN2" || Imex.Ma_cts_PKT.Any(x => x.Equals(Imex.Ma_ct))) return true;
            else if (string.IsNullOrEmpty(txtMa_kh.Text))
            {
                Ult.Msg.Show(2, "Chưa vào mã nhà cung cấp!");
                txtMa_kh.SetFocus();
                return false;
            }
            return true;
        }

        private void txtMa_kh_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var row = txtMa_kh.RowResult;
            if (row == null) return;

            // Copies the trimmed supplier names into the master row when the lookup found a row.
            ds.Tables[0].DefaultView[0]["ten_kh"] = row["ten_kh"].ToString().Trim();
            ds.Tables[0].DefaultView[0]["ten_kh2"] = row["ten_kh2"].ToString().Trim();
        }

        private void txtTk_no_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (txtTk_no.RowResult == null) return;

            // The label takes ten_tk when StartupBase.IsVie is set and ten_tk2 otherwise; the
            // detail lines always get both.
            if (StartupBase.IsVie)
                lblTen_tk_no.Text = txtTk_no.RowResult["ten_tk"].ToString().Trim();
            else lblTen_tk_no.Text = txtTk_no.RowResult["ten_tk2"].ToString().Trim();

            UpdateTkNo();
        }

        private void UpdateTkNo()
        {
            // This repeats the constructor's PN2/BN1/PC1 gate, so codes with hidden tk_no controls
            // never reach the loop.
            if (Imex.Ma_ct != "PN2" && Imex.Ma_ct != "BN1" && Imex.Ma_ct != "PC1") return;
            if (txtTk_no.RowResult == null) return;

            var row = txtTk_no.RowResult;
            DataRowView dr = null;
            for (var i = 0; i < ds.Tables[1].DefaultView.Count; i++)
            {
                dr = ds.Tables[1].DefaultView[i];
                // PN2 stores the account in tk_vt, while BN1 and PC1 store it in tk_i. For
                // example, with PC1 each line's tk_i gets the lookup's tk and its tk_vt is left as
                // it was.
                if (Imex.Ma_ct == "PN2")
                    dr["tk_vt"] = row["tk"];
                else dr["tk_i"] = row["tk"];
                dr["ten_tk"] = row["ten_tk"];
                dr["ten_tk2"] = row["ten_tk2"];
            }
        }
    }
}
