using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using DevExpress.XtraReports.UI;
using EvbeVel;
using Infragistics.Windows.DataPresenter;

namespace SmQuickReport
{
    /// <summary>
    /// Writes the layout of a quick report from the grids a browse hands over: a header band with one
    /// label per argument, bound to the one-row "tbInfo" table that QuickReport.SwitchDataSet adds, then
    /// for each grid a caption row and a detail row with one cell per visible field, bound to the grid's
    /// table.
    /// </summary>
    public static class ReporGenerator
    {
        public static void Create(string filename, XamDataGrid browse, QuickReportArgs args)
        {
            Create(filename, args, browse);
        }

        public static void Create(string filename, XamDataGrid browse, XamDataGrid browse2, QuickReportArgs args)
        {
            Create(filename, args, browse, browse2);
        }

        static void Create(string filename, QuickReportArgs args, params XamDataGrid[] browses)
        {
            XtraReport report = new XtraReport { Name = "SmQuickReport" };
            Band header = new Band { Name = "ReportHeader" };
            float top = 0;
            foreach (KeyValuePair<string, object> item in args)
            {
                XRLabel label = new XRLabel { Name = "lbl" + item.Key, TopF = top };
                label.DataBindings.Add(new XRBinding("Text", null, "tbInfo." + item.Key, ""));
                header.Controls.Add(label);
                top += label.HeightF;
            }
            report.Bands.Add(header);

            for (int i = 0; i < browses.Length; i++)
            {
                DataView view = browses[i].DataSource as DataView;
                string table = view == null ? "" : view.Table.TableName;
                Field[] fields = browses[i].FieldLayouts.Count == 0 ? new Field[0]
                    : browses[i].FieldLayouts[0].Fields.Where(f => f.Visibility == Visibility.Visible).ToArray();
                if (i == 0) report.DataMember = table;

                XRTableRow captions = new XRTableRow { Name = "rowCaption" + (i + 1) };
                XRTableRow values = new XRTableRow { Name = "rowDetail" + (i + 1) };
                foreach (Field field in fields)
                {
                    captions.Controls.Add(new XRTableCell { Name = "cap" + (i + 1) + field.Name, Text = (field.Label ?? field.Name).ToString() });
                    XRTableCell cell = new XRTableCell { Name = "cell" + (i + 1) + field.Name };
                    cell.DataBindings.Add(new XRBinding("Text", null, table + "." + field.Name, ""));
                    values.Controls.Add(cell);
                }
                XRTable captionTable = new XRTable { Name = "tblCaption" + (i + 1), TopF = top };
                captionTable.Controls.Add(captions);
                header.Controls.Add(captionTable);
                top += captionTable.HeightF;

                XRTable detailTable = new XRTable { Name = "tblDetail" + (i + 1) };
                detailTable.Controls.Add(values);
                DetailBand detail = new DetailBand { Name = "Detail" + (i + 1) };
                detail.Controls.Add(detailTable);
                report.Bands.Add(detail);
            }
            report.SaveLayout(filename);
        }
    }
}
