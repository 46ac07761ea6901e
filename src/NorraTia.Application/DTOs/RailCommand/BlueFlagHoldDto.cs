using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Represents a Blue Flag Hold on a train movement.
/// A crew (within the operation) places a protective hold on their train,
/// displaying a blue flag/light to warn others not to move it.
/// </summary>
public sealed class BlueFlagHoldDto
{
    public required Guid Id { get; init; }
    public required Guid TrainId { get; init; }
    public required Guid OwnerCrewId { get; init; }  // CrewSession.Id of the crew that placed it
    public required DateTime AppliedAt { get; init; }
    public DateTime? ReleasedAt { get; init; }
    /// <summary>
    /// A hold stays active until ReleasedAt is set; no other field affects this.
    /// </summary>
    public bool IsActive => ReleasedAt is null;
    public string? Reason { get; init; }

    /// <summary>
    /// Copies every stored field; IsActive is not copied because it is computed from ReleasedAt.
    /// </summary>
    public static BlueFlagHoldDto From(BlueFlagHold h) => new()
    {
        Id = h.Id,
        TrainId = h.TrainId,
        OwnerCrewId = h.OwnerCrewId,
        AppliedAt = h.AppliedAt,
        ReleasedAt = h.ReleasedAt,
        Reason = h.Reason
    };
}
