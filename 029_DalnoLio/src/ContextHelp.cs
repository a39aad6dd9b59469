/*
 * Attached HelpId property for elements, plus helpers that turn the current StartupBase namespace
 * and menu id into a help id and look up its help link through the GetHelpLink stored procedure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using System.Data;

namespace DalnoLio
{
    public sealed class ContextHelp : DependencyObject
    {
        #region Help

        /// <summary>
        /// The default is an empty string.
        /// </summary>
        public static readonly DependencyProperty HelpIdProperty = 
            DependencyProperty.RegisterAttached(
            "HelpId", 
            typeof(string), 
            typeof(ContextHelp), 
            new UIPropertyMetadata(""));

        public static string GetHelpId(DependencyObject obj)
        {
            return (string)obj.GetValue(HelpIdProperty);
        }

        public static void SetHelpId(DependencyObject obj, string value)
        {
            obj.SetValue(HelpIdProperty, value);
        }

        internal static string GetContextHelpId()
        {            
            return GetMenuHelpIdBy(StartupBase.Namespace, StartupBase.Menu_Id);
        }

        internal static string GetContextHelpLink()
        {            
            string help_id = GetContextHelpId();
            if (string.IsNullOrEmpty(help_id)) return string.Empty;

            // The id is trimmed and lower-cased before lookup: namespace "Sales" with menu "12"
            // gives "Sales-12", sent as "sales-12" in @Language_id beside the unchanged namespace.
            help_id = help_id.Trim().ToLower();
            SqlCommand com = new SqlCommand("GetHelpLink");
            com.CommandType = System.Data.CommandType.StoredProcedure;
            com.Parameters.Add("@NameSpace", SqlDbType.VarChar).Value = StartupBase.Namespace;
            com.Parameters.Add("@Language_id", SqlDbType.VarChar).Value = help_id;
            
            object s = Sql.ExcuteScalar(com, true);
            // A missing result gives an empty string, as does an empty help id.
            if (s == null) return string.Empty;

            return s.ToString().Trim();
            
        }


        internal static string GetMenuHelpIdBy(string name_space, string menu_id)
        {
            if (!string.IsNullOrEmpty(menu_id))
                return string.Format("{0}-{1}", name_space, menu_id);
            return name_space;
        }

        #endregion
    }
}
