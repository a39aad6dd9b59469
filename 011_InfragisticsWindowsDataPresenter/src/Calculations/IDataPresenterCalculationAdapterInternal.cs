/*
 * Internal adapter contract that joins the public calculation adapter with property-change
 * listening and a settable reference to its owning data presenter.
 */
using System.Windows;

using Infragistics.Calculations;

namespace Infragistics.Windows.DataPresenter.Calculations
{
	internal interface IDataPresenterCalculationAdapterInternal : IDataPresenterCalculationAdapter, Infragistics.IPropertyChangeListener, Infragistics.ITypedPropertyChangeListener<object, string>
	{
		DataPresenterBase DataPresenter { get; set; }
	}
}
