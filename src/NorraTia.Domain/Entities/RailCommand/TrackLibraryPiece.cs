using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// A track piece from the shared track-library catalog a user picks from when placing track.
/// Global, no tenant column: the catalog is reference data shared across every organization,
/// so this is deliberately not ITenantEntity.
/// </summary>
public class TrackLibraryPiece : BaseEntity
{
    public string Manufacturer { get; private set; } = string.Empty;
    public string ProductLine { get; private set; } = string.Empty;
    public string Scale { get; private set; } = string.Empty;
    public string PartNumber { get; private set; } = string.Empty;
    public string Code { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public string PieceType { get; private set; } = string.Empty;

    // Nullable because not every piece has a meaningful value for every dimension.
    public decimal? OverallLengthMm { get; private set; }
    public decimal? RadiusMm { get; private set; }
    public decimal? ArcAngleDeg { get; private set; }
    public decimal? FrogNumber { get; private set; }
    public decimal? DivergingRadiusMm { get; private set; }
    /// <summary>
    /// Not range-checked; zero or negative counts are stored as given.
    /// </summary>
    public int EndpointCount { get; private set; }

    /// <summary>
    /// New pieces start active and system-locked; nothing here clears either flag.
    /// </summary>
    public bool IsActive { get; private set; } = true;
    public bool IsSystemLocked { get; private set; } = true;

    /// <summary>The exact per-piece endpoint/branch shape as JSON. Null until it has been filled.</summary>
    public string? GeometryJson { get; private set; }

    public string? SvgPreview { get; private set; }

    private TrackLibraryPiece() { }

    /// <summary>
    /// Only Code is required; the other strings may be empty or whitespace.
    /// </summary>
    public static TrackLibraryPiece Create(
        string manufacturer,
        string productLine,
        string scale,
        string partNumber,
        string code,
        string displayName,
        string pieceType,
        int endpointCount)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Code is required.", nameof(code));

        return new TrackLibraryPiece
        {
            Manufacturer = manufacturer,
            ProductLine = productLine,
            Scale = scale,
            PartNumber = partNumber,
            Code = code,
            DisplayName = displayName,
            PieceType = pieceType,
            EndpointCount = endpointCount,
            CreatedAt = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Replaces all five values together, so passing null clears a dimension set earlier.
    /// </summary>
    public void SetGeometry(
        decimal? overallLengthMm,
        decimal? radiusMm,
        decimal? arcAngleDeg,
        decimal? frogNumber,
        decimal? divergingRadiusMm)
    {
        OverallLengthMm = overallLengthMm;
        RadiusMm = radiusMm;
        ArcAngleDeg = arcAngleDeg;
        FrogNumber = frogNumber;
        DivergingRadiusMm = divergingRadiusMm;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stored verbatim with no JSON parsing, so malformed text is accepted.
    /// </summary>
    public void SetGeometryJson(string json)
    {
        GeometryJson = json;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSvgPreview(string svg)
    {
        SvgPreview = svg;
        UpdatedAt = DateTime.UtcNow;
    }
}
