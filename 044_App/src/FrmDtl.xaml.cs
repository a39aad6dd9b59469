/*
 * Edits the DataRowView that the caller binds to DetailGrid, using Model's table. When
 * CurrentStatus is AQuit at load, the bound row is copied into a new table row, and the grid edits
 * that copy. OK saves the model; Cancel deletes the copy first. Password edits write an encoded
 * value into Pass_Word.
 */
using System.Data;
using DalnoLio;
using ZalveMex;
using System.Windows;
using System.Windows.Controls;

namespace App {
  /// <summary>
  /// FrmDtl.xaml 的交互逻辑
  /// </summary>
  public partial class RecordEditWindow : DalnoLio.Form {
    public XmlTableLoader Model;
    private DataRowView copiedRowView;
    private ActionTask currentStatus = ActionTask.ASelect;

    public ActionTask CurrentStatus { get => currentStatus; set => currentStatus = value; }

    public RecordEditWindow() {
      InitializeComponent();
      CurrentStatus = ActionTask.ASelect;
    }

    private void FDetail_Loaded(object sender, RoutedEventArgs e) {
      if (CurrentStatus == ActionTask.AQuit) {
        // AddNew gives a new row view. It is filled from the caller's bound row, added to
        // Model.Table, and rebound, so later edits change only the copy.
        copiedRowView = Model.Table.DefaultView.AddNew();
        var contextRowView = DetailGrid.DataContext as DataRowView;
        copiedRowView.Row.ItemArray = contextRowView.Row.ItemArray;
        Model.Table.Rows.Add(copiedRowView.Row);
        DetailGrid.DataContext = copiedRowView;
      }
    }

    private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e) {
      Model.Save();
      this.Close();
    }

    private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e) {
      // copiedRowView is set only in AQuit mode, so the added copy is deleted only then.
      if (CurrentStatus == ActionTask.AQuit) copiedRowView.Delete();
      this.Close();
    }

    private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e) {
      var contextRowView = DetailGrid.DataContext as DataRowView;
      // Runs on every password change and stores the ApplyTextKey result, not the typed text.
      contextRowView["Pass_Word"] = TextCodec.ApplyTextKey(PasswordInput.Password, App2.SecondaryKey, 1);
    }

    private void Button_Click(object sender, RoutedEventArgs e) {
      PickerDialog frmFileBrowse = new PickerDialog();
      bool? showDialog = frmFileBrowse.ShowDialog();
      // A false or null dialog result, or no selected item, leaves the button caption unchanged.
      if (!showDialog.GetValueOrDefault()) return;
      if (frmFileBrowse.ItemList.SelectedIndex < 0) return;
      (sender as Button).Content = frmFileBrowse.ItemList.SelectedItem.ToString();
    }
  }
}
