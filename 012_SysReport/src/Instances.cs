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
    internal static class FrontDepot { internal static void Invoke(Cursor cursor) => Mouse.OverrideCursor = cursor; }
    internal static class StartupStateSource { internal static Cursor Invoke() => Cursors.Wait; }
    internal static class InitialStateProvider { internal static Cursor Invoke() => Cursors.Wait; }

    internal static class RightRegistry
    {
        internal static string Invoke(string text) => text.Trim();
        internal static string Call(string text) => text.Trim();
    }

    internal static class SelfReferenceHolder059
    {
        internal static string Invoke(string text) => text.ToUpper();
        internal static string Call(string text) => text.ToUpper();
    }

    internal static class SelfReferenceHolder029 { internal static bool Call(string a, string b) => a == b; }

    internal static class InstanceHolder31
    {
        internal static DateTimeFormatInfo Invoke(CultureInfo culture) => culture.DateTimeFormat;
        internal static DateTimeFormatInfo Call(CultureInfo culture) => culture.DateTimeFormat;
    }

    internal static class InstanceHolder33
    {
        internal static string Invoke(DateTimeFormatInfo format) => format.ShortDatePattern;
        internal static string Call(DateTimeFormatInfo format) => format.ShortDatePattern;
    }

    internal static class CultureFormatSetter { internal static void Invoke(CultureInfo culture, DateTimeFormatInfo format) => culture.DateTimeFormat = format; }
    internal static class DateTimeFormatAssigner { internal static void Call(CultureInfo culture, DateTimeFormatInfo format) => culture.DateTimeFormat = format; }
    internal static class FormatValueSetter { internal static void Invoke(DateTimeFormatInfo format, string pattern) => format.ShortDatePattern = pattern; }
    internal static class FormatPatternAssigner { internal static void Call(DateTimeFormatInfo format, string pattern) => format.ShortDatePattern = pattern; }
    internal static class CultureCloner { internal static object Call(CultureInfo culture) => culture.Clone(); }
    internal static class SideGallery { internal static CultureInfo Invoke(string name) => new CultureInfo(name); }
    internal static class FrontCabinet { internal static Thread Invoke() => Thread.CurrentThread; }
    internal static class SelfReferenceHolder069 { internal static void Call(Thread thread, CultureInfo culture) => thread.CurrentCulture = culture; }

    internal static class PrintOptionSource { internal static SysReport.Properties.Settings Invoke() => SysReport.Properties.Settings.Default; }
    internal static class MainLocker { internal static bool Invoke(SysReport.Properties.Settings settings) => settings.ShowWatermark; }
    internal static class OuterManifest { internal static string Invoke(string separator, string[] values) => string.Join(separator, values); }

    internal static class SelfReferenceHolder017 { internal static XtraReport Invoke() => new XtraReport(); }
    internal static class SelfReferenceHolder077 { internal static void Call(XtraReport report, object dataSource) => report.DataSource = dataSource; }
    internal static class SelfReferenceHolder098 { internal static void Invoke(XtraReport report) => report.Print(); }
    internal static class SelfReferenceHolder080 { internal static void Invoke(XtraReport report) => report.Dispose(); }
    internal static class LayoutSaver { internal static void Call(XtraReport report, string fileName) => report.SaveLayout(fileName); }
    internal static class LayoutLoader { internal static void Call(XtraReport report, string fileName) => report.LoadLayout(fileName); }

    internal static class InstanceHolder22 { internal static ClsReport.DesignerShowAction Invoke() => new ClsReport.DesignerShowAction(); }
    internal static class LeftLedger { internal static ClsReport.DesignerReopenAction Invoke() => new ClsReport.DesignerReopenAction(); }
    internal static class InstanceHolder34 { internal static XRDesignFormEx Invoke() => new XRDesignFormEx(); }
    internal static class InnerGallery { internal static void Call(XRDesignFormEx form, EventHandler handler) => form.Shown += handler; }
    internal static class DesignerFileNameAssigner { internal static void Call(XRDesignFormEx form, string fileName) => form.FileName = fileName; }
    internal static class DesignerReportOpener { internal static void Call(XRDesignFormEx form, XtraReport report) => form.OpenReport(report); }
    internal static class LowerDirectory { internal static System.Windows.Forms.DialogResult Call(XRDesignFormEx form) => form.ShowDialog(); }
    internal static class MainCabinet { internal static void Call(System.Windows.Forms.Form form) => form.Activate(); }
    internal static class SelfReferenceHolder109 { internal static bool Call(System.Windows.Forms.Form form) => form.Focus(); }
    internal static class SelfReferenceHolder049 { internal static void Call(System.Windows.Forms.Form form, bool topMost) => form.TopMost = topMost; }
    internal static class WindowHandleGetter { internal static IntPtr Call(System.Windows.Forms.Form form) => form.Handle; }
    internal static class InstanceHolder26 { internal static bool Invoke(IntPtr a, IntPtr b) => a != b; }
    internal static class ObjectDisposer { internal static void Call(IDisposable value) => value.Dispose(); }

    internal static class CurrentApplicationGetter { internal static Application Invoke() => Application.Current; }
    internal static class InstanceHolder12 { internal static Dispatcher Call(Application application) => application.Dispatcher; }
    internal static class SelfReferenceHolder110
    {
        internal static DispatcherOperation Call(Dispatcher dispatcher, Delegate method, DispatcherPriority priority, object[] args) => dispatcher.BeginInvoke(method, priority, args);
    }

    internal static class SelfReferenceHolder064 { internal static void Invoke() => GC.Collect(); }
    internal static class FinalizerWaiter { internal static void Invoke() => GC.WaitForPendingFinalizers(); }

    internal static class PathListSplitter { internal static string[] Call(string text, char[] separators) => text.Split(separators); }
    internal static class FileExistenceCheck { internal static bool Invoke(string path) => File.Exists(path); }
    internal static class SelfReferenceHolder061 { internal static void Invoke(string path, FileAttributes attributes) => File.SetAttributes(path, attributes); }
    internal static class FileBytesReader { internal static byte[] Invoke(string path) => File.ReadAllBytes(path); }
    internal static class FileTitleGetter { internal static string Invoke(string path) => Path.GetFileName(path); }
    internal static class InnerRoster { internal static string Invoke(string path) => Path.GetDirectoryName(path); }
    internal static class RightCabinet { internal static bool Invoke(string path) => Directory.Exists(path); }
    internal static class RightLedger { internal static DirectoryInfo Invoke(string path) => new DirectoryInfo(path); }
    internal static class BlankTextCheck { internal static bool Invoke(string text) => string.IsNullOrEmpty(text); }

    internal static class SelfReferenceHolder106 { internal static SqlCommand Invoke() => new SqlCommand(); }
    internal static class CommandTextAssigner { internal static void Call(SqlCommand command, string text) => command.CommandText = text; }
    internal static class InstanceHolder29 { internal static SqlParameterCollection Call(SqlCommand command) => command.Parameters; }
    internal static class ParameterAdder { internal static SqlParameter Call(SqlParameterCollection parameters, string name, SqlDbType type) => parameters.Add(name, type); }
    internal static class ParameterValueAssigner { internal static void Call(SqlParameter parameter, object value) => parameter.Value = value; }
    internal static class SelfReferenceHolder135 { internal static string Invoke() => DalnoLio.Sys.User.M_User_Name; }
    internal static class MainAtlas { internal static int Invoke(SqlCommand command) => DalnoLio.StartupBase.SysObj.ExcuteNonQuery(command); }

    internal static class ExceptionTextBuilder { internal static string Call(Exception ex) => ex.ToString(); }
    internal static class LogWriter { internal static void Invoke(string text) => System.Diagnostics.Trace.WriteLine(text); }
}
