using System;

using System.Windows.Controls;
using System.Windows.Data;
using Infragistics.Windows.DataPresenter;

using System.Linq.Expressions;
using System.Globalization;
using System.Windows;

namespace GarriLio
{
    /// <summary>
    /// Text trim
    /// </summary>
    public class TrimConverter : IValueConverter
    {

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both null and database null display as empty text.
            if (value == null || value == DBNull.Value)
                return "";

            // This trims both ends; PaddingConverter rebuilds the leading indentation separately.
            return value.ToString().Trim();
        }

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: a two-way binding throws when writing back.
            throw new System.NotImplementedException();
        }
    }
}
