using System;
using System.IO;
using System.Linq;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>Writes the visible fields and data records of a grid to a file (Ctrl+E of DataGridView).</summary>
    public class GridViewExporterControl
    {
        /// <summary>
        /// Writes a workbook, Excel 2007 for a .xlsx file and Excel 97-2003 otherwise, with one row
        /// per record after a row of the field labels when withHeader is set.
        /// </summary>
        public void Export(DataPresenterBase grid, string fileName, bool withHeader)
        {
            Field[] fields = grid.FieldLayouts[0].Fields.Where(f => f.Visibility == System.Windows.Visibility.Visible).ToArray();
            Workbook workbook = new Workbook(".xlsx".Equals(Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase) ? WorkbookFormat.Excel2007 : WorkbookFormat.Excel97To2003);
            Worksheet sheet = workbook.Worksheets.Add("Sheet1");
            int row = withHeader ? 1 : 0;
            if (withHeader)
                for (int c = 0; c < fields.Length; c++) sheet.Rows[0].Cells[c].Value = (fields[c].Label ?? fields[c].Name).ToString();
            foreach (DataRecord rec in grid.Records.OfType<DataRecord>())
            {
                for (int c = 0; c < fields.Length; c++) sheet.Rows[row].Cells[c].Value = rec.Cells[fields[c].Name].Value;
                row++;
            }
            workbook.Save(fileName);
        }
    }
}
