using System.Windows;

namespace Norrinix.Launcher;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
