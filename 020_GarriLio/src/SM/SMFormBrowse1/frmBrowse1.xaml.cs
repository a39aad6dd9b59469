/*
 * A browse window around a XamDataGrid whose record count is bound one-way to the list toolbar's
 * counter. On load, an empty grid puts focus on the toolbar's btnHelp button and queues a Tab key
 * for later. A record count is also shown through BrowseHelper. RefreshData rebinds the current
 * DataView, and Ctrl+F opens a find dialog seeded with the active cell's value.
 */
using System.Windows;
using System.Windows.Threading;
using Infragistics.Windows.DataPresenter;
using ZalsaNex;
using ZalveMex;
using System.Data;
using System.Windows.Input;
using System;
using DalnoLio;
using System.Linq.Expressions;
using System.Windows.Data;
using SysLib;

namespace GarriLio.SM.SMFormBrowse1
{
  public partial class FrmBrowse1 : DalnoLio.Form
  {
    public XamDataGrid oBrowse;
    public FrmBrowse1()
    {
      InitializeComponent ();

      oBrowse = this.GrdBrowse;
      // The path is read from the grid itself, so the toolbar counter follows added or removed
      // records without manual updates.
      Binding oBind = new Binding("Records.Count");
      oBind.Source = GrdBrowse;
      oBind.Mode = BindingMode.OneWay;
      ToolBar.SetBinding(ListToolBar.NumberRecordProperty, oBind);
    }

    public ListToolBar ToolBar
    {
      get
      {
        return ListToolBar;
      }
    }

    void Window_Loaded(object sender, RoutedEventArgs e)
    {
      if (GrdBrowse.Records.Count == 0)
      {
        System.Windows.Controls.Button btn_Huy = (System.Windows.Controls.Button)ToolBar.tbList.FindName("btnHelp");
        btn_Huy.Focus();
        // Background priority runs the Tab after the pending loaded work, so it moves focus on
        // from btnHelp.
        this.Dispatcher.BeginInvoke(((Action)(() =>
        {
          System.Windows.Controls.Button btn_Moi = (System.Windows.Controls.Button)ToolBar.tbList.FindName("btnNew");
          Win32.SendKey(System.Windows.Input.ModifierKeys.None, System.Windows.Input.Key.Tab);
        })), DispatcherPriority.Background);
      }
      this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
     {
       // Any exception from reading the view or showing the count is swallowed.
       try
       {
         DataView oRec = oBrowse.DataSource as DataView;
         BrowseHelper.ShowRecordCount(grdFormBrowse, oRec);
       }
       catch (Exception)
       {
       }
     }));
    }

    /// <summary>
    /// Refresh lại grid
    /// </summary>
    public void RefreshData()
    {
      var oTemp = (DataView)(GrdBrowse.DataSource);
      // Clearing to null first makes the next assignment a real change, so the grid reloads from
      // the same view.
      GrdBrowse.DataSource = null;
      GrdBrowse.DataSource = oTemp;
    }

    private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Ctrl must be the only modifier held; Ctrl+Shift+F does nothing.
      if (Keyboard.IsKeyDown(Key.F) && Keyboard.Modifiers == ModifierKeys.Control)
      {
        var frm = new DalnoLio.FrmFind(GrdBrowse);
        if (this.GrdBrowse.ActiveCell != null)
        {
          frm._txtFind.Text = Convert.ToString(GrdBrowse.ActiveCell.Value);
          frm._txtFind.SelectAll();
        }
        frm._txtFind.Focus();
        // Modal, so this form waits until the find dialog closes.
        frm.ShowDialog();
      }
    }
  }
}
