/*
 * Turns a bound operator string into a bool for WPF bindings, using the converter parameter to
 * tell two kinds of target apart. Convert trims and lower-cases the value and picks a result by
 * the operator name and the parameter. ConvertBack does not undo that mapping: it only negates an
 * incoming bool. Both methods catch any exception, show its message in a message box and return
 * false.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace EvbeVel
{
    public class ChangeBoolValueConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                string tham_so = "";
                if (parameter != null) tham_so = parameter.ToString();
                
                // Any non-null, non-DBNull value enters here; a non-string value fails the cast and falls
                // into the catch, which shows a message box and returns false.
                if (value != null && (value != DBNull.Value || value.Equals("")))
                {
                    string item = (string)value;
                    item = item.Trim().ToLower();
                    // The match is case- and space-insensitive, so " Between " counts as
                    // "between".
                    switch (item)
                    {
                        case "between": return true;
                        case "is emptied": return false;
                        // For any other operator the parameter decides: "equals" with parameter
                        // "giatri2" gives false, and with no parameter or any other parameter it
                        // gives true.
                        default: if (tham_so != "giatri2") return true; else return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
                                           System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null or non-bool value fails this cast, so the catch shows a message and
                // returns false.
                bool TempBool = !(bool)value;
                return TempBool;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }
    }
}
