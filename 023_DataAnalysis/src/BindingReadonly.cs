/*
 * Turns several bound values into one boolean for WPF multi-bindings. The rule is chosen by a
 * converter parameter of the form "group;field". Convert splits the parameter, finds the rule for
 * that group and field, and reads the bound values with bool.TryParse. It returns false only when
 * that rule's condition holds. Every other case returns true, including an unknown group or field,
 * unset values and text that does not parse. The binding is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DataAnalysis
{
    internal class BindingReadonly : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool status = true;
            // Splitting on ';' turns "MK;grd" into group "MK" and field "grd". A parameter without
            // a ';' gives only one part, and the method then returns true at once.
            var parameters = parameter.ToString().Split(';');

            if (parameters.Length < 2) return true;
            switch (parameters[0])
            {
                case "OP":
                    switch (parameters[1])
                    {
                        case "M_PROXY_SERVER":
                        case "M_LINK_HDDT":
                        case "M_KHONG_THUE":
                            // An unset binding source is skipped and the result stays true. Text
                            // that does not parse as a boolean leaves b false, so it also keeps
                            // the result true.
                            if (values[0] != DependencyProperty.UnsetValue)
                            {
                                bool b = false;
                                bool.TryParse(values[0].ToString(), out b);
                                if (b)
                                    status = false;
                            }

                            break;
                    }

                    break;
                case "MK":
                    var emptyTextBox = true;
                    switch (parameters[1])
                    {
                        case "ten_dn":
                            // Only the first value is checked against UnsetValue here. The result
                            // is false exactly when the second value parses as true, e.g. values
                            // "False","True" give false.
                            if (values[0] != DependencyProperty.UnsetValue)
                            {
                                var isNhom = false;
                                bool.TryParse(values[0].ToString(), out isNhom);
                                var isWeb = false;
                                bool.TryParse(values[1].ToString(), out isWeb);
                                if (isWeb)
                                    status = false;
                            }

                            break;
                        case "ghichu":
                            if (values[0] != DependencyProperty.UnsetValue)
                            {
                                var isNhom = false;
                                bool.TryParse(values[0].ToString(), out isNhom);
                                var isWeb = false;
                                bool.TryParse(values[1].ToString(), out isWeb);
                                // Either flag being true gives false, e.g. "True","False" give
                                // false and "False","False" give true.
                                if (isNhom || isWeb)
                                    status = false;
                            }

                            break;
                        case "btnchange":
                            // From here on, both values must be set, or the result stays true. For
                            // btnchange only the second value decides: true there gives false.
                            if (values[0] != DependencyProperty.UnsetValue &&
                                values[1] != DependencyProperty.UnsetValue)
                            {
                                var isGrid = false;
                                bool.TryParse(values[0].ToString(), out isGrid);
                                var isADD = false;
                                bool.TryParse(values[1].ToString(), out isADD);
                                if (isADD)
                                    status = false;
                            }

                            break;
                        case "btnadd":
                            if (values[0] != DependencyProperty.UnsetValue &&
                                values[1] != DependencyProperty.UnsetValue)
                            {
                                var isGrid = false;
                                bool.TryParse(values[0].ToString(), out isGrid);
                                var isADD = false;
                                bool.TryParse(values[1].ToString(), out isADD);
                                // This mirrors btnchange, but here only the first value decides:
                                // "True","False" give false.
                                if (isGrid)
                                    status = false;
                            }

                            break;
                        case "btnmk":
                        case "btncopy":
                        case "btnhuy":
                            if (values[0] != DependencyProperty.UnsetValue &&
                                values[1] != DependencyProperty.UnsetValue)
                            {
                                var isGrid = false;
                                bool.TryParse(values[0].ToString(), out isGrid);
                                var isADD = false;
                                bool.TryParse(values[1].ToString(), out isADD);
                                // These three buttons give false only when both values are false.
                                // Any true value keeps them true.
                                if (!isGrid && !isADD)
                                    status = false;
                            }

                            break;
                        case "grd":
                            if (values[0] != DependencyProperty.UnsetValue &&
                                values[1] != DependencyProperty.UnsetValue)
                            {
                                var isGrid = false;
                                bool.TryParse(values[0].ToString(), out isGrid);
                                var isADD = false;
                                bool.TryParse(values[1].ToString(), out isADD);
                                // This is the exact inverse of the btnmk rule above: either value
                                // true gives false, and "False","False" give true.
                                if (isGrid || isADD)
                                    status = false;
                            }

                            break;
                    }

                    break;
                default:
                    break;
            }

            return status;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Only the forward conversion exists, so any write-back through this converter throws.
            throw new NotSupportedException();
        }
    }
}
