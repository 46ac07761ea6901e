using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// On startup, marks orphaned pipeline runs as abandoned.
/// A run left in "Running" across a process restart (crash, Container
/// App revision swap, deployment) keeps its status forever — no process
/// exists to complete it.
///
/// In Development environments, every "Running" record is abandoned
/// immediately (they are definitively orphaned, not racing with an
/// active worker).  In production, only runs older than the threshold
/// are abandoned, providing protection against false positives during
/// shared-environment or blue-green deployments.
/// </summary>
public sealed class OrphanedPipelineRunSweeper : IHostedService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<OrphanedPipelineRunSweeper> _logger;

    // Production-only: runs shorter than this elapsed time are allowed to
    // complete normally (defends against false positives during blue-green
    // deploys or shared environments).
    private static readonly TimeSpan StaleThreshold = TimeSpan.FromHours(6);

    public OrphanedPipelineRunSweeper(
        IServiceScopeFactory scopeFactory,
        IHostEnvironment environment,
        ILogger<OrphanedPipelineRunSweeper> logger)
    {
        _scopeFactory = scopeFactory;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Hosted services are singletons, so a scope is created to resolve the scoped DbContext; it is
    /// disposed when the method returns.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();

            // All Running rows are loaded, not just stale ones, so the environment check can pick
            // among them in memory.
            var running = await context.DataPipelineRuns
                .Where(r => r.Status == "Running")
                .ToListAsync(cancellationToken);

            if (running.Count == 0)
            {
                return;
            }

            // With the 6-hour threshold, a run started at 03:00 UTC is abandoned only if startup
            // happens after 09:00 UTC.
            var cutoffUtc = DateTime.UtcNow - StaleThreshold;

            // Development: every Running row is definitively orphaned
            // (there is no shared environment or blue-green deploy racing).
            // Production: only abandon rows older than the threshold.
            var toAbandon = _environment.IsDevelopment()
                ? running
                : [.. running.Where(r => r.StartedAt < cutoffUtc)];

            // Returning here skips the save and the log line when every Running row is still
            // within the threshold.
            if (toAbandon.Count == 0)
            {
                return;
            }

            foreach (var run in toAbandon)
            {
                // Fail is applied to tracked entities, so the single SaveChangesAsync below writes
                // all status changes together.
                run.Fail("Abandoned — left running by a process restart (no completion recorded).");
            }

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Startup sweep: marked {Count} orphaned 'Running' pipeline run(s) as abandoned.",
                toAbandon.Count);
        }
        catch (Exception ex)
        {
            // Never let cleanup failure block application startup.
            _logger.LogWarning(ex, "Orphaned pipeline-run startup sweep failed; continuing.");
        }
    }

    /// <summary>
    /// Nothing runs after startup, so stopping has no work to wait for.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
