// A stand-in for DevExpress XtraEditors (DevExpress.XtraEditors, .Repository, .Controls), the members that
// 012 calls: editor settings only keep what is set on them; the message box is the Windows Forms one.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text) => MessageBox.Show(text);
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem { }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        public bool ReadOnly { get; set; }
    }

    public class RepositoryItemLookUpEdit : RepositoryItem
    {
        public object DataSource { get; set; }
    }

    public class RepositoryItemImageComboBox : RepositoryItem
    {
        public ImageComboBoxItemCollection Items { get; } = new ImageComboBoxItemCollection();
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public class ImageComboBoxItem
    {
        public string Description { get; set; }
        public object Value { get; set; }
    }

    public class ImageComboBoxItemCollection : List<ImageComboBoxItem>
    {
        /// <summary>Adds one item for every value of the enumeration, described by its name.</summary>
        public void AddEnum(Type enumType)
        {
            foreach (object value in Enum.GetValues(enumType))
                Add(new ImageComboBoxItem { Description = value.ToString(), Value = value });
        }
    }
}
