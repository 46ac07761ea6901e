using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Result of a single operations-state read, annotated with the source that
/// produced the data and, when the source is unavailable, the reason.
/// </summary>
/// <remarks>
/// When the source is
/// <see cref="OperationsStateSourceKind.PhysicalUnavailable"/>, callers
/// should not interpret the values in <see cref="State"/> as live.
/// </remarks>
public sealed record OperationsStateSnapshot
{
    /// <summary>
    /// The source that produced this snapshot.
    /// </summary>
    public required OperationsStateSourceKind Source { get; init; }

    /// <summary>
    /// The latest materialized operational state.
    /// </summary>
    public required CtcPanelStateResult State { get; init; }

    /// <summary>
    /// <c>true</c> if the source is
    /// <see cref="OperationsStateSourceKind.PhysicalUnavailable"/>.
    /// </summary>
    public bool IsUnavailable => Source == OperationsStateSourceKind.PhysicalUnavailable;

    /// <summary>
    /// Reason the source is unavailable, if any.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Timestamp of the most recent UE5 event that contributed to
    /// <see cref="State"/>, or <c>null</c> if no event has been recorded.
    /// </summary>
    public DateTimeOffset? LastUe5EventUtc { get; init; }
}
