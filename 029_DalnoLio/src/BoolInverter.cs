/*
 * Value converter that negates a bool in both directions, so one instance serves display and
 * write-back; null or DBNull becomes true either way.
 */
using System;
using System.Windows.Data;

namespace DalnoLio
{
    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DBNull.Value) return true;
            // A value that is not a bool throws InvalidCastException here.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DBNull.Value) return true;
            return !(bool)value;
        }
    }
}
