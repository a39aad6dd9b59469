using System;
using System.Linq;
using System.Windows.Data;

namespace GarriLio
{
    public class TrimConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and DBNull both show as empty text.
            if (value == null || value == DBNull.Value) return "";
            return value.ToString().Trim();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Returns only the leading whitespace of the cell named by the parameter as spaces, so
    /// indentation can be repeated apart from the text. For "   Cash" the width is 7 minus 4,
    /// giving 3 spaces.
    /// </summary>
    public class PaddingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DBNull.Value) return "";
            var rec = value as Infragistics.Windows.DataPresenter.DataRecord;
            if (rec == null) return "";
            // A missing field gives empty text instead of an indexer failure.
            if (!rec.Cells.Any(x => x.Field.Name == parameter.ToString())) return "";
            var val = rec.Cells[parameter.ToString()].Value;
            if (val == null || val == DBNull.Value) return "";
            var sval = val.ToString();
            var i1 = sval.Length;
            var i2 = i1 - sval.TrimStart().Length;
            if (i2 < 1) return "";
            else return new string(' ', i2);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
