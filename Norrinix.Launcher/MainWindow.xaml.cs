/*
 * Lends the view model the window's side effects: shell-opened addresses, Explorer folders, a
 * folder picker and an OK/Cancel question owned by this window. A tab change reaches the view
 * model only when it differs from the model's current page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Launcher;

/// <summary>The window: tabs, views and dock; the folder picker, the browser and Explorer are opened from here.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>
    /// The started process is disposed at once; only the launch matters, not a handle to it.
    /// </summary>
    public void OpenBrowser(Uri address) => Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    public void OpenFolder(string path) => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path } })?.Dispose();

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    public bool Confirm(string title, string body) =>
        MessageBox.Show(this, body, title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

    private async void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // The Source test ignores selection changes bubbling up from inner controls, and the index
        // test keeps a page the model already set from being shown twice.
        if (e.Source == Tabs && DataContext is MainViewModel model && Tabs.SelectedIndex != model.PageIndex)
            await model.ShowAsync((LauncherPage)Tabs.SelectedIndex);
    }
}
