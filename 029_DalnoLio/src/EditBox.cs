/*
 * Attached MultiLine flag for any element; setting it through SetMultiLine on a TextBox also sets
 * AcceptsReturn, so Enter inserts a new line.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalnoLio
{
    public sealed class EditBox : DependencyObject
    {
        public static readonly DependencyProperty MultiLineProperty =
                                            DependencyProperty.RegisterAttached(
                                            "MultiLine",
                                            typeof(bool),
                                            typeof(EditBox),
                                            new PropertyMetadata(false));


        public static bool GetMultiLine(DependencyObject obj)
        {
            // A null target reads as false, and the setter ignores it.
            if (obj == null) return false;
            return (bool)obj.GetValue(MultiLineProperty);
        }

        public static void SetMultiLine(DependencyObject obj, bool value)
        {
            if (obj == null) return;
            try
            {
                if (obj is TextBox)
                    (obj as TextBox).AcceptsReturn = value;
            }
            catch { }
            // The metadata has no change callback, so AcceptsReturn changes only when the value
            // goes through SetMultiLine.
            obj.SetValue(MultiLineProperty, value);
        }
    }
}
