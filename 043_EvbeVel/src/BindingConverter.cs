/*
 * Turns bound values into small integer indexes, or an inverted flag, for one-way WPF bindings;
 * the converter parameter picks the mapping. Database nulls become 0 before any mapping is chosen,
 * values matching no case give null, and converting back always throws.
 */
using System;
using System.Windows.Data;

namespace EvbeVel
{
    class BindingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // DBNull is tested before the parameter is read, so a null database value maps to 0
            // whatever mapping was asked for.
            if (value == DBNull.Value) return 0;
            String s = parameter.ToString();
            if (s.Equals("MAU"))
            {
                switch (value.ToString())
                {
                    case "VND": return 0;
                    case "Ngoại tệ": return 1;
                }
            }
            else
            {
                if (s.Equals("STATUS"))
                {
                    int x = 0;
                    // The value is parsed from its text, so both 2 and "2" give 1; non-numeric
                    // text, or numbers other than 1 and 2, fall through to null.
                    if (Int32.TryParse(value.ToString(), out x))
                    {
                        switch (x)
                        {
                            case 1: return 0;
                            case 2: return 1;
                        }
                    }
                }
                else
                {
                    if (s.Equals("LAN"))
                    {
                        switch ((String)value)
                        {
                            case "Việt": return 0;
                            case "Anh": return 1;
                            case " Việt - Anh": return 2;
                        }
                    }
                    else
                    {
                        if (s.Equals("IsEnabled"))
                        {
                            // The cast requires a bool: true becomes false and false becomes true.
                            return !(bool)value;
                        }
                    }
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
