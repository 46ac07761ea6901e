using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Track honesty contract — UE5 /events CONSUMER (STREAM consumer).
///
/// Long-polls the UE5 sidecar GET /events (25s timeout) and routes each RawOccupancy delta
/// through the RawOccupancyIngress seam; a state-delta transition routes through
/// ExternalStateDeltaIngress.
///
/// GATED by the backend Runtime Authority: events are queried ONLY while the bound layout is
/// Live/Hybrid AND a fresh sidecar health sample is healthy; otherwise the subscriber idles
/// (pauses, re-checks, never drops the integration).
/// </summary>
public sealed class Ue5EventSubscriberService : BackgroundService
{
    private const int PollTimeoutMs = 25_000;
    private static readonly TimeSpan IdleAuthorityPause = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Retry backoff lies between 250 ms and 5 s; the 2 s idle pause is the interval between
    /// authority re-checks while events are not queried.
    /// </summary>
    private static readonly TimeSpan BackoffMin = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan BackoffMax = TimeSpan.FromSeconds(5);

    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ISidecarEventClient _eventClient;
    private readonly IRawOccupancyIngress _occupancyIngress;
    private readonly IExternalStateDeltaIngress _deltaIngress;
    private readonly ISidecarHealth _sidecarHealth;
    private readonly ILiveOperationsStateCache _liveCache;
    private readonly TimeProvider _clock;
    private readonly ILogger<Ue5EventSubscriberService> _logger;

    // TTL-cached single active-session lookup (its own context per lookup, never held
    // across the long-poll): the subscriber acts on the layout of the currently-active session.
    private Guid _cachedLayoutId = Guid.Empty;
    private Guid _cachedOrgId = Guid.Empty;
    private DateTimeOffset _cachedAtUtc = DateTimeOffset.MinValue;
    private static readonly TimeSpan DiscoveryTtl = TimeSpan.FromSeconds(5);

