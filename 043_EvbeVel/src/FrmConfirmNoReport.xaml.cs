/*
 * Small dialog, titled from Sys.Var.M_FAST_VER with focus on the close button, that records 1 for
 * close or 2 for edit in action.
 */
using System.Windows;
using DalnoLio;
using Infragistics.Windows.Editors;


namespace EvbeVel
{
    public partial class FrmConfirmNoReport : Form
    {
        /// <summary>
        /// Defaults to 1, so closing by any other means reads as the close choice.
        /// </summary>
        public int action = 1;
        public FrmConfirmNoReport()
        {
            InitializeComponent();
            Title = Sys.Var.M_FAST_VER;
            BtnClose.Focus();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            action = 1;
            Close();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            action = 2;
            Close();
        }
    }
}
