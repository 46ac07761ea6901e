namespace NorraTia.Domain.Entities.RailCommand;

using System;

/// <summary>
/// Typed payload for the RailsimEvent written when a car is routed to its destination.
/// Serialised to the RailsimEvent.Payload JSONB column by OpsSessionCarCardService.
/// </summary>
public sealed class CarRoutedEventPayload
{
    /// <summary>The OpsCarCard whose route was resolved.</summary>
    public Guid CarCardId { get; init; }

    /// <summary>The reporting marks of the car that was routed.</summary>
    public string ReportingMarks { get; init; } = string.Empty;

    /// <summary>
    /// The industry that is the destination for this car.
    /// Resolved from the OperationDestination on the A-side wheel's AssignedMoveId.
    /// Null when the car is outbound (not a local delivery).
    /// </summary>
    public Guid? DestinationIndustryId { get; init; }

    /// <summary>The track (storage / spur) at the destination industry.</summary>
    public Guid? DestinationLocationId { get; init; }

    /// <summary>The layout node id of the destination track (for SimSwitch AP routing).</summary>
    public Guid? DestinationNodeId { get; init; }

    /// <summary>The 1-based visit order on the destination track.</summary>
    public int? DestinationSequence { get; init; }

    /// <summary>True if this is a local-set-out move to a yard/spur.</summary>
    public bool IsSetOut { get; init; }
}
