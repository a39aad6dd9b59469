// Stand-in for the Infragistics Documents.Excel workbook model.
// The workbook is kept in memory as it is filled and written out as a real .xls or .xlsx file by NPOI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Infragistics.Documents.Excel
{
    public enum WorkbookFormat { Excel97To2003, Excel2007 }
    public enum ExcelDefaultableBoolean { Default, False, True }
    public enum HorizontalCellAlignment { Default, General, Left, Center, Right, Fill, Justify, CenterAcrossSelection, Distributed }
    public enum VerticalCellAlignment { Default, Top, Center, Bottom, Justify, Distributed }
    public enum FillPatternStyle { Default, None, Solid }
    public enum CellBorderLineStyle { Default, None, Thin, Medium }

    public interface IWorkbookFont
    {
        string Name { get; set; }
        /// <summary>Font height in twips (1/20 point).</summary>
        int Height { get; set; }
        ExcelDefaultableBoolean Bold { get; set; }
        ExcelDefaultableBoolean Italic { get; set; }
    }

    internal class WorkbookFont : IWorkbookFont
    {
        public string Name { get; set; }
        public int Height { get; set; }
        public ExcelDefaultableBoolean Bold { get; set; }
        public ExcelDefaultableBoolean Italic { get; set; }
    }

    public interface IWorksheetCellFormat
    {
        HorizontalCellAlignment Alignment { get; set; }
        VerticalCellAlignment VerticalAlignment { get; set; }
        /// <summary>The same value as Alignment.</summary>
        HorizontalCellAlignment HorizontalAlignment { get; set; }
        string FormatString { get; set; }
        FillPatternStyle FillPattern { get; set; }
        Color FillPatternForegroundColor { get; set; }
        Color LeftBorderColor { get; set; }
        Color BottomBorderColor { get; set; }
        CellBorderLineStyle BottomBorderStyle { get; set; }
        IWorkbookFont Font { get; }
    }

    internal class CellFormat : IWorksheetCellFormat
    {
        public HorizontalCellAlignment Alignment { get; set; }
        public VerticalCellAlignment VerticalAlignment { get; set; }
        public HorizontalCellAlignment HorizontalAlignment { get { return Alignment; } set { Alignment = value; } }
        public string FormatString { get; set; }
        public FillPatternStyle FillPattern { get; set; }
        public Color FillPatternForegroundColor { get; set; }
        public Color LeftBorderColor { get; set; }
        public Color BottomBorderColor { get; set; }
        public CellBorderLineStyle BottomBorderStyle { get; set; }
        public IWorkbookFont Font { get; } = new WorkbookFont();

        internal string Key(IWorkbookFont normal)
        {
            var f = Font;
            return string.Join("|", Alignment, VerticalAlignment, FormatString, FillPattern, FillPatternForegroundColor, LeftBorderColor, BottomBorderColor, BottomBorderStyle,
                f.Name ?? normal.Name, f.Height != 0 ? f.Height : normal.Height, f.Bold, f.Italic);
        }
    }

    public class WorkbookStyle
    {
        internal WorkbookStyle() { StyleFormat = new CellFormat(); }
        public IWorksheetCellFormat StyleFormat { get; private set; }
    }

    public class WorkbookStyleCollection
    {
        internal WorkbookStyleCollection() { NormalStyle = new WorkbookStyle(); }
        public WorkbookStyle NormalStyle { get; private set; }
    }

    public class Workbook
    {
        public Workbook() : this(WorkbookFormat.Excel97To2003) { }
        public Workbook(WorkbookFormat format)
        {
            CurrentFormat = format;
            Worksheets = new WorksheetCollection(this);
            Styles = new WorkbookStyleCollection();
        }

        internal WorkbookFormat CurrentFormat { get; private set; }
        public WorksheetCollection Worksheets { get; private set; }
        public WorkbookStyleCollection Styles { get; private set; }

        public void Save(string fileName)
        {
            using (var fs = File.Create(fileName)) Save(fs);
        }

        /// <summary>Saves to the file; the options argument (null at its caller) changes nothing here.</summary>
        public void Save(string fileName, object saveOptions) { Save(fileName); }

        /// <summary>Writes the workbook to the stream in its format.</summary>
        public void Save(Stream stream)
        {
            IWorkbook wb = CurrentFormat == WorkbookFormat.Excel2007 ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            var writer = new Writer(this, wb);
            foreach (var ws in Worksheets) writer.Write(ws);
            wb.Write(stream, true);
        }

        /// <summary>Turns the model into NPOI sheets, one cell style per distinct format.</summary>
        class Writer
        {
            readonly Workbook owner;
            readonly IWorkbook wb;
            readonly Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
            IWorkbookFont Normal { get { return owner.Styles.NormalStyle.StyleFormat.Font; } }
            public Writer(Workbook owner, IWorkbook wb) { this.owner = owner; this.wb = wb; }

            public void Write(Worksheet ws)
            {
                var sheet = wb.CreateSheet(ws.Name);
                foreach (var c in ws.Columns.Items) sheet.SetColumnWidth(c.Key, Math.Min(c.Value.Width, 255 * 256));
                foreach (var r in ws.Rows.Items.OrderBy(x => x.Key))
                {
                    var row = sheet.CreateRow(r.Key);
                    var wr = r.Value;
                    if (wr.Height > 0) row.Height = (short)Math.Min(wr.Height, short.MaxValue);
                    if (wr.Hidden) row.ZeroHeight = true;
                    foreach (var cc in wr.Cells.Items.OrderBy(x => x.Key)) WriteCell(row.CreateCell(cc.Key), cc.Value);
                }
                for (int level = 1; level <= 7; level++)
                {
                    int start = -1;
                    for (int i = 0; i <= (ws.Rows.Items.Count == 0 ? -1 : ws.Rows.Items.Keys.Max()) + 1; i++)
                    {
                        WorksheetRow wr;
                        bool inGroup = ws.Rows.Items.TryGetValue(i, out wr) && wr.OutlineLevel >= level;
                        if (inGroup && start < 0) start = i;
                        if (!inGroup && start >= 0) { sheet.GroupRow(start, i - 1); start = -1; }
                    }
                }
                foreach (var m in ws.MergedCellsRegions.Items)
                {
                    sheet.AddMergedRegion(new CellRangeAddress(m.FirstRow, m.LastRow, m.FirstColumn, m.LastColumn));
                    var cell = (sheet.GetRow(m.FirstRow) ?? sheet.CreateRow(m.FirstRow)).GetCell(m.FirstColumn) ?? sheet.GetRow(m.FirstRow).CreateCell(m.FirstColumn);
                    WriteValue(cell, m.Value, null);
                    cell.CellStyle = Style(m.Format);
                }
                var frozen = ws.DisplayOptions.FrozenPaneSettings;
                if (ws.DisplayOptions.PanesAreFrozen || frozen.FrozenRows > 0 || frozen.FrozenColumns > 0) sheet.CreateFreezePane(frozen.FrozenColumns, frozen.FrozenRows);
                WriteImages(ws, sheet);
            }

            void WriteImages(Worksheet ws, ISheet sheet)
            {
                var images = new List<WorksheetImage>();
                foreach (var s in ws.Shapes) { if (s is WorksheetImage i) images.Add(i); else if (s is WorksheetShapeGroup g) images.AddRange(g.Shapes.OfType<WorksheetImage>()); }
                if (images.Count == 0) return;
                var drawing = sheet.CreateDrawingPatriarch();
                foreach (var img in images)
                {
                    if (img.TopLeftCornerCell == null || img.BottomRightCornerCell == null) continue;
                    byte[] data;
                    using (var ms = new MemoryStream()) { img.Image.Save(ms, System.Drawing.Imaging.ImageFormat.Png); data = ms.ToArray(); }
                    int idx = wb.AddPicture(data, PictureType.PNG);
                    var anchor = wb.GetCreationHelper().CreateClientAnchor();
                    anchor.Row1 = img.TopLeftCornerCell.RowIndex; anchor.Col1 = img.TopLeftCornerCell.ColumnIndex;
                    anchor.Row2 = img.BottomRightCornerCell.RowIndex; anchor.Col2 = img.BottomRightCornerCell.ColumnIndex;
                    drawing.CreatePicture(anchor, idx);
                }
            }

            void WriteCell(ICell cell, WorksheetCell wc)
            {
                WriteValue(cell, wc.Value, wc.Formula);
                cell.CellStyle = Style(wc.Format);
            }

            static void WriteValue(ICell cell, object v, string formula)
            {
                if (formula != null) { cell.SetCellFormula(formula.TrimStart('=')); return; }
                if (v == null || v == DBNull.Value) return;
                if (v is DateTime d) cell.SetCellValue(d);
                else if (v is bool b) cell.SetCellValue(b);
                else if (v is byte || v is short || v is int || v is long || v is float || v is double || v is decimal || v is sbyte || v is ushort || v is uint || v is ulong)
                    cell.SetCellValue(Convert.ToDouble(v));
                else cell.SetCellValue(Convert.ToString(v));
            }

            ICellStyle Style(CellFormat f)
            {
                var key = f.Key(Normal);
                ICellStyle st;
                if (styles.TryGetValue(key, out st)) return st;
                st = wb.CreateCellStyle();
                var font = wb.CreateFont();
                font.FontName = f.Font.Name ?? Normal.Name ?? "Arial";
                int h = f.Font.Height != 0 ? f.Font.Height : Normal.Height;
                if (h > 0) font.FontHeight = h;
                font.IsBold = (f.Font.Bold == ExcelDefaultableBoolean.Default ? Normal.Bold : f.Font.Bold) == ExcelDefaultableBoolean.True;
                font.IsItalic = (f.Font.Italic == ExcelDefaultableBoolean.Default ? Normal.Italic : f.Font.Italic) == ExcelDefaultableBoolean.True;
                st.SetFont(font);
                switch (f.Alignment)
                {
                    case HorizontalCellAlignment.Left: st.Alignment = HorizontalAlignment.Left; break;
                    case HorizontalCellAlignment.Center: st.Alignment = HorizontalAlignment.Center; break;
                    case HorizontalCellAlignment.Right: st.Alignment = HorizontalAlignment.Right; break;
                    case HorizontalCellAlignment.Fill: st.Alignment = HorizontalAlignment.Fill; break;
                    case HorizontalCellAlignment.Justify: st.Alignment = HorizontalAlignment.Justify; break;
                    case HorizontalCellAlignment.CenterAcrossSelection: st.Alignment = HorizontalAlignment.CenterSelection; break;
                    case HorizontalCellAlignment.Distributed: st.Alignment = HorizontalAlignment.Distributed; break;
                }
                switch (f.VerticalAlignment)
                {
                    case VerticalCellAlignment.Top: st.VerticalAlignment = VerticalAlignment.Top; break;
                    case VerticalCellAlignment.Center: st.VerticalAlignment = VerticalAlignment.Center; break;
                    case VerticalCellAlignment.Bottom: st.VerticalAlignment = VerticalAlignment.Bottom; break;
                    case VerticalCellAlignment.Justify: st.VerticalAlignment = VerticalAlignment.Justify; break;
                    case VerticalCellAlignment.Distributed: st.VerticalAlignment = VerticalAlignment.Distributed; break;
                }
                if (!string.IsNullOrEmpty(f.FormatString)) st.DataFormat = wb.CreateDataFormat().GetFormat(f.FormatString);
                if (f.FillPattern == FillPatternStyle.Solid)
                {
                    st.FillPattern = FillPattern.SolidForeground;
                    st.FillForegroundColor = Nearest(f.FillPatternForegroundColor);
                }
                if (f.LeftBorderColor.A != 0) { st.BorderLeft = BorderStyle.Thin; st.LeftBorderColor = Nearest(f.LeftBorderColor); }
                if (f.BottomBorderColor.A != 0 || f.BottomBorderStyle > CellBorderLineStyle.None)
                {
                    st.BorderBottom = f.BottomBorderStyle == CellBorderLineStyle.Medium ? BorderStyle.Medium : BorderStyle.Thin;
                    if (f.BottomBorderColor.A != 0) st.BottomBorderColor = Nearest(f.BottomBorderColor);
                }
                styles[key] = st;
                return st;
            }

            /// <summary>The index of the nearest colour of the standard palette.</summary>
            static short Nearest(Color c)
            {
                short best = NPOI.HSSF.Util.HSSFColor.Automatic.Index; int bestD = int.MaxValue;
                foreach (var kv in NPOI.HSSF.Util.HSSFColor.GetIndexHash())
                {
                    var t = kv.Value.GetTriplet();
                    int d = (t[0] - c.R) * (t[0] - c.R) + (t[1] - c.G) * (t[1] - c.G) + (t[2] - c.B) * (t[2] - c.B);
                    if (d < bestD) { bestD = d; best = (short)kv.Key; }
                }
                return best;
            }
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        readonly Workbook owner;
        readonly List<Worksheet> items = new List<Worksheet>();
        internal WorksheetCollection(Workbook owner) { this.owner = owner; }
        public Worksheet Add(string name) { var ws = new Worksheet(owner, name); items.Add(ws); return ws; }
        public int Count { get { return items.Count; } }
        public Worksheet this[int index] { get { return items[index]; } }
        public IEnumerator<Worksheet> GetEnumerator() { return items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Worksheet
    {
        internal Worksheet(Workbook workbook, string name)
        {
            Workbook = workbook; Name = name;
            Rows = new WorksheetRowCollection(this);
            Columns = new WorksheetColumnCollection();
            DisplayOptions = new DisplayOptions();
            MergedCellsRegions = new WorksheetMergedCellsRegionCollection(this);
            Shapes = new WorksheetShapeCollection();
        }
        public Workbook Workbook { get; private set; }
        public string Name { get; set; }
        public WorksheetRowCollection Rows { get; private set; }
        public WorksheetColumnCollection Columns { get; private set; }
        public DisplayOptions DisplayOptions { get; private set; }
        public WorksheetMergedCellsRegionCollection MergedCellsRegions { get; private set; }
        public WorksheetShapeCollection Shapes { get; private set; }
    }

    public class DisplayOptions
    {
        public bool PanesAreFrozen { get; set; }
        public FrozenPaneSettings FrozenPaneSettings { get; } = new FrozenPaneSettings();
    }

    public class FrozenPaneSettings
    {
        public int FrozenRows { get; set; }
        public int FrozenColumns { get; set; }
    }

    public class WorksheetRowCollection
    {
        readonly Worksheet owner;
        internal readonly SortedDictionary<int, WorksheetRow> Items = new SortedDictionary<int, WorksheetRow>();
        internal WorksheetRowCollection(Worksheet owner) { this.owner = owner; }
        public WorksheetRow this[int index]
        {
            get
            {
                WorksheetRow r;
                if (!Items.TryGetValue(index, out r)) Items[index] = r = new WorksheetRow(owner, index);
                return r;
            }
        }
    }

    public class WorksheetRow
    {
        internal WorksheetRow(Worksheet ws, int index) { Worksheet = ws; Index = index; Cells = new WorksheetCellCollection(this); }
        public Worksheet Worksheet { get; private set; }
        public int Index { get; private set; }
        public WorksheetCellCollection Cells { get; private set; }
        public bool Hidden { get; set; }
        public int OutlineLevel { get; set; }
        /// <summary>Row height in twips; 0 keeps the default.</summary>
        public int Height { get; set; }
    }

    public class WorksheetCellCollection
    {
        readonly WorksheetRow row;
        internal readonly Dictionary<int, WorksheetCell> Items = new Dictionary<int, WorksheetCell>();
        internal WorksheetCellCollection(WorksheetRow row) { this.row = row; }
        public WorksheetCell this[int index]
        {
            get
            {
                WorksheetCell c;
                if (!Items.TryGetValue(index, out c)) Items[index] = c = new WorksheetCell(row, index);
                return c;
            }
        }
    }

    public class WorksheetCell
    {
        internal WorksheetCell(WorksheetRow row, int column) { Row = row; ColumnIndex = column; }
        internal readonly CellFormat Format = new CellFormat();
        internal string Formula;
        public WorksheetRow Row { get; private set; }
        internal int RowIndex { get { return Row.Index; } }
        internal int ColumnIndex { get; private set; }
        public object Value { get; set; }
        public IWorksheetCellFormat CellFormat { get { return Format; } }
        /// <summary>Sets a formula such as "=SUM(A1:A9)"; Excel works out its value when the file opens.</summary>
        public void ApplyFormula(string formula) { Formula = formula; Value = null; }
        public override string ToString() { return Value == null ? string.Empty : Value.ToString(); }
    }

    public class WorksheetColumn
    {
        /// <summary>Width in 1/256 of a character.</summary>
        public int Width { get; set; }
    }

    public class WorksheetColumnCollection
    {
        internal readonly Dictionary<int, WorksheetColumn> Items = new Dictionary<int, WorksheetColumn>();
        public WorksheetColumn this[int index]
        {
            get
            {
                WorksheetColumn c;
                if (!Items.TryGetValue(index, out c)) Items[index] = c = new WorksheetColumn();
                return c;
            }
        }
    }

    public class WorksheetMergedCellsRegion
    {
        internal WorksheetMergedCellsRegion(int firstRow, int firstColumn, int lastRow, int lastColumn)
        { FirstRow = firstRow; FirstColumn = firstColumn; LastRow = lastRow; LastColumn = lastColumn; }
        internal readonly CellFormat Format = new CellFormat();
        internal int FirstRow { get; private set; }
        internal int FirstColumn { get; private set; }
        internal int LastRow { get; private set; }
        internal int LastColumn { get; private set; }
        public object Value { get; set; }
        public IWorksheetCellFormat CellFormat { get { return Format; } }
    }

    public class WorksheetMergedCellsRegionCollection
    {
        readonly Worksheet owner;
        internal readonly List<WorksheetMergedCellsRegion> Items = new List<WorksheetMergedCellsRegion>();
        internal WorksheetMergedCellsRegionCollection(Worksheet owner) { this.owner = owner; }
        public WorksheetMergedCellsRegion Add(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            var m = new WorksheetMergedCellsRegion(firstRow, firstColumn, lastRow, lastColumn);
            Items.Add(m);
            return m;
        }
    }

    public abstract class WorksheetShape
    {
        public WorksheetCell TopLeftCornerCell { get; set; }
        public WorksheetCell BottomRightCornerCell { get; set; }
    }

    public class WorksheetShapeCollection : List<WorksheetShape> { }

    public class WorksheetImage : WorksheetShape
    {
        public WorksheetImage(System.Drawing.Image image) { Image = image; }
        public System.Drawing.Image Image { get; private set; }
    }

    public class WorksheetShapeGroup : WorksheetShape
    {
        public WorksheetShapeCollection Shapes { get; } = new WorksheetShapeCollection();
    }
}
