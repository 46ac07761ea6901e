/*
 * Drains raw block-occupancy reports from the shared ingress queue and turns each into a
 * RawOccupancySignal for the train handoff service. For every report it opens its own database
 * context, picks the most recently started running session on the report's layout, and resolves
 * the reported block to a layout graph node. Only then does it hand the signal to a handoff
 * service taken from a new DI scope. Reports with no running session or no matching node are
 * logged and dropped, and a failure on one report is logged before the loop moves on to the next.
 */
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class OccupancyInferenceProducer : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly IRawOccupancyIngress _ingress;
    private readonly ILogger<OccupancyInferenceProducer> _logger;

    public OccupancyInferenceProducer(
        IServiceScopeFactory scopeFactory,
        IDbContextFactory<TenantDbContext> contextFactory,
        IRawOccupancyIngress ingress,
        ILogger<OccupancyInferenceProducer> logger)
    {
        _scopeFactory = scopeFactory;
        _contextFactory = contextFactory;
        _ingress = ingress;
        _logger = logger;
    }

    /// <summary>
    /// Runs until the stopping token fires. The outer catch ends quietly on cancellation raised
    /// while waiting on the queue, and the inner one breaks out on cancellation raised partway
    /// through a report.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[OccupancyInference] Starting raw-occupancy inference producer");

        try
        {
            await foreach (var report in _ingress.ReadAllAsync(stoppingToken))
            {
                try
                {
                    await ProcessReportAsync(report, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged, so one bad report does not stop the
                    // producer from reading the ones after it.
                    _logger.LogError(ex, "[OccupancyInference] Error processing report for layout {LayoutId} block {Block}",
                        report.LayoutId, report.BlockId);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        _logger.LogInformation("[OccupancyInference] Stopped");
    }

    /// <summary>
    /// Can also be called directly, outside the queue loop. Each call creates and disposes its own
    /// context, so calls share no EF tracking state.
    /// </summary>
    public async Task ProcessReportAsync(RawOccupancyReport report, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Find the running OpsSession for this layout
        var session = await context.OpsSessions
            .IgnoreQueryFilters()
            .Where(s => s.LayoutId == report.LayoutId && s.Status == OpsSessionStatus.Running && s.DeletedAt == null)
            .OrderByDescending(s => s.StartedAtUtc)
            .Select(s => new { s.Id, s.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        // If several sessions on the layout are running, the one with the latest StartedAtUtc is
        // used; if none is running, the report is discarded here.
        if (session == null)
        {
            _logger.LogDebug("[OccupancyInference] No running ops session for layout {LayoutId}; dropping report for block {Block}",
                report.LayoutId, report.BlockId);
            return;
        }

        // The session's organization scopes the node lookup, because global query filters are
        // bypassed there and the conditions must be spelled out by hand.
        var nodeId = await ResolveBlockNodeAsync(context, report, session.OrganizationId, cancellationToken);

        if (nodeId == null)
        {
            _logger.LogWarning("[OccupancyInference] Could not resolve block '{Block}' to a node on layout {LayoutId}; dropping report",
                report.BlockId, report.LayoutId);
            return;
        }

        var signal = new RawOccupancySignal(
            LayoutId: report.LayoutId,
            SessionId: session.Id,
            OrganizationId: session.OrganizationId,
            BlockNodeId: nodeId.Value,
            IsOccupied: report.IsOccupied,
            DetectionAddress: report.DetectionAddress,
            DetectionSystem: report.DetectionSystem);

        // A fresh scope per report gives the scoped handoff service its own dependencies and
        // disposes them once the signal has been handled.
        using var scope = _scopeFactory.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<ITrainHandoffService>();
        await svc.HandleRawOccupancyAsync(signal, cancellationToken);
    }

    // Resolve the block to a LayoutGraphNode id. Accepts either a Guid id string or a block Name.
    private static async Task<Guid?> ResolveBlockNodeAsync(TenantDbContext context, RawOccupancyReport report, Guid organizationId, CancellationToken ct)
    {
        // A Guid-shaped BlockId counts as an id only if a live node with that id exists on this
        // layout and organization. Otherwise it falls through to the name lookup below.
        if (Guid.TryParse(report.BlockId, out var asGuid)
            && await context.LayoutGraphNodes.IgnoreQueryFilters()
                .AnyAsync(n => n.Id == asGuid && n.LayoutId == report.LayoutId && n.OrganizationId == organizationId && n.DeletedAt == null,
                    ct))
        {
            return asGuid;
        }

        // Name matches are unordered, so if two live nodes share a name, which id comes back is
        // not fixed; no match returns null.
        return await context.LayoutGraphNodes.IgnoreQueryFilters()
            .Where(n => n.Name == report.BlockId
                && n.LayoutId == report.LayoutId
                && n.OrganizationId == organizationId
                && n.DeletedAt == null)
            .Select(n => (Guid?)n.Id)
            .FirstOrDefaultAsync(ct);
    }
}
