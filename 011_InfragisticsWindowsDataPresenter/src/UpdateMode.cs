using System.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using CultureInfo = System.Globalization.CultureInfo;
using System.Runtime.CompilerServices;

namespace Infragistics.Windows.DataPresenter
{
	#region UpdateMode

	/// <summary>
	/// Used to specify when changes to a cell's value will be committed in relation to edit mode.
	/// </summary>
	/// <remarks>
	/// <para class="body">
	/// Changes to a cell's value can either be committed when the cell or record is <b>no longer being edited</b> or when <b>any change is made</b> to the data.
	/// </para>
	/// </remarks>
	/// <seealso cref="UpdateMode"/>
	/// <seealso cref="Record.UpdateData()"/>
	/// <seealso cref="Cell.IsValueChangePending"/>
	/// <seealso cref="Cell.EndEdit()"/>
	/// <seealso cref="Cell.BeginEdit()"/>
	public enum UpdateMode
	{
		/// <summary>
		/// Value is committed when focus leaves the record or the record is no longer in edit mode.
		/// </summary>
		OnRecordChangeOrLostFocus = 0,

		/// <summary>
		/// Value is committed as soon as the value changes in any cell editor in record/
		/// </summary>
		OnRecordChange = 1,

		/// <summary>
		/// Value is committed when focus leaves the cell or the cell is no longer in edit mode.
		/// </summary>
		OnCellChangeOrLostFocus = 2,

		/// <summary>
		/// Value is committed as soon as the value changes.
		/// </summary>
		OnCellChange = 3,

		/// <summary>
		/// Deprecated
		/// </summary>
		[Obsolete("The UpdateMode.OnUpdate setting has been deprecated.")]
		OnUpdate = 4,
	}

	#endregion // UpdateMode
}
