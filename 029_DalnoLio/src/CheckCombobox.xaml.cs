/*
 * ComboBox whose items are ExComboBoxDataItem entries with check boxes. It exposes the checked
 * entries as comma-separated indexes or values and raises OnValueChanged when a box is checked or
 * unchecked. IndexItemCombobox is a multi-value converter that hands each item its CheckBox and
 * returns the item's position in the combo.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalnoLio
{
    /// <summary>
    /// Interaction logic for CheckCombobox.xaml
    /// </summary>
    public partial class CheckCombobox : ComboBox
    {
        public CheckCombobox()
        {
            InitializeComponent();
        }
        public delegate void OnValueChangedHandle(object sender, RoutedEventArgs e);
        public event OnValueChangedHandle OnValueChanged;
        /// <summary>
        /// These two flags stop a Checked raised during an Unchecked handler, or the reverse, from
        /// firing OnValueChanged a second time.
        /// </summary>
        private bool _ischecking = false;
        private bool _isunchecking = false;
        private void cbo_Loaded(object sender, RoutedEventArgs e)
        {
            // Opening and closing the drop-down once on load makes the popup build its item
            // content before the user first opens it.
            this.IsDropDownOpen = true;
            this.IsDropDownOpen = false;
        }

        /// <summary>
        /// Every item must be an ExComboBoxDataItem. Example: items 0 and 2 checked gives "0,2",
        /// and none checked gives "". An unset IsChecked counts as unchecked.
        /// </summary>
        public string GetListIndex()
        {
            string ret = "";
            for (int i = 0; i < this.Items.Count; i++)
            {
                if ((this.Items[i] as ExComboBoxDataItem).IsChecked.GetValueOrDefault())
                    ret += "," + i.ToString();
            }
            if (string.IsNullOrEmpty(ret)) return ""; else return ret.Substring(1);
        }

        /// <summary>
        /// Same scheme as GetListIndex, but it joins each checked item's Value instead of its
        /// index.
        /// </summary>
        public string GetListValue()
        {
            string ret = "";
            for (int i = 0; i < this.Items.Count; i++)
            {
                var itm = (this.Items[i] as ExComboBoxDataItem);
                if (itm.IsChecked.GetValueOrDefault())
                    ret += "," + itm.Value.ToString();
            }
            if (string.IsNullOrEmpty(ret)) return ""; else return ret.Substring(1);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            _ischecking = true;
            if (OnValueChanged != null && !_isunchecking) OnValueChanged(sender, e);
            _ischecking = false;
        }

        private void CheckBoxInItem_Unchecked(object sender, RoutedEventArgs e)
        {
            _isunchecking = true;
            if (OnValueChanged != null && !_ischecking) OnValueChanged(sender, e);
            _isunchecking = false;
        }
    }

    public class IndexItemCombobox : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Expects the combo, the item and its CheckBox, in that order. It stores the CheckBox on
        /// the item, then returns the index of the first item with equal DisplayText. It returns -1
        /// when any input is unset or of another type.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[0] != DependencyProperty.UnsetValue && values[1] != DependencyProperty.UnsetValue && values[2] != DependencyProperty.UnsetValue)
            {
                CheckCombobox cbo = values[0] as CheckCombobox;
                ExComboBoxDataItem itm = values[1] as ExComboBoxDataItem;
                System.Windows.Controls.CheckBox cb = values[2] as System.Windows.Controls.CheckBox;

                if (cbo != null && itm != null && cb != null)
                {
                    itm._checkBox = cb;
                    int idx = -1;
                    foreach (ExComboBoxDataItem a in cbo.Items)
                    {
                        idx++;
                        if (a.DisplayText == itm.DisplayText)
                        {
                            break;
                        }
                    }
                    return idx;
                }
            }
            return -1;
        }
        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
