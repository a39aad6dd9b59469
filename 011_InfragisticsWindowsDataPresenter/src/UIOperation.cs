/*
 * Internal enumeration of user-interface operations on cells, fields and records, plus paste,
 * summaries and undo; values are implicit, counting up from zero in declared order.
 */
namespace Infragistics.Windows.DataPresenter
{
	#region UIOperation enum

	internal enum UIOperation
	{
		ClearCellContents,
		Edit,
		FieldMoving,
		FieldFixing,
		FieldGrouping,
		FieldVisibility,
		FieldResizing,
		FieldAutoSizing,
		FieldSorting,

		Paste,
		FieldSummaries,
		RecordResizing,

		RecordFixing,
		RecordFiltering,
		RecordExpandCollapse,
		DeleteRecord,

		Undo
	}

	#endregion // UIOperation enum
}
