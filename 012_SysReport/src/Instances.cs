// The one-call wrappers that the report server's export job (ExportJobHolder), design and copy jobs (DesignJob,
// CopyJob) and designer actions call: each makes one framework or product call.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using SysReport;

namespace App.Instances
{
    internal static class OverrideCursorSetter { internal static void Invoke(Cursor cursor) => Mouse.OverrideCursor = cursor; }
    internal static class WaitCursorSource { internal static Cursor Invoke() => Cursors.Wait; }
    internal static class WaitCursorGetter { internal static Cursor Invoke() => Cursors.Wait; }

    internal static class TextTrimmer
    {
        internal static string Invoke(string text) => text.Trim();
        internal static string Call(string text) => text.Trim();
    }

    internal static class TextUpperCaser
    {
        internal static string Invoke(string text) => text.ToUpper();
        internal static string Call(string text) => text.ToUpper();
    }

    internal static class TextEquality { internal static bool Call(string a, string b) => a == b; }

    internal static class DateFormatGetter
    {
        internal static DateTimeFormatInfo Invoke(CultureInfo culture) => culture.DateTimeFormat;
        internal static DateTimeFormatInfo Call(CultureInfo culture) => culture.DateTimeFormat;
    }

    internal static class ShortDatePatternGetter
    {
        internal static string Invoke(DateTimeFormatInfo format) => format.ShortDatePattern;
        internal static string Call(DateTimeFormatInfo format) => format.ShortDatePattern;
    }

    internal static class CultureFormatSetter { internal static void Invoke(CultureInfo culture, DateTimeFormatInfo format) => culture.DateTimeFormat = format; }
    internal static class DateTimeFormatAssigner { internal static void Call(CultureInfo culture, DateTimeFormatInfo format) => culture.DateTimeFormat = format; }
    internal static class FormatValueSetter { internal static void Invoke(DateTimeFormatInfo format, string pattern) => format.ShortDatePattern = pattern; }
    internal static class FormatPatternAssigner { internal static void Call(DateTimeFormatInfo format, string pattern) => format.ShortDatePattern = pattern; }
    internal static class CultureCloner { internal static object Call(CultureInfo culture) => culture.Clone(); }
    internal static class CultureCreator { internal static CultureInfo Invoke(string name) => new CultureInfo(name); }
    internal static class CurrentThreadGetter { internal static Thread Invoke() => Thread.CurrentThread; }
    internal static class ThreadCultureSetter { internal static void Call(Thread thread, CultureInfo culture) => thread.CurrentCulture = culture; }

    internal static class PrintOptionSource { internal static SysReport.Properties.Settings Invoke() => SysReport.Properties.Settings.Default; }
    internal static class WatermarkOptionReader { internal static bool Invoke(SysReport.Properties.Settings settings) => settings.ShowWatermark; }
    internal static class TextJoiner { internal static string Invoke(string separator, string[] values) => string.Join(separator, values); }

    internal static class ReportCreator { internal static XtraReport Invoke() => new XtraReport(); }
    internal static class ReportDataSourceAssigner { internal static void Call(XtraReport report, object dataSource) => report.DataSource = dataSource; }
    internal static class ReportPrinter { internal static void Invoke(XtraReport report) => report.Print(); }
    internal static class ReportDisposer { internal static void Invoke(XtraReport report) => report.Dispose(); }
    internal static class LayoutSaver { internal static void Call(XtraReport report, string fileName) => report.SaveLayout(fileName); }
    internal static class LayoutLoader { internal static void Call(XtraReport report, string fileName) => report.LoadLayout(fileName); }

