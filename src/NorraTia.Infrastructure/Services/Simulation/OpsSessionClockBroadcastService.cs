/*
 * Runs as a hosted background loop that pushes the operations clock to every active ops session
 * about once per second. At startup and then roughly every five minutes, it reloads the set of
 * active, non-deleted sessions from the database into an in-memory map. Each tick builds a fresh
 * DI scope, resolves the broadcast service and sends each cached session the current game time and
 * clock ratio. When the UTC day of year changes, it also sends an episode-advanced message to
 * every cached session. Failures are logged rather than rethrown, so one bad tick or session does
 * not stop the loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Simulation;

public class OpsSessionClockBroadcastService : BackgroundService
{
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOperationsClockService _opsClockService;
    private readonly ILogger<OpsSessionClockBroadcastService> _logger;

    /// <summary>
    /// Cache of sessions to broadcast to, keyed by session id; ticks read it and reloads add and
    /// remove entries.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, ActiveOpsSessionInfo> _activeOpsSessions = new();

    /// <summary>
    /// Starts at construction time, so the first periodic reload comes about 300 s after startup on
    /// top of the startup load.
    /// </summary>
    private DateTime _lastReloadAt = DateTime.UtcNow;
    /// <summary>
    /// Seeded with today's day of year so the first tick does not announce an episode advance.
    /// </summary>
    private int _lastBroadcastedEpisodeDay = DateTime.UtcNow.DayOfYear;

    private const int TickIntervalMs = 1000;
    private const int ReloadIntervalSeconds = 300;

    public OpsSessionClockBroadcastService(
        IDbContextFactory<TenantDbContext> contextFactory,
        IServiceScopeFactory scopeFactory,
        IOperationsClockService opsClockService,
        ILogger<OpsSessionClockBroadcastService> logger)
    {
        _contextFactory = contextFactory;
        _scopeFactory = scopeFactory;
        _opsClockService = opsClockService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[OpsSessionClockBroadcast] Starting - tick interval: {Interval}ms, reload interval: {ReloadInterval}s",
            TickIntervalMs, ReloadIntervalSeconds);

        await LoadActiveOpsSessionsAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.UtcNow;

                await TickAsync(now, stoppingToken);

                // Reload runs after the tick, so a session activated mid-interval may wait up to
                // ReloadIntervalSeconds before it receives ticks.
                if ((now - _lastReloadAt).TotalSeconds >= ReloadIntervalSeconds)
                {
                    await LoadActiveOpsSessionsAsync(stoppingToken);
                    _lastReloadAt = now;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other exception is logged at 65 and the loop
                // keeps ticking.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OpsSessionClockBroadcast] Tick loop error");
            }

            try
            {
                await Task.Delay(TickIntervalMs, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("[OpsSessionClockBroadcast] Stopping");
    }

    private async Task TickAsync(DateTime now, CancellationToken ct)
    {
        if (_activeOpsSessions.IsEmpty) return;

        using var scope = _scopeFactory.CreateScope();
        // GetService returns null when no implementation is registered, and the tick is then
        // skipped quietly.
        var broadcastService = scope.ServiceProvider.GetService<IOpsSessionBroadcastService>();
        if (broadcastService == null) return;

        var gameTime = _opsClockService.GetCurrentGameTime();
        var dateOnly = DateTime.UtcNow.Date;
        // The game time is laid onto today's UTC date; e.g. a game time of 14:30 gives today's
        // date at 14:30.
        var opsClockTime = dateOnly.Add(gameTime);

        foreach (var kvp in _activeOpsSessions)
        {
            try
            {
                // Each session is sent in its own try so one failing send only logs a warning and
                // the remaining sessions still get the tick.
                await broadcastService.BroadcastOpsClockTickAsync(kvp.Key, opsClockTime,
                    _opsClockService.ClockRatio, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[OpsSessionClockBroadcast] Error broadcasting clock tick for session {SessionId}", kvp.Key);
            }
        }

        // Check for episode advancement (day change)
        var currentDay = DateTime.UtcNow.DayOfYear;
        // Day-of-year wraps from 365 or 366 to 1 at New Year, which still counts as a change.
        if (currentDay != _lastBroadcastedEpisodeDay)
        {
            // Recorded before sending, so failed episode broadcasts are logged but not retried on
            // later ticks.
            _lastBroadcastedEpisodeDay = currentDay;
            foreach (var kvp in _activeOpsSessions)
            {
                try
                {
                    await broadcastService.BroadcastEpisodeAdvancedAsync(kvp.Key, currentDay, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[OpsSessionClockBroadcast] Error broadcasting episode advancement for session {SessionId}", kvp.Key);
                }
            }

            _logger.LogInformation("[OpsSessionClockBroadcast] Episode advanced to day {DayOfYear} for {Count} active sessions",
                currentDay, _activeOpsSessions.Count);
        }
    }

    private async Task LoadActiveOpsSessionsAsync(CancellationToken ct)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var sessions = await context.OpsSessions
                .Where(s => s.DeletedAt == null && s.Status == Domain.Enums.RailCommand.OpsSessionStatus.Active)
                .Select(s => new { s.Id, s.LayoutId })
                .ToListAsync(ct);

            var newIds = new HashSet<Guid>(sessions.Select(s => s.Id));

            foreach (var s in sessions)
            {
                // For an id already cached, the update delegate returns the existing entry
                // unchanged; only new ids get a new entry.
                _activeOpsSessions.AddOrUpdate(s.Id, new ActiveOpsSessionInfo
                {
                    SessionId = s.Id,
                    LayoutId = s.LayoutId
                }, (_, existing) => existing);
            }

            // Drops cached sessions missing from this load; a ConcurrentDictionary can be
            // enumerated while entries are removed.
            foreach (var kvp in _activeOpsSessions)
            {
                if (!newIds.Contains(kvp.Key))
                {
                    _activeOpsSessions.TryRemove(kvp.Key, out _);
                }
            }

            _logger.LogDebug("[OpsSessionClockBroadcast] Loaded {Count} active ops sessions", sessions.Count);
        }
        catch (Exception ex)
        {
            // On a failed load the cache keeps its previous contents, so ticks continue for the
            // last known sessions.
            _logger.LogError(ex, "[OpsSessionClockBroadcast] Error loading active ops sessions");
        }
    }

    /// <summary>
    /// Per-session record stored in the cache, holding the session and layout ids from the last
    /// load.
    /// </summary>
    private sealed class ActiveOpsSessionInfo
    {
        public Guid SessionId { get; set; }
        public Guid LayoutId { get; set; }
    }
}
