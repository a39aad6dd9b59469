// Stand-in for the Infragistics calculation adapter and property-change listener interfaces that
// IDataPresenterCalculationAdapterInternal implements.
namespace Infragistics
{
    public interface IPropertyChangeListener
    {
        void OnPropertyValueChanged(object dataItem, string property, object extraInfo);
    }

    public interface ITypedPropertyChangeListener<TItem, TProperty>
    {
        void OnPropertyValueChanged(TItem dataItem, TProperty property, object extraInfo);
    }
}

namespace Infragistics.Calculations
{
    public interface IDataPresenterCalculationAdapter { }
}
