using System.Windows;
using System.Windows.Controls;

namespace Norrinix.Launcher.Views;

public partial class WorkView : UserControl { public WorkView() => InitializeComponent(); }
