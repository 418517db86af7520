// Stand-in for MaterialDesignThemes' PackIcon (not served), drawing from Material.Icons' geometry:
// maps the XAML namespace the views declare (xmlns:materialDesign) onto this assembly.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]
