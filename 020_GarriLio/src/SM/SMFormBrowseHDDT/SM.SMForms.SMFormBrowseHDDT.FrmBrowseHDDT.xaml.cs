/*
 * A browse window that wraps the GrdBrowse grid, exposes it as oBrowse and binds its record count
 * one-way to the toolbar's record-number property. On load the first record is made active and the
 * grid takes focus; Ctrl+F opens a modal find dialog over the same grid.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;
using ZalveMex;
using DalnoLio;
using Infragistics;
using Infragistics.Windows.DataPresenter;
namespace GarriLio.SM.SMFormBrowseHDDT 
{
    public partial class FrmBrowseHDDT : DalnoLio.Form
    { 
        public BasicGridView oBrowse;
        public BasicGridView oBrowseCt;

        public FrmBrowseHDDT()
        {
            InitializeComponent();

            oBrowse = GrdBrowse;           
            // The path is read from oBrowse, so the toolbar count follows the grid's records, and
            // OneWay keeps the toolbar from writing back.
            var b = new Binding("Records.Count");
            b.Source = oBrowse;
            b.Mode = BindingMode.OneWay;
            ToolBar.SetBinding(ToolBarHDDT.NumberRecordProperty, b);
        }

        #region ==== TOOL BAR ====
        public ToolBarHDDT ToolBar
        { get { return tbHDDT; } }
        #endregion

        #region ==== EVENT ====

        void Window_Loaded(object sender, RoutedEventArgs e)
        { 
            // An empty grid has no first record to activate.
            if (GrdBrowse.Records.Count <= 0) return;
            // The cast yields null if the first record is not a DataRecord.
            GrdBrowse.Records.DataPresenter.ActiveRecord = GrdBrowse.Records[0] as DataRecord;
            GrdBrowse.Focus();   
        }

        private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
        {            
            // Modifiers must equal Control exactly, so Ctrl+Shift+F does not open the dialog.
            if (Keyboard.IsKeyDown(Key.F) && (Keyboard.Modifiers == ModifierKeys.Control))
            {
                FrmFind frmFind = new FrmFind(GrdBrowse);
                if (GrdBrowse.ActiveCell != null)
                {                    
                    // The search box is prefilled with the active cell's value and selected, so
                    // typing replaces it.
                    frmFind._txtFind.Text = GrdBrowse.ActiveCell.Value.ToString();
                    frmFind._txtFind.SelectAll();
                }      
                frmFind._txtFind.Focus();
                frmFind.ShowDialog();                
            } 
        } 
        
        #endregion
    }
}
