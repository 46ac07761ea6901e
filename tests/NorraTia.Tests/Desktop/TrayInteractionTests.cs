/*
 * Runs under Avalonia's headless test platform with a shown window as the lifetime's MainWindow. A
 * restart from the tray view model is started as a task, the dialog it opens over the main window
 * is found by title, a button is clicked, and only then is the task awaited. A counting
 * IEngineControl records whether a restart ran.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.Tests.Desktop;

/// <summary>The tray's "Restart engine" asking and answering through the desktop's AvaloniaTrayInteraction.</summary>
public class TrayInteractionTests
{
    [AvaloniaFact]
    public async Task Restart_from_the_tray_asks_first_and_reports_the_outcome()
    {
        using var desktop = new ClassicDesktopStyleApplicationLifetime();
        var main = new Window();
        main.Show();
        desktop.MainWindow = main;
        var engine = new Engine();
        var tray = new TrayIconViewModel(new AvaloniaTrayHost(desktop), engine, new AvaloniaTrayInteraction(desktop), engineLaunched: () => true);

        // Not awaited yet: the task stays pending until the dialog is answered.
        var declined = tray.RestartEngineAsync();
        Press(Open(main, "Restart engine?"), "Cancel");
        await declined;
        Assert.Equal(0, engine.Restarts);

        var confirmed = tray.RestartEngineAsync();
        Press(Open(main, "Restart engine?"), "OK");
        // After confirming, a second dialog reports the outcome and needs its own OK before the
        // task completes.
        Press(Open(main, "Engine restarted"), "OK");
        await confirmed;
        Assert.Equal(1, engine.Restarts);
        // Both dialogs have closed.
        Assert.Empty(main.OwnedWindows);
        main.Close();
    }

    /// <summary>The dialog open over the main window, modal to it.</summary>
    private static Window Open(Window main, string title)
    {
        // RunJobs drains queued UI work, so the dialog opened by the pending call is owned by main
        // before the lookup.
        Dispatcher.UIThread.RunJobs();
        return Assert.Single(main.OwnedWindows, w => w.Title == title);
    }

    private static void Press(Window window, string label)
    {
        // Single throws unless exactly one button in the dialog carries that label.
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label));
        // Raises the click event directly, and the RunJobs after it lets the dialog close and the
        // waiting code go on.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private sealed class Engine : IEngineControl
    {
        public int Restarts { get; private set; }
        public bool CanRestart => true;

        public Task<EngineRestartResult> RestartAsync(CancellationToken cancellationToken = default)
        {
            // Counts each call and always reports a successful restart.
            Restarts++;
            return Task.FromResult(EngineRestartResult.Restarted());
        }
    }
}
