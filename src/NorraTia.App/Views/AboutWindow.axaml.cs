/*
 * Code-behind for an about dialog that shows the running Avalonia and .NET versions and handles
 * its website and close buttons.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NorraTia.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        // Must run first so that VersionText exists before it is set.
        InitializeComponent();
        var avalonia = typeof(Avalonia.Application).Assembly.GetName().Version;
        // ToString(3) keeps major.minor.build and ToString(2) keeps major.minor; a null Avalonia
        // version leaves that part blank.
        VersionText.Text = $"Avalonia {avalonia?.ToString(3)} · .NET {System.Environment.Version.ToString(2)}";
    }

    private async void OnWebsiteClick(object? sender, RoutedEventArgs e)
    {
        // With no top level, the click does nothing.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is not null)
            await launcher.LaunchUriAsync(new System.Uri("https://www.norratia.example"));
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
