// Stand-in for the Infragistics WPF XAML namespaces, written from the XAML files in this tree that use them.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter")]
[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter.Events")]
[assembly: XmlnsDefinition("http://infragistics.com/Editors", "Infragistics.Windows.Editors")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Controls")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Helpers")]
[assembly: XmlnsDefinition("http://infragistics.com/Windows", "Infragistics.Windows.Themes")]
