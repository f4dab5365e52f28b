// Stand-in for the assembly attributes of MahApps.Metro and MahApps.Metro.IconPacks: the packages are not served.
// The XAML namespaces the views use map to this assembly; Themes/Generic.xaml holds the default styles.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]
