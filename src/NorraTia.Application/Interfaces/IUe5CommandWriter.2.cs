using NorraTia.Application.Common.Behaviors;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// SIM-4 (ADR-0013) — write-side (command) pipeline seam used by the
/// shadow-routing <c>Ue5CommandWriterBehavior</c>. The command pipeline
/// behaviors (TrackedCommandBehavior → Ue5CommandWriterBehavior →
/// DomainEventDispatcher) sit BELOW this seam, so the production
/// implementation is <c>ErrorHandlingBehavior</c> — the OUTERMOST
/// decorators (FeatureFlagBehavior, MetricsBehavior, UsageTrackingBehavior)
/// are never re-driven on the shadow-routing path, which keeps the feature
/// flag and metrics evaluated exactly once per originating call. That
/// decorator is the direct analogue of the query side's reused
/// <c>IRequestHandler</c> (SIM-3, D2 — every decorator, not just the
/// outermost one).
///
/// Defined in the Application layer per ADR-0013 — the HTTP route lives in
/// the API layer, and the application layer exposes no HTTP surface; the
/// API hosts this interface's implementation in
/// <c>NorraTia.API.Simulation.Mediator</c>.
/// </summary>
public interface IUe5CommandWriter<TRequest, TResponse>
{
    /// <summary>
    /// The next delegate is passed in so the writer can continue the command pipeline below this
    /// seam.
    /// </summary>
    Task<TResponse> RouteAsync(TRequest command, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken);
}
