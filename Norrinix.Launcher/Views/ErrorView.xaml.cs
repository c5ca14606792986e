using System.Windows.Controls;

namespace Norrinix.Launcher.Views;

public partial class ErrorView : UserControl { public ErrorView() => InitializeComponent(); }
