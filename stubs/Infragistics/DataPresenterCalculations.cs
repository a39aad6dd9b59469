// Stand-in for the Infragistics calculation adapter and property-change listener interfaces, written from
// their one caller (011's IDataPresenterCalculationAdapterInternal).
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
