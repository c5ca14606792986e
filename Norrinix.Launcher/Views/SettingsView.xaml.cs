/*
 * Moves keyboard focus into NameBox when it becomes visible, or when it turns editable while
 * already visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Norrinix.Launcher.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        NameBox.IsVisibleChanged += (_, e) => { if (e.NewValue is true) FocusNameBox(); };
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(TextBox.IsReadOnlyProperty, typeof(TextBox))
            .AddValueChanged(NameBox, (_, _) =>
            {
                if (!NameBox.IsReadOnly && NameBox.IsVisible) FocusNameBox();
            });
    }

    /// <summary>
    /// Input priority defers focusing until queued rendering and data-binding work has run, so the
    /// box is ready.
    /// </summary>
    private void FocusNameBox() => Dispatcher.BeginInvoke(() =>
    {
        NameBox.Focus();
        Keyboard.Focus(NameBox);
    }, System.Windows.Threading.DispatcherPriority.Input);
}
