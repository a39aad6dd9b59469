/*
 * Value converter between an integer flag and a checkbox: only a value whose text parses to 1 is
 * checked, and writing back gives 1 for checked, otherwise 0.
 */
using System;
using System.Windows.Data;

namespace DalnoLio
{
    public class CheckBoxConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int intValue = 0;
            // Text that does not parse leaves 0, so it shows unchecked.
            int.TryParse(value.ToString(),out intValue);
            bool isChecked = intValue == 1 ? true : false;

            return isChecked;

        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return bool.Parse   (value.ToString()) ? 1 : 0;
        }
    }
}
