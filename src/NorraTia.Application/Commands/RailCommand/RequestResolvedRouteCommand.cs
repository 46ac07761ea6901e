using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Asks for an abstract start-node -> end-node route to be resolved against
/// the given layout and its turnouts and slips to be commanded.
/// </summary>
public class RequestResolvedRouteCommand : ICommand<RequestResolvedRouteResult>, IPhysicalAffectingCommand
{
    public Guid LayoutId { get; init; }
    public Guid StartNodeId { get; init; }
    public Guid EndNodeId { get; init; }

    /// <summary>
    /// The layout id is exposed through IPhysicalAffectingCommand because this request leads to
    /// turnouts and slips being commanded.
    /// </summary>
    public Guid? GetAffectedLayoutId() => LayoutId;
}

public class RequestResolvedRouteResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The cells that conflicted with the requested route; empty when there
    /// was no conflict.
    /// </summary>
    public IReadOnlyList<Guid> ConflictingCellIds { get; init; } = Array.Empty<Guid>();
    /// <summary>
    /// Counts of the turnouts and slips commanded for the resolved route.
    /// </summary>
    public int TurnoutsCommanded { get; init; }
    public int SlipsCommanded { get; init; }
}
