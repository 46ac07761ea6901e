/*
 * Read-only records that carry a shipment ledger entry and its legs out of the economy queries.
 * Every property is init-only, so a record's values are fixed once it is built. Strings default to
 * empty and lists to empty arrays, so a record built without them holds no null there. Each leg
 * points back to its ledger through ShipmentLedgerId.
 */
namespace NorraTia.Application.Queries.Economy;

public record ShipmentLedgerDto
{
    public Guid Id { get; init; }
    public DateTime OriginatedAt { get; init; }
    public Guid OriginShipperId { get; init; }
    public Guid DestinationConsigneeId { get; init; }
    public string OriginalCommodity { get; init; } = string.Empty;
    public string? HsCode { get; init; }
    public decimal OriginalWeightKg { get; init; }
    /// <summary>
    /// Money is held as a whole count of micro-cents in a long, not as a decimal.
    /// </summary>
    public long OriginalValueMicroCents { get; init; }
    /// <summary>
    /// Filled from the entity's status by calling ToString on it, so it holds that value's text.
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public Guid? OriginatedAtNodeId { get; init; }
    public Guid? DeliveredAtNodeId { get; init; }
    public DateTime? DeliveredAt { get; init; }
    public string? PrimaryMode { get; init; }
    public int PlayerInvolvement { get; init; }
    public DateTime? RetentionEffectiveDate { get; init; }

    /// <summary>
    /// Passed in by the mapper as given, so it is the caller's list.
    /// </summary>
    public IReadOnlyList<Guid> ParticipatingOrganizations { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<Guid> ParticipatingLayouts { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<ShipmentLegDto> Legs { get; init; } = Array.Empty<ShipmentLegDto>();
}

public record ShipmentLegDto
{
    public Guid Id { get; init; }
    public Guid ShipmentLedgerId { get; init; }
    /// <summary>
    /// Gives the leg's place in the route, since Legs keeps whatever order it was handed.
    /// </summary>
    public int LegOrder { get; init; }
    public Guid FromNodeId { get; init; }
    public Guid ToNodeId { get; init; }
    public string Mode { get; init; } = string.Empty;
    public Guid? CarrierId { get; init; }
    public DateTime ScheduledStartSimDate { get; init; }
    public DateTime? ActualStartSimDate { get; init; }
    public DateTime ScheduledEndSimDate { get; init; }
    public DateTime? ActualEndSimDate { get; init; }
    public decimal DistanceKm { get; init; }
    /// <summary>
    /// Stays null until a rate or revenue has been posted for the leg.
    /// </summary>
    public decimal? PostedRate { get; init; }
    public long? PostedRevenueMicroCents { get; init; }
    public string Status { get; init; } = string.Empty;
}
