namespace Infragistics.Windows.DataPresenter
{
	#region ViewStateChangedAction enumeration

	/// <summary>
	/// Specifies the action that should occur when the data presenter detects that the view state has been modified.
	/// </summary>
	/// <example>
	/// When a field's <see cref="Field.LabelLocation"/> is changed, the record presenters must be notified that the view state 
	/// has changed and the <see cref="ViewStateChangedAction.InvalidateFieldLayouts"/> value is passed to the 
	/// <see cref="ViewBase.OnViewStateChanged"/> method of the view so that the view automatically invalidates 
	/// all relevant field layouts.
	/// </example>
	/// <seealso cref="ViewBase.OnViewStateChanged"/>
	public enum ViewStateChangedAction
	{
		/// <summary>
		/// Invalidates all existing field layouts and recreates them.
		/// </summary>
		InvalidateFieldLayouts,

		/// <summary>
		/// Invalidates the Arrange layout pass of the <see cref="ViewBase"/> and recursively on all known child 
		/// elements.
		/// </summary>
		InvalidateArrange,

		/// <summary>
		/// Invalidates the Measure layout pass of the <see cref="ViewBase"/> and recursively on all known child 
		/// elements.
		/// </summary>
		InvalidateMeasure,

		/// <summary>
		/// Invalidates the Render pass of the <see cref="ViewBase"/> and recursively on all known child 
		/// elements.
		/// </summary>
		InvalidateRender,
	}

	#endregion // ViewStateChangedAction enumeration
}
