using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary><see cref="ITrayHost"/> over the desktop lifetime: its main window is the one the tray opens.</summary>
internal sealed class AvaloniaTrayHost : ITrayHost
{
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;

    public AvaloniaTrayHost(IClassicDesktopStyleApplicationLifetime desktop) => _desktop = desktop;

    public void ShowMainWindow()
    {
        if (_desktop.MainWindow is not { } window) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }

    public void QuitApplication() => _desktop.Shutdown();
}
