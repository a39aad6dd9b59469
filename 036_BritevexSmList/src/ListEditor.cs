/*
 * A FormData editor form with two WPF dependency properties, Key and IsEditMode, so that both can
 * be bound in XAML; the CLR wrappers read and write them only through GetValue and SetValue.
 */
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using LorlaNor;
using Britevex.Windows.Controls;

namespace Britevex.SmList
{
    public class ListEditor : FormData
    {
        #region Variable
        /// <summary>
        /// Registered with an empty-string default, so an unset Key reads as "" rather than null.
        /// </summary>
        public static readonly DependencyProperty KeyProperty =
           DependencyProperty.Register("Key", typeof(string), typeof(ListEditor),
               new UIPropertyMetadata(""));
        public string Key { get { return (string)base.GetValue(KeyProperty); } set { base.SetValue(KeyProperty, value); } }

        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        public static readonly DependencyProperty IsEditModeProperty =
           DependencyProperty.Register("IsEditMode", typeof(bool), typeof(ListEditor),
               new UIPropertyMetadata(false));
        public bool IsEditMode { get { return (bool)base.GetValue(IsEditModeProperty); } set { base.SetValue(IsEditModeProperty, value); } }
        #endregion
    }

}
