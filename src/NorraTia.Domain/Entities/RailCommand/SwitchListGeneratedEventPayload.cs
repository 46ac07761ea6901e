namespace NorraTia.Domain.Entities.RailCommand;

using System;

/// <summary>
/// Typed payload for the RailsimEvent written when a switch list is generated.
/// Serialised to the RailsimEvent.Payload JSONB column by OpsSessionCarCardService.
/// Carrier-agnostic: works for rail, road, air, and mixed consists.
/// </summary>
public sealed class SwitchListGeneratedEventPayload
{
    /// <summary>The SwitchList aggregate root ID.</summary>
    public Guid SwitchListId { get; init; }

    /// <summary>The train (or truck convoy) the switch list was built for.</summary>
    public Guid TrainId { get; init; }

    /// <summary>The OperationsRoute that the switch list was executed against.</summary>
    public Guid OperationsRouteId { get; init; }

    /// <summary>Number of individual moves generated.</summary>
    public int MovesGenerated { get; init; }

    /// <summary>Total cars or vehicles at the time of generation (before moves complete).</summary>
    public int TotalCars { get; init; }

    /// <summary>
    /// Total linear length of all vehicles in feet.
    /// For rail: sum of AAR load length per car.
    /// For road: approximate truck + trailer length per vehicle.
    /// </summary>
    public decimal TotalLengthFeet { get; init; }
}
