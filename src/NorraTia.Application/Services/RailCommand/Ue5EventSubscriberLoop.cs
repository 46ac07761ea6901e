/*
 * Polls the sidecar event feed for the currently selected layout and pushes mapped events into the
 * occupancy and external-delta ingresses. Each pass re-reads the layout and rebinds on change. It
 * waits while no layout is selected or authority is not Physical, then polls from the cursor. A
 * null batch triggers a doubling, capped backoff, and a gap batch only moves the cursor. Otherwise
 * events are ingested in order and the cursor moves to NextSince.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

public sealed class Ue5EventSubscriberLoop
{
    private readonly ISidecarEventClient _eventClient;
    private readonly IRawOccupancyIngress _occupancyIngress;
    private readonly IExternalStateDeltaIngress _deltaIngress;
    private readonly Func<Guid, CancellationToken, Task<RuntimeAuthorityOutcome>> _resolveAuthority;
    private readonly Action<Guid> _onPollSuccess;
    private readonly ILogger _logger;
    private readonly int _pollTimeoutMs;
    private readonly TimeSpan _idleAuthorityPause;
    private readonly TimeSpan _backoffMin;
    private readonly TimeSpan _backoffMax;

    public Ue5EventSubscriberLoop(
        ISidecarEventClient eventClient,
        IRawOccupancyIngress occupancyIngress,
        IExternalStateDeltaIngress deltaIngress,
        Func<Guid, CancellationToken, Task<RuntimeAuthorityOutcome>> resolveAuthority,
        Action<Guid> onPollSuccess,
        ILogger logger,
        int pollTimeoutMs,
        TimeSpan idleAuthorityPause,
        TimeSpan backoffMin,
        TimeSpan backoffMax)
    {
        _eventClient = eventClient;
        _occupancyIngress = occupancyIngress;
        _deltaIngress = deltaIngress;
        _resolveAuthority = resolveAuthority;
        _onPollSuccess = onPollSuccess;
        _logger = logger;
        _pollTimeoutMs = pollTimeoutMs;
        _idleAuthorityPause = idleAuthorityPause;
        _backoffMin = backoffMin;
        _backoffMax = backoffMax;
    }

    public async Task RunAsync(Func<Guid?> currentLayout, CancellationToken stoppingToken)
    {
        long cursor = 0;
        Guid boundLayout = Guid.Empty;
        var backoff = _backoffMin;

        while (!stoppingToken.IsCancellationRequested)
        {
            var layoutId = currentLayout() ?? Guid.Empty;
            // Cursor and backoff belong to the bound layout. A layout change resets both, so a new
            // layout never resumes from the previous one's position or delay.
            if (layoutId != boundLayout)
            {
                boundLayout = layoutId;
                cursor = 0;
                backoff = _backoffMin;
            }

            if (layoutId == Guid.Empty)
            {
                await DelayAsync(_idleAuthorityPause, stoppingToken);
                continue;
            }

            var authority = await _resolveAuthority(layoutId, stoppingToken);
            // Authority is resolved again on every pass, so a switch away from Physical stops
            // polling on the next pass without rebinding.
            if (authority != RuntimeAuthorityOutcome.Physical)
            {
                await DelayAsync(_idleAuthorityPause, stoppingToken);
                continue;
            }

            var batch = await _eventClient.PollAsync(cursor, _pollTimeoutMs, stoppingToken);

            if (batch is null)
            {
                _logger.LogDebug(
                    "[Ue5EventSubscriber] Null batch for layout {LayoutId} (UE5 down/unauth); backing off {Backoff}ms",
                    layoutId, backoff.TotalMilliseconds);

                await DelayAsync(backoff, stoppingToken);
                // The current value is waited first and only then doubled, so the first failure
                // waits backoffMin.
                backoff = NextBackoff(backoff);
                continue;
            }

            backoff = _backoffMin;
            _onPollSuccess(layoutId);

            // A gap batch's events are dropped, not ingested, and the cursor jumps to NextSince so
            // polling restarts from that baseline.
            if (batch.Gap)
            {
                _logger.LogWarning(
                    "[Ue5EventSubscriber] GAP for layout {LayoutId} — re-baselining cursor {Old}->{New} (dropping {Count} partial events)",
                    layoutId, cursor, batch.NextSince, batch.Events.Count);

                cursor = batch.NextSince;
                continue;
            }

            foreach (var evt in batch.Events)
                Ingest(evt, layoutId);

            // The cursor advances only after the whole batch has been ingested.
            cursor = batch.NextSince;
        }
    }

    private void Ingest(SidecarEvent evt, Guid expectedLayoutId)
    {
        var result = Ue5EventStateMapper.Map(evt, expectedLayoutId);

        switch (result.Kind)
        {
            // Ignored results, and kinds whose payload is null, fall through the switch and are
            // dropped without logging.
            case Ue5StateMapKind.Occupancy when result.Occupancy is { } report:
                _occupancyIngress.Publish(report);
                break;

            case Ue5StateMapKind.ExternalDelta when result.Delta is { } delta:
                _deltaIngress.Publish(delta);
                break;
        }
    }

    /// <summary>
    /// Doubles the delay and caps it at backoffMax. With a 500 ms minimum and a 4000 ms maximum,
    /// the waits run 500, 1000, 2000, 4000, 4000.
    /// </summary>
    private TimeSpan NextBackoff(TimeSpan current)
    {
        var next = TimeSpan.FromMilliseconds(current.TotalMilliseconds * 2);
        return next > _backoffMax ? _backoffMax : next;
    }

    /// <summary>
    /// Swallows only the cancellation caused by the given token, so shutdown during a wait returns
    /// normally and the while condition ends the loop.
    /// </summary>
    private static async Task DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }
}
