using DalnoLio.ControlLib;
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>The Sys.Data conversions and the cell helpers, called as extension methods.</summary>
    public static class DataExtensions
    {
        public static decimal ToDec(this object value)
        {
            return Sys.Data.ToDec(value);
        }

        public static decimal TryToDec(this object value)
        {
            return Sys.Data.TryToDec(value);
        }

        public static int ToInt(this object value)
        {
            return Sys.Data.ToInt(value);
        }

        public static int TryToInt(this string value)
        {
            return Sys.Data.TryToInt(value);
        }

        public static bool ToBool(this object value)
        {
            return Sys.Data.ToBool(value);
        }

        public static AutoCompleteTextBox GetAutoCompleteControl(this Cell cell)
        {
            return ControlFunction.GetAutoCompleteControl(cell);
        }

        public static AutoCompleteTextBox GetAutoCompleteControl(this ControlHostEditor editor)
        {
            return ControlFunction.GetAutoCompleteControl(editor);
        }
    }
}
