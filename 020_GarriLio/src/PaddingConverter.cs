using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using System.Linq.Expressions;
using System.Globalization;

namespace GarriLio
{
    /// <summary>
    /// Left space converter
    /// </summary>
    public class PaddingConverter : IValueConverter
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
            if (value == null || value == DBNull.Value)
                return "";

            // The binding source must be the whole DataRecord, with the field name passed as the
            // converter parameter.
            var o = value as DataRecord;
            if (o == null)
                return "";

            // A missing field yields empty text rather than letting the Cells indexer throw.
            if (!o.Cells.Any(x => x.Field.Name == parameter.ToString()))
                return "";

            var data = o.Cells[parameter.ToString()].Value;

            if (data == null || data == DBNull.Value)
                return "";

            var s = data.ToString();
            // For example, "   ABC" has length 6 and trims to length 3, giving 3 spaces. Any
            // leading whitespace, including tabs, counts as one space each.
            var longNum = s.Length - s.TrimStart().Length;

            if (longNum < 1)
                return "";

            return new string(' ', longNum);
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
            throw new System.NotImplementedException();
        }
    }
}
