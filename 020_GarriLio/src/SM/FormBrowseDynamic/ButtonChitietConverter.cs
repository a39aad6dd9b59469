/*
 * Turns a bound cell value into the visibility of a button: the value 1 shows it, and anything
 * else hides it. Conversion back to the source is not supported.
 */
using System;
using ZalsaNex;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Binding = System.Windows.Data.Binding;
using System.Windows.Data;
using Infragistics.Windows.Helpers;
using Infragistics.Windows.Controls;
using Infragistics.Windows;
using System.Windows;
using System.Windows.Threading;
using GarviDor;

namespace GarriLio.SM.FormBrowseDynamic
{
    internal class ButtonChitietConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != DependencyProperty.UnsetValue)
            {
                // Hidden rather than Collapsed keeps the button's space in the cell. For example,
                // 1 or "1" gives Visible, while 0, 2 or DBNull gives Hidden.
                return value != DBNull.Value && System.Convert.ToInt16(value) == 1 ? Visibility.Visible : Visibility.Hidden;
            }
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
