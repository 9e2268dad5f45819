// Stand-in for the MahApps.Metro package, which the registry does not serve: MetroWindow is a
// plain WPF Window, under the XAML namespace that the app's windows use. No themes.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
