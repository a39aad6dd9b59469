// The one-call wrapper classes that the launcher's files call. Each forwards the one framework or product
// call worked out from its call sites and from the plain twins of the same steps (App2.LoadConfigFile for
// XmlTableLoader, App2.ApplyCulture for MainWindow.ApplyCulture, App2.KillProcesses for ProcessChecker,
// 042's loader for AssemblyLoader). StringTable's decoding step is 045's PayloadDecoder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Linq;
using DalnoLio;

namespace App
{
    // Resources, assemblies, strings (StringTable, AssemblyLoader, LauncherBorder)
    internal static class SingletonHolder1092 { internal static Assembly Invoke() => Assembly.GetExecutingAssembly(); }
    internal static class SingletonHolder099 { internal static AssemblyName Call(Assembly assembly) => assembly.GetName(); }
    internal static class DeltaTracker { internal static string Call(AssemblyName name) => name.Name; }
    internal static class XpathCompiler { internal static string Invoke(string a, string b) => string.Concat(a, b); }
    internal static class InstanceHolder095 { internal static Stream Call(Assembly assembly, string name) => assembly.GetManifestResourceStream(name); }
    internal static class SettingsUnpacker { internal static byte[] UnpackSettings(Stream stream) => PayloadDecoder.DecodePayload(stream); }
    internal static class InstanceHolder0312 { internal static Encoding Invoke() => Encoding.Unicode; }
    internal static class BlobStore { internal static string Call(Encoding encoding, byte[] bytes, int index, int count) => encoding.GetString(bytes, index, count); }
    internal static class SingletonHolder7 { internal static string Invoke(string text) => string.Intern(text); }
    internal static class SingletonHolder26 { internal static string[] Call(Assembly assembly) => assembly.GetManifestResourceNames(); }
    internal static class InstanceHolder0282 { internal static Assembly Invoke(byte[] bytes) => Assembly.Load(bytes); }
    internal static class SingletonHolder132 { internal static AppDomain Invoke() => AppDomain.CurrentDomain; }
    internal static class InstanceHolder014 { internal static void Call(AppDomain domain, ResolveEventHandler handler) => domain.AssemblyResolve += handler; }
    internal static class SingletonHolder090 { internal static string Call(ResolveEventArgs args) => args.Name; }

