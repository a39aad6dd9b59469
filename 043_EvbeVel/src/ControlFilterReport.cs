using System;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalnoLio;
using GarviDor;

namespace EvbeVel
{
    /// <summary>
    /// The print part of FrmManageReport: the templates that ReportManager loaded (the user's last choice
    /// from dmbcuser first), the title, the number of copies and the printer. It previews, prints and
    /// exports the chosen template through the report server (ReportManager.ReportObj) over
    /// ReportManager.DataSetReport; a quick report template is written and fed by QuickReport first.
    /// </summary>
    public class ControlFilterReport : UserControl
    {
        readonly ComboBox cboTemplate = new ComboBox();
        readonly TextBox txtTitle = new TextBox();
        readonly TextBox txtSoLien = new TextBox();
        readonly ComboBox cboPrinter = new ComboBox();
        readonly TextBlock lblPage = new TextBlock();
        /// <summary>The report's parameter row: the chosen template row with the title and copies shown.</summary>
        DataTable pageInfo;

        /// <summary>Sort of the report's first table, e.g. "ngay_ct, so_ct"; empty keeps the order of the data.</summary>
        public string TableOrder { get; set; }

        public ControlFilterReport()
        {
            bool vie = StartupBase.IsVie;
            Grid grid = new Grid { Margin = new Thickness(5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button btnTemplates = new Button { Content = "...", Width = 30, Margin = new Thickness(3) };
            btnTemplates.Click += (s, e) => { new FrmListTemplate().ShowDialog(); LoadTemplates(); };
            AddRow(grid, vie ? "Mẫu báo cáo" : "Template", cboTemplate, btnTemplates);
            AddRow(grid, vie ? "Tiêu đề" : "Title", txtTitle, null);
            AddRow(grid, vie ? "Số liên" : "Copies", txtSoLien, null);
            AddRow(grid, vie ? "Máy in" : "Printer", cboPrinter, null);
            AddRow(grid, vie ? "Số trang" : "Pages", lblPage, null);
            Content = grid;

            foreach (string printer in PrinterSettings.InstalledPrinters) cboPrinter.Items.Add(printer);
            cboPrinter.SelectedItem = new PrinterSettings().PrinterName;
            cboTemplate.SelectionChanged += (s, e) => ShowTemplate();
            Loaded += (s, e) => LoadTemplates();
        }

        static void AddRow(Grid grid, string label, FrameworkElement field, FrameworkElement extra)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock text = new TextBlock { Text = label, Margin = new Thickness(3), VerticalAlignment = VerticalAlignment.Center };
            field.Margin = new Thickness(3);
            Grid.SetRow(text, row);
            Grid.SetRow(field, row);
            Grid.SetColumn(field, 1);
            grid.Children.Add(text);
            grid.Children.Add(field);
            if (extra == null) return;
            Grid.SetRow(extra, row);
            Grid.SetColumn(extra, 2);
            grid.Children.Add(extra);
        }

        /// <summary>Lists ReportManager.dt and selects the template of the user's dmbcuser row, else the first.</summary>
        void LoadTemplates()
        {
            cboTemplate.Items.Clear();
            string chosen = ReportManager.dtdmbcuser.Rows.Count > 0 ? ReportManager.dtdmbcuser.Rows[0]["id"].ToString() : "";
            foreach (DataRow row in ReportManager.dt.Rows)
            {
                ComboBoxItem item = new ComboBoxItem { Tag = row };
                item.Content = row[StartupBase.IsVie ? "caption" : "caption2"].ToString().Trim() + " (" + row["mau"].ToString().Trim() + " - " + row["lan"].ToString().Trim() + ")";
                cboTemplate.Items.Add(item);
                if (row["id"].ToString() == chosen) cboTemplate.SelectedItem = item;
            }
            if (cboTemplate.SelectedIndex < 0 && cboTemplate.Items.Count > 0) cboTemplate.SelectedIndex = 0;
            if (ReportManager.dtdmbcuser.Rows.Count > 0 && ReportManager.dtdmbcuser.Columns.Contains("printer")
                && cboPrinter.Items.Contains(ReportManager.dtdmbcuser.Rows[0]["printer"].ToString().Trim()))
                cboPrinter.SelectedItem = ReportManager.dtdmbcuser.Rows[0]["printer"].ToString().Trim();
        }

        DataRow Template { get { return cboTemplate.SelectedItem == null ? null : (DataRow)((ComboBoxItem)cboTemplate.SelectedItem).Tag; } }

        void ShowTemplate()
        {
            if (Template == null) return;
            txtTitle.Text = Template["title"].ToString().Trim();
            int soLien = Sys.Data.ToInt(Template["so_lien"]);
            txtSoLien.Text = (soLien > 0 ? soLien : 1).ToString();
            lblPage.Text = "";
        }

        int SoLien { get { int n = Sys.Data.ToInt(txtSoLien.Text); return n > 0 ? n : 1; } }

        string Printer { get { return Convert.ToString(cboPrinter.SelectedItem); } }

        /// <summary>The language code the report server reads (0 Vietnamese, 1 English, 2 both) from the template's lan.</summary>
        static string Lang(DataRow template)
        {
            switch (template["lan"].ToString().Trim())
            {
                case "Anh": return "1";
                case "Việt - Anh": return "2";
                default: return "0";
            }
        }

        /// <summary>
        /// Takes the title and copies shown into the report's parameter row and shows the page count of the
        /// chosen template over the report data.
        /// </summary>
        public void UpdatePageInfo()
        {
            try
            {
                DataRow template = Template;
                if (template == null) return;
                pageInfo = template.Table.Clone();
                pageInfo.ImportRow(template);
                pageInfo.Rows[0]["title"] = txtTitle.Text;
                pageInfo.Rows[0]["so_lien"] = SoLien;
                string path;
                DataSet ds;
                if (!Prepare(out path, out ds, false)) return;
                lblPage.Text = ReportManager.ReportObj.GetPageCount(path, ds, txtTitle.Text, template["refreport"].ToString(), pageInfo, Lang(template)).ToString();
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>
        /// The template files and the data the server reports on. The template is fetched from dmbc when it
        /// is stored there; when it still does not exist the user is asked, if ask, whether to open the
        /// designer to make it.
        /// </summary>
        bool Prepare(out string path, out DataSet ds, bool ask)
        {
            DataRow template = Template;
            path = ReportManager.GetPathTemplateReport(template);
            ds = ReportManager.DataSetReport;
            if (string.IsNullOrEmpty(path)) return false;
            string main = path.Split('|')[0];
            if (!string.IsNullOrEmpty(TableOrder) && ds.Tables.Count > 0)
            {
                ds.Tables[0].DefaultView.Sort = TableOrder;
                ReportManager.InitDataReportManager(ds);
                ds = ReportManager.DataSetReport;
            }
            if (QuickReport.IsSmQuickReport(main))
            {
                QuickReport.GenReport(main);
                ds = QuickReport.SwitchDataSet(main, ds.Copy(), txtTitle.Text);
                return true;
            }
            ReportLib.GetTemplateBC(template["id"].ToString(), main);
            if (File.Exists(main) || !ask) return File.Exists(main);
            FrmConfirmNoReport frm = new FrmConfirmNoReport();
            frm.lblMessage.Text = main;
            frm.Owner = Window.GetWindow(this);
            frm.ShowDialog();
            if (frm.action == 2)
                ReportManager.ReportObj.ViewDesignReport(main, template["id"].ToString(), ReportManager.DataSetReport, true, true, template["lan"].ToString());
            return false;
        }

        /// <summary>Keeps the user's template and printer, and signs the report when the template asks for it.</summary>
        void BeforeOutput(DataRow template)
        {
            ReportManager.UpdateDmbcuser(Sys.Data.ToInt(template["id"]), Printer);
            if (Sys.Data.ToBool(template["is_signature"])) ReportManager.GetSignature();
        }

        /// <summary>Previews the chosen template on screen.</summary>
        public void V_Xem()
        {
            try
            {
                DataRow template = Template;
                string path;
                DataSet ds;
                if (template == null || !Prepare(out path, out ds, true)) return;
                BeforeOutput(template);
                ReportManager.ReportObj.Run(path, ds, txtTitle.Text, true, false, template["refreport"].ToString(), pageInfo, Lang(template), Printer, template["pre_show"].ToString());
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>Prints the chosen template on the printer shown, the copies shown times times.</summary>
        public void V_In(int times)
        {
            try
            {
                DataRow template = Template;
                string path;
                DataSet ds;
                if (template == null || !Prepare(out path, out ds, true)) return;
                BeforeOutput(template);
                ReportManager.ReportObj.PrintReport(path, ds, txtTitle.Text, (short)(SoLien * times), Sys.Data.ToBool(template["is_hddt"]), template["refreport"].ToString(),
                    pageInfo, false, Lang(template), Printer, template["pre_show"].ToString());
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }

        /// <summary>Exports the chosen template to filePdf; an empty name is asked for, over the window of the given handle.</summary>
        public void V_XuatPdf(string filePdf, IntPtr parent)
        {
            try
            {
                DataRow template = Template;
                string path;
                DataSet ds;
                if (template == null || !Prepare(out path, out ds, true)) return;
                if (string.IsNullOrEmpty(filePdf))
                {
                    System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = template["report"].ToString().Trim() + ".pdf" };
                    System.Windows.Forms.NativeWindow owner = new System.Windows.Forms.NativeWindow();
                    owner.AssignHandle(parent);
                    System.Windows.Forms.DialogResult answer = dlg.ShowDialog(owner);
                    owner.ReleaseHandle();
                    if (answer != System.Windows.Forms.DialogResult.OK) return;
                    filePdf = dlg.FileName;
                }
                BeforeOutput(template);
                ReportManager.ReportObj.ExportPdf(path, ds, txtTitle.Text, Sys.Data.ToBool(template["is_hddt"]), template["refreport"].ToString(), pageInfo, Lang(template), filePdf, false, template["pre_show"].ToString());
            }
            catch (Exception ex)
            {
                ErrorLog.CatchMessage(ex);
            }
        }
    }
}
