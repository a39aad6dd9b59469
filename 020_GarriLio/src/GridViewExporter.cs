/*
 * Writes the records of an Infragistics XamDataGrid into an Excel workbook, saved either to a file
 * that is then opened or to a stream, and can also place a rendered WPF element into a workbook as
 * a picture. Each Export overload first resets the shared instance state: the visible field list,
 * the per-field format map, the row counter, the workbook and the sheet. It then calls
 * ExportXamDataGridRecords, which walks the record tree recursively and emits header, data, group
 * and summary rows through the MakeWorkSheet methods. Those methods all write at
 * excelWorksheetCounter and advance it, so rows appear in traversal order, with nesting shown by a
 * column offset and an outline level from GetHierarchichalLevel. The file overload temporarily
 * swaps the grid's data source and sort fields and puts them back afterwards.
 */
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using DalnoLio;
using GarviDor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarriLio
{
    /// <summary>
    /// Each export overwrites the state held in instance fields, except levelGroup, which no Export
    /// overload resets, so it carries over between exports on the same instance.
    /// </summary>
    public class GridViewExporter {
        public Workbook excelWorkbook;
        public Worksheet excelWorksheet;
        /// <summary>
        /// Index of the next worksheet row to write; every row writer reads it and advances it, and
        /// the Export overloads set it to zero before writing and again after saving.
        /// </summary>
        public int excelWorksheetCounter;
        /// <summary>
        /// Visible fields of the first field layout, captured at the start of an export; their
        /// order gives column positions, and their count bounds the cells CheckEmptyRow inspects.
        /// </summary>
        private List<Field> lstFieldVisible;
        /// <summary>
        /// Excel format code per field from BrowseHelper, or null when the field has no Tag;
        /// MakeWorkSheetRow adds entries for fields of child layouts that were not present at
        /// export start.
        /// </summary>
        private Dictionary<Field, string> fieldFormats = new Dictionary<Field, string>();
        /// <summary>
        /// Largest outline level any summary row has used so far; -1 until the first summary row is
        /// written.
        /// </summary>
        private int levelGroup = -1;

        public GridViewExporter() { }

        private static string _fontname = string.Empty;
        public static string FontName {
            // Read lazily from the system options and cached in a static field shared by all
            // instances; only the trimmed text before the first semicolon is used as the font
            // name.
            get { if(_fontname == string.Empty) _fontname = Sys.Option["M_RFONTNAME"].ToString().Trim().Split(';')[0]; return _fontname; }
        }

        /// <summary>
        /// Excel font heights are given in twentieths of a point, so 200 makes the normal style 10
        /// points.
        /// </summary>
        public static int FontSize { get { return 200; } }

        /// <summary>
        /// Convenience overload that always opens the saved file afterwards.
        /// </summary>
        public void Export(XamDataGrid xamDataGrid, string FileName, bool isShowAll) {
            Export(xamDataGrid, FileName, isShowAll, true);
        }

        /// <summary>
        /// Row and header height options, -1 meaning "leave the default height"; only the file
        /// overload reloads them, so the stream overloads use whatever the last file export read,
        /// or -1 on a fresh instance.
        /// </summary>
        int M_HEIGHT_ROW_EX = -1, M_HEIGHT_HEAD_EX = -1;

        /// <summary>
        /// Builds a sheet from the grid, saves it to FileName and optionally opens it. While
        /// exporting, the grid is bound to a copy of its table with hyperlink formulas written in,
        /// and with isShowAll its sort fields are cleared; both are restored on success and,
        /// through the finally block, on failure.
        /// </summary>
        public void Export(XamDataGrid xamDataGrid, string FileName, bool isShowAll, bool showExcel) {
            DataView viewTable = null;
            FieldSortDescription[] arrFieldSortDescription = null;
            try {
                // Converted without a fallback, so a missing or non-numeric option throws and ends
                // up in the catch below.
                M_HEIGHT_ROW_EX = Convert.ToInt32(StartupBase.SysObj.GetOption("M_HEIGHT_ROW_EX"));
                M_HEIGHT_HEAD_EX = Convert.ToInt32(StartupBase.SysObj.GetOption("M_HEIGHT_HEAD_EX"));
                fieldFormats.Clear();
                // Clearing and refilling here matters because fieldFormats.Add throws on a key
                // left over from a previous export on this instance.
                lstFieldVisible = xamDataGrid.FieldLayouts[0].Fields.Where(b => b.Visibility == Visibility.Visible).ToList();
                foreach(var field in lstFieldVisible) {
                    if(field.Tag == null)
                        fieldFormats.Add(field, null);
                    else
                        fieldFormats.Add(field, BrowseHelper.GetExcelFormatString(field.Tag.ToString()));
                }

                excelWorksheetCounter = 0;
                // An .xlsx name gets the Excel 2007 format; any other name gets the library's
                // default workbook format.
                if(FileName.EndsWith(".xlsx"))
                    excelWorkbook = new Workbook(Infragistics.Documents.Excel.WorkbookFormat.Excel2007);
                else
                    excelWorkbook = new Workbook();
                excelWorksheet = excelWorkbook.Worksheets.Add("GridViewExporter");
                // Font settings go on the Normal style so that every cell without its own font
                // inherits them.
                IWorkbookFont excelWorkbookFont = excelWorkbook.Styles.NormalStyle.StyleFormat.Font;
                excelWorkbookFont.Name = FontName;
                excelWorkbookFont.Height = FontSize;

                IEnumerable<DataRecord> FilteredDataRecords = xamDataGrid.RecordManager.GetFilteredInDataRecords();
                DataRecord[] arrayDataItem = FilteredDataRecords.ToArray();

                // The grid's source must be a DataView; ToTable makes a copy, so writing formulas
                // into tbSource leaves the caller's table untouched, and viewTable keeps the
                // original for restoring.
                DataTable tbSource = (xamDataGrid.DataSource as DataView).ToTable();
                viewTable = xamDataGrid.DataSource as DataView;
                // Only a table with both columns is rewritten: each non-blank link_tra_cuu
                // replaces type_link with a HYPERLINK formula whose target is the link and whose
                // display text is the old type_link value.
                if(tbSource.Columns.Contains("type_link") && tbSource.Columns.Contains("link_tra_cuu")) {
                    for(int i = 0; i < tbSource.Rows.Count; i++) {
                        if(!string.IsNullOrEmpty(tbSource.Rows[i]["link_tra_cuu"].ToString().Trim())) {
                            // The argument separator follows the decimal separator: with a culture
                            // whose decimal separator is a comma the formula becomes
                            // =HYPERLINK("a";"b"), otherwise =HYPERLINK("a","b").
                            string seperator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," ? ";" : ",";
                            string link = string.Format("=HYPERLINK(\"{0}\"{2}\"{1}\")", tbSource.Rows[i]["link_tra_cuu"].ToString().Trim(), tbSource.Rows[i]["type_link"].ToString().Trim(), seperator);
                            tbSource.Rows[i]["type_link"] = link;
                        }
                    }
                    tbSource.AcceptChanges();
                }
                // Rebinding makes the grid's records carry the formula strings, which
                // MakeWorkSheetRow then applies as formulas when it sees the "=HYPERLINK(" prefix.
                xamDataGrid.DataSource = tbSource.DefaultView;
                tbSource.AcceptChanges();

                arrFieldSortDescription = null;
                // With isShowAll the sort is removed for the export, so rows follow the source
                // order; the copy is what both the normal path and the finally block use to put it
                // back.
                if(isShowAll) {
                    arrFieldSortDescription = new FieldSortDescription[xamDataGrid.FieldLayouts[0].SortedFields.Count];
                    xamDataGrid.FieldLayouts[0].SortedFields.CopyTo(arrFieldSortDescription, 0);
                    xamDataGrid.FieldLayouts[0].SortedFields.Clear();
                }
                // With no records the traversal never reaches a record with Index 0, so the header
                // row is written here from the visible fields, skipping expandable ones and
                // freezing columns up to the last fixed-near field.
                if(xamDataGrid.Records.Count == 0) {
                    WorksheetRow dr = excelWorksheet.Rows[excelWorksheetCounter];
                    for(int i = 0; i < lstFieldVisible.Count; i++) {
                        if(!lstFieldVisible[i].IsExpandableResolved) {
                            dr = FormatHeaderCells(dr, 0, i);
                            dr.Cells[i].Value = lstFieldVisible[i].Label.ToString();
                            if(lstFieldVisible[i].FixedLocation == FixedFieldLocation.FixedNear)
                                excelWorksheet.DisplayOptions.FrozenPaneSettings.FrozenColumns = i + 1;
                            // Column width is the field's resolved cell width, floored, times 30.
                            dr.Worksheet.Columns[i].Width = Convert.ToInt32(Math.Floor(lstFieldVisible[i].CellWidthResolved)) * 30;
                        }
                    }
                }
                // Writes every header, data, group and summary row, starting at row 0.
                ExportXamDataGridRecords(xamDataGrid.Records, isShowAll);
                // After the sorts are restored, the array is set to null so that the finally block
                // does not add them a second time.
                if(isShowAll) {
                    foreach(FieldSortDescription fsd in arrFieldSortDescription) {
                        xamDataGrid.FieldLayouts[0].SortedFields.Add(fsd);
                    }
                    arrFieldSortDescription = null;
                }
                excelWorkbook.Save(FileName);

                // Process.Start on a document path opens it with the application associated with
                // its extension.
                if(showExcel && File.Exists(FileName))
                    Process.Start(FileName);


                excelWorksheetCounter = 0;
                // Restoring here and clearing viewTable leaves the finally block nothing to do on
                // success; if an exception happens first, viewTable is still set and finally
                // rebinds the original view.
                xamDataGrid.DataSource = viewTable;
                viewTable = null;
            } catch(Exception) {
                // Any failure in building, saving or opening is reported only through this message
                // box; the exception itself is not rethrown.
                ExMessageBox.Show(-6001, "Không thể lưu tập tin!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            } finally {
                if(arrFieldSortDescription != null) {
                    foreach(FieldSortDescription fsd in arrFieldSortDescription) {
                        xamDataGrid.FieldLayouts[0].SortedFields.Add(fsd);
                    }
                }
                if(viewTable != null)
                    xamDataGrid.DataSource = viewTable;
            }
        }
        /// <summary>
        /// Stream overload: always uses the default workbook format, writes only visible,
        /// unfiltered rows, does not touch the grid's data source or sorting, and logs any error
        /// instead of showing it.
        /// </summary>
        public void Export(XamDataGrid xamDataGrid, Stream FileStreamLocation) {
            try {
                fieldFormats.Clear();
                lstFieldVisible = xamDataGrid.FieldLayouts[0].Fields.Where(b => b.Visibility == Visibility.Visible).ToList();
                foreach(var field in lstFieldVisible) {
                    if(field.Tag == null)
                        fieldFormats.Add(field, null);
                    else
                        fieldFormats.Add(field, BrowseHelper.GetExcelFormatString(field.Tag.ToString()));
                }

                excelWorksheetCounter = 0;
                excelWorkbook = new Workbook();
                excelWorksheet = excelWorkbook.Worksheets.Add("GridViewExporter");
                IWorkbookFont excelWorkbookFont = excelWorkbook.Styles.NormalStyle.StyleFormat.Font;
                excelWorkbookFont.Name = FontName;
                excelWorkbookFont.Height = FontSize;
                ExportXamDataGridRecords(xamDataGrid.Records, false);
                excelWorkbook.Save(FileStreamLocation);

                excelWorksheetCounter = 0;
            } catch(Exception ex1) {
                ErrorLog.CatchMessage(ex1);
            }
        }

        /// <summary>
        /// Same as the stream overload above, except that the workbook format is chosen from
        /// FileName's extension as in the file overload.
        /// </summary>
        public void Export(XamDataGrid xamDataGrid, Stream FileStreamLocation, string FileName) {
            try {
                fieldFormats.Clear();
                lstFieldVisible = xamDataGrid.FieldLayouts[0].Fields.Where(b => b.Visibility == Visibility.Visible).ToList();
                foreach(var field in lstFieldVisible) {
                    if(field.Tag == null)
                        fieldFormats.Add(field, null);
                    else
                        fieldFormats.Add(field, BrowseHelper.GetExcelFormatString(field.Tag.ToString()));
                }

                excelWorksheetCounter = 0;
                if(FileName.EndsWith(".xlsx"))
                    excelWorkbook = new Workbook(Infragistics.Documents.Excel.WorkbookFormat.Excel2007);
                else
                    excelWorkbook = new Workbook();
                excelWorksheet = excelWorkbook.Worksheets.Add("GridViewExporter");
                IWorkbookFont excelWorkbookFont = excelWorkbook.Styles.NormalStyle.StyleFormat.Font;
                excelWorkbookFont.Name = FontName;
                excelWorkbookFont.Height = FontSize;
                ExportXamDataGridRecords(xamDataGrid.Records, false);
                excelWorkbook.Save(FileStreamLocation);

                excelWorksheetCounter = 0;
            } catch(Exception ex1) {
                ErrorLog.CatchMessage(ex1);
            }
        }

        /// <summary>
        /// Renders the element into a PNG at its current on-screen size, then puts that image on a
        /// new sheet as a picture, saves the workbook to filename and opens it.
        /// </summary>
        public void ExportImage(FrameworkElement chart, string filename) {
            var vb = new VisualBrush(chart);
            var drawingVisual = new DrawingVisual();
            var drawingContext = drawingVisual.RenderOpen();
            // Painting through a VisualBrush into a DrawingVisual draws the element at the origin,
            // regardless of its position in its parent.
            drawingContext.DrawRectangle(vb, null, new Rect(0, 0, chart.ActualWidth, chart.ActualHeight));
            drawingContext.Close();

            // ActualWidth and ActualHeight are truncated to whole pixels at 96 DPI, so an element
            // that has not been laid out yet (size 0) gives an empty bitmap.
            var bmp = new RenderTargetBitmap((int)chart.ActualWidth, (int)chart.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));

            // The PNG goes through a temporary file because System.Drawing.Image.FromFile is what
            // produces the image object the worksheet picture takes.
            string file = Path.GetTempFileName();
            using(var stm = File.Create(file)) {
                encoder.Save(stm);
                stm.Close();
            }
            var wb = new Workbook();
            var ws = wb.Worksheets.Add("Sheet1");
            IWorkbookFont excelWorkbookFont = wb.Styles.NormalStyle.StyleFormat.Font;
            excelWorkbookFont.Name = FontName;
            excelWorkbookFont.Height = FontSize;
            var image = System.Drawing.Image.FromFile(file);
            var picture = new Infragistics.Documents.Excel.WorksheetImage(image);
            picture.TopLeftCornerCell = ws.Rows[0].Cells[0];
            // The picture is stretched over a cell range derived from its pixel size: for a 650 by
            // 180 image, col is 10 and row is 10, so it spans A1 to K11.
            int col = image.Width / 65;
            int row = image.Height / 18;
            picture.BottomRightCornerCell = ws.Rows[row].Cells[col];
            // The picture is added inside a shape group rather than directly to the sheet's
            // shapes.
            var group = new WorksheetShapeGroup();
            group.Shapes.Add(picture);
            ws.Shapes.Add(group);

            wb.Save(filename);
            if(File.Exists(filename))
                Process.Start(filename);
        }
        /// <summary>
        /// Recursive walk over one record collection; every call ends with a summary row for that
        /// collection, so nested collections produce their summaries before their parent's.
        /// </summary>
        private void ExportXamDataGridRecords(RecordCollectionBase records, bool isShowAll) {
            // A group-by collection only writes group rows and recurses into their children;
            // groups without children, or whose description contains "(0 items)", are skipped
            // along with their subtree.
            if(records.GetType() == typeof(GroupByRecordCollection)) {
                foreach(var record in records) {
                    if(record.HasChildren && !record.Description.Contains("(0 items)")) {
                        MakeWorkSheetRow(record, isShowAll);
                        ExportXamDataGridRecords(((GroupByRecord)record).ChildRecords, isShowAll);
                    }
                }
            } else {
                foreach(var record in records) {
                    var dr = record as DataRecord;

                    // The header is written just before the first record of each data collection,
                    // so every nested child collection gets its own header row at its indent
                    // level.
                    if(dr != null && record.Index == 0) {
                        MakeWorkSheetHeaderRow(record, isShowAll);
                    }
                    // Without isShowAll, filtered-out data records are skipped together with their
                    // children; with isShowAll they are exported.
                    if(dr != null && !isShowAll && dr.IsFilteredOut==true) // neu ko phaij showall
                    {
                        //bo qua row hidden
                    }
                    else {
                        MakeWorkSheetRow(record, isShowAll);
                        if(record.HasChildren) {
                            if(dr != null) {
                                // A data record's children are the expandable-field records; only
                                // the last one's child records are exported.
                                ExportXamDataGridRecords(dr.ChildRecords[dr.ChildRecords.Count - 1].ChildRecords, isShowAll);
                            } else {
                                var gr = record as GroupByRecord;
                                ExportXamDataGridRecords(gr.ChildRecords, isShowAll);
                            }
                        }
                    }
                }
            }
            // Runs even for an empty collection, in which case the level stays 0 (plus one for a
            // group-by collection).
            MakeWorkSheetSummaryRow(records, isShowAll);
        }
        /// <summary>
        /// Checks only the first lstFieldVisible.Count cells, without the level offset, so a row
        /// written only in cells beyond that range counts as empty.
        /// </summary>
        private bool CheckEmptyRow(WorksheetRow excelWorkSheetRow) {
            for(int i = 0; i < lstFieldVisible.Count; i++)
            {
                if(excelWorkSheetRow.Cells[i].Value != null)
					return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the collection's summary values in bold, indented by level, and returns the last
        /// row written. Summaries of different fields share a row, while a second summary of the
        /// same field goes to the next row.
        /// </summary>
        WorksheetRow MakeWorkSheetSummaryRow(RecordCollectionBase records, bool isShowAll) {
            int level = 0;
            // The level comes from the last record; for a group-by collection it is raised by one
            // so the summaries line up with the data rows inside the groups.
            if(records.Count > 0)
                level = GetHierarchichalLevel(records[records.Count - 1]);
            WorksheetRow excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];

            if(M_HEIGHT_ROW_EX != -1)
                excelWorkSheetRow.Height = Convert.ToInt32((Convert.ToInt32(M_HEIGHT_ROW_EX) * 21));
            if(records.GetType() == typeof(GroupByRecordCollection)) {
                level++;
            }

            // If a header or data row already occupies the current counter position, the summaries
            // move to the next row instead of overwriting it.
            if(!CheckEmptyRow(excelWorkSheetRow)) {
                excelWorksheetCounter++;
                excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];
            }
            // The summary row is hidden when its parent record is collapsed in the grid, which
            // mirrors the grid's expansion state in the sheet.
            if(records.SummaryResults.Records.ParentRecord != null)
                excelWorkSheetRow.Hidden = !records.SummaryResults.Records.ParentRecord.IsExpanded;
            excelWorkSheetRow.OutlineLevel = level;

            // Once a deeper level has been seen, shallower summaries use that deeper level as
            // their column offset, although their outline level was already set from their own
            // level.
            if(levelGroup < level)
                levelGroup = level;
            else if(levelGroup > level)
                level = levelGroup;

            // First row of this summary block, used to return to it for the next field.
            int nRowCurent = excelWorksheetCounter;

            for(int ncol = 0; ncol < records.SummaryResults.Count; ncol++) {
                if(records.SummaryResults[ncol].SourceField != null) {
                    if(!isShowAll) {
                        for(int j = 0; j < lstFieldVisible.Count; j++) {
                            if(!lstFieldVisible[j].IsExpandableResolved)
                                if(lstFieldVisible[j].Name.Equals(records.SummaryResults[ncol].SourceField.Name)) {
							
							  // Example: Sum and Count both on field A with no row change yet: Sum
							  // goes into row r; Count finds that cell filled and moves to r+1. A
							  // later Sum on field B finds its cell on r+1 empty and its cell on r
							  // empty, so it goes back to r.
							  if(excelWorkSheetRow.Cells[j + level].Value != null)
							  {
									excelWorksheetCounter++;
									excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];
							   }else 
							   {
									if(excelWorksheet.Rows[nRowCurent].Cells[j + level].Value == null) 
									{
										excelWorksheetCounter =  nRowCurent;
										excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];
									}
								}
								
								excelWorkSheetRow = FormatSummaryCells(excelWorkSheetRow, level, j);
                                    // The raw value is used when the summary's StringFormat is a
                                    // brace-wrapped composite format; otherwise the displayed text
                                    // is used. Either way a decimal conversion is tried so that
                                    // the cell holds a number when possible, and the value stays
                                    // as it was if conversion throws.
                                    object valueSummary = records.SummaryResults[ncol].Value != null && records.SummaryResults[ncol].SummaryDefinition.StringFormat.StartsWith("{") && records.SummaryResults[ncol].SummaryDefinition.StringFormat.EndsWith("}") ? records.SummaryResults[ncol].Value : records.SummaryResults[ncol].DisplayText;
                                    try {
                                        valueSummary = Convert.ToDecimal(valueSummary);
                                    } catch { }
                                    excelWorkSheetRow.Cells[j + level].Value = valueSummary;
                                    // The format codes "HL", "HC" and "HR" set left, center or
                                    // right alignment; any other code on a numeric-editor field is
                                    // taken as a .NET composite format.
                                    if(!string.IsNullOrEmpty(fieldFormats[lstFieldVisible[j]])) {
                                        string formatCell = fieldFormats[lstFieldVisible[j]];
                                        if(formatCell.Equals("HL")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Left;
                                        } else if(formatCell.Equals("HC")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Center;
                                        } else if(formatCell.Equals("HR")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Right;
                                        } else if(lstFieldVisible[j].Settings.EditorStyle != null && lstFieldVisible[j].Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor")) {
                                            // Keeps the text between "{0:" and the final
                                            // character, e.g. "{0:#,##0.00}" becomes "#,##0.00"; a
                                            // code without "{0:" would give an invalid range and
                                            // throw.
                                            excelWorkSheetRow.Cells[j + level].CellFormat.FormatString = formatCell.Substring(formatCell.IndexOf("{0:") + 3, formatCell.Length - formatCell.IndexOf("{0:") - 3 - 1);
                                        }
                                    }
                                    // Only the first visible field with the summary's name is
                                    // written.
                                    break;
                                }
                        }
                    } else {
                        // With isShowAll, columns follow the DataTable's column order, matching
                        // MakeWorkSheetRow's show-all layout, and no summary value is written;
                        // numeric columns instead get a SUM formula.
                        DataView dv = records.DataPresenter.DataSource as DataView;
                        for(int j = 0; j < dv.Table.Columns.Count; j++) {
                            if(dv.Table.Columns[j].ColumnName.Equals(records.SummaryResults[ncol].SourceField.Name)) {
                                excelWorkSheetRow = FormatSummaryCells(excelWorkSheetRow, level, j);
                                // The raw field Tag is used here, not the BrowseHelper-converted
                                // code in fieldFormats, and only a field name that matches exactly
                                // one visible field is formatted.
                                IEnumerable<Field> fieldsResult = lstFieldVisible.Where(p => p.Name == dv.Table.Columns[j].ColumnName);
                                if(fieldsResult.Count() == 1) {
                                    Field field = fieldsResult.First();
                                    if(field.Tag != null && !string.IsNullOrEmpty(field.Tag.ToString())) {
                                        string formatCell = field.Tag.ToString();
                                        if(formatCell.Equals("HL")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Left;
                                        } else if(formatCell.Equals("HC")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Center;
                                        } else if(formatCell.Equals("HR")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Right;
                                        } else if(field.Settings.EditorStyle != null && field.Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor")) {
                                            excelWorkSheetRow.Cells[j + level].CellFormat.FormatString = formatCell.Substring(formatCell.IndexOf("{0:") + 3, formatCell.Length - formatCell.IndexOf("{0:") - 3 - 1);
                                            // The column letters are taken from the text between
                                            // the first and last '$' of the cell's string form;
                                            // for a reference like $C$12 that is C.
                                            string strCellAddress = excelWorkSheetRow.Cells[j + level].ToString();
                                            string addressColumn = strCellAddress.Substring(strCellAddress.IndexOf('$') + 1, strCellAddress.LastIndexOf('$') - (strCellAddress.IndexOf('$') + 1));
                                            // The row Index is zero-based, so with Index 12 the
                                            // formula is =SUM(C1:C12), covering every row above
                                            // the summary row, including headers and group rows.
                                            excelWorkSheetRow.Cells[j + level].ApplyFormula("=SUM(" + addressColumn + "1:" + addressColumn + excelWorkSheetRow.Index + ")");
                                        }
                                    }
                                }

                                break;
                            }
                        }
                    }
                }
            }
            return excelWorkSheetRow;
        }

        /// <summary>
        /// Writes the column header row for a data collection at the current counter position,
        /// indented by the record's nesting level, and moves the counter to the next row.
        /// </summary>
        WorksheetRow MakeWorkSheetHeaderRow(Record record, bool isShowAll) {
            int level = GetHierarchichalLevel(record);

            WorksheetRow excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];
            excelWorksheet.DisplayOptions.PanesAreFrozen = true;
            // Freezes rows up to and including this header, so with nested headers the last one
            // written decides the frozen height.
            excelWorksheet.DisplayOptions.FrozenPaneSettings.FrozenRows = 1 + level;
            excelWorkSheetRow.OutlineLevel = level;
            if(M_HEIGHT_HEAD_EX != -1)
                excelWorkSheetRow.Height = Convert.ToInt32((Convert.ToInt32(M_HEIGHT_HEAD_EX) * 21));
            // A top-level header is always shown; a nested one is hidden when its parent record is
            // collapsed in the grid.
            if(level == 0)
                excelWorkSheetRow.Hidden = false;
            else {
                if(record.ParentRecord.GetType() == typeof(GroupByRecord))
                    excelWorkSheetRow.Hidden = !record.ParentRecord.IsExpanded;
                else
                    excelWorkSheetRow.Hidden = !record.ParentDataRecord.IsExpanded;
            }

            // Uses the visible fields of this record's own layout, so child bands get their own
            // labels and widths; with isShowAll every DataTable column name is written instead.
            if(!isShowAll) {
                var fields = record.FieldLayout.Fields.Where(b => b.Visibility == Visibility.Visible).ToList();
                for(int i = 0; i < fields.Count; i++) {
                    if(!fields[i].IsExpandableResolved) {
                        excelWorkSheetRow = FormatHeaderCells(excelWorkSheetRow, level, i);
                        excelWorkSheetRow.Cells[i + level].Value = fields[i].Label.ToString();
                        // Columns are frozen up to the last fixed-near field; a later header
                        // overwrites the count set by an earlier one.
                        if(fields[i].FixedLocation == FixedFieldLocation.FixedNear)
                            excelWorksheet.DisplayOptions.FrozenPaneSettings.FrozenColumns = i + level + 1;
                        excelWorkSheetRow.Worksheet.Columns[i + level].Width = Convert.ToInt32(Math.Floor(fields[i].CellWidthResolved)) * 30;
                    }
                }
            } else {
                // Show-all assumes the record wraps a DataRowView; the header then uses raw column
                // names, not field labels.
                var dataRecord = record as DataRecord;
                DataRowView table = dataRecord.DataItem as DataRowView;
                for(int i = 0; i < table.DataView.Table.Columns.Count; i++) {
                    excelWorkSheetRow = FormatHeaderCells(excelWorkSheetRow, level, i);
                    excelWorkSheetRow.Cells[i + level].Value = table.DataView.Table.Columns[i].ColumnName.ToString();
                }
            }
            // Only this header row is consumed; the next writer starts on the following row.
            excelWorksheetCounter++;
            return excelWorkSheetRow;
        }

        /// <summary>
        /// Light-gray solid fill for a header cell at column i shifted right by the nesting level;
        /// the row is returned so calls can be chained.
        /// </summary>
        WorksheetRow FormatHeaderCells(WorksheetRow excelWorkSheetRow, int level, int i) {
            excelWorkSheetRow.Cells[i + level].CellFormat.FillPatternForegroundColor = Colors.LightGray;
            excelWorkSheetRow.Cells[i + level].CellFormat.FillPattern = FillPatternStyle.Solid;
            return excelWorkSheetRow;
        }
        /// <summary>
        /// Makes the summary cell at column i plus level bold.
        /// </summary>
        WorksheetRow FormatSummaryCells(WorksheetRow excelWorkSheetRow, int level, int i) {
            excelWorkSheetRow.Cells[i + level].CellFormat.Font.Bold = Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            return excelWorkSheetRow;
        }
        /// <summary>
        /// Writes one data or group row at the counter position, indented by level columns, and
        /// advances the counter. Data values come from the record's visible fields, or from every
        /// DataTable column with isShowAll; a group row gets only its description.
        /// </summary>
        WorksheetRow MakeWorkSheetRow(Record record, bool isShowAll) {
            int level = GetHierarchichalLevel(record);
            var dataRecord = record as DataRecord;
            var groupRecord = record as GroupByRecord;

            // When the target row already holds something (for example a summary written at the
            // same index), the record is written to the next row instead.
            WorksheetRow excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];

            //xu ly tam nếu trùng vị trí row ghi
            if(!CheckEmptyRow(excelWorkSheetRow)) {
                excelWorksheetCounter++;
                excelWorkSheetRow = excelWorksheet.Rows[excelWorksheetCounter];
            }

            if(M_HEIGHT_ROW_EX != -1)
                excelWorkSheetRow.Height = Convert.ToInt32((Convert.ToInt32(M_HEIGHT_ROW_EX) *21));  
				
			
			
            // Nested rows get an outline level and are hidden when their parent is collapsed,
            // which lets Excel's outline buttons expand them.
            if(record != null && level > 0) {
                if(record.ParentRecord.GetType() == typeof(GroupByRecord))
                    excelWorkSheetRow.Hidden = !record.ParentRecord.IsExpanded;
                else
                    excelWorkSheetRow.Hidden = !record.ParentDataRecord.IsExpanded;
                excelWorkSheetRow.OutlineLevel = level;
            }

            // Only exact DataRecord instances take this branch; every other record type is handled
            // as a GroupByRecord below.
            if(record.GetType() == typeof(DataRecord) && dataRecord != null) {
                if(!isShowAll) {
                    var fields = dataRecord.FieldLayout.Fields.Where(b => b.Visibility == Visibility.Visible).ToList();
                    for(int i = 0; i < fields.Count; i++) {
                        // Child layouts have fields that were not in lstFieldVisible at export
                        // start, so their formats are added on first use.
                        if(!fieldFormats.ContainsKey(fields[i]))
                            fieldFormats.Add(fields[i], fields[i].Tag == null ? null : BrowseHelper.GetExcelFormatString(fields[i].Tag.ToString()));
                        // Expandable fields such as child bands are left out, leaving their column
                        // blank.
                        if(!dataRecord.Cells[fields[i].Index].Field.IsExpandableResolved) {
                            if(dataRecord.Cells[fields[i].Index].Field.DataType.Equals(typeof(string))) {
                                // HYPERLINK formula text in "type_link" cells is applied as a
                                // formula, other text as a value; blank links leave the cell empty.
                                if(fields[i].ToString().Contains("type_link")) {
                                    string link = dataRecord.Cells[fields[i].Index].Value.ToString().Trim();
                                    if(link.StartsWith("=HYPERLINK("))
                                        excelWorkSheetRow.Cells[i + level].ApplyFormula(link);
                                    else if(!string.IsNullOrEmpty(link))
                                        excelWorkSheetRow.Cells[i + level].Value = link;
                                } else
                                    excelWorkSheetRow.Cells[i + level].Value = dataRecord.Cells[fields[i].Index].Value.ToString().Trim();
                            } else
                                excelWorkSheetRow.Cells[i + level].Value = dataRecord.Cells[fields[i].Index].Value;

                            // Date-editor fields use the current culture's short date pattern and
                            // skip the alignment and number codes.
                            if(fields[i].Settings.EditorStyle != null && fields[i].Settings.EditorStyle.TargetType.Name.Equals("DateTextBox"))
                                excelWorkSheetRow.Cells[i + level].CellFormat.FormatString = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
                            else if(!string.IsNullOrEmpty(fieldFormats[fields[i]])) {
                                string formatCell = fieldFormats[fields[i]];
                                if(formatCell.Equals("HL")) {
                                    excelWorkSheetRow.Cells[i + level].CellFormat.Alignment = HorizontalCellAlignment.Left;
                                } else if(formatCell.Equals("HC")) {
                                    excelWorkSheetRow.Cells[i + level].CellFormat.Alignment = HorizontalCellAlignment.Center;
                                } else if(formatCell.Equals("HR")) {
                                    excelWorkSheetRow.Cells[i + level].CellFormat.Alignment = HorizontalCellAlignment.Right;
                                } else if(fields[i].Settings.EditorStyle != null && fields[i].Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor")) {
                                    // Same "{0:...}" extraction as in the summary rows, so data
                                    // and summary cells of a numeric field share one number
                                    // format.
                                    excelWorkSheetRow.Cells[i + level].CellFormat.FormatString = formatCell.Substring(formatCell.IndexOf("{0:") + 3, formatCell.Length - formatCell.IndexOf("{0:") - 3 - 1);
                                }
                            }
                        }
                    }
                } else {
                    // Show-all copies every column of the underlying row in table order, with no
                    // formatting.
                    DataRowView table = dataRecord.DataItem as DataRowView;
                    for(int i = 0; i < table.DataView.Table.Columns.Count; i++)
                        excelWorkSheetRow.Cells[i + level].Value = table[table.DataView.Table.Columns[i].ColumnName];
                }
            } else {
                // The description goes in the first column of this level; the fill is applied
                // across as many columns as the first child's layout has fields, starting from
                // that column.
                excelWorkSheetRow.Cells[level].Value = groupRecord.Description;
                for(int i = 0; i < groupRecord.ChildRecords[0].FieldLayout.Fields.Count; i++) 
					FormatGroupByRecordCells(excelWorkSheetRow, level, i);
            }
            excelWorksheetCounter++;
            return excelWorkSheetRow;
        }
        /// <summary>
        /// Blue fill with a medium black bottom border, which marks a group row across its width.
        /// </summary>
        WorksheetRow FormatGroupByRecordCells(WorksheetRow excelWorkSheetRow, int level, int i) {
            excelWorkSheetRow.Cells[i + level].CellFormat.BottomBorderColor = Colors.Black;
            excelWorkSheetRow.Cells[i + level].CellFormat.LeftBorderColor = Colors.LightBlue;
            excelWorkSheetRow.Cells[i + level].CellFormat.BottomBorderStyle = CellBorderLineStyle.Medium;
            excelWorkSheetRow.Cells[i + level].CellFormat.FillPatternForegroundColor = Colors.LightBlue;
            excelWorkSheetRow.Cells[i + level].CellFormat.FillPattern = FillPatternStyle.Solid;
            return excelWorkSheetRow;
        }

        /// <summary>
        /// Counts ancestors by walking up one parent per step. Example: a data record inside a
        /// child band of a data record that sits in a group has level 3.
        /// </summary>
        private int GetHierarchichalLevel(Record record) {
            int level = 0;
            while(record.ParentDataRecord != null || record.ParentRecord != null) {

                // A group-by parent is followed through ParentRecord; any other parent through
                // ParentDataRecord, which skips the expandable-field record between a data record
                // and its child rows.
                if(record.ParentRecord.GetType() == typeof(GroupByRecord)) {
                    level++;
                    record = record.ParentRecord;
                } else {
                    level++;
                    record = record.ParentDataRecord;
                }
            }
            return level;
        }
    }
}