    // Strings and values
    internal static class InstanceHolder0152 { internal static bool Invoke(string a, string b) => a == b; }
    internal static class LanChecker { internal static bool Invoke(string a, string b) => a != b; }
    internal static class InstanceHolder0242 { internal static bool Invoke(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    internal static class WrapLayout { internal static bool Invoke(string text) => string.IsNullOrEmpty(text); }
    internal static class SingletonHolder72 { internal static string Call(object value) => Convert.ToString(value); }
    internal static class SingletonHolder008 { internal static string Call(string text) => text.Trim(); }
    internal static class VoucherTracker { internal static string Call(string text) => text.ToUpper(); }
    internal static class InstanceHolder1322 { internal static string Call(string text, int start, int length) => text.Substring(start, length); }
    internal static class InstanceHolder0602 { internal static string[] Call(string text, char[] separators) => text.Split(separators); }
    internal static class BeaconScanner { internal static List<string> Invoke(string[] parts) => new List<string>(parts); }
    internal static class SingletonHolder130 { internal static string Invoke(string a, string b) => string.Concat(a, b); }
    internal static class SingletonHolder005 { internal static string Invoke(string a, string b, string c) => string.Concat(a, b, c); }
    internal static class SingletonHolder32 { internal static string Invoke(string format, object arg) => string.Format(format, arg); }
    internal static class SingletonHolder8 { internal static string Invoke(string input, string pattern, string replacement) => Regex.Replace(input, pattern, replacement); }
    internal static class SingletonHolder001 { internal static bool Invoke(string text, ref int value) => int.TryParse(text, out value); }
    internal static class SingletonHolder139 { internal static bool Call(string text, string prefix) => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
    internal static class ExceptionMessageGetter { internal static string Call(Exception ex) => ex.Message; }
    internal static class OrbitCamera { internal static Type Invoke(RuntimeTypeHandle handle) => Type.GetTypeFromHandle(handle); }
    internal static class InstanceHolder048 { internal static object Invoke(bool value) => value; }

    // Files, processes, threads, time
    internal static class SingletonHolder111 { internal static bool Invoke(string path) => File.Exists(path); }
    internal static class FileLinesReader { internal static string[] Invoke(string path) => File.ReadAllLines(path); }
    internal static class InstanceHolder0142 { internal static void Invoke(string path, string text) => File.AppendAllText(path, text); }
    internal static class InstanceHolder082 { internal static string Invoke() => Path.GetTempPath(); }
    internal static class IndexWalker { internal static string Invoke(string path) => Path.GetFileNameWithoutExtension(path); }
    internal static class SingletonHolder061 { internal static Process[] Invoke() => Process.GetProcesses(); }
    internal static class InstanceHolder1232 { internal static ProcessModule Call(Process process) => process.MainModule; }
    internal static class InstanceHolder0332 { internal static string Call(ProcessModule module) => module.FileName; }
    internal static class InstanceHolder1432 { internal static int Call(Process process) => process.Id; }
    internal static class InstanceHolder076 { internal static ProcessChecker.ProcessFilters Invoke() => new ProcessChecker.ProcessFilters(); }
    internal static class InstanceHolder0802 { internal static Process Invoke(string fileName) => Process.Start(fileName); }
    internal static class SingletonHolder131 { internal static Thread Invoke(ParameterizedThreadStart start) => new Thread(start); }
    internal static class ThreadStarter { internal static void Call(Thread thread) => thread.Start(); }
    internal static class ScrollAnchor { internal static DateTime Invoke() => DateTime.Now; }
    internal static class DateOffsetCalculator { internal static DateTime Invoke(ref DateTime date, double days) => date.AddDays(days); }
    internal static class CurrentTimeProvider { internal static DateTimeFormatInfo Invoke() => CultureInfo.CurrentCulture.DateTimeFormat; }
    internal static class InstanceHolder0812 { internal static string Call(DateTimeFormatInfo format) => format.ShortDatePattern; }
    internal static class InstanceHolder118 { internal static string Invoke(ref DateTime date, string format) => date.ToString(format); }
    internal static class AppDirectory { internal static AppDomain Invoke() => AppDomain.CurrentDomain; }
    internal static class InstanceHolder0982 { internal static object Call(AppDomain domain, string name) => domain.GetData(name); }
    internal static class InstanceHolder0732 { internal static string Call(AppDomain domain) => domain.FriendlyName; }
    internal static class SingletonHolder68 { internal static System.Collections.Specialized.NameValueCollection Invoke() => ConfigurationManager.AppSettings; }
    internal static class EmailTemplate { internal static bool Invoke() => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }

    // Settings and options
    internal static class ZoneIndex
    {
        internal static string Invoke(System.Collections.Specialized.NameValueCollection settings, string name) => settings[name];
        internal static string Call(Sys.LocalSetting settings, string name) => settings[name];
    }
    internal static class SingletonHolder024 { internal static void Call(Sys.LocalSetting settings, string name, string value) => settings[name] = value; }
    internal static class HeaderBuilder { internal static Dictionary<string, object> Invoke() => StartupBase.Options; }
    internal static class InstanceHolder0022 { internal static object Call(Dictionary<string, object> options, string name) => options[name]; }
    internal static class InstanceHolder023 { internal static void Call(Dictionary<string, object> options, string name, object value) => options[name] = value; }

    // Culture (twin: App2.ApplyCulture)
    internal static class DragHandler { internal static CultureInfo Invoke(string name, bool useUserOverride) => new CultureInfo(name, useUserOverride); }
    internal static class SingletonHolder045 { internal static DateTimeFormatInfo Call(CultureInfo culture) => culture.DateTimeFormat; }
    internal static class SingletonHolder71 { internal static void Call(DateTimeFormatInfo format, string pattern) => format.LongDatePattern = pattern; }
    internal static class OverlayPresenter { internal static void Call(DateTimeFormatInfo format, string separator) => format.DateSeparator = separator; }
    internal static class EnvelopeWriter { internal static void Call(DateTimeFormatInfo format, string pattern) => format.ShortDatePattern = pattern; }
    internal static class InstanceHolder026 { internal static NumberFormatInfo Call(CultureInfo culture) => culture.NumberFormat; }
    internal static class SingletonHolder079 { internal static void Call(NumberFormatInfo format, string separator) => format.NumberGroupSeparator = separator; }
    internal static class InstanceHolder1312 { internal static void Call(NumberFormatInfo format, string separator) => format.NumberDecimalSeparator = separator; }
    internal static class SingletonHolder35 { internal static void Invoke() => StartupBase.RefreshCulture(); }

    // Data (DataSet, DataTable, rows)
    internal static class SingletonHolder054 { internal static SqlCommand Invoke(string commandText) => new SqlCommand(commandText); }
    internal static class DataSetLoader
    {
        internal static DataSet Invoke(SqlCommand command, bool noError) => StartupBase.ExecuteDataSet(command, noError);
        internal static DataSet Load(SqlCommand command, bool noError) => StartupBase.ExecuteDataSet(command, noError);
    }
    internal static class FrameStepper { internal static DataSet Invoke(SqlCommand command) => StartupBase.ExecuteDataSet(command); }
    internal static class InstanceHolder098 { internal static DataTableCollection Call(DataSet dataSet) => dataSet.Tables; }
    internal static class SingletonHolder1302 { internal static DataTable Call(DataTableCollection tables, int index) => tables[index]; }
    internal static class SingletonHolder056 { internal static int Call(InternalDataCollectionBase collection) => collection.Count; }
    internal static class SingletonHolder021 { internal static DataRowCollection Call(DataTable table) => table.Rows; }
    internal static class ColumnReader { internal static DataRow Call(DataRowCollection rows, int index) => rows[index]; }
    internal static class InstanceHolder031 { internal static object Call(DataRow row, string column) => row[column]; }
    internal static class NibRegistry { internal static void Call(DataRow row, string column, object value) => row[column] = value; }
    internal static class InstanceHolder083 { internal static DataColumnCollection Call(DataTable table) => table.Columns; }
    internal static class InstanceHolder1002 { internal static bool Call(DataColumnCollection columns, string name) => columns.Contains(name); }
    internal static class ColumnAdder { internal static void Call(DataColumnCollection columns, DataColumn column) => columns.Add(column); }
    internal static class SingletonHolder049 { internal static DataColumn Invoke(string name, Type type) => new DataColumn(name, type); }
    internal static class DispatchRelay { internal static DataTable Invoke() => new DataTable(); }
    internal static class SingletonHolder039 { internal static DataRow Call(DataTable table) => table.NewRow(); }
    internal static class InstanceHolder056 { internal static void Call(DataRowCollection rows, DataRow row) => rows.Add(row); }
    internal static class SingletonHolder133 { internal static SqlConnectionStringBuilder Invoke(string connectionString) => new SqlConnectionStringBuilder(connectionString); }
    internal static class SingletonHolder60 { internal static string Call(SqlConnectionStringBuilder builder) => builder.DataSource; }
    internal static class SingletonHolder112 { internal static string Call(SqlConnectionStringBuilder builder) => builder.UserID; }
    internal static class InkSmoother { internal static string Call(SqlConnectionStringBuilder builder) => builder.Password; }

    // XML (twin: App2.LoadConfigFile)
    internal static class SingletonHolder1052 { internal static XDocument Invoke(string path, LoadOptions options) => XDocument.Load(path, options); }
    internal static class SingletonHolder1002 { internal static void Call(XDocument document, string path) => document.Save(path); }
    internal static class SingletonHolder11 { internal static XName Invoke(string name) => name; }
    internal static class DocumentElementsGetter { internal static IEnumerable<XElement> Call(XDocument document, XName name) => document.Elements(name); }
    internal static class SingletonHolder048 { internal static XElement Call(XElement element, XName name) => element.Element(name); }
    internal static class SingletonHolder138 { internal static string Invoke(XElement element) => (string)element; }
    internal static class SingletonHolder041 { internal static IEnumerable<XElement> Call(XElement element, XName name) => element.Elements(name); }
    internal static class WorkflowEngine { internal static IEnumerable<XElement> Call(XElement element) => element.Elements(); }
    internal static class ChildElementsGetter { internal static IEnumerable<XElement> Call(XElement element) => element.Elements(); }
    internal static class CanvasLayer { internal static XName Call(XElement element) => element.Name; }
    internal static class ElementValueGetter { internal static string Call(XElement element) => element.Value; }
    internal static class IconLibrary { internal static XElement Invoke(XName name, object content) => new XElement(name, content); }
    internal static class ElementFactory { internal static XElement Invoke(XName name, object content) => new XElement(name, content); }
    internal static class UploadChannel { internal static void Call(XElement element, object[] content) => element.Add(content); }
    internal static class InstanceHolder0382 { internal static void Call(XElement element, XElement child) => element.Add(child); }
    internal static class InstanceHolder0392 { internal static void Call(XElement element) => element.RemoveNodes(); }

    // Messages and errors
    internal static class ZoomLimiter { internal static MessageBoxResult Invoke(int id, string text, MessageBoxButton buttons, MessageBoxImage icon) => StartupBase.ShowMessage(id, text, buttons, icon); }
    internal static class InstanceHolder0692 { internal static MessageBoxResult Invoke(int id, string text, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultButton) => StartupBase.ShowMessage(id, text, buttons, icon, defaultButton); }
    internal static class SingletonHolder075 { internal static MessageBoxResult Invoke(string text) => MessageBox.Show(text); }
    internal static class SingletonHolder104
    {
        internal static void Invoke(Exception ex) => StartupBase.LogError(ex);
        internal static void ShowError(Exception ex) => StartupBase.LogError(ex);
    }
    internal static class SingletonHolder1172
    {
        internal static bool Invoke() => StartupBase.IsVie;
        internal static bool IsDefaultLanguage() => StartupBase.IsVie;
    }

    // The system object
    internal static class SingletonHolder36 { internal static void Call(SysLib.SysObject sysObj, string language, int updateMode) => sysObj.Get_Lan(language, updateMode); }
    internal static class SingletonHolder122 { internal static void Call(SysLib.SysObject sysObj) => sysObj.ReloadSystemInfo(); }
    internal static class SingletonHolder120 { internal static void Call(SysLib.SysObject sysObj) => sysObj.InitConfig(); }
    internal static class SingletonHolder080 { internal static void Call(SysLib.SysObject sysObj, string name) => sysObj.RemoveOption(name); }
    internal static class InstanceHolder061 { internal static void Call(SysLib.SysObject sysObj, string[] names) => sysObj.RemoveOption(names); }
    internal static class SingletonHolder038 { internal static void Call(SysLib.SysObject sysObj, IntPtr handle) => sysObj.MainWindowHandle = handle; }

    // Windows, controls, dispatcher
    internal static class SingletonHolder31 { internal static void Invoke(MainWindow window) => window.InitializeComponent(); }
    internal static class SingletonHolder157 { internal static IntPtr Invoke(Window window) => new WindowInteropHelper(window).EnsureHandle(); }
    internal static class WindowStyler { internal static void Invoke(PasswordPromptWindow window) => window.InitializeComponent(); }
    internal static class PathBuilder { internal static void Invoke(SqlPasswordWindow window) => window.InitializeComponent(); }
    internal static class QuoteEngine { internal static void Invoke(PassMessageWindow window) => window.InitializeComponent(); }
    internal static class SingletonHolder078 { internal static void Invoke(object component, Uri resourceLocator) => Application.LoadComponent(component, resourceLocator); }
    internal static class GraphWalker { internal static Uri Invoke(string uri, UriKind kind) => new Uri(uri, kind); }
    internal static class InstanceHolder0482 { internal static void Invoke(Window window, string title) => window.Title = title; }
    internal static class SingletonHolder79
    {
        internal static void Invoke(Window window) => window.Close();
        internal static void Call(Window window) => window.Close();
    }
    internal static class InstanceHolder0092 { internal static void Invoke(Window window, bool result) => window.DialogResult = result; }
    internal static class InstanceHolder087 { internal static bool Invoke(Form form) => form.IsVie; }
    internal static class InstanceHolder117 { internal static bool Invoke(Form form) => form.IsVie; }
    internal static class InstanceHolder010 { internal static void Invoke(Window window, double height) => window.Height = height; }
    internal static class SingletonHolder39 { internal static object Invoke(ContentControl control) => control.Content; }
    internal static class ImageScaler { internal static Application Invoke() => Application.Current; }
    internal static class SingletonHolder006 { internal static WindowInteropHelper Invoke(Window window) => new WindowInteropHelper(window); }
    internal static class InstanceHolder0902 { internal static IntPtr Invoke(WindowInteropHelper helper) => helper.Handle; }
    internal static class SingletonHolder148 { internal static bool Invoke(Window window) => window.Activate(); }
    internal static class SingletonHolder011 { internal static bool? Call(Window window) => window.ShowDialog(); }
    internal static class InstanceHolder0992 { internal static void Call(CancelEventArgs e, bool cancel) => e.Cancel = cancel; }
    internal static class YAxisScaler { internal static Dispatcher Invoke(DispatcherObject obj) => obj.Dispatcher; }
    internal static class SingletonHolder1272 { internal static DispatcherOperation Call(Dispatcher dispatcher, Delegate method, DispatcherPriority priority, object[] args) => dispatcher.BeginInvoke(method, priority, args); }
    internal static class InstanceHolder1492 { internal static DispatcherOperation Call(Dispatcher dispatcher, DispatcherPriority priority, Delegate method) => dispatcher.BeginInvoke(priority, method); }
    internal static class EventBinder { internal static void Invoke(UIElement element, RoutedEvent routedEvent, Delegate handler) => element.AddHandler(routedEvent, handler); }
    internal static class SingletonHolder125 { internal static void Call(FrameworkElement element, RoutedEventHandler handler) => element.Loaded += handler; }
    internal static class InstanceHolder1152 { internal static void Call(ButtonBase button, RoutedEventHandler handler) => button.Click += handler; }
    internal static class InstanceHolder0782 { internal static void Call(Hyperlink link, RoutedEventHandler handler) => link.Click += handler; }
    internal static class InstanceHolder072 { internal static object Call(FrameworkContentElement element) => element.Tag; }
    internal static class PropertyRegistrar { internal static DependencyProperty Invoke(string name, Type type, Type owner, object defaultValue) => DependencyProperty.Register(name, type, owner, new PropertyMetadata(defaultValue)); }
    internal static class SingletonHolder027 { internal static object Invoke(DependencyObject obj, DependencyProperty property) => obj.GetValue(property); }
    internal static class InstanceHolder134 { internal static void Invoke(DependencyObject obj, DependencyProperty property, object value) => obj.SetValue(property, value); }
    internal static class ZoomController { internal static Type Invoke(object obj) => obj.GetType(); }
    internal static class InstanceHolder155 { internal static object Invoke(Type type, string key) => new ComponentResourceKey(type, key); }
    internal static class SingletonHolder035 { internal static InlineCollection Call(Span span) => span.Inlines; }
    internal static class SingletonHolder107 { internal static void Call(InlineCollection inlines, string text) => inlines.Add(text); }
    internal static class InstanceHolder016 { internal static void Call(TextBlock block, string text) => block.Text = text; }
    internal static class SingletonHolder70 { internal static void Call(TextBox box, string text) => box.Text = text; }
    internal static class InstanceHolder0822 { internal static string Call(TextBox box) => box.Text; }
    internal static class SingletonHolder16 { internal static void Call(ContentControl control, object content) => control.Content = content; }
    internal static class AccountLedgerView { internal static void Call(UIElement element, Visibility visibility) => element.Visibility = visibility; }
    internal static class SingletonHolder49 { internal static void SendKey(System.Windows.Input.ModifierKeys modifiers, System.Windows.Input.Key key) => DalnoLio.ControlLib.WinAPISenkey.SenKey(modifiers, key); }
    internal static class SingletonHolder48 { internal static bool Call(UIElement element) => element.Focus(); }
    internal static class SingletonHolder28 { internal static void Call(UIElement element, bool enabled) => element.IsEnabled = enabled; }
    internal static class InstanceHolder068 { internal static bool Call(UIElement element) => element.IsEnabled; }
    internal static class PassBoxValueReader { internal static string Call(PassBox box) => box.Password; }
    internal static class InstanceHolder092 { internal static void Call(PassBox box, string password) => box.Password = password; }
    internal static class ButtonTagReader { internal static string Call(FrameworkElement element) => element.Name; }
    internal static class SingletonHolder1042 { internal static object Call(RoutedEventArgs e) => e.OriginalSource; }
    internal static class PolicyEvaluator { internal static int Invoke(UIElement element) => Grid.GetRow(element); }
    internal static class SingletonHolder127 { internal static DependencyObject Call(FrameworkElement element) => element.Parent; }
    internal static class InstanceHolder0132 { internal static RowDefinitionCollection Call(Grid grid) => grid.RowDefinitions; }
    internal static class SingletonHolder051 { internal static RowDefinition Call(RowDefinitionCollection rows, int index) => rows[index]; }
    internal static class SingletonHolder1132 { internal static void Call(RowDefinition row, GridLength height) => row.Height = height; }
    internal static class OutlineTracer { internal static UIElementCollection Call(Panel panel) => panel.Children; }
    internal static class SingletonHolder89 { internal static int Call(UIElementCollection children) => children.Count; }
    internal static class InstanceHolder0452 { internal static void Call(UIElementCollection children, int index) => children.RemoveAt(index); }
    internal static class SingletonHolder1122 { internal static int Call(Selector selector) => selector.SelectedIndex; }
    internal static class SelectionSetter { internal static void Call(Selector selector, int index) => selector.SelectedIndex = index; }
    internal static class QueueWorker { internal static DispatcherTimer Call(CommandTextBox box) => box.Worker; }
    internal static class InstanceHolder0442 { internal static bool Call(DispatcherTimer timer) => timer.IsEnabled; }
    internal static class ControlValueSetter { internal static void Call(DispatcherTimer timer, bool enabled) => timer.IsEnabled = enabled; }
    internal static class InstanceHolder132 { internal static void Call(DispatcherTimer timer, bool enabled) => timer.IsEnabled = enabled; }

    // The menu cache of MainWindow (a Dictionary<string, ProgressDialog>)
    internal static class SingletonHolder25 { internal static string Invoke(ref KeyValuePair<string, ProgressDialog> entry) => entry.Key; }
    internal static class SingletonHolder003 { internal static ProgressDialog Invoke(ref KeyValuePair<string, ProgressDialog> entry) => entry.Value; }
    internal static class SingletonHolder95 { internal static bool Call(Dictionary<string, ProgressDialog> entries, string key) => entries.Remove(key); }
    internal static class InstanceHolder033 { internal static void Call(Dictionary<string, ProgressDialog> entries, string key, ProgressDialog dialog) => entries[key] = dialog; }
    internal static class SingletonHolder14 { internal static void Call(Dictionary<string, ProgressDialog> entries) => entries.Clear(); }
    internal static class c0da86655db6b49405cde2c68e90d13a1 { internal static void Call(Window window, string title) => window.Title = title; }
    internal static class InstanceHolder046 { internal static void Call(Window window, bool topmost) => window.Topmost = topmost; }

    // Points (FloodFillTool)
    internal static class SingletonHolder012 { internal static int Invoke(ref System.Drawing.Point point) => point.X; }
    internal static class SingletonHolder58 { internal static int Invoke(ref System.Drawing.Point point) => point.Y; }
    internal static class InstanceHolder1342 { internal static void Invoke(ref System.Drawing.Point point, int x) => point.X = x; }
    internal static class FeatureFlags { internal static void Invoke(ref System.Drawing.Point point, int y) => point.Y = y; }
    internal static class NetworkProbe { internal static void Invoke(ref System.Drawing.Point point, int x, int y) => point = new System.Drawing.Point(x, y); }
    internal static class SingletonHolder57 { internal static void Execute(FillToolBase.PreviewHandler target, ref int x, ref int y) => target(x, y); }

    // Launcher events (LauncherBorder reports through Reporting.EventTracker's id and action)
    internal static class SingletonHolder055 { internal static int Invoke() => Reporting.EventTracker.EventAction; }
    internal static class SingletonHolder90 { internal static void Invoke(string id) => Reporting.EventTracker.EventId = id; }
    internal static class StatusReporter { internal static void Invoke(int action) => Reporting.EventTracker.EventAction = action; }
    internal static class InstanceHolder115 { internal static object Invoke(string xaml) => System.Windows.Markup.XamlReader.Parse(xaml); }
    internal static class InstanceHolder1222 { internal static void Invoke(Border border, object child) => border.Child = (UIElement)child; }
}
