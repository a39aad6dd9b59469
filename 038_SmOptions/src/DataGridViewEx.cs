/*
 * Extends the Infragistics XamDataGrid by merging DataGridViewExStyles.xaml from the SmOptions
 * assembly into its resources on construction. It also keeps an integer record index in step with
 * the active record.
 */
using System;
using System.Windows;
using Infragistics.Windows.DataPresenter;

namespace SmOptions
{
    /// <summary>
    /// Grid that merges DataGridViewExStyles.xaml, a dictionary that holds no styles, into its
    /// resources and exposes the active row as a bindable index.
    /// </summary>
    public class DataGridViewEx : Infragistics.Windows.DataPresenter.XamDataGrid
    {
        public DataGridViewEx()
        {
            ResourceDictionary myDic2 = new ResourceDictionary();
            myDic2.Source = new Uri("/SmOptions;component/DataGridViewExStyles.xaml", UriKind.RelativeOrAbsolute);
            this.Resources.MergedDictionaries.Add(myDic2);
            ResourceDictionary myDic = new ResourceDictionary();
            myDic.Source = new Uri("/SmOptions;component/DataGridViewExStyles.xaml", UriKind.RelativeOrAbsolute);
            this.Resources.MergedDictionaries.Add(myDic);
        }
        /// <summary>
        /// Setting RecordNo from code also activates the matching record when the index lies in
        /// 0..Records.Count-1. Values outside that range, such as the default -1, are stored
        /// without moving the active record. Bindings write through SetValue and bypass this
        /// setter.
        /// </summary>
        public int RecordNo
        {
            get { return (int)GetValue(RecordNoProperty); }
            set {
                if (value != RecordNo)
                {
                    SetValue(RecordNoProperty, value); 
                    if (value >= 0 && value < this.Records.Count)
                    {
                        // Skips reassigning ActiveRecord when it already sits at the new index.
                        if (this.ActiveRecord != null && this.ActiveRecord.Index == RecordNo)return;
                        this.ActiveRecord = this.Records[value];
                    }
                }
            }
        }
        public static readonly DependencyProperty RecordNoProperty =
            DependencyProperty.Register("RecordNo", typeof(int), typeof(DataGridViewEx), new PropertyMetadata(-1));

       
    }
}
