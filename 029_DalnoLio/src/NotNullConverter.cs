/*
 * Turns a bound value into true when it is a non-empty string, for use as a flag in bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalnoLio
{
    public class NotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns true for null, empty or non-string values, the opposite test to Convert.
            return string.IsNullOrEmpty(value as string);
        }
    }
}
