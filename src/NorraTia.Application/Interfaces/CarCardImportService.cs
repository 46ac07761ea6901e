using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Represents a single row-level error from a bulk import.
/// </summary>
public record BulkCarCardError
{
    /// <summary>The ID of the rolling stock that failed.</summary>
    public Guid RollingStockId { get; init; }

    /// <summary>A description of what went wrong.</summary>
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// Lightweight summary returned by the paginated rolling stock query.
/// </summary>
public record RollingStockSummary
{
    /// <summary>Primary key of the rolling stock record.</summary>
    public Guid Id { get; init; }

    /// <summary>The car's reporting marks (e.g. BNSF 12345).</summary>
    public string ReportingMarks { get; init; } = string.Empty;

    /// <summary>AAR car type description (e.g. BOXCAR).</summary>
    public string CarType { get; init; } = string.Empty;

    /// <summary>AAR type code (e.g. XM, G).</summary>
    public string? AarCode { get; init; }

    /// <summary>Home railroad abbreviation.</summary>
    public string? HomeRoad { get; init; }

    /// <summary>Capacity in tons.</summary>
    public int? Capacity { get; init; }

    /// <summary>Optional thumbnail image URL.</summary>
    public string? ThumbnailUrl { get; init; }
}

/// <summary>
/// Lightweight record representing the reciprocal relationship between a <see cref="CarCard"/>
/// and its imported <see cref="Domain.Entities.RollingStock"/>, including whether they are in sync.
/// </summary>
public record CarCardInventoryLink
{
    /// <summary>The car card's ID.</summary>
    public Guid CarCardId { get; init; }

    /// <summary>The car card's reporting marks.</summary>
    public string CarCardReportingMarks { get; init; } = string.Empty;

    /// <summary>The imported rolling stock ID.</summary>
    public Guid RollingStockId { get; init; }

    /// <summary>The rolling stock's reporting marks at last sync.</summary>
    public string InventoryReportingMarks { get; init; } = string.Empty;

    /// <summary><c>true</c> if the linked rolling stock record reflects the car card's current data.</summary>
    public bool IsInSync { get; init; }

    /// <summary>When the rolling stock was last synced from this car card.</summary>
    public DateTime? LastSyncedAt { get; init; }
}
