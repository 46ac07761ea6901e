using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Commands;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Consumes <see cref="IExternalStateDeltaIngress"/> and drives each decoded UE5 signal-panel
/// feedback delta through the operations engine (<see cref="IOperationsEngine.ExecuteAsync"/>),
/// never writing interlocking state directly. Afterwards the resulting panel state is published
/// to the live operations state cache.
///
/// For each delta we resolve the currently running session for that layout, confirm the element
/// exists on that layout, then create a fresh operations engine scope, initialize it against that
/// (layout, session), and execute the correlated operator command.
/// </summary>
public sealed class ExternalStateDeltaProducer : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly IExternalStateDeltaIngress _ingress;
    private readonly ILiveOperationsStateCache _liveCache;
    private readonly TimeProvider _clock;
    private readonly ILogger<ExternalStateDeltaProducer> _logger;

    public ExternalStateDeltaProducer(
        IServiceScopeFactory scopeFactory,
        IDbContextFactory<TenantDbContext> contextFactory,
        IExternalStateDeltaIngress ingress,
        ILiveOperationsStateCache liveCache,
        TimeProvider clock,
        ILogger<ExternalStateDeltaProducer> logger)
    {
        _scopeFactory = scopeFactory;
        _contextFactory = contextFactory;
        _ingress = ingress;
        _liveCache = liveCache;
        _clock = clock;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[ExternalStateDelta] Starting UE5 signal/turnout delta producer");

        try
        {
            await foreach (var delta in _ingress.ReadAllAsync(stoppingToken))
            {
                try
                {
                    await ProcessDeltaAsync(delta, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[ExternalStateDelta] Error processing {Kind} delta for layout {LayoutId} node {Node}",
                        delta.Kind, delta.LayoutId, delta.NodeId);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        _logger.LogInformation("[ExternalStateDelta] Stopped");
    }

    /// <summary>
    /// One delta end-to-end: resolve the running session for its layout, validate the element,
    /// initialize a fresh operations engine against that (layout, session), dispatch the correlated
    /// command. A missing running session or a node that doesn't exist on that layout's graph is
    /// dropped with a structured log line rather than acted on. Exceptions propagate to the caller's
    /// per-delta catch in ExecuteAsync.
    /// </summary>
    public async Task ProcessDeltaAsync(ExternalStateDelta delta, CancellationToken cancellationToken)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Query filters are bypassed, so deletion and organization are checked by hand here; the
        // organization comes from the session row, not from the delta.
        var session = await ctx.OpsSessions
            .IgnoreQueryFilters()
            .Where(s => s.LayoutId == delta.LayoutId && s.Status == OpsSessionStatus.Active && s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAtUtc)
            .Select(s => new { s.Id, s.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (session is null)
        {
            _logger.LogDebug(
                "[ExternalStateDelta] No running ops session for layout {LayoutId}; dropping {Kind} delta for node {Node}",
                delta.LayoutId, delta.Kind, delta.NodeId);
            return;
        }

        // The node must belong to the same layout and to the session's organization, so a delta
        // cannot reach an element of another organization that happens to share the id.
        var nodeExists = await ctx.LayoutGraphNodes
            .IgnoreQueryFilters()
            .AnyAsync(n => n.Id == delta.NodeId && n.LayoutId == delta.LayoutId
                        && n.OrganizationId == session.OrganizationId && n.DeletedAt == null, cancellationToken);

        if (!nodeExists)
        {
            _logger.LogWarning(
                "[ExternalStateDelta] Node {Node} not found on layout {LayoutId}; dropping {Kind} delta",
                delta.NodeId, delta.LayoutId, delta.Kind);
            return;
        }

        // A new scope per delta gives each command its own engine instance, so engine state is
        // never carried from one delta to the next.
        using var scope = _scopeFactory.CreateScope();
        var engine = scope.ServiceProvider.GetRequiredService<IOperationsEngine>();

        // Initialization has to finish before ExecuteAsync and before CurrentState is read,
        // because both depend on the layout and session loaded here.
        await engine.InitializeAsync(delta.LayoutId, session.Id, session.OrganizationId, cancellationToken);

        OperationsCommand command = delta.Kind switch
        {
            ExternalStateDeltaKind.SignalAspect => new SignalCommand(delta.NodeId, delta.Aspect!.Value),
            ExternalStateDeltaKind.TurnoutPosition => new TurnoutCommand(delta.NodeId, delta.Position!.Value),
            _ => throw new InvalidOperationException($"Unhandled external-delta kind {delta.Kind}")
        };

        await engine.ExecuteAsync(command, cancellationToken);

        // Unconditional publish, even for a conflict-no-op result, so the cache always reflects
        // the engine's current state.
        var projection = CtcPanelStateProjector.Project(engine.CurrentState);
        _liveCache.Publish(delta.LayoutId, session.OrganizationId, projection, _clock.GetUtcNow());
    }
}
