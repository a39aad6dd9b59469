/*
 * Maps a column's data type name to a resource key from "dmpt0" to "dmpt3", adding the suffix "e"
 * whenever StartupBase.M_LAN is not "V". For example, "numeric" with M_LAN "E" gives "dmpt1e".
 * Unknown types, and null values that throw, fall back to key "dmpt0".
 */
using System;
using System.Windows.Data;
using DalnoLio;

namespace EvbeVel
{
    public class PhepToanConverter : IValueConverter
    {        
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string En = "";
            if (StartupBase.M_LAN != "V") En = "e";
            try
            {
                string so_sanh = value.ToString().Trim();
                if (so_sanh.Equals("text")) return "dmpt0" + En;
                else if (so_sanh.Equals("numeric")) return "dmpt1" + En;
                else if (so_sanh.Equals("datetime")) return "dmpt2" + En;
                else if (so_sanh.Equals("danhmuc")) return "dmpt3" + En;
                else return "dmpt0" + En;
            }
            catch
            {
                return "dmpt0" + En;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return "dmpt0";
            }
            catch
            {
                // ConvertBack always returns "dmpt0" with no language suffix, whatever value it
                // gets.
                return "dmpt0";
            }
        }
    }
}
