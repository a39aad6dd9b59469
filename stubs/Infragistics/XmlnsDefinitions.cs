// Stand-in for the Infragistics WPF XAML namespaces, and where the editors' default looks are: the
// assembly's Themes/Generic.xaml.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter")]
[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter.Events")]
[assembly: XmlnsDefinition("http://infragistics.com/Editors", "Infragistics.Windows.Editors")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Controls")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Helpers")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Themes")]