    internal static class DesignerShowActionCreator { internal static ClsReport.DesignerShowAction Invoke() => new ClsReport.DesignerShowAction(); }
    internal static class DesignerReopenActionCreator { internal static ClsReport.DesignerReopenAction Invoke() => new ClsReport.DesignerReopenAction(); }
    internal static class DesignFormCreator { internal static XRDesignFormEx Invoke() => new XRDesignFormEx(); }
    internal static class DesignFormShownSubscriber { internal static void Call(XRDesignFormEx form, EventHandler handler) => form.Shown += handler; }
    internal static class DesignerFileNameAssigner { internal static void Call(XRDesignFormEx form, string fileName) => form.FileName = fileName; }
    internal static class DesignerReportOpener { internal static void Call(XRDesignFormEx form, XtraReport report) => form.OpenReport(report); }
    internal static class DesignFormDialogShower { internal static System.Windows.Forms.DialogResult Call(XRDesignFormEx form) => form.ShowDialog(); }
    internal static class FormActivator { internal static void Call(System.Windows.Forms.Form form) => form.Activate(); }
    internal static class FormFocuser { internal static bool Call(System.Windows.Forms.Form form) => form.Focus(); }
    internal static class FormTopMostSetter { internal static void Call(System.Windows.Forms.Form form, bool topMost) => form.TopMost = topMost; }
    internal static class WindowHandleGetter { internal static IntPtr Call(System.Windows.Forms.Form form) => form.Handle; }
    internal static class HandleInequality { internal static bool Invoke(IntPtr a, IntPtr b) => a != b; }
    internal static class ObjectDisposer { internal static void Call(IDisposable value) => value.Dispose(); }

    internal static class CurrentApplicationGetter { internal static Application Invoke() => Application.Current; }
    internal static class ApplicationDispatcherGetter { internal static Dispatcher Call(Application application) => application.Dispatcher; }
    internal static class DispatcherBeginInvoker
    {
        internal static DispatcherOperation Call(Dispatcher dispatcher, Delegate method, DispatcherPriority priority, object[] args) => dispatcher.BeginInvoke(method, priority, args);
    }

    internal static class GarbageCollector { internal static void Invoke() => GC.Collect(); }
    internal static class FinalizerWaiter { internal static void Invoke() => GC.WaitForPendingFinalizers(); }

    internal static class PathListSplitter { internal static string[] Call(string text, char[] separators) => text.Split(separators); }
    internal static class FileExistenceCheck { internal static bool Invoke(string path) => File.Exists(path); }
    internal static class FileAttributeSetter { internal static void Invoke(string path, FileAttributes attributes) => File.SetAttributes(path, attributes); }
    internal static class FileBytesReader { internal static byte[] Invoke(string path) => File.ReadAllBytes(path); }
    internal static class FileTitleGetter { internal static string Invoke(string path) => Path.GetFileName(path); }
    internal static class DirectoryNameGetter { internal static string Invoke(string path) => Path.GetDirectoryName(path); }
    internal static class DirectoryExistenceCheck { internal static bool Invoke(string path) => Directory.Exists(path); }
    internal static class DirectoryInfoCreator { internal static DirectoryInfo Invoke(string path) => new DirectoryInfo(path); }
    internal static class BlankTextCheck { internal static bool Invoke(string text) => string.IsNullOrEmpty(text); }

    internal static class SqlCommandCreator { internal static SqlCommand Invoke() => new SqlCommand(); }
    internal static class CommandTextAssigner { internal static void Call(SqlCommand command, string text) => command.CommandText = text; }
    internal static class CommandParametersGetter { internal static SqlParameterCollection Call(SqlCommand command) => command.Parameters; }
    internal static class ParameterAdder { internal static SqlParameter Call(SqlParameterCollection parameters, string name, SqlDbType type) => parameters.Add(name, type); }
    internal static class ParameterValueAssigner { internal static void Call(SqlParameter parameter, object value) => parameter.Value = value; }
    internal static class CurrentUserNameGetter { internal static string Invoke() => DalnoLio.Sys.User.M_User_Name; }
    internal static class NonQueryExecutor { internal static int Invoke(SqlCommand command) => DalnoLio.StartupBase.SysObj.ExcuteNonQuery(command); }

    internal static class ExceptionTextBuilder { internal static string Call(Exception ex) => ex.ToString(); }
    internal static class LogWriter { internal static void Invoke(string text) => System.Diagnostics.Trace.WriteLine(text); }
}
