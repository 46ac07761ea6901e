using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The Avalonia application: boots, then shows the login window (or the root window when a
/// session was restored), lives in the tray, and moves between windows as the view models ask.
/// </summary>
public partial class App : Avalonia.Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;

    /// <summary>The provider built once by <c>Program.Main</c>.</summary>
    public IServiceProvider? Services { get; init; }

    /// <summary>Fills <see cref="DesktopBootState.Result"/> before the first window opens.</summary>
    public Func<Task>? Boot { get; init; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop || Services is null) return;
        _desktop = desktop;
        // The shell lives in the tray: closing a window does not end the process, Quit does.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (Boot is not null) await Boot();
        StartTray(desktop);
        if (DesktopBootState.Result.AuthRestored) ShowRoot(); else ShowLogin();
    }

    private void ShowLogin()
    {
        var vm = Services!.GetRequiredService<LoginViewModel>();
        vm.Completed += (_, _) => ShowRoot();
        vm.QuitRequested += (_, _) => _desktop!.Shutdown();
        Show(new LoginWindow { DataContext = vm });
    }

    private void ShowRoot()
    {
        var vm = Services!.GetRequiredService<RootViewModel>();
        var window = new RootWindow { DataContext = vm };
        vm.SignOutRequested += async (_, _) =>
        {
            await Services!.GetRequiredService<IAuthService>().SignOutAsync();
            Services!.GetService<IBriefcaseContext>()?.Clear();
            ShowLogin();
        };
        vm.ExitRequested += (_, _) => _desktop!.Shutdown();
        vm.AboutRequested += (_, _) => new AboutWindow().ShowDialog(window);
        Show(window);
    }

    /// <summary>Makes <paramref name="window"/> the main window (the one the tray and file picker find) and closes the one before.</summary>
    private void Show(Window window)
    {
        var previous = _desktop!.MainWindow;
        window.Closing += (_, e) => CloseToTrayBehavior.HandleClosing(e.CloseReason, e.IsProgrammatic, cancel => e.Cancel = cancel, window.Hide);
        _desktop.MainWindow = window;
        window.Show();
        previous?.Close();
    }

    private void StartTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var vm = new TrayIconViewModel(
            new AvaloniaTrayHost(desktop),
            Services!.GetService<IEngineControl>(),
            new AvaloniaTrayInteraction(desktop),
            telemetry: Services!.GetService<IHardwareTelemetryService>(),
            briefcase: Services!.GetService<IBriefcaseContext>(),
            alertSink: Services!.GetService<IDesktopAlertSink>());
        var header = new NativeMenuItem { IsEnabled = false };
        header.Bind(NativeMenuItem.HeaderProperty, new Binding(nameof(vm.Header)) { Source = vm });
        var tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://NorraTia.App/Assets/branding/icon.png"))),
            Command = vm.OpenCommand,
            Menu = new NativeMenu
            {
                header,
                new NativeMenuItemSeparator(),
                new NativeMenuItem("Open") { Command = vm.OpenCommand },
                new NativeMenuItem("Restart engine") { Command = vm.RestartEngineCommand },
                new NativeMenuItemSeparator(),
                new NativeMenuItem("Quit") { Command = vm.QuitCommand },
            },
        };
        tray.Bind(TrayIcon.ToolTipTextProperty, new Binding(nameof(vm.Tooltip)) { Source = vm });
        TrayIcon.SetIcons(this, new TrayIcons { tray });
        desktop.Exit += (_, _) => vm.Dispose();
        vm.StartHealthPolling();
    }
}
