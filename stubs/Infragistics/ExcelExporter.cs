// Stand-in for the Infragistics DataPresenter Excel exporter: it
// writes the grid's visible fields (labels in the first row) and its data records to a workbook file.
using System.Linq;
using System.Windows;
using Infragistics.Documents.Excel;

namespace Infragistics.Windows.DataPresenter.ExcelExporter
{
    public class DataPresenterExcelExporter
    {
        public void Export(DataPresenterBase dataPresenter, string fileName, WorkbookFormat format)
        {
            var workbook = new Workbook(format);
            var sheet = workbook.Worksheets.Add("Sheet1");
            if (dataPresenter.FieldLayouts.Count > 0)
            {
                var fields = dataPresenter.FieldLayouts[0].Fields.Where(f => f.Visibility == Visibility.Visible).ToList();
                for (int c = 0; c < fields.Count; c++) sheet.Rows[0].Cells[c].Value = System.Convert.ToString(fields[c].Label);
                int r = 1;
                foreach (DataRecord rec in dataPresenter.Records.OfType<DataRecord>())
                {
                    for (int c = 0; c < fields.Count; c++) sheet.Rows[r].Cells[c].Value = rec.GetCellValue(fields[c]);
                    r++;
                }
            }
            workbook.Save(fileName);
        }
    }
}
