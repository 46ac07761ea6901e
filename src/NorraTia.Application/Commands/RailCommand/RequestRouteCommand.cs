using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Reports its layout through IPhysicalAffectingCommand because reserving a route changes the
/// physical layout's state.
/// </summary>
public class RequestRouteCommand : ICommand<RequestRouteResult>, IPhysicalAffectingCommand
{
    public Guid LayoutId { get; init; }
    public Guid StartSignalNodeId { get; init; }
    public Guid EndSignalNodeId { get; init; }
    public Guid? GetAffectedLayoutId() => LayoutId;

    /// <summary>
    /// Optional — the train requesting this route. When set, the handler runs the train-description
    /// route gate before reserving: any block in the path the train is not permitted into denies the
    /// request, returning the blocking block. Null = pre-gate behaviour (no train context), unchanged.
    /// </summary>
    public Guid? RequestingTrainId { get; init; }
}

public class RequestRouteResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid? RouteId { get; init; }
    /// <summary>
    /// Empty rather than null when the request fails or no path is found, so callers can enumerate
    /// without a null check.
    /// </summary>
    public IReadOnlyList<Guid> RoutePath { get; init; } = Array.Empty<Guid>();
    public IReadOnlyList<Guid> TurnoutsLocked { get; init; } = Array.Empty<Guid>();
}
