using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

// The one-call wrapper classes that FrmLogin and FrmMain call: each forwards the one framework call
// that its call sites show. The string table's data is not in the tree; StringTable reads it by
// number from the part's embedded table and decodes nothing.
namespace ManageFile.Core
{
    /// <summary>The part's hidden strings, read by number from the embedded ManageFile.Core.StringTable table (absent).</summary>
    internal static class StringTable
    {
        static readonly System.Resources.ResourceManager data = new System.Resources.ResourceManager("ManageFile.Core.StringTable", typeof(StringTable).Assembly);
        internal static string ReadString(int id) { return data.GetString(id.ToString()); }
    }

    internal static class ComponentInitializer { internal static void Call(FrmLogin window) { window.InitializeComponent(); } }
    internal static class FocusSetter { internal static bool Invoke(TextBox box) { return box.Focus(); } }
    internal static class RegistryKeyOpener { internal static RegistryKey Invoke(RegistryKey key, string name, bool writable) { return key.OpenSubKey(name, writable); } }
    internal static class RegistryKeyCreator { internal static RegistryKey Invoke(RegistryKey key, string name, RegistryKeyPermissionCheck check) { return key.CreateSubKey(name, check); } }
    internal static class TextSetter { internal static void Invoke(TextBox box, string text) { box.Text = text; } }
    internal static class TextBoxTextReader { internal static string Invoke(TextBox box) { return box.Text; } }
    internal static class PasswordBoxValueReader { internal static string Invoke(PasswordBox box) { return box.Password; } }
    internal static class RegistryValueReader { internal static object Invoke(RegistryKey key, string name) { return key.GetValue(name); } }
    internal static class ToStringConverter { internal static string Invoke(object value) { return Convert.ToString(value); } }
    internal static class RegistryValueWriter { internal static void Invoke(RegistryKey key, string name, object value, RegistryValueKind kind) { key.SetValue(name, value, kind); } }
    internal static class RegistryKeyCloser { internal static void Invoke(RegistryKey key) { key.Close(); } }
    internal static class DataColumnsReader { internal static DataColumnCollection Invoke(DataTable table) { return table.Columns; } }
    internal static class DataColumnFactory { internal static DataColumn Call(string name) { return new DataColumn(name); } }
    internal static class DataColumnAdder { internal static void Invoke(DataColumnCollection columns, DataColumn column) { columns.Add(column); } }
    internal static class StringSplitter { internal static string[] Invoke(string text, char[] separators) { return text.Split(separators); } }
    internal static class EmptyStringCheck { internal static bool Call(string text) { return string.IsNullOrEmpty(text); } }
    internal static class DataRowCreator { internal static DataRow Invoke(DataTable table) { return table.NewRow(); } }
    internal static class DataRowSetter { internal static void Invoke(DataRow row, string column, object value) { row[column] = value; } }
    internal static class DataRowsReader { internal static DataRowCollection Invoke(DataTable table) { return table.Rows; } }
    internal static class DataRowAdder { internal static void Invoke(DataRowCollection rows, DataRow row) { rows.Add(row); } }
    internal static class ConnectionStringBuilder { internal static string Call(string[] parts) { return string.Concat(parts); } }
    internal static class SqlConnectionFactory { internal static SqlConnection Call(string connectionString) { return new SqlConnection(connectionString); } }
    internal static class ConnectionOpener { internal static void Invoke(SqlConnection connection) { connection.Open(); } }
    internal static class MainFormFactory { internal static FrmMain Call(string server, string database) { return new FrmMain(server, database); } }
    // FrmBrowse, the plain twin of FrmLogin.Button_Click, hides itself between making FrmMain and showing it.
    internal static class WindowHider { internal static void Call(Window window) { window.Hide(); } }
    internal static class DialogShower { internal static bool? Invoke(Window window) { return window.ShowDialog(); } }
    internal static class WindowCloser { internal static void Call(Window window) { window.Close(); } }
    internal static class ExceptionMessageReader { internal static string Invoke(Exception ex) { return ex.Message; } }
    internal static class MessageBox { internal static MessageBoxResult Call(string text) { return System.Windows.MessageBox.Show(text); } }
    internal static class KeyEventKeyReader { internal static Key Invoke(KeyEventArgs e) { return e.Key; } }
    internal static class KeyEventSenderReader { internal static object Invoke(KeyEventArgs e) { return e.OriginalSource; } }
    internal static class TraversalRequestFactory { internal static TraversalRequest Call(FocusNavigationDirection direction) { return new TraversalRequest(direction); } }
    internal static class FocusedElementReader { internal static IInputElement Call() { return Keyboard.FocusedElement; } }
    internal static class FocusMover { internal static bool Invoke(UIElement element, TraversalRequest request) { return element.MoveFocus(request); } }
    internal static class HandledSetter { internal static void Invoke(RoutedEventArgs e, bool handled) { e.Handled = handled; } }
    internal static class UriFactory { internal static Uri Call(string uri, UriKind kind) { return new Uri(uri, kind); } }
    internal static class ComponentLoader { internal static void Call(object component, Uri locator) { Application.LoadComponent(component, locator); } }
    internal static class PreviewKeyDownAttacher { internal static void Invoke(UIElement element, KeyEventHandler handler) { element.PreviewKeyDown += handler; } }
    internal static class ClickAttacher { internal static void Invoke(Button button, RoutedEventHandler handler) { button.Click += handler; } }
}
