/*
 * A WPF window edits one report-template row, taken from the Infragistics grid record set as its
 * DataContext. Form_Loaded snapshots the row's values, and Escape or Cancel write that snapshot
 * back before closing. OK builds a TemplateReport from the controls. When ReadOnly is false it
 * inserts a new template, puts a .repx file in the folder that ReportManager.Drive resolves and
 * opens the designer. When ReadOnly is true it updates the existing template through
 * ModifyTemplateReport. Form_Loaded must have run before Escape or Cancel, or the restored
 * snapshot is null.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using GarviDor;

namespace EvbeVel
{
    /// <summary>
    /// Interaction logic for FrmDetailTemplateReport.xaml
    /// </summary>
    public partial class FrmDetailTemplateReport
    {
        /// <summary>
        /// Snapshot of the row's values, taken in Form_Loaded. DataRow.ItemArray returns a copy, so
        /// later edits to the row do not change it.
        /// </summary>
        object[] _lstInfo;

        /// <summary>
        /// Defaults to false. It selects the OK path: false inserts a new template, true modifies
        /// the record's existing template.
        /// </summary>
        public static readonly DependencyProperty ReadOnlyProperty =
            DependencyProperty.Register("ReadOnly", typeof(bool), typeof(FrmDetailTemplateReport),
                new UIPropertyMetadata(false));

        public bool ReadOnly
        {
            get => (bool)GetValue(ReadOnlyProperty);
            set => SetValue(ReadOnlyProperty, value);
        }

        public FrmDetailTemplateReport()
        {
            InitializeComponent();
            KeyDown += FrmDetailTemplateReport_KeyDown;
           
        }

        /// <summary>
        /// Escape is checked through the live keyboard state rather than e.Key. Any key event
        /// raised while Escape is held discards the edits and closes.
        /// </summary>
        private void FrmDetailTemplateReport_KeyDown(object sender, KeyEventArgs e)
        {
            if (!Keyboard.IsKeyDown(Key.Escape)) return;
            var rec = DataContext as DataRecord;
            (rec?.DataItem as DataRowView).Row.ItemArray = _lstInfo;
            Close();
        }

        private void ConfirmGridView_OnOk(object sender, RoutedEventArgs e)
        {
            try
            {
                var rec = (DataRecord)DataContext;
                var crv = rec.DataItem as DataRowView;
                // Resolved before anything below changes the row. It later serves as the source
                // file for a new template.
                var fileOr = ReportManager.Drive.GetFile(crv);

                //Kiểm tra input Name
                var newBind = txtFileName.GetBindingExpression(TextBox.TextProperty);
                // Pushes the file-name text into its bound source so the report cell read on the
                // next line holds the current input.
                if (newBind != null) newBind.UpdateSource();

                rec.Cells["report"].Value = rec.Cells["report"].Value.ToString().Trim();

                var reportItem = new TemplateReport();
                reportItem.inlt = crv["is_rptlt"].ToInt();
                reportItem.is_gopvt = crv["is_gopvt"].ToBool();
                // Only indexes 0 and 1 set mau. With any other selection mau keeps its default,
                // and GetPath receives that default.
                if (cbKindMoney.SelectedIndex == 0)
                {
                    reportItem.mau = "VND";
                }

                else if (cbKindMoney.SelectedIndex == 1)
                {
                    reportItem.mau = "Ngoại tệ";
                }

                // Indexes 0 to 2 map to a language. An unselected box leaves lan unset.
                switch (cbLanguage.SelectedIndex)
                {
                    case 0:
                        reportItem.lan = "Việt";
                        break;
                    case 1:
                        reportItem.lan = "Anh";
                        break;

                    case 2:
                        reportItem.lan = " Việt - Anh";
                        break;
                }

                if (!ReadOnly)
                {
                    reportItem.ma_file = ReportManager.SqlTableObjectMa_File;
                    reportItem.nhom_bc = txtNhBc.Text;
                    reportItem.caption = txtReportName.Text;
                    reportItem.caption2 = txtReportSecondName.Text;
                    reportItem.title = txtReportTittle.Text;
                    reportItem.report = txtFileName.Text;

                    // Only the directory of this path is used. For example, a returned path
                    // dir\a.repx with file name " inv " becomes dir\inv.repx at the combine step
                    // below.
                    var fileDest = ReportManager.Drive.GetPath(reportItem.mau,reportItem.lan);

                    // Status is stored one-based: index 0 becomes 1. With no selection the index
                    // is -1, which gives 0.
                    reportItem.status = cbStatus.SelectedIndex + 1;
                    // An unchecked or indeterminate (null) box stores 0, and a checked box stores
                    // 1. The same rule holds for every checkbox below.
                    reportItem.def = chkDefault.IsChecked.GetValueOrDefault() ? 1 : 0;
                    reportItem.hidden = chkHidden.IsChecked.GetValueOrDefault() ? 1 : 0;
                    reportItem.subreport = txtSubReport.Text.Trim();
                    reportItem.refreport = txtRefReport.Text.Trim();
                    reportItem.so_lien = txtSoLien.nValue;
                    reportItem.stt = txtStt.nValue;
                    reportItem.sl_dong = txtSl_dong.nValue;
                    reportItem.pre_show = chkPreShow.IsChecked.GetValueOrDefault() ? 1 : 0;
                    reportItem.is_signature = chkIsSignature.IsChecked.GetValueOrDefault() ? 1 : 0;

                    // The duplicate check runs against a table built from dt's current default
                    // view, so any filter or sort on that view applies.
                    if (ReportManager.CheckExistsReport(reportItem, ReportManager.dt.DefaultView.ToTable()))
                        ExMessageBox.Show(-855, "Mẫu báo cáo đã tồn tại", MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                    else
                    {
                        fileDest = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileDest),
                            txtFileName.Text.Trim() + ".repx");
                        if (System.IO.File.Exists(fileDest))
                        {
                            // Yes is the default answer. On Yes the existing file is reused as is,
                            // with no copy, after the row is inserted.
                            if (ExMessageBox
                                    .Show(-860, "Mẫu báo cáo đã tồn tại, có sử dụng lại hay không?",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question, MessageBoxResult.Yes)
                                    .Equals(MessageBoxResult.Yes))
                            {
                                var intId = ReportManager.InsertTemplateReport(reportItem);
                                // An id of "0" counts as a failed insert. The window then stays
                                // open and no designer opens.
                                if (!intId.Equals("0"))
                                {
                                    ReportManager.ReportObj.ViewDesignReport(fileDest, intId,
                                        ReportManager.DataSetReport, false, true, reportItem.lan);
                                    Close();
                                }
                            }
                        }
                        else
                        {
                            var intId = ReportManager.InsertTemplateReport(reportItem);
                            if (!intId.Equals("0"))
                            {
                                //copy xuong thu muc
                                if (!string.IsNullOrEmpty(rec.Cells["id"].Value.ToString()))
                                    ReportLib.GetTemplateBC(rec.Cells["id"].Value.ToString(), fileOr);

                                // CopyReport gets the new .repx path and the source file path
                                // before the designer opens on the new path.
                                ReportManager.ReportObj.CopyReport(fileDest, fileOr);

                                ReportManager.ReportObj.ViewDesignReport(fileDest, intId,
                                    ReportManager.DataSetReport, false, true, reportItem.lan);
                                Close();
                            }
                        }
                    }
                }
                else
                {
                    // Edit mode keeps the record's own ma_file. It also saves mau_ttqd, which the
                    // insert path never sets.
                    reportItem.ma_file = rec.Cells["ma_file"].Value.ToString();
                    reportItem.nhom_bc = txtNhBc.Text;
                    reportItem.caption = txtReportName.Text;
                    reportItem.caption2 = txtReportSecondName.Text;
                    reportItem.title = txtReportTittle.Text;
                    reportItem.report = txtFileName.Text;

                    reportItem.status = cbStatus.SelectedIndex + 1;
                    reportItem.def = chkDefault.IsChecked.GetValueOrDefault() ? 1 : 0;
                    reportItem.hidden = chkHidden.IsChecked.GetValueOrDefault() ? 1 : 0;

                    reportItem.subreport = txtSubReport.Text.Trim();
                    reportItem.refreport = txtRefReport.Text.Trim();
                    reportItem.so_lien = txtSoLien.nValue;
                    reportItem.stt = txtStt.nValue;
                    reportItem.sl_dong = txtSl_dong.nValue;
                    reportItem.mau_ttqd = txtttqd.Text.Trim();
               
                    reportItem.pre_show = chkPreShow.IsChecked.GetValueOrDefault() ? 1 : 0;
                    reportItem.is_signature = chkIsSignature.IsChecked.GetValueOrDefault() ? 1 : 0;

                    if (ReportManager.ModifyTemplateReport(reportItem))
                    {
                        // The report-name text is pushed into its binding only after the database
                        // update succeeds, so a failed update leaves the bound name unchanged.
                        var newBind1 = txtReportName.GetBindingExpression(TextBox.TextProperty);
                        if (newBind1 != null) newBind1.UpdateSource();
                        Close();
                    }
                    else
                        ExMessageBox.Show(-865, "Cập nhật mẫu báo cáo không thành công!",
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the OK flow is logged, and the window stays open.
                ErrorLog.CatchMessage(ex);
            }
        }

        private void txtSl_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Shared by numeric boxes. An emptied box is set to 0 as focus leaves, so nValue is
            // never read from blank text.
            var txt = sender as NumericTextBox;
            if (!txt.Text.Equals("")) return;
            txt.Value = 0;
        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            // Calling the lost-focus handler with null arguments fills the name label for the
            // initial value without waiting for a focus change.
            txtttqd.SearchInit();
            txtttqd_PreviewLostFocus(txtttqd, null);

            // Taken only after the window has loaded, so the snapshot holds the row's values at
            // the moment the window opened.
            _lstInfo = (((DataRecord)DataContext).DataItem as DataRowView).Row.ItemArray;
        }

        private void ConfirmGridView_OnCancel(object sender, RoutedEventArgs e)
        {
            // Writing the snapshot back restores every column, including cells changed through
            // bindings while the window was open.
            var rec = DataContext as DataRecord;
            (rec?.DataItem as DataRowView).Row.ItemArray = _lstInfo;
            Close();
        }

        private void txtttqd_PreviewLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // When M_LAN is "V" the label shows the mau column, and otherwise it shows mau2.
            if (txtttqd.RowResult != null)
                lbltenttqd.Text = StartupBase.M_LAN.Equals("V")
                    ? txtttqd.RowResult["mau"].ToString()
                    : txtttqd.RowResult["mau2"].ToString();
            // Runs after the lookup check, so an empty code clears the label even when RowResult
            // still holds a row.
            if (txtttqd.Text == string.Empty)
                lbltenttqd.Text = string.Empty;
        }

        /// <summary>
        /// The body is empty and does not call the base implementation.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
        }
    }
}
