// Stand-in for the assembly attributes of ReactiveUI.WPF: the package is not served.
// The views' XAML names ReactiveUserControl through the http://reactiveui.net namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]
