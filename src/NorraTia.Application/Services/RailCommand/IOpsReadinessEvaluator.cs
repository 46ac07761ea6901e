using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Composite CTC operations readiness for a layout.
/// </summary>
public interface IOpsReadinessEvaluator
{
    /// <summary>
    /// Combines the individual readiness checks, whose severities run from Info to Blocker.
    /// </summary>
    Task<OpsReadinessDto> EvaluateAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
