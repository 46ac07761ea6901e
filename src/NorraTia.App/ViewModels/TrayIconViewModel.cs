using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Backs the system tray icon and its context menu.
/// Deliberately thin: the tooltip, the header and the notification feed are already
/// owned by <see cref="TrayStatus"/> / <see cref="Services.TrayNotificationFeed"/>;
/// this class only gathers the live inputs those types consume (engine health, briefcase state)
/// and routes the single <c>Header</c> binding the whole menu hangs off.
/// <para>
/// Commands that drive real hardware/engine operations (restart engine) ride the composition-
/// root-wired services (<see cref="IEngineControl"/>, <see cref="ITrayInteraction"/>,
/// <see cref="IHardwareTelemetryService"/>) when wired; each degrades to an honest no-op when its
/// service is missing (design-time previewer, or a standalone desktop launch with no scanner host)
/// rather than throwing. Restart is the one hardware-touching action, and its success/failure is
/// reported explicitly.
/// </para>
/// <para>
/// Health is pulled by explicit calls (<see cref="RefreshHealthAsync"/>, <see cref="ApplyHealth"/>)
/// and by the poll that <see cref="StartHealthPolling"/> starts.
/// </para>
/// </summary>
public sealed partial class TrayIconViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The host is the only required dependency; every other collaborator may be null and each use
    /// of it checks first.
    /// </summary>
    private readonly ITrayHost _host;
    private readonly IEngineControl? _engineControl;
    private readonly ITrayInteraction? _interaction;
    private readonly IHardwareTelemetryService? _telemetry;
    private readonly IBriefcaseContext? _briefcase;
    private readonly IDesktopAlertSink? _alertSink;       // live-alert badge source (single-runtime design spec §7.2)
    private readonly Func<bool> _engineLaunched;
    private CancellationTokenSource? _pollCts;
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    [NotifyPropertyChangedFor(nameof(Header))]
    [NotifyPropertyChangedFor(nameof(Notifications))]
    [NotifyPropertyChangedFor(nameof(BadgeCount))]
    [NotifyPropertyChangedFor(nameof(HasBadge))]
    private TrayStatus _status;

    /// <remarks>
    /// Uses a no-op headless host so the design-time previewer (and any caller that genuinely
    /// has no host UI to drive) never needs one — every real call path passes the app's tray host
    /// explicitly.
    /// </remarks>
    public TrayIconViewModel()
        : this(new NoOpTrayHost())
    {
    }

    /// <param name="host">Surfaces an opened tray window / shuts the shell down.</param>
    /// <param name="engineControl">Drives a real engine restart; null when no engine is wired.</param>
    /// <param name="interaction">Confirms a destructive action and reports its outcome; null when none is wired (degrades to a silent/no-op path rather than exploding).</param>
    /// <param name="engineLaunched">Whether this process launched the engine; defaults to the desktop boot state.</param>
    /// <param name="alertSink">
    /// The shell's <see cref="IDesktopAlertSink"/> — the single runtime design spec §7.2 ("alert
    /// badges comes from the provider layer"). Null when none is wired (design-time previewer),
    /// which degrades alert badging to a no-op rather than exploding.
    /// </param>
    public TrayIconViewModel(
        ITrayHost host,
        IEngineControl? engineControl = null,
        ITrayInteraction? interaction = null,
        IHardwareTelemetryService? telemetry = null,
        IBriefcaseContext? briefcase = null,
        Func<bool>? engineLaunched = null,
        IDesktopAlertSink? alertSink = null)
    {
        // A null host is rejected up front because Open and Quit call it without a check.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _engineControl = engineControl;
        _interaction = interaction;
        _telemetry = telemetry;
        _briefcase = briefcase;
        _alertSink = alertSink;
        // The delegate is evaluated on every status composition, not captured once, so a later
        // change in boot state is picked up on the next recompose.
        _engineLaunched = engineLaunched ?? (() => DesktopBootState.Result.EngineLaunched);

        if (_briefcase is not null)
        {
            _briefcase.Changed += OnBriefcaseChanged;
        }
        if (_alertSink is not null)
        {
            _alertSink.Changed += OnAlertsChanged;
        }

        // Written to the backing field, so no change notifications fire during construction; the
        // initial tier still depends on briefcase state and the launch flag.
        _status = ComposeStatus(EngineHealth.Unknown);
    }

    /// <summary>Whether an engine restart is actually wired (a restart with no engine is a no-op, not an error).</summary>
    public bool CanRestartEngine => _engineControl?.CanRestart ?? false;

    /// <summary>The tray icon's tooltip — always what a hovering user sees at a glance.</summary>
    public string Tooltip => Status.ToTooltip();

    /// <summary>The menu's top label item and the single binding the whole XAML menu hangs off.</summary>
    public string Header => Status.ToHeader();

    /// <summary>The tray notification feed (scanner health, connectivity, flags) plus live alerts, most severe first.</summary>
    public IReadOnlyList<TrayNotification> Notifications
    {
        get
        {
            // Rebuilt on every read, and BadgeCount and HasBadge each read it again, so one badge
            // refresh builds the feed several times.
            IReadOnlyList<TrayNotification> feed = TrayNotificationFeed.Build(Status);
            IReadOnlyList<TrayNotification>? alerts = _alertSink?.Active;
            if (alerts is null || alerts.Count == 0)
            {
                return feed;
            }

            // Live operational alerts (sync failures, session overruns — single-runtime design spec §7.2) are
            // merged ahead of the status feed, then the whole list is ordered by severity.
            var merged = new List<TrayNotification>(alerts);
            merged.AddRange(feed);
            return merged.OrderByDescending(n => n.Severity).ToList();
        }
    }

    /// <summary>Count of notifications — what the icon's badge shows.</summary>
    public int BadgeCount => Notifications.Count;

    /// <summary>Whether the icon should show its alert badge at all.</summary>
    public bool HasBadge => BadgeCount > 0;

    [RelayCommand]
    public void Open() => _host.ShowMainWindow();

    [RelayCommand]
    public void Quit() => _host.QuitApplication();

    [RelayCommand(CanExecute = nameof(CanRestartEngine))]
    public async Task RestartEngineAsync()
    {
        // Without engine control there is no prompt and no report at all.
        if (_engineControl is null)
        {
            return;
        }

        if (_interaction is not null)
        {
            // With no interaction service wired, the restart proceeds without confirmation.
            bool confirmed = await _interaction.ConfirmAsync(
                "Restart engine?",
                "This stops the running UE5 engine and starts a fresh one. Live operate surfaces will briefly disconnect.");
            if (!confirmed)
            {
                return;
            }
        }

        EngineRestartResult result;
        try
        {
            // Any exception is folded into a Failed result so the outcome report below still runs
            // rather than the command faulting.
            result = await _engineControl.RestartAsync();
        }
        catch (Exception ex)
        {
            result = EngineRestartResult.Failed(ex.Message);
        }

        // The restart has already happened at this point; without an interaction service its
        // outcome is simply not surfaced.
        if (_interaction is null)
        {
            return;
        }

        // A Detail supplied by the result wins over the stock text; any outcome other than
        // Restarted or NoEngine is reported as a failure.
        var (title, detail) = result.Outcome switch
        {
            EngineRestartOutcome.Restarted => ("Engine restarted", result.Detail ?? "A fresh UE5 engine was started."),
            EngineRestartOutcome.NoEngine => ("No engine to restart", result.Detail ?? "This session is running host-only (no UE5 engine was launched)."),
            _ => ("Engine restart failed", result.Detail ?? "The engine could not be restarted. See the logs for details."),
        };
        await _interaction.ReportAsync(title, detail);
    }

    /// <summary>Starts a low-frequency health poll once the shell is alive (called from the window).</summary>
    public void StartHealthPolling()
    {
        // Runs before the guard so the restart command's enablement is refreshed even when there
        // is no telemetry or polling already started.
        RefreshCapabilities();

        // A non-null token source means the loop is already running, so repeated calls start at
        // most one poll; after Dispose it never restarts.
        if (_telemetry is null || _pollCts is not null || _disposed)
        {
            return;
        }

        _pollCts = new CancellationTokenSource();
        // Fire-and-forget; cancellation of the token in Dispose is the only way the loop stops.
        _ = HealthPollLoopAsync(_telemetry, _pollCts.Token);
    }

    /// <summary>
    /// Re-evaluates <see cref="CanRestartEngine"/> and pokes the restart command's <c>CanExecute</c>.
    /// Called once at startup (from <see cref="StartHealthPolling"/>) and re-run by the home screen after the Back
    /// Office's one-time engine-capacity probe resolves (arch overview §3.1c).
    /// </summary>
    public void NotifyEngineMayHaveChanged() => RefreshCapabilities();

    private void RefreshCapabilities()
    {
        OnPropertyChanged(nameof(CanRestartEngine));
        RestartEngineCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Pulls one health snapshot from engine telemetry and folds it into the composite status.
    /// </summary>
    public async Task RefreshHealthAsync(CancellationToken cancellationToken = default)
    {
        if (_telemetry is null)
        {
            return;
        }

        HostHealthView? health = null;
        try
        {
            health = await _telemetry.GetHealthAsync(cancellationToken);
        }
        catch
        {
            health = null;
        }

        ApplyHealth(health);
        // Re-run after each poll because CanRestart on the engine control may change as health
        // changes.
        RefreshCapabilities();
    }

    /// <summary>Folds an already-obtained health snapshot into the composite status.</summary>
    public void ApplyHealth(HostHealthView? health) => Status = ComposeStatus(TrayStatus.FromHealth(health));

    /// <summary>
    /// Resolves a menu command's kind to its live bound <see cref="System.Windows.Input.ICommand"/> — used by
    /// <c>OperatorShellViewModel</c>'s in-app tray surface (which renders <see cref="Notifications"/>, not these
    /// native items) so the two surfaces share one source of truth for what each action actually does.
    /// </summary>
    public ICommand ResolveCommand(TrayMenuCommandKind kind) => kind switch
    {
        TrayMenuCommandKind.Open => OpenCommand,
        TrayMenuCommandKind.RestartEngine => RestartEngineCommand,
        TrayMenuCommandKind.Quit => QuitCommand,
        _ => null!,
    };

    private TrayStatus ComposeStatus(EngineHealth engine)
    {
        // A mounted briefcase with no current layout name is still labelled, as "briefcase", so
        // the label is non-null exactly when mounted.
        string? briefcaseLabel = _briefcase is { IsMounted: true }
            ? _briefcase.Current?.LayoutName ?? "briefcase"
            : null;

        return new TrayStatus(DeriveTier(engine, briefcaseLabel), engine, briefcaseLabel);
    }

    private RuntimeTier DeriveTier(EngineHealth engine, string? briefcaseLabel)
    {
        // Precedence is briefcase mounted, then engine launched here, then engine health; a
        // mounted briefcase outranks everything else.
        if (briefcaseLabel is not null)
        {
            return RuntimeTier.StandaloneOffline;
        }

        // The one-time capacity probe runs on the Back Office, never on this tray/scanner machine, so
        // EngineLaunched here means only "this process actually spawned the engine". Its presence is the
        // desktop-standalone signal on this machine; everything else falls back to the classic host/cloud split.
        if (_engineLaunched())
        {
            return RuntimeTier.DesktopStandalone;
        }

        // Any known health value, good or bad, maps to Cloud; only Unknown keeps the tier Unknown.
        return engine switch
        {
            EngineHealth.Unknown => RuntimeTier.Unknown,
            _ => RuntimeTier.Cloud,
        };
    }

    private async Task HealthPollLoopAsync(IHardwareTelemetryService telemetry, CancellationToken token)
    {
        // One snapshot right away, then a refresh every five seconds on the UI thread.
        await RefreshHealthAsync(token).ConfigureAwait(false);

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // Awaiting the invoke keeps ticks from overlapping: the next wait starts only
                // after the UI-thread refresh finishes.
                await Dispatcher.UIThread.InvokeAsync(() => RefreshHealthAsync(token));
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
    }

    private void OnBriefcaseChanged(object? sender, EventArgs e)
    {
        // The engine axis is owned by telemetry polling; only the briefcase axis is recomposed
        // synchronously, avoiding an await on every mount event.
        Status = ComposeStatus(Status.Engine);
    }

    private void OnAlertsChanged(object? sender, EventArgs e)
    {
        // Alerts are raised from background watchdog/telemetry paths — re-marshal onto the Dispatcher.
        void Republish()
        {
            OnPropertyChanged(nameof(Notifications));
            OnPropertyChanged(nameof(BadgeCount));
            OnPropertyChanged(nameof(HasBadge));
        }

        // Raised directly when already on the UI thread so the refresh is not deferred behind a
        // post.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Republish();
        }
        else
        {
            Dispatcher.UIThread.Post(Republish);
        }
    }

    public void Dispose()
    {
        // Idempotent; the flag also blocks a later StartHealthPolling from starting a new poll.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        if (_briefcase is not null)
        {
            _briefcase.Changed -= OnBriefcaseChanged;
        }
        if (_alertSink is not null)
        {
            _alertSink.Changed -= OnAlertsChanged;
        }
        // Cancel ends the loop at its next wait; an in-flight refresh swallows the cancellation
        // and applies a null snapshot.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    /// <summary>Inert host for the design-time ctor — never actually receives a call.</summary>
    private sealed class NoOpTrayHost : ITrayHost
    {
        public void ShowMainWindow()
        {
        }

        public void QuitApplication()
        {
        }
    }
}
