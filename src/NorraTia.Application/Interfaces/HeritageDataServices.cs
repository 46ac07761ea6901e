using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents a match between locomotive spotting data and RRPA prototype data.
/// </summary>
public record PrototypeMatch
{
    /// <summary>
    /// The prototype's unique identifier in our system
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Which identification system matched (AAR, ORER, or CABOOSE)
    /// </summary>
    public IdentificationSystem IdentificationSystem { get; init; }

    /// <summary>
    /// Primary identifier (AAR Mech Code or ORER Designation)
    /// </summary>
    public string PrimaryIdentifier { get; init; } = string.Empty;

    /// <summary>
    /// Secondary identifier (AAR Wheel Arrangement or Remarks)
    /// </summary>
    public string? SecondaryIdentifier { get; init; }

    /// <summary>
    /// Locomotive model designation (GP40, SD45, EMD E8A, etc.)
    /// </summary>
    public string? Model { get; init; }

    /// <summary>
    /// Manufacturer name
    /// </summary>
    public string? Builder { get; init; }

    /// <summary>
    /// Year of manufacture
    /// </summary>
    public int? YearBuilt { get; init; }

    /// <summary>
    /// Museum or preservation organization where unit is located
    /// </summary>
    public string? MuseumSource { get; init; }

    /// <summary>
    /// Physical location of the prototype
    /// </summary>
    public string? MuseumLocation { get; init; }

    /// <summary>
    /// Current operational status
    /// </summary>
    public string? CurrentStatus { get; init; }

    /// <summary>
    /// Confidence score of the match (0.00 to 1.00)
    /// </summary>
    public decimal MatchConfidence { get; init; }

    /// <summary>
    /// URL linking back to RRPA search results
    /// </summary>
    public string? RrpaSearchUrl { get; init; }

    /// <summary>
    /// URL linking back to RRPA official roster
    /// </summary>
    public string? RrpaRosterUrl { get; init; }

    /// <summary>
    /// Computed display name combining identifiers
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(SecondaryIdentifier)
        ? PrimaryIdentifier
        : $"{PrimaryIdentifier} {SecondaryIdentifier}";

    /// <summary>
    /// Computed full description for UI display
    /// </summary>
    public string FullDescription =>
        $"{DisplayName} - {Model ?? "Unknown Model"} at {MuseumSource ?? "Unknown Location"}";
}

/// <summary>
/// Represents the outcome of a heritage data merge operation.
/// Used by background jobs and sync services to track
/// import/update decisions and skipped records.
/// </summary>
/// <param name="Status">
/// Indicates whether the record was imported, updated,
/// skipped, or failed.
/// </param>
/// <param name="Reason">
/// Optional human-readable explanation (e.g., duplicate,
/// missing data, validation failure).
/// </param>
public record MergeOutcome(
    MergeOutcomeStatus Status,
    string? Reason = null
);
