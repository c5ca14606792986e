/*
 * Code-behind whose constructor only loads the control's markup-defined content.
 */
using System.Windows.Controls;

namespace Norrinix.Launcher.Views;

public partial class HeroView : UserControl
{
    public HeroView() => InitializeComponent();
}
