using System.IO;
using System.Linq;
using System.Text;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>Writes the visible fields and data records of a grid to a file (Ctrl+E of DataGridView).</summary>
    public class GridViewExporterControl
    {
        /// <summary>Writes one tab-separated line per record, after a header line of the field labels when withHeader is set.</summary>
        public void Export(DataPresenterBase grid, string fileName, bool withHeader)
        {
            Field[] fields = grid.FieldLayouts[0].Fields.Where(f => f.Visibility == System.Windows.Visibility.Visible).ToArray();
            StringBuilder sb = new StringBuilder();
            if (withHeader) sb.AppendLine(string.Join("\t", fields.Select(f => (f.Label ?? f.Name).ToString())));
            foreach (DataRecord rec in grid.Records.OfType<DataRecord>())
                sb.AppendLine(string.Join("\t", fields.Select(f => (rec.Cells[f.Name].Value ?? "").ToString())));
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }
    }
}
