/*
 * Turns a bound value into formatted text for one-way bindings, choosing the output by the
 * converter parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace App
{
    internal class ParameterValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives null, while an unmatched parameter gives an empty string.
            if (value == null) return null;
            string result = "";
            string request = System.Convert.ToString(parameter);
            // Both parameter keys produce the same text: App2.StartupPath formatted with the
            // value, or with a fallback string when the value is empty.
            switch (request)
            {
                case var @case when @case == StringTable.GetString(9647):
                    result = string.Format(StringTable.GetString(17975), App2.StartupPath, string.IsNullOrEmpty(System.Convert.ToString(value)) ? StringTable.GetString(18002) : System.Convert.ToString(value));
                    break;
                case var @case when @case == StringTable.GetString(17970):
                    result = string.Format(StringTable.GetString(17975), App2.StartupPath, string.IsNullOrEmpty(System.Convert.ToString(value)) ? StringTable.GetString(18002) : System.Convert.ToString(value));
                    break;
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so two-way bindings fail when they write back.
            throw new NotSupportedException();
        }
    }
}
