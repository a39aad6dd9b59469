/*
 * Writes a master grid and a related detail grid into one Excel worksheet, with each master row
 * placed beside its matching detail rows, then saves the workbook and opens the file. Export
 * gathers the visible fields and their format strings and creates the workbook. It then hands the
 * master records to ExportXamDataGridRecords, which writes a header row before the first record,
 * one or more rows per record, and a summary row at the end. All the writers share
 * excelWorksheetCounter as the next row index. Each writer places a field's cell at its position
 * in the visible-field lists plus the record's hierarchy level, and detail columns follow the
 * master columns. fieldFormats and masterRowsRepeated are filled during the pass and read when
 * cells and summaries are formatted.
 */
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using GarviDor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace GarriLio
{
	/// <summary>
	/// State persists on the instance between calls to Export: the row counter, format map, field
	/// lists and repeat flag are reset at its start, but levelGroup is not.
	/// </summary>
	public class GridViewExporter2
	{
		public Workbook excelWorkbook;

		public Worksheet excelWorksheet;

		/// <summary>
		/// Zero-based index of the worksheet row to write next; each writer reads the row here and
		/// may skip forward past a row that already holds master-column content, and the header and
		/// data writers leave it one past the rows they filled.
		/// </summary>
		public int excelWorksheetCounter;

		/// <summary>
		/// Highest outline level any summary row has used so far, starting at -1; a later summary
		/// at a lower level still offsets its cells by this value.
		/// </summary>
		private int levelGroup = -1;

		/// <summary>
		/// Visible master fields in layout order; a field's index here is its worksheet column
		/// before the level offset, so hidden fields take no column and expandable fields keep a
		/// blank one.
		/// </summary>
		private List<Field> lstFieldVisible;

		/// <summary>
		/// Visible detail fields; their columns start right after the master ones, at
		/// lstFieldVisible.Count plus the index here.
		/// </summary>
		private List<Field> lstFieldVisibleDetail;

		/// <summary>
		/// Set once any master record matches more than one detail row; from then on summaries keep
		/// their values instead of getting SUM formulas, since master values repeated on several
		/// rows would be added more than once.
		/// </summary>
		private bool masterRowsRepeated;

		/// <summary>
		/// Keyed by field across both grids; cleared and filled again by each export.
		/// </summary>
		private Dictionary<Field, string> fieldFormats;

		public GridViewExporter2()
		{
			fieldFormats = new Dictionary<Field, string>();
		}

		public void Export(XamDataGrid xamDataGrid, XamDataGrid xamDataGridDetail, string sRelationKey, string FileName, bool isShowAll)
		{
			try
			{
				// Only the first field layout of each grid is read, so fields of other layouts are
				// never exported.
				lstFieldVisible = xamDataGrid.FieldLayouts[0].Fields.Where((Field b) => b.Visibility == Visibility.Visible).ToList();
				lstFieldVisibleDetail = xamDataGridDetail.FieldLayouts[0].Fields.Where((Field b) => b.Visibility == Visibility.Visible).ToList();
				// Dictionary.Add throws if a field is added twice; that exception ends the export
				// and is logged by the catch below.
				fieldFormats.Clear();
				foreach (Field masterField in lstFieldVisible)
				{
					// A field without a Tag maps to null, which later formatting treats as having
					// no format.
					if (masterField.Tag == null)
					{
						fieldFormats.Add(masterField, null);
					}
					else
					{
						fieldFormats.Add(masterField, BrowseHelper.GetExcelFormatString(masterField.Tag.ToString()));
					}
				}
				foreach (Field detailField in lstFieldVisibleDetail)
				{
					if (detailField.Tag == null)
					{
						fieldFormats.Add(detailField, null);
					}
					else
					{
						fieldFormats.Add(detailField, BrowseHelper.GetExcelFormatString(detailField.Tag.ToString()));
					}
				}
				excelWorksheetCounter = 0;
				masterRowsRepeated = false;
				// The suffix test is case-sensitive, so a name ending in ".XLSX" falls back to the
				// default format of the parameterless constructor.
				if (FileName.EndsWith(".xlsx"))
				{
					excelWorkbook = new Workbook(WorkbookFormat.Excel2007);
				}
				else
				{
					excelWorkbook = new Workbook();
				}
				excelWorksheet = excelWorkbook.Worksheets.Add("GridViewExporter");
				IWorkbookFont font = excelWorkbook.Styles.NormalStyle.StyleFormat.Font;
				font.Name = GridViewExporter.FontName;
				font.Height = GridViewExporter.FontSize;
				// With no master records, ExportXamDataGridRecords never writes the header row,
				// because it only does so before a record of index 0; so the header is built here
				// at row 0 with no level offset.
				if (xamDataGrid.Records.Count == 0)
				{
					WorksheetRow worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
					for (int i = 0; i < lstFieldVisible.Count; i++)
					{
						if (!lstFieldVisible[i].IsExpandableResolved)
						{
							worksheetRow = FormatHeaderCells(worksheetRow, 0, i);
							worksheetRow.Cells[i].Value = ((FieldItem)lstFieldVisible[i]).Label.ToString();
							// Width is the floored grid width times 35; for example, a resolved
							// width of 100.7 gives 100 * 35 = 3500.
							worksheetRow.Worksheet.Columns[i].Width = Convert.ToInt32(Math.Floor(lstFieldVisible[i].CellWidthResolved)) * 35;
						}
					}
					int level = 0;
					int j = 0;
					// Detail headers continue after all visible master columns; for example, with
					// 4 master fields the first detail label lands in column index 4.
					int column = lstFieldVisible.Count;
					for (; j < lstFieldVisibleDetail.Count; j++, column++)
					{
						if (!lstFieldVisibleDetail[j].IsExpandableResolved)
						{
							worksheetRow = FormatHeaderCells(worksheetRow, level, column);
							worksheetRow.Cells[column + level].Value = ((FieldItem)lstFieldVisibleDetail[j]).Label.ToString();
							worksheetRow.Worksheet.Columns[column + level].Width = Convert.ToInt32(Math.Floor(lstFieldVisibleDetail[j].CellWidthResolved)) * 35;
						}
					}
				}
				ExportXamDataGridRecords(xamDataGrid.Records, xamDataGridDetail.Records, sRelationKey, isShowAll);
				excelWorkbook.Save(FileName);
				// Process.Start on a file path uses the shell to open the file with its associated
				// application.
				if (File.Exists(FileName))
				{
					Process.Start(FileName);
				}
				excelWorksheetCounter = 0;
			}
			catch (Exception ex)
			{
				// Any failure, including a failed save, is logged here and not rethrown to the
				// caller.
				ErrorLog.CatchMessage(ex);
			}
		}

		/// <summary>
		/// Walks only the given top-level records and does not visit child records. The header row
		/// is written when the data record of Index 0 is reached, even if that record is then
		/// filtered out. When the detail grid has a first record, it supplies the detail column
		/// names for the show-all header.
		/// </summary>
		private void ExportXamDataGridRecords(RecordCollectionBase records, RecordCollectionBase detailRecords, string sRelationKey, bool isShowAll)
		{
			foreach (Record record in records)
			{
				DataRecord dataRecord = record as DataRecord;
				if (dataRecord != null && record.Index == 0)
				{
					if (detailRecords.Count > 0)
					{
						MakeWorkSheetHeaderRow(record, detailRecords[0], isShowAll);
					}
					else
					{
						MakeWorkSheetHeaderRow(record, null, isShowAll);
					}
				}
				// Skips a data record only when it is filtered out and isShowAll is false;
				// non-data records always reach MakeWorkSheetRow, which writes no cells for them
				// but still uses up a row.
				if (!(dataRecord == null || isShowAll || !dataRecord.IsFilteredOut.GetValueOrDefault()))
				{
					continue;
				}
				MakeWorkSheetRow(record, detailRecords, sRelationKey, isShowAll);
			}
			// The summary row follows the last record row.
			MakeWorkSheetSummaryRow(records, isShowAll);
		}

		/// <summary>
		/// Only master columns 0 to lstFieldVisible.Count - 1 are checked, without the level
		/// offset, so content in detail columns or in shifted cells does not count as filled.
		/// </summary>
		private bool CheckEmptyRow(WorksheetRow excelWorkSheetRow)
		{
			for (int i = 0; i < lstFieldVisible.Count; i++)
			{
				if (excelWorkSheetRow.Cells[i].Value != null)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Places the summary on the current row, or on the next one if the current row has
		/// master-column content. Its outline level comes from the last record, plus one when the
		/// collection is exactly a GroupByRecordCollection.
		/// </summary>
		private WorksheetRow MakeWorkSheetSummaryRow(RecordCollectionBase records, bool isShowAll)
		{
			int level = 0;
			if (records.Count > 0)
			{
				level = GetHierarchichalLevel(records[records.Count - 1]);
			}
			WorksheetRow worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
			if (records.GetType() == typeof(GroupByRecordCollection))
			{
				level++;
			}
			if (!CheckEmptyRow(worksheetRow))
			{
				excelWorksheetCounter++;
				worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
			}
			// A summary under a parent record is hidden whenever that parent is collapsed,
			// matching the rows above it.
			if (records.SummaryResults.Records.ParentRecord != null)
			{
				worksheetRow.Hidden = !records.SummaryResults.Records.ParentRecord.IsExpanded;
			}
			worksheetRow.OutlineLevel = level;
			// OutlineLevel is set before this adjustment, so the outline uses the real level while
			// the cells shift by the highest level seen; for example, a real level 0 after a
			// level-2 summary writes at column + 2.
			if (levelGroup < level)
			{
				levelGroup = level;
			}
			else if (levelGroup > level)
			{
				level = levelGroup;
			}
			for (int i = 0; i < records.SummaryResults.Count; i++)
			{
				// Summaries without a source field have no column and are skipped.
				if (records.SummaryResults[i].SourceField == null)
				{
					continue;
				}
				// Without isShowAll the column is the index of the matching visible master field;
				// summaries of detail fields find no match and are not written.
				if (!isShowAll)
				{
					for (int j = 0; j < lstFieldVisible.Count; j++)
					{
						if (!lstFieldVisible[j].IsExpandableResolved && ((FieldItem)lstFieldVisible[j]).Name.Equals(((FieldItem)records.SummaryResults[i].SourceField).Name))
						{
							worksheetRow = FormatSummaryCells(worksheetRow, level, j);
							// The raw value is written when it is non-null and the summary's
							// StringFormat is fully wrapped in braces, such as "{0:N2}", so Excel
							// keeps a number. A format such as "Total: {0}" does not start with a
							// brace, so DisplayText is written instead.
							worksheetRow.Cells[j + level].Value = ((records.SummaryResults[i].Value != null && records.SummaryResults[i].SummaryDefinition.StringFormat.StartsWith("{") && records.SummaryResults[i].SummaryDefinition.StringFormat.EndsWith("}")) ? records.SummaryResults[i].Value : records.SummaryResults[i].DisplayText);
							if (!string.IsNullOrEmpty(fieldFormats[lstFieldVisible[j]]))
							{
								string fieldFormat = fieldFormats[lstFieldVisible[j]];
								// HL, HC and HR set alignment only; any other format is used as a
								// number format, and only on numeric editors.
								if (fieldFormat.Equals("HL"))
								{
									worksheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Left;
								}
								else if (fieldFormat.Equals("HC"))
								{
									worksheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Center;
								}
								else if (fieldFormat.Equals("HR"))
								{
									worksheetRow.Cells[j + level].CellFormat.Alignment = HorizontalCellAlignment.Right;
								}
								else if (lstFieldVisible[j].Settings.EditorStyle != null && lstFieldVisible[j].Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor"))
								{
									// Keeps the text between "{0:" and the last character; for
									// example, "{0:#,##0.00}" gives "#,##0.00".
									worksheetRow.Cells[j + level].CellFormat.FormatString = fieldFormat.Substring(fieldFormat.IndexOf("{0:") + 3, fieldFormat.Length - fieldFormat.IndexOf("{0:") - 3 - 1);
								}
							}
							break;
						}
					}
					continue;
				}
				// With isShowAll the column is the position of the source field's name among the
				// master data table's columns, which matches the show-all header order.
				DataView dataView = records.DataPresenter.DataSource as DataView;
				int column = 0;
				while (column < dataView.Table.Columns.Count)
				{
					if (dataView.Table.Columns[column].ColumnName.Equals(((FieldItem)records.SummaryResults[i].SourceField).Name))
					{
						worksheetRow = FormatSummaryCells(worksheetRow, level, column);
						worksheetRow.Cells[column + level].Value = ((records.SummaryResults[i].Value != null && records.SummaryResults[i].SummaryDefinition.StringFormat.StartsWith("{") && records.SummaryResults[i].SummaryDefinition.StringFormat.EndsWith("}")) ? records.SummaryResults[i].Value : records.SummaryResults[i].DisplayText);
						IEnumerable<Field> matchingFields = from p in lstFieldVisible
						where ((FieldItem)p).Name == dataView.Table.Columns[column].ColumnName
						select p;
						// Formatting applies only when exactly one visible master field carries
						// that column name; otherwise the value stays unformatted.
						if (matchingFields.Count() == 1)
						{
							Field field = matchingFields.First();
							if (!string.IsNullOrEmpty(fieldFormats[field]))
							{
								string fieldFormat = fieldFormats[field];
								if (fieldFormat.Equals("HL"))
								{
									worksheetRow.Cells[column + level].CellFormat.Alignment = HorizontalCellAlignment.Left;
								}
								else if (fieldFormat.Equals("HC"))
								{
									worksheetRow.Cells[column + level].CellFormat.Alignment = HorizontalCellAlignment.Center;
								}
								else if (fieldFormat.Equals("HR"))
								{
									worksheetRow.Cells[column + level].CellFormat.Alignment = HorizontalCellAlignment.Right;
								}
								else if (field.Settings.EditorStyle != null && field.Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor"))
								{
									worksheetRow.Cells[column + level].CellFormat.FormatString = fieldFormat.Substring(fieldFormat.IndexOf("{0:") + 3, fieldFormat.Length - fieldFormat.IndexOf("{0:") - 3 - 1);
									string cellReference = worksheetRow.Cells[column + level].ToString();
									// Takes the text between the first and last '$' of the cell's
									// string form; if that text reads "$C$13", this gives "C".
									string columnLetters = cellReference.Substring(cellReference.IndexOf('$') + 1, cellReference.LastIndexOf('$') - (cellReference.IndexOf('$') + 1));
									WorksheetCell worksheetCell = worksheetRow.Cells[column + level];
									string[] formulaParts = new string[6] { "=SUM(", columnLetters, "1:", columnLetters, null, null };
									formulaParts[4] = worksheetRow.Index.ToString();
									formulaParts[5] = ")";
									// Unless master rows were repeated, replaces the summary value with a SUM from row 1 down to
									// this row's 0-based index, e.g. "=SUM(C1:C12)" on index 12.
									if (!masterRowsRepeated)
									{
										worksheetCell.ApplyFormula(string.Concat(formulaParts));
									}
								}
							}
						}
						break;
					}
					column++;
				}
			}
			return worksheetRow;
		}

		/// <summary>
		/// Writes one header row at the current counter and advances the counter by one. Panes are
		/// frozen down to the header; for example, level 1 freezes two rows.
		/// </summary>
		private WorksheetRow MakeWorkSheetHeaderRow(Record record, Record detailRecord, bool isShowAll)
		{
			int hierarchichalLevel = GetHierarchichalLevel(record);
			WorksheetRow worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
			excelWorksheet.DisplayOptions.PanesAreFrozen = true;
			excelWorksheet.DisplayOptions.FrozenPaneSettings.FrozenRows = 1 + hierarchichalLevel;
			worksheetRow.OutlineLevel = hierarchichalLevel;
			if (hierarchichalLevel == 0)
			{
				worksheetRow.Hidden = false;
			}
			else
			{
				// A nested header is hidden while its parent data record is collapsed.
				worksheetRow.Hidden = !((DataRecord)record.ParentDataRecord).IsExpanded;
			}
			// Labels sit at the same column indexes the data rows use; expandable fields are
			// skipped but keep their column, leaving it blank.
			if (!isShowAll)
			{
				for (int i = 0; i < lstFieldVisible.Count; i++)
				{
					if (!lstFieldVisible[i].IsExpandableResolved)
					{
						worksheetRow = FormatHeaderCells(worksheetRow, hierarchichalLevel, i);
						worksheetRow.Cells[i + hierarchichalLevel].Value = ((FieldItem)lstFieldVisible[i]).Label.ToString();
						worksheetRow.Worksheet.Columns[i + hierarchichalLevel].Width = Convert.ToInt32(Math.Floor(lstFieldVisible[i].CellWidthResolved)) * 35;
					}
				}
				int j = 0;
				int column = lstFieldVisible.Count;
				for (; j < lstFieldVisibleDetail.Count; j++, column++)
				{
					if (!lstFieldVisibleDetail[j].IsExpandableResolved)
					{
						worksheetRow = FormatHeaderCells(worksheetRow, hierarchichalLevel, column);
						worksheetRow.Cells[column + hierarchichalLevel].Value = ((FieldItem)lstFieldVisibleDetail[j]).Label.ToString();
						worksheetRow.Worksheet.Columns[column + hierarchichalLevel].Width = Convert.ToInt32(Math.Floor(lstFieldVisibleDetail[j].CellWidthResolved)) * 35;
					}
				}
			}
			else
			{
				// Show-all headers use every column name of the master row's data table, then
				// every column of the detail table, and set no widths.
				DataRowView dataRowView = (record as DataRecord).DataItem as DataRowView;
				for (int k = 0; k < dataRowView.DataView.Table.Columns.Count; k++)
				{
					worksheetRow = FormatHeaderCells(worksheetRow, hierarchichalLevel, k);
					worksheetRow.Cells[k + hierarchichalLevel].Value = dataRowView.DataView.Table.Columns[k].ColumnName.ToString();
				}
				if (detailRecord != null)
				{
					DataRowView detailRowView = (detailRecord as DataRecord).DataItem as DataRowView;
					int detailIndex = 0;
					int column = dataRowView.DataView.Table.Columns.Count;
					for (; detailIndex < detailRowView.DataView.Table.Columns.Count; detailIndex++, column++)
					{
						worksheetRow = FormatHeaderCells(worksheetRow, hierarchichalLevel, column);
						worksheetRow.Cells[column + hierarchichalLevel].Value = detailRowView.DataView.Table.Columns[detailIndex].ColumnName.ToString();
					}
				}
			}
			excelWorksheetCounter++;
			return worksheetRow;
		}

		/// <summary>
		/// Returns the same row so that callers can assign it back in place.
		/// </summary>
		private WorksheetRow FormatHeaderCells(WorksheetRow excelWorkSheetRow, int level, int i)
		{
			excelWorkSheetRow.Cells[i + level].CellFormat.FillPatternForegroundColor = Colors.LightGray;
			excelWorkSheetRow.Cells[i + level].CellFormat.FillPattern = FillPatternStyle.Solid;
			return excelWorkSheetRow;
		}

		private WorksheetRow FormatSummaryCells(WorksheetRow excelWorkSheetRow, int level, int i)
		{
			excelWorkSheetRow.Cells[i + level].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
			return excelWorkSheetRow;
		}

		/// <summary>
		/// Writes one master record together with its detail rows, one worksheet row per detail
		/// row, or a single master-only row when no detail row matches.
		/// </summary>
		private WorksheetRow MakeWorkSheetRow(Record record, RecordCollectionBase detailRecords, string sRelationKey, bool isShowAll)
		{
			int hierarchichalLevel = GetHierarchichalLevel(record);
			DataRecord dataRecord = record as DataRecord;
			WorksheetRow worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
			if (!CheckEmptyRow(worksheetRow))
			{
				excelWorksheetCounter++;
				worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
			}
			if (record != null && hierarchichalLevel > 0)
			{
				worksheetRow.Hidden = !((DataRecord)record.ParentDataRecord).IsExpanded;
				worksheetRow.OutlineLevel = hierarchichalLevel;
			}
			// Only exact DataRecord instances are written; other records, such as group rows, get
			// no cells but still advance the counter below.
			if (record.GetType() == typeof(DataRecord) && dataRecord != null)
			{
				// Builds a DataTable.Select filter from the semicolon-separated key columns,
				// quoting each value and doubling any single quotes. For example, keys
				// "OrderId;LineNo" with values 7 and 2 give " 1=1  AND OrderId = '7' AND LineNo =
				// '2'". Without a data item the filter stays " 1=1 ", which matches every detail
				// row.
				string filter = " 1=1 ";
				string[] keys = sRelationKey.Split(';');
				foreach (string key in keys)
				{
					if ((record as DataRecord).DataItem == null)
					{
						continue;
					}
					filter += $" AND {key} = '{((record as DataRecord).DataItem as DataRowView)[key].ToString().Replace("'", "''")}'";
				}
				DataRow[] detailRows = (detailRecords.DataPresenter.DataSource as DataView).Table.Select(filter);
				if (detailRows.Length > 1)
				{
					masterRowsRepeated = true;
				}
				// With no matching details, only the visible master fields are written, even under
				// isShowAll.
				if (detailRows.Length == 0)
				{
					for (int j = 0; j < lstFieldVisible.Count; j++)
					{
						if (dataRecord.Cells[lstFieldVisible[j].Index].Field.IsExpandableResolved)
						{
							continue;
						}
						// String values are trimmed; other types are stored as their objects so
						// that Excel keeps numbers and dates.
						if (dataRecord.Cells[lstFieldVisible[j].Index].Field.DataType.Equals(typeof(string)))
						{
							worksheetRow.Cells[j + hierarchichalLevel].Value = dataRecord.Cells[lstFieldVisible[j].Index].Value.ToString().Trim();
						}
						else
						{
							worksheetRow.Cells[j + hierarchichalLevel].Value = dataRecord.Cells[lstFieldVisible[j].Index].Value;
						}
						// Date editors get the current culture's short date pattern instead of the
						// field's format.
						if (lstFieldVisible[j].Settings.EditorStyle != null && lstFieldVisible[j].Settings.EditorStyle.TargetType.Name.Equals("DateTextBox"))
						{
							worksheetRow.Cells[j + hierarchichalLevel].CellFormat.FormatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
						}
						else
						{
							if (string.IsNullOrEmpty(fieldFormats[lstFieldVisible[j]]))
							{
								continue;
							}
							string fieldFormat = fieldFormats[lstFieldVisible[j]];
							if (fieldFormat.Equals("HL"))
							{
								worksheetRow.Cells[j + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Left;
							}
							else if (fieldFormat.Equals("HC"))
							{
								worksheetRow.Cells[j + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Center;
							}
							else if (fieldFormat.Equals("HR"))
							{
								worksheetRow.Cells[j + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Right;
							}
							else if (lstFieldVisible[j].Settings.EditorStyle != null && lstFieldVisible[j].Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor"))
							{
								worksheetRow.Cells[j + hierarchichalLevel].CellFormat.FormatString = fieldFormat.Substring(fieldFormat.IndexOf("{0:") + 3, fieldFormat.Length - fieldFormat.IndexOf("{0:") - 3 - 1);
							}
						}
					}
				}
				for (int k = 0; k < detailRows.Length; k++)
				{
					// Each detail row repeats the master values before its own values, so every
					// row reads complete on its own.
					if (!isShowAll)
					{
						for (int l = 0; l < lstFieldVisible.Count; l++)
						{
							if (dataRecord.Cells[lstFieldVisible[l].Index].Field.IsExpandableResolved)
							{
								continue;
							}
							if (dataRecord.Cells[lstFieldVisible[l].Index].Field.DataType.Equals(typeof(string)))
							{
								worksheetRow.Cells[l + hierarchichalLevel].Value = dataRecord.Cells[lstFieldVisible[l].Index].Value.ToString().Trim();
							}
							else
							{
								worksheetRow.Cells[l + hierarchichalLevel].Value = dataRecord.Cells[lstFieldVisible[l].Index].Value;
							}
							if (lstFieldVisible[l].Settings.EditorStyle != null && lstFieldVisible[l].Settings.EditorStyle.TargetType.Name.Equals("DateTextBox"))
							{
								worksheetRow.Cells[l + hierarchichalLevel].CellFormat.FormatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
							}
							else
							{
								if (string.IsNullOrEmpty(fieldFormats[lstFieldVisible[l]]))
								{
									continue;
								}
								string fieldFormat = fieldFormats[lstFieldVisible[l]];
								if (fieldFormat.Equals("HL"))
								{
									worksheetRow.Cells[l + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Left;
								}
								else if (fieldFormat.Equals("HC"))
								{
									worksheetRow.Cells[l + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Center;
								}
								else if (fieldFormat.Equals("HR"))
								{
									worksheetRow.Cells[l + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Right;
								}
								else if (lstFieldVisible[l].Settings.EditorStyle != null && lstFieldVisible[l].Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor"))
								{
									worksheetRow.Cells[l + hierarchichalLevel].CellFormat.FormatString = fieldFormat.Substring(fieldFormat.IndexOf("{0:") + 3, fieldFormat.Length - fieldFormat.IndexOf("{0:") - 3 - 1);
								}
							}
						}
						int column = lstFieldVisible.Count;
						int detailIndex = 0;
						for (; detailIndex < lstFieldVisibleDetail.Count; column++, detailIndex++)
						{
							// Expandable status is looked up in the detail grid's layout by field
							// name, and the value is read from the matched DataRow by the same
							// name.
							if (detailRecords.DataPresenter.FieldLayouts[0].Fields[((FieldItem)lstFieldVisibleDetail[detailIndex]).Name].IsExpandableResolved)
							{
								continue;
							}
							if (detailRows[k].Table.Columns[((FieldItem)lstFieldVisibleDetail[detailIndex]).Name].DataType.Equals(typeof(string)))
							{
								worksheetRow.Cells[column + hierarchichalLevel].Value = detailRows[k][((FieldItem)lstFieldVisibleDetail[detailIndex]).Name].ToString().Trim();
							}
							else
							{
								worksheetRow.Cells[column + hierarchichalLevel].Value = detailRows[k][((FieldItem)lstFieldVisibleDetail[detailIndex]).Name];
							}
							if (lstFieldVisibleDetail[detailIndex].Settings.EditorStyle != null && lstFieldVisibleDetail[detailIndex].Settings.EditorStyle.TargetType.Name.Equals("DateTextBox"))
							{
								worksheetRow.Cells[column + hierarchichalLevel].CellFormat.FormatString = Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern;
							}
							else
							{
								if (string.IsNullOrEmpty(fieldFormats[lstFieldVisibleDetail[detailIndex]]))
								{
									continue;
								}
								string fieldFormat = fieldFormats[lstFieldVisibleDetail[detailIndex]];
								if (fieldFormat.Equals("HL"))
								{
									worksheetRow.Cells[column + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Left;
								}
								else if (fieldFormat.Equals("HC"))
								{
									worksheetRow.Cells[column + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Center;
								}
								else if (fieldFormat.Equals("HR"))
								{
									worksheetRow.Cells[column + hierarchichalLevel].CellFormat.Alignment = HorizontalCellAlignment.Right;
								}
								else if (lstFieldVisibleDetail[detailIndex].Settings.EditorStyle != null && lstFieldVisibleDetail[detailIndex].Settings.EditorStyle.TargetType.Name.Equals("XamNumericEditor"))
								{
									worksheetRow.Cells[column + hierarchichalLevel].CellFormat.FormatString = fieldFormat.Substring(fieldFormat.IndexOf("{0:") + 3, fieldFormat.Length - fieldFormat.IndexOf("{0:") - 3 - 1);
								}
							}
						}
					}
					else
					{
						DataRowView dataRowView = dataRecord.DataItem as DataRowView;
						for (int m = 0; m < dataRowView.DataView.Table.Columns.Count; m++)
						{
							worksheetRow.Cells[m + hierarchichalLevel].Value = dataRowView[dataRowView.DataView.Table.Columns[m].ColumnName];
						}
						int column = dataRowView.DataView.Table.Columns.Count;
						int detailIndex = 0;
						// Show-all detail values are copied by column position from the detail
						// table, matching the show-all header.
						while (detailIndex < (detailRecords.DataPresenter.DataSource as DataView).Table.Columns.Count)
						{
							worksheetRow.Cells[column + hierarchichalLevel].Value = detailRows[k][detailIndex];
							column++;
							detailIndex++;
						}
					}
					// After every detail row but the last, moves to a fresh row, skipping one more
					// if that row already holds master content; the last row is left to the
					// increment at the end. For example, three detail rows fill three consecutive
					// rows and leave the counter just past them.
					if (k >= detailRows.Length - 1)
					{
						continue;
					}
					excelWorksheetCounter++;
					worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
					if (!CheckEmptyRow(worksheetRow))
					{
						excelWorksheetCounter++;
						worksheetRow = excelWorksheet.Rows[excelWorksheetCounter];
					}
				}
			}
			excelWorksheetCounter++;
			return worksheetRow;
		}

		private WorksheetRow FormatGroupByRecordCells(WorksheetRow excelWorkSheetRow, int level, int i)
		{
			excelWorkSheetRow.Cells[i + level].CellFormat.BottomBorderColor = Colors.Black;
			excelWorkSheetRow.Cells[i + level].CellFormat.LeftBorderColor = Colors.LightBlue;
			excelWorkSheetRow.Cells[i + level].CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
			excelWorkSheetRow.Cells[i + level].CellFormat.FillPatternForegroundColor = Colors.LightBlue;
			excelWorkSheetRow.Cells[i + level].CellFormat.FillPattern = FillPatternStyle.Solid;
			return excelWorkSheetRow;
		}

		/// <summary>
		/// Counts ancestors, stepping to the group-by parent when ParentRecord is a GroupByRecord
		/// and otherwise to ParentDataRecord, and adding one per step. A top-level record gives 0,
		/// and a data record under one top-level group gives 1.
		/// </summary>
		private int GetHierarchichalLevel(Record record)
		{
			int level = 0;
			while (record.ParentDataRecord != null || record.ParentRecord != null)
			{
				if (record.ParentRecord.GetType() == typeof(GroupByRecord))
				{
					level++;
					record = record.ParentRecord;
				}
				else
				{
					level++;
					record = record.ParentDataRecord;
				}
			}
			return level;
		}
	}
}
