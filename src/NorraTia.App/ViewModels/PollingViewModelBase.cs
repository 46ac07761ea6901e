using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Base for list-backed screens that refresh live. Adds a polling fallback while
/// active: a dropped subscription degrades to a lagging screen rather than a frozen one.
/// </summary>
public abstract partial class PollingViewModelBase : ViewModelBase, IActivatableViewModel
{
    private readonly TimeSpan _pollInterval;
    private CancellationTokenSource? _pollCts;

    protected PollingViewModelBase(TimeSpan? pollInterval = null)
    {
        // A null interval means a 3-second poll.
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>The most recently fired refresh — await it in tests to await the load deterministically.</summary>
    public Task? LastRefresh { get; private set; }

    /// <summary>Fetch screen data into the observable collections.</summary>
    protected abstract Task RefreshCoreAsync();

    /// <summary>
    /// LastRefresh always points to the latest refresh, whether it came from the command,
    /// activation or a timer tick.
    /// </summary>
    protected Task RefreshNow() => LastRefresh = RefreshCoreAsync();

    [RelayCommand]
    private Task Refresh() => RefreshNow();

    public void Activate()
    {
        // Refresh at once so the screen does not wait a full interval for its first data.
        RefreshNow();
        StartPolling();
    }

    public void Deactivate() => StopPolling();

    private void StartPolling()
    {
        // Stopping first means a repeated Activate replaces the running loop instead of adding a
        // second one.
        StopPolling();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        // The task is discarded. Cancelling the token ends the loop through the caught
        // OperationCanceledException.
        _ = PollLoopAsync(cts.Token);
    }

    private void StopPolling()
    {
        if (_pollCts is not null)
        {
            _pollCts.Cancel();
            _pollCts.Dispose();
            _pollCts = null;
        }
    }

    [SuppressMessage("Blocking", "VSTHRD001:Avoid legacy thread switching APIs", Justification = "Background load marshals onto the dispatcher like any non-UI continuation.")]
    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(_pollInterval);
            // With ConfigureAwait(false), ticks resume off the UI thread.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // The refresh writes observable collections bound to the view, so it is marshalled
                // onto the UI thread.
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() => RefreshNow());
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A failed tick is skipped; the next tick tries again.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
