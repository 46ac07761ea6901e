/*
 * Plain data shapes that carry research output between services. PrototypeResearchResult collects
 * one equipment item's railroad, equipment, specification, history, photo and per-source data,
 * with nested PaintSchemeInfo, PrototypePhotoReference and ResearchSourceResult lists.
 * RailroadResearchResult with its CarClassInfo list, GrokGeneralResult and DataSourceAvailability
 * hold other lookups. The identity resolver reads a research result's ReportingMark and RoadNumber
 * to find the cached prototype row, and its Builder and BuilderWorksNumber to find a merge target.
 * No logic lives here beyond initial values, and every list starts empty rather than null.
 */
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Comprehensive research result for a prototype railroad or equipment item.
/// </summary>
public class PrototypeResearchResult
{
    public bool Success { get; set; }

    // Railroad information.
    public string RailroadName { get; set; } = string.Empty;
    public string? RailroadFullName { get; set; }
    public bool IsHistoric { get; set; }
    public string? MergedInto { get; set; }
    /// <summary>
    /// The year fields are nullable so an unknown year stays distinct from any real value.
    /// </summary>
    public int? ActiveYearStart { get; set; }
    public int? ActiveYearEnd { get; set; }

    // Equipment information.
    public string ReportingMark { get; set; } = string.Empty;
    /// <summary>
    /// Together with ReportingMark, this is the key the resolver uses to look up the cached
    /// prototype after research. If that lookup finds nothing, resolution stops and returns null
    /// before any merge or alias work.
    /// </summary>
    public string RoadNumber { get; set; } = string.Empty;
    public string? EquipmentType { get; set; }
    public string? EquipmentSubType { get; set; }
    public string? CarClass { get; set; }
    /// <summary>
    /// The resolver consults this only together with BuilderWorksNumber. If either one is null or
    /// whitespace, it skips both the works-number merge and stamping the builder identity onto the
    /// cached row.
    /// </summary>
    public string? Builder { get; set; }
    // Builder's works number — the stable identity the merge engine keys on.
    public string? BuilderWorksNumber { get; set; }
    public string? Model { get; set; }
    public int? YearBuilt { get; set; }
    public string? SerialNumber { get; set; }

    // Physical specifications
    public int? LengthFeet { get; set; }
    public int? CapacityCuFt { get; set; }
    public int? WeightLbs { get; set; }

    // Historical information
    public List<PaintSchemeInfo> PaintSchemes { get; set; } = new();
    public string? HistoricalNotes { get; set; }
    public string? ServiceHistory { get; set; }
    public string? CurrentStatus { get; set; }
    public string? CurrentLocation { get; set; }
    public string? MuseumName { get; set; }

    // Photo references
    public List<PrototypePhotoReference> Photos { get; set; } = new();

    // Research metadata.
    public List<ResearchSourceResult> Sources { get; set; } = new();
    public int CompletenessScore { get; set; }
    public int ConfidenceScore { get; set; }
    public TimeSpan ResearchDuration { get; set; }
    /// <summary>
    /// This is stamped in UTC when the object is constructed, so it records creation time rather
    /// than when any source query finished unless a caller assigns it later.
    /// </summary>
    public DateTime ResearchedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Paint scheme information.
/// </summary>
public class PaintSchemeInfo
{
    public string Name { get; set; } = string.Empty;
    public int? YearStart { get; set; }
    public int? YearEnd { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public string? Lettering { get; set; }
    public string? Slogan { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Photo reference for a prototype equipment item.
/// </summary>
public class PrototypePhotoReference
{
    public string? PhotoId { get; set; }
    public string? Url { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? Caption { get; set; }
    public string? Photographer { get; set; }
    public DateTime? DateTaken { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// It is declared nullable but initialised to empty, so a fresh reference reports an empty
    /// source until it is set, while callers may still assign null.
    /// </summary>
    public string? Source { get; set; } = string.Empty;
    public string? Attribution { get; set; }
    public string? Rights { get; set; }
}

/// <summary>
/// Result from a single research source.
/// </summary>
public class ResearchSourceResult
{
    public string SourceName { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int DataPointsFound { get; set; }
    /// <summary>
    /// This starts as an empty dictionary so callers can add entries without a null check. Writing
    /// a repeated key through the indexer replaces the earlier value, whereas Add with a repeated
    /// key throws.
    /// </summary>
    public Dictionary<string, string> ExtractedData { get; set; } = new();
    public TimeSpan QueryTime { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Railroad research result for GPT-assisted lookup.
/// </summary>
public class RailroadResearchResult
{
    public bool Success { get; set; }
    public string ReportingMark { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? ShortName { get; set; }
    public string? Country { get; set; }
    public string? Region { get; set; }
    public bool IsHistoric { get; set; }
    public int? FoundedYear { get; set; }
    public int? EndYear { get; set; }
    public string? MergedInto { get; set; }
    public string? Headquarters { get; set; }
    public string? Description { get; set; }
    public string? WikipediaUrl { get; set; }
    public int? LocomotiveCount { get; set; }
    public int? FreightCarCount { get; set; }
    public int? PassengerCarCount { get; set; }
    public List<CarClassInfo> CarClasses { get; set; } = new();
    public List<ResearchSourceResult> Sources { get; set; } = new();
}

/// <summary>
/// Information about a car class.
/// </summary>
public class CarClassInfo
{
    public string ClassName { get; set; } = string.Empty;
    public string? EquipmentType { get; set; }
    /// <summary>
    /// Range bounds are stored as strings, so they keep any leading zeros or letters and are not
    /// compared numerically here.
    /// </summary>
    public string? NumberRangeStart { get; set; }
    public string? NumberRangeEnd { get; set; }
    public int? Quantity { get; set; }
    public int? YearBuilt { get; set; }
    public string? Builder { get; set; }
}

/// <summary>
/// Grok AI research result for general purposes (manufacturing mergers, repowered info, etc.)
/// </summary>
public record GrokGeneralResult
{
    /// <summary>
    /// Being a record, instances compare by value. However, Citations is a List and compares by
    /// reference, so two results with equal citation contents in separate lists are not equal.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? Content { get; init; }
    /// <summary>
    /// The property is init-only, but the list itself stays mutable after construction.
    /// </summary>
    public List<string> Citations { get; init; } = new();
    public int SourcesUsed { get; init; }
    public TimeSpan ResearchDuration { get; init; }
}

/// <summary>
/// Availability and freshness status for a data source.
/// </summary>
public class DataSourceAvailability
{
    public string SourceName { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    /// <summary>
    /// Null marks an unknown count, as distinct from a known zero.
    /// </summary>
    public int? RecordCount { get; set; }
    public string? Notes { get; set; }
}
