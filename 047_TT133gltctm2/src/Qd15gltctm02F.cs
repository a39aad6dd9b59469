using DalnoLio;
using ZalveMex;
using System;
using System.Windows;

namespace TT133gltctm2
{
    /// <summary>
    /// Dialog of one template line, bound by StartUp to a one-row copy of the grid row; OK keeps
    /// it only when its ma_so is free.
    /// </summary>
    public partial class Qd15gltctm02F : Form
    {
        public Qd15gltctm02F()
        {
            InitializeComponent();
        }

        private bool confirmed = false;

        private void FrmQd15gltctm02F_Loaded(object sender, RoutedEventArgs e)
        {
            txtMa_so.Focus();
            if (IsReadOnly == true)
            {
                grdMain.ButtonType = (int)FormButtonType.OK;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    grdMain.pnlButton.btnOk.Focus();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            if (StartUp.IsExitsma_so(txtMa_so.Text.Trim()))
            {
                ExMessageBox.Show(15001, "Mã số bị trùng, không lưu được!", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            confirmed = true;
            Close();
        }

        /// <summary>True when the user confirmed with OK.</summary>
        new public bool ShowDialog()
        {
            base.ShowDialog();
            return confirmed;
        }
    }
}
