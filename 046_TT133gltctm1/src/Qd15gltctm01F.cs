/*
 * Dialog for viewing or editing one item bound through DataContext. It opens with focus on the stt
 * box, and in read-only mode it shows a single OK button. OK is accepted only when
 * StartUp.IsExitsStt finds no clash for the entered stt. That check reads static state that
 * StartUp sets before showing the form. ShowDialog then reports whether OK was accepted.
 */
using DalnoLio;
using ZalveMex;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TT133gltctm1
{
    /// <summary>
    /// Interaction logic for Qd15gltctm01F.xaml
    /// </summary>
    public partial class Qd15gltctm01F : Form, IComponentConnector
    {
        public ZalveMex.ActionTask Mode { get; set; }
        public DataTable ReportDataTemplate { get; set; }

        public Qd15gltctm01F()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by an accepted OK, so closing the window any other way makes ShowDialog return
        /// false.
        /// </summary>
        private bool confirmed = false;

        private void FrmQd15gltctm01F_Loaded(object sender, RoutedEventArgs e)
        {
            txtStt.Focus();
            if (IsReadOnly == true)
            {
                grdMain.ButtonType = (int)ZalveMex.FormButtonType.OK;
                // Queued at Background priority, so it runs after this handler returns and
                // replaces the txtStt focus set above with the OK button.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    grdMain.pnlButton.btnOk.Focus();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            // A true result means the entered stt clashes under StartUp.editMode, so the form
            // stays open for the user to change it.
            if (StartUp.IsExitsStt(txtStt.nValue))
            {
                ExMessageBox.Show(15001, "Stt trống hoặc bị trùng, không lưu được!", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            confirmed = true;
            Close();
        }

        /// <summary>
        /// Hides rather than overrides the base method, so only calls made through a Qd15gltctm01F
        /// reference get the confirmed flag.
        /// </summary>
        new public bool ShowDialog()
        {
            base.ShowDialog();
            return confirmed;
        }

    }
}
