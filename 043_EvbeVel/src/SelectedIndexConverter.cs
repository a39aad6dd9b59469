/*
 * Maps a type name to an index for a binding: "text" gives 6, and any other value gives 1. The
 * match is exact and case-sensitive, with no trimming. ConvertBack is not supported and throws.
 */
using System;
using System.Windows.Data;

namespace EvbeVel
{
    public class SelectedIndexConverter : IValueConverter
    {          
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string so_sanh = value.ToString();
            if (so_sanh.Equals("text")) return 6;
            else return 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