    public Ue5EventSubscriberService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ISidecarEventClient eventClient,
        IRawOccupancyIngress occupancyIngress,
        IExternalStateDeltaIngress deltaIngress,
        ISidecarHealth sidecarHealth,
        ILiveOperationsStateCache liveCache,
        TimeProvider clock,
        ILogger<Ue5EventSubscriberService> logger)
    {
        _contextFactory = contextFactory;
        _eventClient = eventClient;
        _occupancyIngress = occupancyIngress;
        _deltaIngress = deltaIngress;
        _sidecarHealth = sidecarHealth;
        _liveCache = liveCache;
        _clock = clock;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[Ue5EventSubscriber] Starting UE5 /events long-poll subscriber");

        var loop = new Ue5EventSubscriberLoop(
            _eventClient,
            _occupancyIngress,
            _deltaIngress,
            resolveAuthority: ResolveAuthorityAsync,
            onPollSuccess: MarkConnectivityHealthy,
            _logger,
            pollTimeoutMs: PollTimeoutMs,
            idleAuthorityPause: IdleAuthorityPause,
            backoffMin: BackoffMin,
            backoffMax: BackoffMax);

        try
        {
            // Cancellation from the host ends the loop quietly; a cancellation not caused by
            // stoppingToken, or any other exception, still propagates out of ExecuteAsync.
            await loop.RunAsync(() => DiscoverActiveLayoutId(stoppingToken), stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        _logger.LogInformation("[Ue5EventSubscriber] Stopped");
    }

    /// <summary>
    /// The layout governing the currently-active session, TTL-cached.
    /// Null only outside an active operation — the subscriber then idles.
    /// </summary>
    private Guid? DiscoverActiveLayoutId(CancellationToken ct)
    {
        // Within the TTL the cached answer is reused, including a cached "no active session", so
        // an idle layout costs at most one query every 5 seconds; the first call always queries
        // because _cachedAtUtc starts at MinValue.
        if (_clock.GetUtcNow() - _cachedAtUtc < DiscoveryTtl)
        {
            return _cachedLayoutId == Guid.Empty ? null : _cachedLayoutId;
        }

        try
        {
            // The async query is blocked on here because the loop takes a synchronous delegate;
            // the context is created and disposed inside the call, so no connection is held across
            // the long-poll.
            var (layoutId, orgId) = DiscoverActiveLayoutCoreAsync(ct).GetAwaiter().GetResult();
            _cachedLayoutId = layoutId;
            _cachedOrgId = orgId;
        }
        catch (Exception ex)
        {
            // A failed lookup clears both ids, so the loop idles and MarkConnectivityHealthy marks
            // nothing until a later lookup succeeds.
            _logger.LogDebug(ex, "[Ue5EventSubscriber] Active-layout discovery failed; idling");
            _cachedLayoutId = Guid.Empty;
            _cachedOrgId = Guid.Empty;
        }

        // The timestamp is refreshed after both success and failure, so a failing database is
        // retried no more than once per TTL instead of on every loop pass.
        _cachedAtUtc = _clock.GetUtcNow();
        return _cachedLayoutId == Guid.Empty ? null : _cachedLayoutId;
    }

    private async Task<(Guid LayoutId, Guid OrganizationId)> DiscoverActiveLayoutCoreAsync(CancellationToken ct)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // Query filters are bypassed, so soft-deleted rows are excluded by the explicit DeletedAt
        // check; with several active sessions the most recently started one wins.
        var row = await context.OpsSessions.IgnoreQueryFilters()
            .Where(s => s.Status == OpsSessionStatus.Active && s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAtUtc)
            .Select(s => new { s.LayoutId, s.OrganizationId })
            .FirstOrDefaultAsync(ct);
        // Org = the session's own.
        return row is null ? (Guid.Empty, Guid.Empty) : (row.LayoutId, row.OrganizationId);
    }

    /// <summary>
    /// A successful GET /events is the UE5 connectivity signal. Mark only the layout cached
    /// for the currently-active session, and only once its organization is known.
    /// </summary>
    private void MarkConnectivityHealthy(Guid layoutId)
    {
        // A layout id from the loop that no longer matches the cached session, or an unknown
        // organization, is ignored, so connectivity is never recorded against a stale or unowned
        // layout.
        if (layoutId == Guid.Empty
            || _cachedLayoutId != layoutId
            || _cachedOrgId == Guid.Empty)
        {
            return;
        }

        _liveCache.MarkConnectivityHealthy(layoutId, _cachedOrgId, _clock.GetUtcNow());
    }

    /// <summary>
    /// The runtime authority for a layout, from its integration mode and a fresh sidecar
    /// health sample. Any failure reports Unavailable.
    /// </summary>
    private async Task<RuntimeAuthorityOutcome> ResolveAuthorityAsync(Guid layoutId, CancellationToken ct)
    {
        if (layoutId == Guid.Empty)
        {
            return RuntimeAuthorityOutcome.Unavailable;
        }

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var integrationMode = await context.Layouts.IgnoreQueryFilters()
                .AsNoTracking()
                .Where(l => l.Id == layoutId && l.DeletedAt == null)
                .Select(l => (OperationsIntegrationMode?)l.IntegrationMode)
                .FirstOrDefaultAsync(ct);
            // A null means the layout is missing or soft-deleted; the nullable cast in the
            // projection keeps that apart from an enum's default value.
            if (integrationMode is null)
            {
                return RuntimeAuthorityOutcome.Unavailable;
            }

            var integrityAware = integrationMode is OperationsIntegrationMode.Live or OperationsIntegrationMode.Hybrid;
            // Simulated is checked before the health sample, so a simulated layout never depends
            // on the sidecar; any mode other than Live, Hybrid or Simulated reports Unavailable.
            if (integrationMode == OperationsIntegrationMode.Simulated)
            {
                return RuntimeAuthorityOutcome.Simulated;
            }
            if (!integrityAware)
            {
                return RuntimeAuthorityOutcome.Unavailable;
            }

            // Both conditions must hold: a healthy sample older than the freshness bound still
            // reports Unavailable, so a stalled health probe pauses event queries.
            var health = _sidecarHealth.GetCurrent();
            // Age bound is the shared RuntimeAuthorityResolver.HealthFreshnessBound.
            return _clock.GetUtcNow() - health.SampledAtUtc <= RuntimeAuthorityResolver.HealthFreshnessBound && health.IsHealthy
                ? RuntimeAuthorityOutcome.Authoritative
                : RuntimeAuthorityOutcome.Unavailable;
        }
        catch (Exception ex)
        {
            // Any exception, including a database error or a cancelled context creation, reports
            // Unavailable so the loop idles rather than stopping.
            _logger.LogDebug(ex, "[Ue5EventSubscriber] Authority resolution failed for layout {LayoutId}; treating as Unavailable", layoutId);
            return RuntimeAuthorityOutcome.Unavailable;
        }
    }
}
