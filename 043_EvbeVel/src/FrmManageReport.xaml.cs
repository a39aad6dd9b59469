/*
 * Hosts a report filter control and turns button clicks into view, print and PDF export calls on
 * it, refreshing its page info before each one. TableOrder and CtrReport forward straight to the
 * embedded CDReport control, so callers set up the report through this form.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GarriLio;
using System.Windows.Interop;

namespace EvbeVel
{
    /// <summary>
    /// Interaction logic for FrmManageReport.xaml
    /// </summary>
    public partial class FrmManageReport : DalnoLio.Form
    {
        #region Khai báo biến
        public static readonly DependencyProperty CtrReportProperty = DependencyProperty.Register("CtrReport", typeof(ControlFilterReport), typeof(FrmManageReport), new UIPropertyMetadata(null));
        #endregion

        #region Khai báo Tham chiếu
        public string TableOrder { get => CDReport.TableOrder; set => CDReport.TableOrder = value; }
        public ControlFilterReport CtrReport => CDReport;
        #endregion

        #region  Hàm

        public FrmManageReport()
        {
            InitializeComponent();
        }

        #endregion

        #region Các sự kiện
        private void BtnChon_Click(object sender, RoutedEventArgs e)
        {
            CDReport.UpdatePageInfo();
            CDReport.V_Xem();
        }
        private void BtnThoat_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void BtnIn_Click(object sender, RoutedEventArgs e)
        {
            CDReport.UpdatePageInfo();
            // Printing then closes the form, unlike viewing and export, which leave it open.
            CDReport.V_In(1);

            Close();
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            CDReport.UpdatePageInfo();
            // The export call receives this window's native Win32 handle, which exists here
            // because a click means the window is already shown.
            IntPtr Parent_Window = new WindowInteropHelper(this).Handle;
            CDReport.V_XuatPdf(string.Empty, Parent_Window);
        }
        #endregion

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }
    }

}
