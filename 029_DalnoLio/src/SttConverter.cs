/*
 * Adds one to the integer for display, so 0 shows as 1, and subtracts one when converting back.
 */
using System;
using System.Windows.Data;

namespace DalnoLio
{
    public class SttConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int a = Sys.Data.ToInt(value)+1;
            return a;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int a = Sys.Data.ToInt(value) - 1;
            // Going back, a value below 1 gives 0, never a negative number.
            if (a < 0) a = 0;
            return a;
        }
    }
}
