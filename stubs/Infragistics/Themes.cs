// Stand-in for the Infragistics WPF themes. A theme's style is a
// plain style for its target type, with no setters of its own.
using System.Windows;
using Infragistics.Windows.DataPresenter;

namespace Infragistics.Windows.Themes
{
    /// <summary>The styles of one DataPresenter theme, named by its locator type.</summary>
    public static class DataPresenterResourceSet<T> where T : new()
    {
        static readonly Style dataRecordCellArea = new Style(typeof(DataRecordCellArea));
        public static Style DataRecordCellArea { get { return dataRecordCellArea; } }
    }

    public static class DataPresenterOffice2k7Blue
    {
        public class Locator { }
    }
}
