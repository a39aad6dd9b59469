/*
 * Turns a bound value holding a 32-bit ARGB integer, given as its text, into a WPF SolidColorBrush
 * for one-way binding; for example "-65536" (0xFFFF0000) gives opaque red. A value that cannot be
 * parsed, or a null value, leaves Color.Empty, whose channels are all zero, so the brush is fully
 * transparent black.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Drawing;
using System.Windows.Media;


namespace ToolEditCommand
{
    public class ColorToBrushConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                System.Drawing.Color color = System.Drawing.Color.Empty;
                try
                {
                    // int.Parse on the value's text accepts negative numbers, which is how colours
                    // with alpha above 127 arrive.
                    color = System.Drawing.Color.FromArgb(int.Parse(value.ToString()));
                }
                catch (Exception)
                {
                }
                SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
                return brush;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return System.Windows.Media.Brushes.White;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Throws, so the binding cannot write a brush back to its source.
            throw new NotSupportedException();
        }

        #endregion
    }

}
