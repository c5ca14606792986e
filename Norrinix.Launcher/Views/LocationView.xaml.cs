/*
 * Code-behind that constructs the control solely from its XAML definition.
 */
using System.Windows.Controls;
using System.Windows;

namespace Norrinix.Launcher.Views;

public partial class LocationView : UserControl
{
    public LocationView() => InitializeComponent();
}
