namespace NorraTia.Application.Interfaces;

/// <summary>
/// Equipment reference result - unified data from any registry or source.
/// This allows enrichment from Reporting Numbers, Modeling Companies, Suppliers, etc.
/// </summary>
public record EquipmentReferenceResult
{
    /// <summary>Where this reference data came from</summary>
    public required ReferenceSource Source { get; init; }
    
    /// <summary>ID in the source system</summary>
    public required Guid SourceId { get; init; }
    
    /// <summary>Confidence score 0.0-1.0</summary>
    public required decimal Confidence { get; init; }

    // Identification fields
    public string? ReportingMark { get; init; }
    /// <summary>
    /// Identification strings are stored exactly as supplied; this record does no trimming or case
    /// normalization.
    /// </summary>
    public string? RoadNumber { get; init; }
    public string? RoadName { get; init; }
    public string? Manufacturer { get; init; }
    public string? CatalogNumber { get; init; }
    public string? ProductName { get; init; }
    public string? Sku { get; init; }
    public string? UpcBarcode { get; init; }

    // Pricing & media
    public decimal? Msrp { get; init; }
    public string? ImageUrl { get; init; }

    // Classification - CRITICAL for equipment catalog accuracy
    public string? Scale { get; init; }
    public string? Type { get; init; }           // engine, car, caboose, tools
    public string? SubType { get; init; }        // electric, diesel, boxcar, etc.
    public string? Model { get; init; }          // E-5, GP-7, 40' Box, etc.
    
    // Builder/Model Maker info
    public string? Builder { get; init; }        // Atlas, Lionel, MTH
    public int? YearBuilt { get; init; }
    
    // Era/Character
    public string? Era { get; init; }            // PRR, PC, NYC
    
    // Museum provenance
    public string? MuseumSource { get; init; }
    public string? MuseumLocation { get; init; }
    
    // Status
    public string? CurrentStatus { get; init; }  // operational, stored, scrapped
    /// <summary>
    /// Null means no prototype is linked to this reference.
    /// </summary>
    public Guid? PrototypeId { get; init; }
    
    // Valuation - live market pricing from results/ratings
    public decimal? CurrentMarketValue { get; init; }
    /// <summary>
    /// Set independently of CurrentMarketValue; a value may arrive without a date, or a date
    /// without a value.
    /// </summary>
    public DateTime? MarketValueAsOf { get; init; }
    
    /// <summary>
    /// Not nullable, so an unset count reads as 0 and cannot be told apart from a reference nobody
    /// has confirmed.
    /// </summary>
    public int ConfirmationCount { get; init; }
    public bool IsVerified { get; init; }
    public DateTime? LastUpdated { get; init; }
}

/// <summary>
/// Equipment match result - a reference result with match details.
/// </summary>
public record EquipmentReferenceMatch
{
    /// <summary>The matched reference result</summary>
    public required EquipmentReferenceResult Reference { get; init; }
    
    /// <summary>Match score 0.0-1.0</summary>
    public required decimal MatchScore { get; init; }
    
    /// <summary>Why this was matched</summary>
    public required string MatchReason { get; init; }
}

/// <summary>
/// Results from enrichment operations.
/// </summary>
public record EnrichmentResult
{
    public required bool Success { get; init; }
    /// <summary>
    /// Nothing here ties this count to EnrichedFields.Count; whoever builds the result must keep
    /// the two in step.
    /// </summary>
    public required int FieldsEnriched { get; init; }
    /// <summary>
    /// Defaults to an empty list so callers can read it without a null check. Record equality
    /// compares this list by reference, so two results naming the same fields are unequal unless
    /// they share one list instance.
    /// </summary>
    public List<string> EnrichedFields { get; init; } = [];
    public EquipmentReferenceResult? SourceReference { get; init; }
    public string? Message { get; init; }
}
