using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Services.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Query to get readiness state for a layout
/// </summary>
public class GetOpsReadinessQuery : IQuery<OpsReadinessDto>
{
    /// <summary>
    /// Identifies the layout to evaluate; no existence or organization check is made before the
    /// value reaches the evaluator.
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Handler for GetOpsReadinessQuery
/// Evaluates and returns current readiness state
/// </summary>
public class GetOpsReadinessQueryHandler : IQueryHandler<GetOpsReadinessQuery, OpsReadinessDto>
{
    private readonly IOpsReadinessEvaluator _readinessEvaluator;

    public GetOpsReadinessQueryHandler(IOpsReadinessEvaluator readinessEvaluator)
    {
        _readinessEvaluator = readinessEvaluator;
    }

    /// <summary>
    /// Returns the evaluator's task directly, so the evaluator alone decides readiness and any
    /// failure surfaces unchanged to the caller.
    /// </summary>
    public Task<OpsReadinessDto> HandleAsync(GetOpsReadinessQuery query, CancellationToken cancellationToken = default)
    {
        return _readinessEvaluator.EvaluateAsync(query.LayoutId, cancellationToken);
    }
}
