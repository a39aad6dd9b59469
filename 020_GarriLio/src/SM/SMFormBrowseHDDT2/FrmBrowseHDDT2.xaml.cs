/*
 * Code-behind for a window with a master grid and a detail grid, which it exposes as oBrowse and
 * oBrowseCt. The toolbar's record count is bound to the master grid's record count. On load the
 * first record is activated, and Ctrl+F opens a find dialog prefilled with the active cell's text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Helpers;

using DalnoLio;
using Infragistics.Windows.Controls;

namespace GarriLio.SM.SMFormBrowseHDDT2
{
    /// <summary>
    /// Interaction logic for FrmBrowseHDDT2.xaml
    /// </summary>
    public partial class FrmBrowseHDDT2 : Form
    {
        public BasicGridView oBrowse;
        public BasicGridView oBrowseCt;

        public FrmBrowseHDDT2()
        {
            InitializeComponent();
            oBrowse = this.GrdBrowse;
            oBrowseCt = this.GrdBrowseCt;

            // OneWay, so the toolbar count follows changes to Records.Count without writing
            // anything back.
            System.Windows.Data.Binding myBinding = new System.Windows.Data.Binding("Records.Count");
            myBinding.Source = oBrowse;
            myBinding.Mode = System.Windows.Data.BindingMode.OneWay;

            this.ToolBar.SetBinding(ToolBarHDDT.NumberRecordProperty, myBinding);
        }

        public ToolBarHDDT ToolBar
        {
            get { return this.tbHDDT; }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.GrdBrowse.Records.Count > 0)
            {
                this.GrdBrowse.Records.DataPresenter.ActiveRecord = this.GrdBrowse.Records[0] as DataRecord;
                this.GrdBrowse.Focus();
            }
        }
        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must be exactly Control, so Ctrl+Shift+F does not open the dialog.
            if (Keyboard.IsKeyDown(Key.F) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                FrmFind frmFind = new FrmFind(this.GrdBrowse);

                //Nếu có cell được chọn, gán nội dung cell vào text find
                if (this.GrdBrowse.ActiveCell != null)
                {
                    frmFind._txtFind.Text = this.GrdBrowse.ActiveCell.Value.ToString();
                    frmFind._txtFind.SelectAll();
                }

                frmFind._txtFind.Focus();
                frmFind.ShowDialog();
            }
        }
    }
}
