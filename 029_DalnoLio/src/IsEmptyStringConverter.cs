/*
 * A WPF converter that returns true for null, DBNull, or text that is empty or only whitespace. It
 * returns false for anything else, including DependencyProperty.UnsetValue, and converting back
 * throws.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DalnoLio
{

    public class IsEmptyStringConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != System.Windows.DependencyProperty.UnsetValue)
            {
                // Trim makes a value such as "  " count as empty, and ToString lets non-string
                // values be tested too.
                if (value == null || value == System.DBNull.Value || string.IsNullOrEmpty(value.ToString().Trim()))
                {
                    return true;
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
